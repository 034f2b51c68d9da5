// Stand-in for the MGOBE client SDK (com.unity.mgobe): talks to stubs/Server over TCP loopback, one JSON object per line.
// API: var c = new MgobeClient("127.0.0.1:5701", playerId, gameId, secretKey); c.Connect(cb) logs in with the game id and key
// (Data = server time, Unix ms; code 6 for another game id or key). Each call ends in
// cb(ResponseEvent {Code: 0 or an error code, Data}); callbacks and events are Post()ed to the SynchronizationContext current
// when the client was made (inline if none). me = PlayerInfo {Name, CustomProfile, CustomPlayerStatus}.
//   CreateRoom(me, name, type, maxPlayers, isPrivate, customProperties), JoinRoom(id, me), MatchRoom(me, name, type, maxPlayers,
//   customProperties) (a public room of that type and size with room, else a new one), LeaveRoom(), GetMyRoom() (null if none),
//   ChangeRoom(ChangeRoomReq) and RemovePlayer(id) (owner only), ChangeCustomPlayerStatus(status): Data = the RoomInfo after it.
//   GetRoomById(id) -> GetRoomByRoomIdRsp; GetRoomList(type, page) -> RoomListRsp {RoomList: 10 public rooms, Total}.
//   SendToGameSvr(data) (ack; the game server answers by OnRecvFromGameSvr), SendToClient(msg) (to the room's other players).
// Events: On + broadcast name without "Bst"; OnDisconnected (pending calls end with code 1). Connect again to reconnect
// (same player id -> online again; the newest login of an id wins, an older client gets Replaced = true and is closed).
// Dispose() closes. Room.GetRoomDetail uses MgobeClient.Default (the first client not disposed).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace com.unity.mgobe
{
    public sealed class MgobeClient : IDisposable
    {
        public static MgobeClient Default;
        // another client logged in with the same player id; this one was closed
        public bool Replaced { get; private set; }

        public event Action OnDisconnected;
        public event Action<JoinRoomBst> OnJoinRoom;
        public event Action<LeaveRoomBst> OnLeaveRoom;
        public event Action<RemovePlayerBst> OnRemovePlayer;
        public event Action<ChangeRoomBst> OnChangeRoom;
        public event Action<ChangeCustomPlayerStatusBst> OnChangeCustomPlayerStatus;
        public event Action<ChangePlayerNetworkStateBst> OnChangePlayerNetworkState;
        public event Action<RecvFromGameSvrBst> OnRecvFromGameSvr;
        public event Action<RecvFromClientBst> OnRecvFromClient;

        readonly string host, playerId, gameId, secretKey;
        readonly int port;
        readonly SynchronizationContext context = SynchronizationContext.Current;
        readonly Dictionary<int, Action<int, JToken>> pending = new();
        TcpClient tcp;
        StreamWriter writer;
        int lastId;
        bool connected, disposed;

        public MgobeClient(string url, string playerId, string gameId, string secretKey)
        {
            (this.gameId, this.secretKey) = (gameId, secretKey);
            var colon = url.LastIndexOf(':');
            host = url[..colon];
            port = int.Parse(url[(colon + 1)..]);
            this.playerId = playerId;
            Default ??= this;
        }

        public void Connect(Action<ResponseEvent> cb)
        {
            var t = new TcpClient();
            t.ConnectAsync(host, port).ContinueWith(task =>
            {
                if (task.IsFaulted || disposed)
                {
                    t.Dispose();
                    Post(() => cb(new ResponseEvent { Code = 1 }));
                    return;
                }
                lock (pending)
                {
                    tcp = t;
                    writer = new StreamWriter(t.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                }
                new Thread(() => Read(t)) { IsBackground = true }.Start();
                Send("Login", new { PlayerId = playerId, GameId = gameId, SecretKey = secretKey }, (code, data) =>
                {
                    if (code == 0) connected = true;
                    else t.Close();
                    Post(() => cb(new ResponseEvent { Code = code, Data = code == 0 ? data.ToObject<long>() : null }));
                });
            });
        }

        public void CreateRoom(PlayerInfo me, string name, string type, uint maxPlayers, bool isPrivate, string customProperties, Action<ResponseEvent> cb) =>
            Call<RoomInfo>("CreateRoom", new { Player = me, Name = name, Type = type, MaxPlayers = maxPlayers, IsPrivate = isPrivate, CustomProperties = customProperties }, cb);
        public void JoinRoom(string roomId, PlayerInfo me, Action<ResponseEvent> cb) => Call<RoomInfo>("JoinRoom", new { RoomId = roomId, Player = me }, cb);
        public void MatchRoom(PlayerInfo me, string name, string type, uint maxPlayers, string customProperties, Action<ResponseEvent> cb) =>
            Call<RoomInfo>("MatchRoom", new { Player = me, Name = name, Type = type, MaxPlayers = maxPlayers, CustomProperties = customProperties }, cb);
        public void LeaveRoom(Action<ResponseEvent> cb) => Call<RoomInfo>("LeaveRoom", null, cb);
        public void GetMyRoom(Action<ResponseEvent> cb) => Call<RoomInfo>("GetMyRoom", null, cb);
        public void GetRoomById(string roomId, Action<ResponseEvent> cb) => Call<GetRoomByRoomIdRsp>("GetRoomById", new { RoomId = roomId }, cb);
        public void GetRoomList(string type, int page, Action<ResponseEvent> cb) => Call<RoomListRsp>("GetRoomList", new { Type = type, Page = page }, cb);
        public void ChangeRoom(ChangeRoomReq change, Action<ResponseEvent> cb) => Call<RoomInfo>("ChangeRoom", change, cb);
        public void ChangeCustomPlayerStatus(ulong status, Action<ResponseEvent> cb) => Call<RoomInfo>("ChangeCustomPlayerStatus", new { Status = status }, cb);
        public void RemovePlayer(string playerId, Action<ResponseEvent> cb) => Call<RoomInfo>("RemovePlayer", new { RemovePlayerId = playerId }, cb);
        public void SendToGameSvr(string data, Action<ResponseEvent> cb) => Call<object>("SendToGameSvr", new { Data = data }, cb);
        public void SendToClient(string msg, Action<ResponseEvent> cb) => Call<object>("SendToClient", new { Msg = msg }, cb);

        public void Dispose()
        {
            disposed = true;
            connected = false;
            lock (pending) tcp?.Close();
            if (Default == this) Default = null;
        }

        void Call<T>(string op, object args, Action<ResponseEvent> cb) =>
            Send(op, args, (code, data) =>
            {
                var r = new ResponseEvent { Code = code, Data = code == 0 && data != null && data.Type != JTokenType.Null ? data.ToObject<T>() : null };
                Post(() => cb?.Invoke(r));
            });

        // onReply runs on the reading thread
        void Send(string op, object args, Action<int, JToken> onReply)
        {
            var message = args == null ? new JObject() : JObject.FromObject(args);
            message["Op"] = op;
            lock (pending)
            {
                if (writer == null)
                {
                    onReply(5, null);
                    return;
                }
                message["Id"] = ++lastId;
                pending[lastId] = onReply;
                try { writer.WriteLine(message.ToString(Formatting.None)); }
                catch (IOException) { pending.Remove(lastId); onReply(1, null); }
            }
        }

        void Read(TcpClient t)
        {
            try
            {
                var reader = new StreamReader(t.GetStream(), Encoding.UTF8);
                string line;
                while ((line = reader.ReadLine()) != null) Dispatch(JObject.Parse(line));
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException) { }
            List<Action<int, JToken>> failed;
            bool wasConnected;
            lock (pending)
            {
                t.Close();
                if (tcp != t) return;
                tcp = null;
                writer = null;
                wasConnected = connected;
                connected = false;
                failed = new(pending.Values);
                pending.Clear();
            }
            foreach (var f in failed) f(1, null);
            if (wasConnected && !disposed) Post(() => OnDisconnected?.Invoke());
        }

        void Dispatch(JObject m)
        {
            var d = m["Data"];
            switch ((string)m["Bst"])
            {
                case null:
                    Action<int, JToken> reply;
                    lock (pending) pending.Remove((int)m["Id"], out reply);
                    reply?.Invoke((int)m["Code"], d);
                    break;
                case "Replaced": Replaced = true; break;
                case nameof(JoinRoomBst): Post(() => OnJoinRoom?.Invoke(d.ToObject<JoinRoomBst>())); break;
                case nameof(LeaveRoomBst): Post(() => OnLeaveRoom?.Invoke(d.ToObject<LeaveRoomBst>())); break;
                case nameof(RemovePlayerBst): Post(() => OnRemovePlayer?.Invoke(d.ToObject<RemovePlayerBst>())); break;
                case nameof(ChangeRoomBst): Post(() => OnChangeRoom?.Invoke(d.ToObject<ChangeRoomBst>())); break;
                case nameof(ChangeCustomPlayerStatusBst): Post(() => OnChangeCustomPlayerStatus?.Invoke(d.ToObject<ChangeCustomPlayerStatusBst>())); break;
                case nameof(ChangePlayerNetworkStateBst): Post(() => OnChangePlayerNetworkState?.Invoke(d.ToObject<ChangePlayerNetworkStateBst>())); break;
                case nameof(RecvFromGameSvrBst): Post(() => OnRecvFromGameSvr?.Invoke(d.ToObject<RecvFromGameSvrBst>())); break;
                case nameof(RecvFromClientBst): Post(() => OnRecvFromClient?.Invoke(d.ToObject<RecvFromClientBst>())); break;
            }
        }

        void Post(Action a)
        {
            if (context != null) context.Post(_ => a(), null);
            else a();
        }
    }
}
