/*
 * Painting-stage canvas: SetTime shows the question and starts the countdown, and submitting, by
 * button or on timeout, turns the current drawing into chunked PlayerSubmitPaint commands sent
 * through the base Submit with the PaintSubmitted flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using Unity.Collections;
using UnityEngine;

// 作画画布：题目、倒计时、提交画作（手动提交或到时自动提交）
public class PaintCanvas : CountdownSubmitView
{
    public PaintView paintView;
    public TextMeshProUGUI questionText;

    private void OnDisable()
    {
        // Leaving the view hides the waiting overlay.
        waitingView.Hide();
    }

    public void SetTime(string question, DateTime startUTC, float seconds, int round)
    {
        questionText.text = question;
        StartCountdown(startUTC, seconds, round);
    }

    protected override void OnTimeOut()
    {
        Debug.Log("作画时间到，自动提交画作");
        // Unlike the button, a timeout submits even an empty canvas.
        StartCoroutine(Submit());
    }

    public void OnSubmitClicked()
    {
        if (submitted || timeOut) return;
        if (paintView.IsPaintGraphEmpty())
        {
            SimpleAlertView.Show(2, "画布还是空的，先画点什么吧！");
            return;
        }
        StartCoroutine(Submit());
    }

    /// <summary>
    /// Not an iterator: every chunk is serialized and disposed at once when called, before the
    /// coroutine starts.
    /// </summary>
    private IEnumerator Submit()
    {
        var buffer = new List<PaintData>();
        paintView.CurrentPaintToData(buffer, Allocator.Persistent);
        // 空画布也要提交一块空画作
        if (buffer.Count == 0)
        {
            // A default chunk has no arrays, so ToJson gives "[]" and Dispose does nothing.
            buffer.Add(default);
        }
        var commands = new string[buffer.Count];
        for (var i = 0; i < buffer.Count; i++)
        {
            // Chunk i of n; a drawing split into three sends index 0, 1 and 2, each with count 3.
            commands[i] = NetworkCommand.PlayerSubmitPaint.Get(i, buffer.Count, buffer[i].ToJson());
            buffer[i].Dispose();
        }
        Debug.Log($"提交第{currentRound}轮的画作，共{commands.Length}块");
        return Submit(commands, UserSharedBooleanType.PaintSubmitted, "画作提交失败，请重试");
    }
}
