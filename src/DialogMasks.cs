/*
 * Counts mask requests, ignoring the window argument. The object stays active while the count is
 * above zero, and the count never drops below zero.
 */
using UnityEngine;

// 弹窗背后的遮罩；按请求计数，计数大于 0 时显示（本物体）
public class DialogMasks : MonoBehaviour
{
    private int count;

    // window：请求遮罩的窗口（可省略）
    public void RequireMask(Transform window = null) => Change(1);

    public void ReleaseMask(Transform window = null) => Change(-1);

    private void Change(int delta)
    {
        count = Mathf.Max(0, count + delta);
        gameObject.SetActive(count > 0);
    }
}
