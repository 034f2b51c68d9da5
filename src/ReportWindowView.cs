/*
 * Collects a player report. On enable the view takes a dialog mask, resets the toggles and text,
 * and shows the reported player's name. Every report click fires onReportSucceed and shows a
 * confirmation, but a report is submitted at most once per 20 seconds. The submission combines the
 * typed text, the labels of the selected toggles and, when a painting is attached, a Base64 JPEG
 * of it. runtimeTexture is created once, sized from rtTemplate, and destroyed along with the view.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System;

public class ReportWindowView : FadeableView
{
    /// <summary>
    /// Raised with reportingUUID on every report click, including throttled clicks and clicks made
    /// during a fade.
    /// </summary>
    public static event Action<int> onReportSucceed;

    public TextMeshProUGUI reportUserName;
    public DialogMasks mask;
    public Toggle defaultToggle;
    public Toggle[] allToggles;
    public TMP_InputField inputField;

    public string reportingUser;
    public RenderTexture reportingPaintData;
    public int reportingUUID;
    public RenderTexture rtTemplate;

    Texture2D runtimeTexture;

    private void Awake()
    {
        // Size and format come from rtTemplate. RTToJPEG reads a region of this size, so reported
        // render textures are expected to match it.
        runtimeTexture = new Texture2D(rtTemplate.width, rtTemplate.height, rtTemplate.graphicsFormat, UnityEngine.Experimental.Rendering.TextureCreationFlags.None);
    }

    private void OnDestroy()
    {
        Destroy(runtimeTexture);
        runtimeTexture = null;
    }

    private void OnEnable()
    {
        mask.RequireMask(transform);

        defaultToggle.isOn = true;
        inputField.text = string.Empty;
        reportUserName.text = $"<color=#FF3C5D><size=64>举报玩家</size></color><br>{UserInfo.GetPlayerName(reportingUser)}";
    }

    private void OnDisable()
    {
        if (mask != null)
            mask.ReleaseMask(transform);
    }

    public void OnCloseButtonClicked()
    {
        // Clicks during a fade or while inactive are ignored so that FadeOut is never started
        // twice.
        if (isFadingIn || isFadingOut) return;
        if (!isActiveAndEnabled) return;

        StartCoroutine(FadeOut(0, 0.25f));
    }

    /// <summary>
    /// MinValue lets the first report always pass the 20-second check.
    /// </summary>
    double lastReportTime = double.MinValue;
    public void OnReportButtonClicked()
    {
        SimpleAlertView.Show(2.0f, "已向后台举报！");
        onReportSucceed?.Invoke(reportingUUID);

        if (isFadingIn || isFadingOut) return;
        if (!isActiveAndEnabled) return;

        // Example: a report at 30 s blocks further submissions until 50 s, though clicks in
        // between still close the window.
        if (Time.timeSinceLevelLoadAsDouble - lastReportTime >= 20)
        {
            lastReportTime = Time.timeSinceLevelLoadAsDouble;
            var serializedMsg = inputField.text;
            foreach (var toggle in allToggles)
            {
                if (toggle.isOn)
                {
                    // Each selected toggle's label is appended after " | ", giving for example
                    // "text | label1 | label2".
                    serializedMsg += " | ";
                    serializedMsg += toggle.GetComponentInChildren<TextMeshProUGUI>().text;
                }
            }

            var serializedRT = reportingPaintData == null ? string.Empty : RTToJPEG(reportingPaintData);
            // Runs on the controller so the upload continues after this view is disabled.
            GameStateController.instance.StartCoroutine(Report(UserInfo.GetHYKBID(reportingUser), serializedRT, serializedMsg));
        }

        StartCoroutine(FadeOut(0, 0.25f));
    }

    string RTToJPEG(RenderTexture rt)
    {
        // ReadPixels looks at the active RenderTexture.
        RenderTexture.active = rt;
        runtimeTexture.ReadPixels(new Rect(0, 0, runtimeTexture.width, runtimeTexture.height), 0, 0);
        // Apply uploads the read pixels before they are encoded as JPEG at quality 50.
        runtimeTexture.Apply();

        // Reset active RenderTexture.
        RenderTexture.active = null;

        // Encode texture into JPG
        return Convert.ToBase64String(runtimeTexture.EncodeToJPG(50));
    }

    static IEnumerator Report(string reportUser, string reportData, string reason)
    {
        // Skipped in the editor. A missing user or room ID is sent as "unknown".
        if (Application.isEditor) yield break;
        var reportingUser = com.m3839.sdk.HykbPlatform.getUser()?.getUserId() ?? "unknown";
        NetworkManager.TryGetCurrentRoom(out var room);
        var roomID = room?.RoomInfo?.Id ?? "unknown";
        yield return TcbUtil.Report(reportingUser, reportUser, reportData, roomID, reason);
    }
}
