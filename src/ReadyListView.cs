/*
 * Drives the pre-game room lobby. While enabled it listens to room and player broadcasts from
 * NetworkManager and folds them into a single pending-refresh timer, which Update counts down
 * before SyncWithRoomInfo redraws everything. SyncWithRoomInfo fills headNodes in order: present
 * players first, then empty seats up to capacity, then disabled slots, and it restyles the ready
 * and kick buttons. Button handlers start coroutines that hold the connection circle around their
 * network calls. Kick mode is local state that only the owner can toggle, and it animates the grid
 * layout. OnMyStateChanged starts the shared timing clock when the prepare countdown begins and
 * resets it when that stage is left.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using com.unity.mgobe;
using System;
using DG.Tweening;
using Newtonsoft.Json;
using LeTai.TrueShadow;
using Google.Protobuf.Collections;
using WebSocketSharp;

public class ReadyListView : FadeableView
{
    public GameStateController controller;
    public ConnectionCircle circle;
    public ErrorDialog errorDialog;
    public UIViewTransitionManager transitionManager;
    public RoomSettingsView roomSettingsView;
    public GridLayoutGroup layout;
    public TimingClock timingClock;

    public TextMeshProUGUI roomIDText;
    public TextMeshProUGUI dictionaryText;
    public List<ReadyListNode> headNodes;

    /// <summary>
    /// Seconds left before the next batched redraw, or null when no redraw is pending. Handlers set
    /// 0 to redraw on the next frame, or refreshBatchTime to batch status changes.
    /// </summary>
    float? dirtyRefreshTime;
    const float refreshBatchTime = .2f;

    /// <summary>
    /// Readiness is read back from the shadow, which SyncWithRoomInfo disables exactly when the
    /// local player's ready flag is set.
    /// </summary>
    public bool IsReady => !readyButtonShadow.enabled;
    public TrueShadow readyButtonShadow;
    public Image readyButtonImage;
    public TextMeshProUGUI readyButtonText;
    public Sprite readyButtonOnSprite;
    public Image kickButtonImage;
    public TextMeshProUGUI kickButtonText;
    public Sprite kickButtonOnSprite;

    /// <summary>
    /// Local-only flag. It is passed to every head node on each sync and reset whenever the view is
    /// enabled.
    /// </summary>
    bool isInKickMode = false;

    void OnEnable()
    {
        // Reset on enable so a reopened lobby starts outside kick mode and with no stale pending
        // refresh.
        isInKickMode = false;
        dirtyRefreshTime = null;

        NetworkManager.onPlayerCustomStatusChanged += OnCustomStatusChanged;
        NetworkManager.onRoomPropertyChanged += OnRoomInfoChanged;
        NetworkManager.onJoinRoom += OnSomeUserJoinedRoom;
        NetworkManager.onLeaveRoom += OnSomeUserLeaveRoom;
        NetworkManager.onPlayerBeenKickedOut += OnSomeUserBeenKickedOut;
        NetworkManager.onPlayerNetworkStatusChanged += OnSomeUserNetworkStatusChanged;

        // Draws straight away from the current room; SyncWithRoomInfo returns early when there is
        // none. The ownership baseline is taken here so a later refresh only alerts on a real
        // change.
        NetworkManager.TryGetCurrentRoom(out var room);
        this.SyncWithRoomInfo(room);
        lastAmIOwner = NetworkManager.AmIOwner();
    }

    void OnDisable()
    {
        // If the prepare countdown is still showing when the view goes away, it is re-shown with
        // zero duration at the current server time so the clock's rotation resets.
        if (timingClock.timingUsage == "ready_game")
        {
            // 状态被打断，需要重置旋转角度
            Debug.Log("因为其他原因导致ReadyGame需要被打断");
            timingClock.Show("ready_game", "准备开始游戏", NetworkManager.GetCurrentServerUTC(), 0);
        }

        // Removes every handler added in OnEnable, so a disabled view receives no broadcasts.
        NetworkManager.onRoomPropertyChanged -= OnRoomInfoChanged;
        NetworkManager.onPlayerCustomStatusChanged -= OnCustomStatusChanged;
        NetworkManager.onJoinRoom -= OnSomeUserJoinedRoom;
        NetworkManager.onLeaveRoom -= OnSomeUserLeaveRoom;
        NetworkManager.onPlayerBeenKickedOut -= OnSomeUserBeenKickedOut;

        NetworkManager.onPlayerNetworkStatusChanged -= OnSomeUserNetworkStatusChanged;
    }

    void Update()
    {
        if (dirtyRefreshTime != null)
        {
            // Unscaled time keeps the batch delay independent of Time.timeScale. The timer stays
            // at or below zero until a room exists, so the refresh fires as soon as one is
            // available.
            dirtyRefreshTime -= Time.unscaledDeltaTime;
            if (dirtyRefreshTime <= 0 && NetworkManager.TryGetCurrentRoom(out var r))
            {
                // 每次 Refresh 检测是否成为房主
                var curOwner = NetworkManager.AmIOwner();
                // Ownership is compared only at refresh time. Gaining ownership shows an alert;
                // losing it only updates the cached value.
                if (curOwner != lastAmIOwner)
                {
                    lastAmIOwner = curOwner;

                    if (curOwner)
                        SimpleAlertView.Show(2.0f, "您成为了房主！");
                }

                // Cleared before syncing so that events arriving afterwards schedule a fresh
                // refresh.
                dirtyRefreshTime = null;
                this.SyncWithRoomInfo(r);
            }
        }

        var color = readyButtonShadow.Color;
        // The sine of time × 2.5 is mapped from [-1,1] to an alpha of [0,1], so the shadow pulses
        // about every 2.5 s (2π/2.5 ≈ 2.51). The shadow is only visible while not ready.
        color.a = Mathf.Sin((float)(Time.timeSinceLevelLoadAsDouble * 2.5)) * 0.5f + 0.5f;
        readyButtonShadow.Color = color;
    }

    private void OnCustomStatusChanged(ChangeCustomPlayerStatusBst obj)
    {
        // ??= keeps a timer that is already pending. A burst of status changes therefore causes
        // one redraw, at most 0.2 s after the first change, and a pending 0 is not pushed back.
        dirtyRefreshTime ??= refreshBatchTime;
    }

    private void OnRoomInfoChanged(ChangeRoomBst obj)
    {
        // Structural room changes redraw on the next frame instead of waiting for the batch
        // window.
        dirtyRefreshTime = 0;
    }

    private void OnSomeUserJoinedRoom(JoinRoomBst obj)
    {
        dirtyRefreshTime = 0;
    }

    private void OnSomeUserLeaveRoom(LeaveRoomBst obj)
    {
        dirtyRefreshTime = 0;
    }

    private void OnSomeUserNetworkStatusChanged(ChangePlayerNetworkStateBst obj)
    {
        dirtyRefreshTime = 0;
    }

    private void OnSomeUserBeenKickedOut(RemovePlayerBst obj)
    {
        dirtyRefreshTime = 0;

        // A refresh is scheduled for any removal, but the alert appears only when the local player
        // is the one removed.
        if (NetworkManager.IsMe(obj.RemovePlayerId))
        {
            SimpleAlertView.Show(2.0f, "您被移出了房间", true);
        }
    }

    bool lastAmIOwner = false;
    public void SyncWithRoomInfo(Room room)
    {
        if (room?.RoomInfo == null)
        {
            // not in a room
            return;
        }

        var roomInfo = room.RoomInfo;
        // An empty property string falls back to the defaults instead of being deserialized.
        var properties = string.IsNullOrEmpty(roomInfo.CustomProperties)? DrawGameRoomCustomProperties.GetDefault() : JsonConvert.DeserializeObject<DrawGameRoomCustomProperties>(roomInfo.CustomProperties);

        roomIDText.text = $"房间号：{roomInfo.Id}";
        string dictDisplayName = properties.dictName;
        // A stored name of "Default", in any case, is shown as its display constant; any other
        // name is shown as stored.
        if (!dictDisplayName.Equals("Default", StringComparison.OrdinalIgnoreCase))
            dictionaryText.text = dictDisplayName;
        else
            dictionaryText.text = Constants.DefaultDictDisplayName;

        var owner = roomInfo.Owner;
        var playerList = roomInfo.PlayerList;
        // The number of seats shown is the room capacity, or the player count if that is larger.
        // Example: capacity 6 with 4 players gives 4 filled nodes, empty seats at nodes 4 and 5,
        // and every later node disabled. headNodes must hold at least this many entries.
        var activeShowCount = Mathf.Max((int)roomInfo.MaxPlayers, playerList.Count);

        bool imReady = false;
        for (int i = 0; i < playerList.Count; i++)
        {
            var isMe = NetworkManager.IsMe(playerList[i]);
            headNodes[i].SyncWithPlayerInfo(playerList[i], playerList[i].Id == owner, isMe, isInKickMode);
            if (isMe)
            {
                // The ready flag comes from the local player's custom status bitmask. It stays
                // false if the local player is not in the list.
                imReady = ((UserSharedBooleanMask)playerList[i].CustomPlayerStatus)[UserSharedBooleanType.IsReady];
            }
        }

        for (int i = playerList.Count; i < activeShowCount; i++)
        {
            // Empty seats get a null player with the owner and self flags both false.
            headNodes[i].SyncWithPlayerInfo(null, false, false, isInKickMode);
        }

        for (int i = activeShowCount; i < headNodes.Count; i++)
        {
            headNodes[i].SyncAsDisabled();
        }

        if (imReady)
        {
            readyButtonImage.overrideSprite = readyButtonOnSprite;
            readyButtonText.color = new Color32(106, 209, 2, 255);
            readyButtonText.text = "准备就绪";
            readyButtonShadow.enabled = false;
        }
        else
        {
            readyButtonImage.overrideSprite = null;
            readyButtonText.color = new Color32(136, 136, 136, 255);
            readyButtonText.text = "请准备";
            readyButtonShadow.enabled = true;
        }

        // Both branches set the same label; only the sprite and the color depend on kick mode.
        if (isInKickMode)
        {
            kickButtonImage.overrideSprite = kickButtonOnSprite;
            kickButtonText.color = new Color32(255, 67, 101, 255);
            kickButtonText.text = "踢人";
        }
        else
        {
            kickButtonImage.overrideSprite = null;
            kickButtonText.color = new Color32(136, 136, 136, 255);
            kickButtonText.text = "踢人";
        }
    }

    public void OnCopyClicked()
    {
        // Does nothing when not in a room.
        if (NetworkManager.TryGetCurrentRoom(out var internalRoom))
        {
            var roomID = internalRoom.RoomInfo.Id;
            NativeShare share = new NativeShare();
            share.SetTitle("你画我歪");
            string roomInviteMsg = $"画笔准备好了，就差你一个！你画我歪见！我正在玩《你画我歪》词汇接龙，房间号：[@{roomID}@]，复制这条消息即可加入房间。点击链接下载游戏，来和我一起歪出天际！https://games.example/download.htm";
            // The invite is copied to the clipboard on every platform, so pasting still works when
            // the share sheet is skipped or fails.
            GUIUtility.systemCopyBuffer = roomInviteMsg;

            // The native share sheet opens only outside the editor. If sharing does not complete,
            // the callback suggests pasting the copied text instead.
            if (!Application.isEditor)
            {
                share.SetText(roomInviteMsg);
                share.AddTarget("com.tencent.mobileqq");
                share.AddTarget("com.tencent.mm");
                share.SetUrl("https://games.example/download.htm");
                share.SetCallback((result, target) =>
                {
                    if (result != NativeShare.ShareResult.Shared)
                    {
                        SimpleAlertView.Show(2.0f, "您也可以直接粘贴分享文本！");
                    }
                });

                share.Share();
            }
        }
    }

    public void OnBackButtonClicked()
    {
        StartCoroutine(TryLeaveRoom());
    }

    public void OnReadyButtonClicked()
    {
        StartCoroutine(TryReadyRoom());
    }

    public void OnKickButtonClicked()
    {
        // Non-owners get an alert and kick mode stays as it was.
        if (!NetworkManager.AmIOwner())
        {
            SimpleAlertView.Show(2.0f, "只有房主才能踢人");
            return;
        }

        isInKickMode = !isInKickMode;
        // Any running layout tween is killed first so that rapid toggles don't fight over cellSize
        // and spacing.
        layout.DOKill();
        // The Vector4 packs cell width, cell height, spacing x and spacing y. Kick mode shrinks
        // cells by 20 and widens spacing from 8 to 24, all tweened together over 0.5 s.
        var newSize = isInKickMode ? new Vector4(214, 254, 24, 24) : new Vector4(234, 274, 8, 8);
        DOTween.To(() => new Vector4(layout.cellSize.x, layout.cellSize.y, layout.spacing.x, layout.spacing.y), x =>
         {
             layout.cellSize = new Vector2(x.x, x.y);    
             layout.spacing = new Vector2(x.z, x.w);    
         }, newSize, 0.5f)
         .SetTarget(layout)
         .SetEase(Ease.OutBounce);

        // Requests a refresh within 0.05 s so the head nodes pick up the new kick mode. A shorter
        // pending timer is kept; null counts as 10000, which gives 0.05.
        dirtyRefreshTime = Mathf.Min(dirtyRefreshTime ?? 10000, 0.05f);
    }

    public void OnKickHeadClicked(string kickID)
    {
        if (NetworkManager.AmIOwner())
        {
            StartCoroutine(TryKickPlayerOutOfRoom(kickID));
        }
        else
        {
            SimpleAlertView.Show(2.0f, "只有房主才能踢人");
        }
    }

    public void OnSettingsButtonClicked()
    {
        StartCoroutine(TryChangeRoomSettingsProperty());
    }

    IEnumerator TryChangeRoomSettingsProperty()
    {
        if (!NetworkManager.TryGetCurrentRoom(out var internalRoom))
            yield break;

        // The settings panel opens for every room member, but only an owner's confirmed changes
        // are sent.
        transitionManager.OpenRoomSettings();

        (bool finish, bool confirm) response = (false, false);
        var curProperty = string.IsNullOrEmpty(internalRoom.RoomInfo.CustomProperties) ? DrawGameRoomCustomProperties.GetDefault() : JsonConvert.DeserializeObject<DrawGameRoomCustomProperties>(internalRoom.RoomInfo.CustomProperties);
        var curPublic = !internalRoom.RoomInfo.IsPrivate;
        int curCapacity = (int)internalRoom.RoomInfo.MaxPlayers;

        var isOwner = NetworkManager.AmIOwner();
        var newIsPublic = curPublic;
        var newConfirmedProperty = curProperty;
        // The callback's third value is discarded, so this flow can only change privacy and the
        // custom properties.
        roomSettingsView.SyncSettings(true, isOwner, curPublic, curCapacity, curProperty, (confirm, isRoomPublic, _, p) =>
        {
            response = (true, confirm);
            newConfirmedProperty = p;
            newIsPublic = isRoomPublic;
        });

        while (!response.finish)
        {
            yield return null;
        }

        if (!response.confirm)
            yield break;

        if (isOwner)
        {
            circle.RequireCircle();
            // The panel's public flag is inverted into the room's private flag. The circle stays
            // up until the request coroutine finishes.
            yield return NetworkManager.ChangeRoomProperties(null, null, null, !newIsPublic, newConfirmedProperty, errorDialog: errorDialog);
            circle.ReleaseCircle();
        }
    }

    IEnumerator TryLeaveRoom()
    {
        circle.RequireCircle();
        // Clearing the clipboard on leave prevents a stale invite with this room's ID from being
        // pasted later.
        GUIUtility.systemCopyBuffer = null;
        yield return NetworkManager.LeaveRoom(errorDialog: errorDialog);
        circle.ReleaseCircle();
    }

    IEnumerator TryReadyRoom()
    {
        // The circle is held across both requests, and it is still released when no local player
        // info is found.
        circle.RequireCircle();

        if (NetworkManager.TryGetMyPlayerInfo(out var info))
        {
            // Flips the ready bit. The new mask is written as player properties first, and then
            // the matching ready or cancel command is sent to the server.
            var mask = (UserSharedBooleanMask)info.CustomPlayerStatus;
            if (mask[UserSharedBooleanType.IsReady])
            {
                mask[UserSharedBooleanType.IsReady] = false;
                yield return NetworkManager.ChangePlayerProperties(mask);
                yield return NetworkManager.SendToServer(NetworkCommand.PlayerCancelReady.Get(), 5, errorDialog);
            }
            else
            {
                mask[UserSharedBooleanType.IsReady] = true;
                yield return NetworkManager.ChangePlayerProperties(mask);
                yield return NetworkManager.SendToServer(NetworkCommand.PlayerReady.Get(), 5, errorDialog);
            }
        }

        circle.ReleaseCircle();
    }

    public IEnumerator TryKickPlayerOutOfRoom(string playerID)
    {
        yield return NetworkManager.KickOutRoom(playerID);
    }

    public override IEnumerator OnMyStateChanged(GameStateJson state)
    {
        // PrepareTick shows the countdown from the server's start time for the total tick time.
        // Any other stage resets a prepare clock that is still running.
        if (state.Stage == GameStateJson.GameState.PrepareTick)
        {
            timingClock.Show("ready_game", "准备开始游戏", state.StartUTC, state.TotalTickTime);
            if (!Application.isEditor)
            {
                // Outside the editor, only the owner's client sends an analytics event with the
                // dictionary name, paint time and player count. The pooled dictionary is returned
                // after use, and any exception is swallowed so it cannot interrupt the state
                // change.
                try
                {
                    if (NetworkManager.AmIOwner() && NetworkManager.TryGetCurrentRoom(out var room))
                    {
                        if (room != null && room.RoomInfo != null)
                        {
                            var property = JsonConvert.DeserializeObject<DrawGameRoomCustomProperties>(room.RoomInfo.CustomProperties);
                            var dict = UnityEngine.Pool.CollectionPool<Dictionary<string, string>, KeyValuePair<string, string>>.Get();
                            dict["dict"] = property.dictName;
                            dict["time"] = property.paintTime.ToString();
                            dict["player"] = room.RoomInfo.PlayerList.Count.ToString();
                            Umeng.Analytics.Event("1", dict);
                            UnityEngine.Pool.CollectionPool<Dictionary<string, string>, KeyValuePair<string, string>>.Release(dict);
                        }
                    }
                }
                catch { }
            }
        }
        else
        {
            if(timingClock.timingUsage == "ready_game")
            {
                // 状态被打断，需要重置旋转角度
                Debug.Log("准备阶段被打断");
                timingClock.Show("ready_game", "准备开始游戏", NetworkManager.GetCurrentServerUTC(), 0);
            }
        }

        yield break;
    }
}
