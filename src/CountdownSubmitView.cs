/*
 * Base for timed submit screens. StartCountdown resets the state for a round. Update redraws the
 * time left from the server clock and calls OnTimeOut once when it reaches zero with nothing
 * submitted. Submit sends its commands in order and stops at the first failure. A result whose
 * round has changed meanwhile is ignored; on success the player's shared flag is set and the
 * waiting view shown.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// 限时提交的界面：倒计时，时间到时自动提交一次，提交成功后设置标记并等待其他玩家
public abstract class CountdownSubmitView : FadeableView
{
    public UserWaitingView waitingView;
    public ErrorDialog errorDialog;
    public TextMeshProUGUI timerText;
    public Image circle;
    public Button submitButton;

    private DateTime createTime;
    private float totalDuration;
    protected int currentRound;
    // 已提交或正在提交
    protected bool submitted;
    // 时间已到（只自动提交一次）
    protected bool timeOut;

    protected void StartCountdown(DateTime startUTC, float seconds, int round)
    {
        createTime = startUTC;
        totalDuration = seconds;
        currentRound = round;
        submitted = false;
        timeOut = false;
        submitButton.interactable = true;
        waitingView.Hide();
        UpdateTimer(true);
    }

    // 时间到且尚未提交
    protected abstract void OnTimeOut();

    private void Update()
    {
        // timeOut makes this fire at most once per countdown; StartCountdown clears it.
        if (UpdateTimer(false) <= 0 && !timeOut)
        {
            timeOut = true;
            submitButton.interactable = false;
            if (!submitted)
            {
                OnTimeOut();
            }
        }
    }

    private float UpdateTimer(bool forceUpdate)
    {
        var elapsedSeconds = (float)(NetworkManager.GetCurrentServerUTC() - createTime).TotalSeconds;
        // Elapsed time is clamped to [0, total]: with total 60, elapsed 75 gives 0 and elapsed -3
        // gives 60.
        var offset = totalDuration - Mathf.Clamp(elapsedSeconds, 0, totalDuration);
        var str = Mathf.RoundToInt(offset).ToString();
        // A zero duration shows an empty circle instead of dividing by zero.
        circle.fillAmount = totalDuration > 0 ? offset / totalDuration : 0;
        if (forceUpdate || timerText.text != str)
        {
            timerText.text = str;
        }
        return offset;
    }

    // 依次发送指令（画作分块），全部成功后设置标记并等待其他玩家
    protected IEnumerator Submit(string[] commands, UserSharedBooleanType flag, string failText)
    {
        submitted = true;
        submitButton.interactable = false;
        // StartCountdown for a new round changes currentRound, which the check after the loop
        // compares against.
        var round = currentRound;
        var succeed = true;
        for (var i = 0; i < commands.Length && succeed; i++)
        {
            succeed = false;
            // succeed becomes true only through the callback; otherwise the loop stops.
            yield return NetworkManager.SendToServer(commands[i], 3, errorDialog, _ => succeed = true);
        }
        // 已进入下一轮，不再处理
        if (round != currentRound) yield break;

        if (!succeed)
        {
            SimpleAlertView.Show(2, failText);
            submitted = false;
            // The button comes back only if time hasn't run out.
            submitButton.interactable = !timeOut;
            yield break;
        }

        if (NetworkManager.TryGetMyPlayerInfo(out var selfPlayerInfo))
        {
            var mask = (UserSharedBooleanMask)selfPlayerInfo.CustomPlayerStatus;
            mask[flag] = true;
            StartCoroutine(NetworkManager.ChangePlayerProperties(mask, true));
        }
        waitingView.Show(flag);
    }
}
