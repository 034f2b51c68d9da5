/*
 * Watches for an idle local player on the ready screen, and after enough idle time either hands
 * room ownership to another online player (when this client owns the room) or shows a dialog and
 * leaves the room. Update runs a two-state machine keyed on whether the ready list is visible. A
 * single timer is shared by Update and the join and leave broadcast handlers, which reset or cap
 * it. The timer only grows while the room is mostly ready, no countdown shows and the local player
 * isn't ready. TriggerAFK starts at most one ownership-change coroutine at a time, tracked in
 * currentCoroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Google.Protobuf.Collections;
using UnityEngine;
using com.unity.mgobe;

public class EmptyInputHandler : MonoBehaviour
{
    /// <summary>
    /// Seconds of unscaled time without a key press before TriggerAFK runs; several caps below use
    /// this value minus 5.
    /// </summary>
    public float considerAsEmptyTime = 10f;

    public ConnectionCircle connectionCircle;
    public ReadyListView readyList;
    public GameObject readyCounterDown;
    public RoomSettingsView roomSettings;
    public ErrorDialog errorDialog;

    private bool isInReadyState;

    private float timer;

    private Coroutine currentCoroutine;

    // Start is called before the first frame update
    void Start()
    {
        NetworkManager.onJoinRoom += this.OnJoinRoom;
        NetworkManager.onLeaveRoom += this.OnLeaveRoom;
    }

    private void OnDestroy()
    {
        NetworkManager.onJoinRoom -= this.OnJoinRoom;
        NetworkManager.onLeaveRoom -= this.OnLeaveRoom;
    }

    private void OnLeaveRoom(LeaveRoomBst obj)
    {
        // 任何玩家离开了都没关系，但是马上检测一次是否触发空闲，没必要再等一分钟
        this.timer = Mathf.Min(this.timer, this.considerAsEmptyTime * 0.5f);

    }

    private void OnJoinRoom(JoinRoomBst obj)
    {
        // 有玩家加入，则无论什么情况先设为不空闲
        this.timer = 0;
    }

    // Update is called once per frame
    void Update()
    {
        // While the connection indicator is on, the timer is frozen, neither growing nor reset.
        if (this.connectionCircle.IsOn)
        {
            // 若当前正在尝试连接则等待
            return;
        }
        if (this.isInReadyState)
        {
            if (!this.readyList.isActiveAndEnabled)
            {
                // 切换状态
                this.isInReadyState = false;
                this.timer = 0;
                return;
            }

            // 只有当大部分玩家都已经准备，而剩余的玩家中既无手动准备也没用超时的情况下，才需要计数
            if (!this.IsRoomSatisfied(4, 0.75f))
            {
                // 若条件不满足即归零
                this.timer = 0;
                return;
            }

            if (this.readyCounterDown.activeSelf)
            {
                // 有倒计时，则无需设置，同时确保不会触发备选
                this.timer = Mathf.Min(this.timer, this.considerAsEmptyTime - 5f);
                return;
            }

            if (this.readyList.IsReady)
            {
                // 当前玩家已经准备不会被删除
                this.timer = Mathf.Min(this.timer, this.considerAsEmptyTime - 5f); // 同时确保不会触发备选
                return;
            }

            this.timer += Time.unscaledDeltaTime;
            // A key press this frame discards the time just added.
            if (Input.anyKeyDown)
            {
                this.timer = 0;
            }
            // The coroutine check keeps a second trigger from firing while an ownership change is
            // still pending.
            if (this.timer >= this.considerAsEmptyTime && this.currentCoroutine == null)
            {
                this.TriggerAFK();
                this.timer = 0;
            }

        }
        else
        {
            if (this.readyList.isActiveAndEnabled)
            {
                // 切换状态
                this.isInReadyState = true;
                this.timer = 0;
            }
        }
    }

    private void TriggerAFK()
    {
        if (!this.isInReadyState)
        {
            return;
        }
        if (!NetworkManager.TryGetCurrentRoom(out var room))
        {
            return;
        }
        if (this.currentCoroutine is not null)
        {
            Debug.LogWarning("当前正在执行切换房主的指令，暂时无法再次执行另一个指令");
            return;
        }

        if (NetworkManager.AmIOwner())
        {
            // 选择第一个合法的玩家作为房主
            string originOwnerID = room.RoomInfo.Owner;
            string ownerID = null;
            // Takes the first online player in list order who is not the current owner. If there
            // is none, ownerID stays null, nothing happens, and Update's reset means another full
            // idle period must pass.
            foreach (var playerInfo in room.RoomInfo.PlayerList)
            {
                if (playerInfo.Id == originOwnerID)
                {
                    continue;
                }
                if (!playerInfo.IsPlayerOnline())
                {
                    continue;
                }
                ownerID = playerInfo.Id;
                break;
            }

            if (!string.IsNullOrEmpty(ownerID))
            {
                Debug.Log("由于自己是房主并且超时没有进行任何操作，因此将房主转交给其他玩家");
                SimpleAlertView.Show(2f, "您的房主身份已被转移。");
                if (this.roomSettings.isActiveAndEnabled)
                {
                    this.roomSettings.OnBackgroundClicked(); // 防止切换 UI
                }
                this.currentCoroutine = this.StartCoroutine(this.ChangeOwnerProcess(ownerID));
            }
        }
        else
        {
            this.errorDialog.Show("由于您长时间未执行操作，已经自动退出了房间", "确认");
            this.readyList.OnBackButtonClicked();
        }
    }

    /// <summary>
    /// 判断当前房间状态是否满足条件
    /// </summary>
    /// <param name="minPlayerCount">最小玩家人数</param>
    /// <param name="minReadyPercentage">最小已准备玩家百分比</param>
    /// <returns></returns>
    private bool IsRoomSatisfied(int minPlayerCount, float minReadyPercentage)
    {
        // Any exception while reading room data is logged and treated as unsatisfied, which makes
        // Update reset the timer.
        try
        {
            if (!NetworkManager.TryGetCurrentRoom(out var room))
            {
                return false;
            }

            RepeatedField<PlayerInfo> playerList = room.RoomInfo.PlayerList;
            if (playerList.Count < minPlayerCount)
            {
                return false;
            }

            int readyCount = 0;
            foreach (var playerInfo in playerList)
            {
                if (playerInfo.IsReady() || !playerInfo.IsPlayerOnline())
                {
                    readyCount += 1;
                }
            }

            // Offline players count as ready. The cast truncates, so with 4 players the target is
            // 3, and with 5 players 3.75 becomes 3.
            int targetCount = (int)(playerList.Count * minReadyPercentage);
            return readyCount >= targetCount;
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            return false;
        }
    }

    IEnumerator ChangeOwnerProcess(string ownerID)
    {
        yield return NetworkManager.ChangeRoomProperties(ownerID: ownerID);
        // Clearing the guard after the request yields back allows the next trigger.
        this.currentCoroutine = null;
    }
}
