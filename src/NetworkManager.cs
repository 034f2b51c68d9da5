/*
 * Holds one MgobeClient and a cached copy of the current room, and turns the client's callback API
 * into coroutines. Initialize must run first: it hooks every client broadcast so the cached room
 * is refreshed and the matching public event raised, then connects until it succeeds. Requests go
 * through Call, which waits for a reply or times out, and Succeeded, which logs and can show an
 * error dialog; successful replies replace the cached room. Server time is estimated from the time
 * returned on connecting plus elapsed real time, and disconnections start delayed reconnects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using com.unity.mgobe;
using Newtonsoft.Json;
using UnityEngine;
using Debug = UnityEngine.Debug;

// 游戏对MGOBE的封装：连接与重连、房间、玩家状态、与游戏服务器及其他玩家的消息。事件都在主线程触发
public static class NetworkManager
{
    // 等待服务器回复的秒数（真实时间）
    const double timeoutSeconds = 10;
    /// <summary>
    /// Real-time delay before each reconnect attempt, applied again after every failed attempt.
    /// </summary>
    const double reconnectSeconds = 2;

    static MgobeClient client;
    static Room currentRoom;
    /// <summary>
    /// Server time at the last sync, paired with the realtimeSinceStartup value taken at that
    /// moment; SyncServerTime sets both together.
    /// </summary>
    static DateTime serverTimeBase = DateTime.UtcNow;
    static double localTimeBase;

    public static string MyPlayerId { get; private set; }

    public static event Action<JoinRoomBst> onJoinRoom;
    public static event Action<LeaveRoomBst> onLeaveRoom;
    public static event Action<RemovePlayerBst> onPlayerBeenKickedOut;
    public static event Action<ChangeRoomBst> onRoomPropertyChanged;
    public static event Action<ChangeCustomPlayerStatusBst> onPlayerCustomStatusChanged;
    public static event Action<ChangePlayerNetworkStateBst> onPlayerNetworkStatusChanged;
    public static event Action<RecvFromGameSvrBst> onMessageFromServer;
    public static event Action<RecvFromClientBst> onMessageFromOtherPlayer;
    public static event Action<bool> onMyConnectionStatusChanged;

    public static bool TryGetCurrentRoom(out Room room)
    {
        room = currentRoom;
        return room != null;
    }

    public static bool IsMe(string playerId) => playerId != null && playerId == MyPlayerId;

    public static bool IsMe(PlayerInfo player) => IsMe(player?.Id);

    /// <summary>
    /// False when not in a room; otherwise compares the room owner's id with MyPlayerId.
    /// </summary>
    public static bool AmIOwner() => currentRoom != null && IsMe(currentRoom.RoomInfo.Owner);

    public static bool TryGetMyPlayerInfo(out PlayerInfo info)
    {
        info = null;
        if (currentRoom != null)
        {
            // Scans every listed player; false when there is no room or this player is not in it.
            foreach (var player in currentRoom.RoomInfo.PlayerList)
            {
                if (IsMe(player)) info = player;
            }
        }
        return info != null;
    }

    // 以引擎的时钟推算服务器时间
    public static void SyncServerTime(DateTime serverNow)
    {
        serverTimeBase = serverNow;
        localTimeBase = Time.realtimeSinceStartupAsDouble;
    }

    /// <summary>
    /// Adds real time elapsed since the last sync; synced at 5.0 s of realtime and read at 7.5 s,
    /// it returns the synced server time plus 2.5 s.
    /// </summary>
    public static DateTime GetCurrentServerUTC() => serverTimeBase.AddSeconds(Time.realtimeSinceStartupAsDouble - localTimeBase);

    static void SetRoom(RoomInfo info)
    {
        // A null info clears the cached room without raising any event.
        currentRoom = info == null ? null : new Room(info);
    }

    // 广播只更新当前所在的房间
    static void UpdateRoom(RoomInfo info)
    {
        // A null info, a different room id, or not being in a room at all leaves the cache as it
        // is.
        if (info != null && currentRoom != null && currentRoom.RoomInfo.Id == info.Id) SetRoom(info);
    }

    static void LeftRoom()
    {
        // The cache is cleared before onLeaveRoom fires, so handlers already see no current room;
        // the event is built from this player's id and the last known room info.
        var room = currentRoom;
        currentRoom = null;
        if (room != null)
        {
            onLeaveRoom?.Invoke(new LeaveRoomBst { LeavePlayerId = MyPlayerId, RoomInfo = room.RoomInfo });
        }
    }

    public static IEnumerator Initialize(string deviceId, string appId, string key, string url, ErrorDialog errorDialog)
    {
        MyPlayerId = deviceId;
        currentRoom = null;
        // The old client is disposed and replaced; a reconnect chain still running for it stops
        // because it compares its client with this field.
        client?.Dispose();
        client = new MgobeClient(url, deviceId, appId, key);
        client.OnDisconnected += OnDisconnected;
        client.OnJoinRoom += b => { UpdateRoom(b.RoomInfo); onJoinRoom?.Invoke(b); };
        // Listeners hear of a departure before the cached room is refreshed; the other broadcasts
        // refresh first.
        client.OnLeaveRoom += b => { onLeaveRoom?.Invoke(b); UpdateRoom(b.RoomInfo); };
        client.OnRemovePlayer += b =>
        {
            // When this player is the one removed, the room is not refreshed; after the event,
            // LeftRoom drops the cache and raises onLeaveRoom.
            if (!IsMe(b.RemovePlayerId)) UpdateRoom(b.RoomInfo);
            onPlayerBeenKickedOut?.Invoke(b);
            if (IsMe(b.RemovePlayerId)) LeftRoom();
        };
        client.OnChangeRoom += b => { UpdateRoom(b.RoomInfo); onRoomPropertyChanged?.Invoke(b); };
        client.OnChangeCustomPlayerStatus += b => { UpdateRoom(b.RoomInfo); onPlayerCustomStatusChanged?.Invoke(b); };
        client.OnChangePlayerNetworkState += b => { UpdateRoom(b.RoomInfo); onPlayerNetworkStatusChanged?.Invoke(b); };
        client.OnRecvFromGameSvr += b => onMessageFromServer?.Invoke(b);
        client.OnRecvFromClient += b => onMessageFromOtherPlayer?.Invoke(b);

        while (true)
        {
            ResponseEvent result = null;
            yield return Call(cb => client.Connect(cb), r => result = r);
            // Call always delivers a response, code 2 on timeout, so result is set here.
            if (result.Code == 0)
            {
                // The connect reply carries server time as milliseconds since the Unix epoch.
                SyncServerTime(DateTime.UnixEpoch.AddMilliseconds((long)result.Data));
                Debug.Log($"已连接服务器 {url}");
                yield break;
            }
            Debug.LogWarning($"连接服务器失败，错误码{result.Code}");
            var retry = false;
            // The loop ends only on a successful connect: each failure shows the dialog and waits
            // frame by frame for its retry button.
            errorDialog.Show(ErrorCodeMessages.GetErrorMessage(result.Code), "重试", null, _ => retry = true);
            while (!retry)
            {
                yield return null;
            }
        }
    }

    static void OnDisconnected()
    {
        Debug.LogWarning("与服务器断开连接");
        onMyConnectionStatusChanged?.Invoke(false);
        // 同一账号在别处登录时不再重连
        if (!client.Replaced) Reconnect(client);
    }

    // 隔一段游戏时间重连（逐帧Post等待），成功后同步房间
    static void Reconnect(MgobeClient c)
    {
        var due = Time.realtimeSinceStartupAsDouble + reconnectSeconds;
        // The current synchronization context is captured so Wait can repost itself on it each
        // time until due passes.
        var context = SynchronizationContext.Current;
        void Wait(object _)
        {
            // A client replaced by Initialize drops this reconnect chain.
            if (c != client) return;
            if (Time.realtimeSinceStartupAsDouble < due)
            {
                context.Post(Wait, null);
                return;
            }
            c.Connect(r =>
            {
                if (r.Code != 0)
                {
                    // A failed attempt schedules another after a fresh delay, with no limit on
                    // attempts.
                    Reconnect(c);
                    return;
                }
                SyncServerTime(DateTime.UnixEpoch.AddMilliseconds((long)r.Data));
                c.GetMyRoom(m =>
                {
                    if (m.Code == 0)
                    {
                        // Code 0 without room data means this player is no longer in a room; a
                        // failing GetMyRoom keeps the cached room, and the connected event fires
                        // either way.
                        if (m.Data is RoomInfo info) SetRoom(info);
                        else LeftRoom();
                    }
                    Debug.Log("重新连接服务器");
                    onMyConnectionStatusChanged?.Invoke(true);
                });
            });
        }
        context.Post(Wait, null);
    }

    // 等待回复，超时则为错误码2
    static IEnumerator Call(Action<Action<ResponseEvent>> send, Action<ResponseEvent> done)
    {
        ResponseEvent result = null;
        // Without a client nothing is sent and code 5 is delivered without waiting a frame.
        if (client == null) result = new ResponseEvent { Code = 5 };
        else send(r => result = r);
        var watch = Stopwatch.StartNew();
        // Polls once per frame against a Stopwatch, so timeScale has no effect; a reply arriving
        // after the timeout is ignored.
        while (result == null && watch.Elapsed.TotalSeconds < timeoutSeconds)
        {
            yield return null;
        }
        done(result ?? new ResponseEvent { Code = 2 });
    }

    static bool Succeeded(ResponseEvent r, ErrorDialog errorDialog, string action)
    {
        // The dialog is optional: background requests pass null and only log their failures.
        if (r.Code == 0) return true;
        Debug.LogWarning($"{action}失败，错误码{r.Code}");
        if (errorDialog != null)
        {
            errorDialog.Show(ErrorCodeMessages.GetErrorMessage(r.Code), "确定", null);
        }
        return false;
    }

    static PlayerInfo Me(string name, string profile, UserSharedBooleanMask mask) =>
        new PlayerInfo { Name = name, CustomProfile = profile, CustomPlayerStatus = mask };

    public static IEnumerator CreateRoom(string playerName, string profile, UserSharedBooleanMask mask, string roomName, string roomType,
        uint maxPlayers, bool isPrivate, DrawGameRoomCustomProperties properties, ErrorDialog errorDialog)
    {
        // Custom properties are sent as JSON; the cached room is set only on success.
        yield return Call(cb => client.CreateRoom(Me(playerName, profile, mask), roomName, roomType, maxPlayers, isPrivate, JsonConvert.SerializeObject(properties), cb),
            r =>
            {
                if (Succeeded(r, errorDialog, "创建房间")) SetRoom(r.Data as RoomInfo);
            });
    }

    public static IEnumerator JoinRoom(string playerName, string profile, UserSharedBooleanMask mask, string roomID, ErrorDialog errorDialog, Action onSucceed)
    {
        yield return Call(cb => client.JoinRoom(roomID, Me(playerName, profile, mask), cb), r =>
        {
            if (!Succeeded(r, errorDialog, "加入房间")) return;
            SetRoom(r.Data as RoomInfo);
            // onSucceed runs only after the cached room has been set.
            onSucceed?.Invoke();
        });
    }

    // 匹配一个该类型与人数的公开房间，没有则创建
    public static IEnumerator MatchAndJoinRandomRoom(string playerName, string profile, UserSharedBooleanMask mask, string roomType, uint maxPlayers, ErrorDialog errorDialog)
    {
        var properties = JsonConvert.SerializeObject(DrawGameRoomCustomProperties.GetDefault());
        // Passes the current UTC ticks as a string and the default custom properties.
        yield return Call(cb => client.MatchRoom(Me(playerName, profile, mask), DateTime.UtcNow.Ticks.ToString(), roomType, maxPlayers, properties, cb), r =>
        {
            if (Succeeded(r, errorDialog, "匹配房间")) SetRoom(r.Data as RoomInfo);
        });
    }

    public static IEnumerator LeaveRoom(ErrorDialog errorDialog = null)
    {
        // Because of short-circuiting, code 14 never reaches Succeeded, so it shows no dialog.
        yield return Call(cb => client.LeaveRoom(cb), r =>
        {
            // 服务器认为已不在房间中时同样视为离开
            if (r.Code == 14 || Succeeded(r, errorDialog, "离开房间")) LeftRoom();
        });
    }

    // 上次所在的房间，同时作为当前房间
    public static IEnumerator GetMyPreviousRoom(Action<RoomInfo> callback)
    {
        yield return Call(cb => client.GetMyRoom(cb), r =>
        {
            // Errors are only logged; on failure or when not in a room the callback gets null and
            // the cached room is kept.
            var info = Succeeded(r, null, "获取所在房间") ? r.Data as RoomInfo : null;
            if (info != null) SetRoom(info);
            callback(info);
        });
    }

    // 按页（每页10个）获取该类型的公开房间，maxCount[0] 为总数
    public static IEnumerator GetAllRooms(string roomType, int page, List<RoomInfo> buffer, List<int> maxCount)
    {
        yield return Call(cb => client.GetRoomList(roomType, page, cb), r =>
        {
            // Both lists are cleared first, so after a failure buffer is empty and maxCount has no
            // element; check maxCount.Count before reading its first entry.
            buffer.Clear();
            maxCount.Clear();
            if (Succeeded(r, null, "获取房间列表"))
            {
                var list = (RoomListRsp)r.Data;
                buffer.AddRange(list.RoomList);
                maxCount.Add(list.Total);
            }
        });
    }

    // 为 null 的参数保持不变
    public static IEnumerator ChangeRoomProperties(string roomName = null, string ownerID = null, bool? isForbidJoin = null, bool? isPrivate = null,
        DrawGameRoomCustomProperties customProperties = null, ErrorDialog errorDialog = null)
    {
        var change = new ChangeRoomReq
        {
            Name = roomName,
            Owner = ownerID,
            IsForbidJoin = isForbidJoin,
            IsPrivate = isPrivate,
            CustomProperties = customProperties == null ? null : JsonConvert.SerializeObject(customProperties),
        };
        yield return Call(cb => client.ChangeRoom(change, cb), r =>
        {
            if (Succeeded(r, errorDialog, "修改房间")) UpdateRoom(r.Data as RoomInfo);
        });
    }

    public static IEnumerator ChangePlayerProperties(UserSharedBooleanMask mask, bool skipIfUnchanged = false)
    {
        // Skipping needs a cached room that lists this player with an identical status; otherwise
        // the request is sent.
        if (skipIfUnchanged && TryGetMyPlayerInfo(out var me) && me.CustomPlayerStatus == mask)
        {
            yield break;
        }
        yield return Call(cb => client.ChangeCustomPlayerStatus(mask, cb), r =>
        {
            if (Succeeded(r, null, "修改玩家状态")) UpdateRoom(r.Data as RoomInfo);
        });
    }

    public static IEnumerator KickOutRoom(string playerID)
    {
        yield return Call(cb => client.RemovePlayer(playerID, cb), r =>
        {
            if (Succeeded(r, null, "踢出玩家")) UpdateRoom(r.Data as RoomInfo);
        });
    }

    // 发送指令给游戏服务器，失败时重试 retryTimes 次（不在房间中则不重试）
    public static IEnumerator SendToServer(string message, int retryTimes = 0, ErrorDialog sender = null, Action<ResponseEvent> onSucceed = null, float delay = 0f)
    {
        if (delay > 0)
        {
            yield return new WaitForSecondsRealtime(delay);
        }
        ResponseEvent result = null;
        // retryTimes 2 means up to three sends with a one-second real-time pause before the second
        // and third, and each send may wait the full timeout.
        for (var i = 0; i <= retryTimes; i++)
        {
            if (i > 0)
            {
                yield return new WaitForSecondsRealtime(1);
            }
            yield return Call(cb => client.SendToGameSvr(message, cb), r => result = r);
            if (result.Code == 0)
            {
                onSucceed?.Invoke(result);
                yield break;
            }
            if (result.Code == 14) break;
        }
        // Reached only after the final failure: logs it and shows the dialog when sender is given;
        // onSucceed is not called.
        Succeeded(result, sender, "发送指令");
    }

    public static IEnumerator SendToOtherPlayers(string message)
    {
        // Failures are only logged, with no dialog and no retry.
        yield return Call(cb => client.SendToClient(message, cb), r => Succeeded(r, null, "发送消息"));
    }

}
