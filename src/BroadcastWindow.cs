/*
 * Fades in the static message once per version. DisplayIfNotRead skips when the message is empty
 * or its version is not above the one stored in PlayerPrefs (-1 if none). Closing stores the
 * version before fading out and is ignored while already fading or inactive.
 */
using System.Collections;
using TMPro;
using UnityEngine;

// 公告窗口：每个公告版本只显示一次
public class BroadcastWindow : FadeableView
{
    public static string message;
    public static int version;

    private const string ReadVersionKey = "broadcast_version";

    public TextMeshProUGUI text;

    public IEnumerator DisplayIfNotRead()
    {
        if (string.IsNullOrEmpty(message) || version <= PlayerPrefs.GetInt(ReadVersionKey, -1))
        {
            yield break;
        }
        Debug.Log($"[公告] {message}");
        text.text = message;
        yield return FadeIn(0f, 0.25f);
    }

    public void OnCloseClicked()
    {
        if (isFadingOut || !isActiveAndEnabled) return;
        PlayerPrefs.SetInt(ReadVersionKey, version);
        PlayerPrefs.Save();
        StartCoroutine(FadeOut(0f, 0.25f));
    }
}
