/*
 * Keeps a rolling log of at most maxLines lines in one text field. Sending needs a non-blank input
 * and a current room, runs the trimmed text through WordFilter, sends it to the other players and
 * echoes it locally after the send coroutine ends.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

// 房间聊天：系统消息、其他玩家的消息，以及发送自己的消息
public class ChatView : MonoBehaviour
{
    public TextMeshProUGUI content;
    public TMP_InputField input;
    public int maxLines = 30;

    private readonly Queue<string> lines = new();

    public void AddSystemMessage(string message)
    {
        AddLine($"<color=#888888>{message}</color>");
    }

    public void OnNewMessageArrival(string playerId, string message)
    {
        AddLine($"{UserInfo.GetPlayerName(playerId)}：{message}");
    }

    public void OnSendClicked()
    {
        var message = input.text;
        if (string.IsNullOrWhiteSpace(message) || !NetworkManager.TryGetCurrentRoom(out _)) return;
        input.text = string.Empty;
        StartCoroutine(Send(message.Trim()));
    }

    private IEnumerator Send(string message)
    {
        string filtered = null;
        // An empty or null filter result counts as a failure, and nothing is sent.
        yield return WordFilter.Filt(message, r => filtered = r);
        if (string.IsNullOrEmpty(filtered))
        {
            SimpleAlertView.Show(2, "消息发送失败");
            yield break;
        }
        yield return NetworkManager.SendToOtherPlayers(filtered);
        OnNewMessageArrival(NetworkManager.MyPlayerId, filtered);
    }

    private void AddLine(string line)
    {
        lines.Enqueue(line);
        // The oldest lines drop first; with maxLines 30, the 31st line removes the first.
        while (lines.Count > maxLines)
        {
            lines.Dequeue();
        }
        content.text = string.Join("\n", lines);
    }
}
