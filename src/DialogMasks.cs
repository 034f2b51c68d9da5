using UnityEngine;

// 弹窗背后的遮罩；按请求计数，计数大于 0 时显示（本物体）
public class DialogMasks : MonoBehaviour
{
    private int count;

    public void RequireMask() => Change(1);

    public void ReleaseMask() => Change(-1);

    // 由某个窗口请求的遮罩
    public void RequireMask(Transform window) => Change(1);

    public void ReleaseMask(Transform window) => Change(-1);

    private void Change(int delta)
    {
        count = Mathf.Max(0, count + delta);
        gameObject.SetActive(count > 0);
    }
}
