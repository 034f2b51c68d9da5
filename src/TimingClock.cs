/*
 * Counts down to startUTC plus seconds, measured against NetworkManager's server time. The shown
 * number rounds up, so 2.3 seconds left shows 3. Once no time is left, the object deactivates
 * itself, which also stops Update.
 */
using System;
using TMPro;
using UnityEngine;

// 倒计时：按服务器时间显示剩余秒数，到 0 时隐藏自己
public class TimingClock : MonoBehaviour
{
    // 当前倒计时的用途，隐藏后清空
    public string timingUsage;
    public TextMeshProUGUI text;

    private string title;
    private DateTime endUTC;

    public void Show(string usage, string title, DateTime startUTC, float seconds)
    {
        timingUsage = usage;
        this.title = title;
        endUTC = startUTC.AddSeconds(seconds);
        gameObject.SetActive(true);
        Refresh();
    }

    private void Update()
    {
        Refresh();
    }

    private void Refresh()
    {
        var left = (endUTC - NetworkManager.GetCurrentServerUTC()).TotalSeconds;
        if (left <= 0)
        {
            timingUsage = null;
            gameObject.SetActive(false);
            return;
        }
        text.text = $"{title}\n{Mathf.CeilToInt((float)left)}";
    }
}
