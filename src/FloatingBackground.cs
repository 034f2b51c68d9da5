/*
 * Reference-counted hiding: each RequireDisable needs a matching RequireEnable before the
 * background shows again, and extra enables stop at zero.
 */
using UnityEngine;

// 大厅的漂浮背景；作画界面打开时隐藏（按请求计数）
public class FloatingBackground : MonoBehaviour
{
    private int disableCount;

    public void RequireDisable()
    {
        disableCount++;
        gameObject.SetActive(false);
    }

    public void RequireEnable()
    {
        disableCount = Mathf.Max(0, disableCount - 1);
        gameObject.SetActive(disableCount == 0);
    }
}
