/*
 * Answer-stage view: Show clears the input, starts the countdown, fills the caption and renders
 * the previous player's painting into paintRT before fading in. Answers go out as one
 * PlayerSubmitAnswer command through the base Submit with the AnswerSubmitted flag, either from
 * the button or on timeout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using Unity.Collections;
using UnityEngine;
using UnityEngine.UI;

// 回答阶段：显示上一名玩家的画作，输入并提交答案（到时自动提交已输入的内容）
public class PaintAnswerView : CountdownSubmitView
{
    public PaintView paintView;
    public RawImage paintImage;
    public RenderTexture paintRT;
    public TextMeshProUGUI infoText;
    public TMP_InputField inputField;

    public IEnumerator Show(int round, string prevPlayerID, string dict, string[] paintJsons,
        DateTime startUTC, float seconds, GameStateJson.eConfirmState confirmState)
    {
        inputField.text = string.Empty;
        StartCountdown(startUTC, seconds, round);
        infoText.text = $"<size=36>第{round}轮 词库 [ {dict} ]</size><br>{UserInfo.GetPlayerName(prevPlayerID)} 画的是什么？";

        paintImage.texture = paintRT;
        // NoValue means no painting is available, so the fallback texture is drawn instead.
        if (confirmState == GameStateJson.eConfirmState.NoValue)
        {
            yield return paintView.RestoreDataIntoRTAsync(GameStateController.instance.fallbackTexture, paintRT);
        }
        else
        {
            var data = new List<PaintData>();
            // A null array becomes one null chunk, which FromJson turns into an empty painting.
            foreach (var json in paintJsons ?? new string[] { null })
            {
                var d = new PaintData();
                d.FromJson(json, Allocator.Persistent);
                data.Add(d);
            }
            yield return paintView.RestoreDataIntoRTAsync(data, paintRT);
            // Native buffers are freed only once the render coroutine has finished with them.
            foreach (var d in data)
            {
                d.Dispose();
            }
        }

        // Skipped while a fade-in is already running, so it is not restarted.
        if (!isFadingIn)
        {
            yield return FadeIn(0f, 0.25f, true);
        }
    }

    public IEnumerator Hide()
    {
        waitingView.Hide();
        // Fades only a visible view that is not already fading out.
        if (!isFadingOut && gameObject.activeSelf)
        {
            yield return FadeOut(0f, 0.25f, true);
        }
    }

    protected override void OnTimeOut()
    {
        Debug.Log("回答时间到，自动提交答案");
        // Sends whatever was typed, even an empty string; the button path refuses empty answers.
        StartCoroutine(Submit(inputField.text.Trim()));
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
        Debug.Log($"提交第{currentRound}轮的答案：{answer}");
        // This method has no yield, so the log runs at call time and the base class's enumerator
        // is what StartCoroutine runs.
        return Submit(new[] { NetworkCommand.PlayerSubmitAnswer.Get(answer) }, UserSharedBooleanType.AnswerSubmitted, "答案提交失败，请重试");
    }
}
