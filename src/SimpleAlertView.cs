/*
 * Show queues an alert and, when none is showing, shows it at once through the static instance
 * that Awake sets. Update counts remaining down in unscaled time, so a zero time scale does not
 * stall it, and then Next shows the following alert or hides the text when none remain.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

// 短暂的提示条；提示依次显示，interrupt 为 true 时立即顶替当前及排队中的提示
public class SimpleAlertView : MonoBehaviour
{
    private static SimpleAlertView instance;

    // 提示文字（子物体，显示时激活）
    public TextMeshProUGUI text;

    private readonly Queue<(float seconds, string text)> pending = new();
    private float remaining;

    private void Awake()
    {
        instance = this;
        text.gameObject.SetActive(false);
    }

    public static void Show(float seconds, string text, bool interrupt = false)
    {
        Debug.Log($"[提示] {text}");
        if (interrupt)
        {
            instance.pending.Clear();
            // A zero remaining makes the check below show the new alert at once.
            instance.remaining = 0;
        }
        instance.pending.Enqueue((seconds, text));
        if (instance.remaining <= 0)
        {
            instance.Next();
        }
    }

    private void Next()
    {
        var on = pending.TryDequeue(out var alert);
        text.gameObject.SetActive(on);
        if (on)
        {
            text.text = alert.text;
            remaining = alert.seconds;
        }
    }

    private void Update()
    {
        if (remaining > 0 && (remaining -= Time.unscaledDeltaTime) <= 0)
        {
            Next();
        }
    }
}
