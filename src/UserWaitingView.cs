/*
 * Show stores the flag and lists each player in the room whose CustomPlayerStatus lacks it. While
 * the object is enabled, it re-lists on every status broadcast and leave broadcast, so names drop
 * out as players finish or leave. Hide deactivates it, which also ends those subscriptions. With
 * no room, or with nobody left waiting, it reports that all players are done.
 */
using System.Collections.Generic;
using com.unity.mgobe;
using TMPro;
using UnityEngine;

// 列出当前房间中尚未完成某项操作（flag 未置位）的玩家
public class UserWaitingView : MonoBehaviour
{
    public TextMeshProUGUI text;

    private UserSharedBooleanType flag;

    private void OnEnable()
    {
        NetworkManager.onPlayerCustomStatusChanged += OnStatusChanged;
        NetworkManager.onLeaveRoom += OnLeaveRoom;
    }

    private void OnDisable()
    {
        NetworkManager.onPlayerCustomStatusChanged -= OnStatusChanged;
        NetworkManager.onLeaveRoom -= OnLeaveRoom;
    }

    public void Show(UserSharedBooleanType waitFlag)
    {
        flag = waitFlag;
        gameObject.SetActive(true);
        Refresh();
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    private void OnStatusChanged(ChangeCustomPlayerStatusBst obj) => Refresh();

    private void OnLeaveRoom(LeaveRoomBst obj) => Refresh();

    private void Refresh()
    {
        var names = new List<string>();
        if (NetworkManager.TryGetCurrentRoom(out var room))
        {
            foreach (var player in room.RoomInfo.PlayerList)
            {
                if (!((UserSharedBooleanMask)player.CustomPlayerStatus)[flag])
                {
                    names.Add(UserInfo.GetPlayerName(player));
                }
            }
        }
        text.text = names.Count == 0 ? "所有玩家已完成" : "正在等待：" + string.Join("、", names);
    }
}
