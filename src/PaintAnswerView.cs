using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using Unity.Collections;
using UnityEngine;
using UnityEngine.UI;

// 回答阶段：显示上一名玩家的画作，输入并提交答案（到时自动提交已输入的内容）
public class PaintAnswerView : FadeableView
{
    public PaintView paintView;
    public UserWaitingView waitingView;
    public ErrorDialog errorDialog;
    public RawImage paintImage;
    public RenderTexture paintRT;
    public TextMeshProUGUI infoText;
    public TextMeshProUGUI timerText;
    public Image circle;
    public TMP_InputField inputField;
    public Button submitButton;

    private DateTime createTime;
    private float totalDuration;
    private int currentRound;
    private bool submitted;
    private bool timeOut;

    public IEnumerator Show(int round, string prevPlayerID, string dict, string[] paintJsons,
        DateTime startUTC, float seconds, GameStateJson.eConfirmState confirmState)
    {
        currentRound = round;
        createTime = startUTC;
        totalDuration = seconds;
        submitted = false;
        timeOut = false;
        inputField.text = string.Empty;
        submitButton.interactable = true;
        waitingView.Hide();
        infoText.text = $"<size=36>第{round}轮 词库 [ {dict} ]</size><br>{UserInfo.GetPlayerName(prevPlayerID)} 画的是什么？";
        UpdateTimer(true);

        paintImage.texture = paintRT;
        if (confirmState == GameStateJson.eConfirmState.NoValue)
        {
            yield return paintView.RestoreDataIntoRTAsync(GameStateController.instance.fallbackTexture, paintRT);
        }
        else
        {
            var data = new List<PaintData>();
            foreach (var json in paintJsons ?? new string[] { null })
            {
                var d = new PaintData();
                d.FromJson(json, Allocator.Persistent);
                data.Add(d);
            }
            yield return paintView.RestoreDataIntoRTAsync(data, paintRT);
            foreach (var d in data)
            {
                d.Dispose();
            }
        }

        if (!isFadingIn)
        {
            yield return FadeIn(0f, 0.25f, true);
        }
    }

    public IEnumerator Hide()
    {
        waitingView.Hide();
        if (!isFadingOut && gameObject.activeSelf)
        {
            yield return FadeOut(0f, 0.25f, true);
        }
    }

    private void Update()
    {
        if (UpdateTimer(false) <= 0 && !timeOut)
        {
            timeOut = true;
            submitButton.interactable = false;
            if (!submitted)
            {
                Debug.Log("回答时间到，自动提交答案");
                StartCoroutine(Submit(inputField.text.Trim()));
            }
        }
    }

    private float UpdateTimer(bool forceUpdate)
    {
        var elapsedSeconds = (float)(NetworkManager.GetCurrentServerUTC() - createTime).TotalSeconds;
        var offset = totalDuration - Mathf.Clamp(elapsedSeconds, 0, totalDuration);
        var str = Mathf.RoundToInt(offset).ToString();
        circle.fillAmount = totalDuration > 0 ? offset / totalDuration : 0;
        if (forceUpdate || timerText.text != str)
        {
            timerText.text = str;
        }
        return offset;
    }

    public void OnSubmitClicked()
    {
        if (submitted || timeOut) return;
        var answer = inputField.text.Trim();
        if (answer.Length == 0)
        {
            SimpleAlertView.Show(2, "请先输入你的答案！");
            return;
        }
        StartCoroutine(Submit(answer));
    }

    private IEnumerator Submit(string answer)
    {
        submitted = true;
        submitButton.interactable = false;
        var round = currentRound;
        var succeed = false;
        Debug.Log($"提交第{round}轮的答案：{answer}");
        yield return NetworkManager.SendToServer(NetworkCommand.PlayerSubmitAnswer.Get(answer), 3, errorDialog, _ => succeed = true);
        if (round != currentRound) yield break;

        if (!succeed)
        {
            SimpleAlertView.Show(2, "答案提交失败，请重试");
            submitted = false;
            submitButton.interactable = !timeOut;
            yield break;
        }

        if (NetworkManager.TryGetMyPlayerInfo(out var selfPlayerInfo))
        {
            var mask = (UserSharedBooleanMask)selfPlayerInfo.CustomPlayerStatus;
            mask[UserSharedBooleanType.AnswerSubmitted] = true;
            StartCoroutine(NetworkManager.ChangePlayerProperties(mask, true));
        }
        waitingView.Show(UserSharedBooleanType.AnswerSubmitted);
    }
}
