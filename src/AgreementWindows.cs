/*
 * Show and Close only switch this window's own GameObject on or off.
 */
using UnityEngine;

// 用户协议 / 隐私政策窗口
public class AgreementWindows : MonoBehaviour
{
    public void Show()
    {
        gameObject.SetActive(true);
    }

    public void Close()
    {
        gameObject.SetActive(false);
    }
}
