// Stand-in for the MGOBE room service and the game server behind it: TCP on 127.0.0.1, one JSON object per line
// (requests {Id, Op, ...} -> {Id, Code, Data}; broadcasts {Bst, Data}). Error codes are those of src/Resources/error_codes.txt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

sealed class Player
{
    public string Id, Name, CustomProfile;
    public ulong CustomPlayerStatus;
    public int CommonNetworkState; // 0 online, 1 offline (client enum NetworkState)
}

sealed class RoomData
{
    public string Id, Name, Type, Owner, CustomProperties;
    public List<Player> PlayerList = new();
    public uint MaxPlayers;
    public bool IsPrivate, IsForbidJoin;
    [JsonIgnore] public Dictionary<string, string[]> Paints = new();
}

sealed class Conn
{
    public TcpClient Tcp;
    public StreamWriter Writer;
    public string PlayerId;
}

sealed class MgobeService : IDisposable
{
    const int NotConnected = 5, WrongGame = 6, BadRequest = 4, NoRoom = 10, Full = 11, Forbidden = 12, AlreadyIn = 13, NotIn = 14, OwnerOnly = 15, NoPlayer = 16;
    public readonly int Port;
    readonly string gameId, secretKey;
    readonly TcpListener listener;
    readonly object gate = new();
    readonly Dictionary<string, Conn> online = new();
    readonly List<RoomData> rooms = new();
    readonly Dictionary<string, RoomData> roomOf = new();
    readonly List<(Conn, string)> outbox = new();
    // "<player> <command json>" of each command the game server got
    public readonly System.Collections.Concurrent.ConcurrentQueue<string> Commands = new();

    public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    // serves the one game of that id and key
    public MgobeService(int port, string gameId, string secretKey)
    {
        (this.gameId, this.secretKey) = (gameId, secretKey);
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        new Thread(Accept) { IsBackground = true }.Start();
    }

    public void Dispose()
    {
        listener.Stop();
        lock (gate) foreach (var c in online.Values.ToList()) c.Tcp.Close();
    }

    public void Drop(string playerId)
    {
        lock (gate) if (online.TryGetValue(playerId, out var c)) c.Tcp.Close();
    }

    void Accept()
    {
        try
        {
            while (true)
            {
                // no Nagle delay: a reply and the broadcasts after it leave together
                var c = new Conn { Tcp = listener.AcceptTcpClient() };
                c.Tcp.NoDelay = true;
                c.Writer = new StreamWriter(c.Tcp.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                new Thread(() => Serve(c)) { IsBackground = true }.Start();
            }
        }
        catch (Exception) { }
    }

    void Serve(Conn c)
    {
        try
        {
            var reader = new StreamReader(c.Tcp.GetStream(), Encoding.UTF8);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                var m = JObject.Parse(line);
                lock (gate)
                {
                    int code;
                    object data = null;
                    try { code = Handle(c, m, ref data); }
                    catch (Exception) { code = BadRequest; outbox.Clear(); }
                    // the reply goes before the broadcasts it caused
                    outbox.Insert(0, (c, JsonConvert.SerializeObject(new { Id = (int)m["Id"], Code = code, Data = code == 0 ? data : null })));
                    Flush();
                }
            }
        }
        catch (Exception) { }
        c.Tcp.Close();
        lock (gate)
        {
            if (c.PlayerId == null || online.GetValueOrDefault(c.PlayerId) != c) return;
            online.Remove(c.PlayerId);
            SetNetwork(c.PlayerId, 1);
            Flush();
        }
    }

    void Flush()
    {
        foreach (var (c, json) in outbox)
            try { c.Writer.WriteLine(json); }
            catch (Exception) { }
        outbox.Clear();
    }

    // queues a broadcast to the online players of the room, but `except`
    void Bst(RoomData room, string name, object data, string except = null, string extra = null)
    {
        var json = JsonConvert.SerializeObject(new { Bst = name, Data = data });
        foreach (var id in room.PlayerList.Select(p => p.Id).Append(extra))
            if (id != null && id != except && online.TryGetValue(id, out var c)) outbox.Add((c, json));
    }

    void SetNetwork(string playerId, int state)
    {
        if (!roomOf.TryGetValue(playerId, out var room)) return;
        var p = room.PlayerList.First(x => x.Id == playerId);
        if (p.CommonNetworkState == state) return;
        p.CommonNetworkState = state;
        Bst(room, "ChangePlayerNetworkStateBst", new { ChangePlayerId = playerId, NetworkState = state, RoomInfo = room }, playerId);
    }

    int Handle(Conn c, JObject m, ref object data)
    {
        var op = (string)m["Op"];
        if (op == "Login")
        {
            var id = (string)m["PlayerId"];
            if (string.IsNullOrEmpty(id)) return BadRequest;
            if ((string)m["GameId"] != gameId || (string)m["SecretKey"] != secretKey) return WrongGame;
            if (online.TryGetValue(id, out var old) && old != c)
            {
                // the newest login wins: the old connection is told and closed without going offline
                old.PlayerId = null;
                try { old.Writer.WriteLine("{\"Bst\":\"Replaced\"}"); old.Tcp.Client.Shutdown(SocketShutdown.Send); }
                catch (Exception) { }
            }
            c.PlayerId = id;
            online[id] = c;
            SetNetwork(id, 0);
            data = Now();
            return 0;
        }
        if (c.PlayerId == null) return NotConnected;
        var me = c.PlayerId;
        roomOf.TryGetValue(me, out var room);
        switch (op)
        {
            case "CreateRoom":
                if (room != null) return AlreadyIn;
                data = Create(me, m);
                return 0;
            case "JoinRoom":
                var target = rooms.Find(r => r.Id == (string)m["RoomId"]);
                if (room != null) { data = room; return room == target ? 0 : AlreadyIn; }
                if (target == null) return NoRoom;
                if (target.IsForbidJoin) return Forbidden;
                if (target.PlayerList.Count >= target.MaxPlayers) return Full;
                data = Join(me, target, m);
                return 0;
            case "MatchRoom":
                if (room != null) return AlreadyIn;
                var type = (string)m["Type"];
                var max = (uint)m["MaxPlayers"];
                var found = rooms.Find(r => r.Type == type && r.MaxPlayers == max && !r.IsPrivate && !r.IsForbidJoin && r.PlayerList.Count < max);
                data = found == null ? Create(me, m) : Join(me, found, m);
                return 0;
            case "GetMyRoom":
                data = room;
                return 0;
            case "GetRoomById":
                var byId = rooms.Find(r => r.Id == (string)m["RoomId"]);
                data = new { RoomInfo = byId };
                return byId == null ? NoRoom : 0;
            case "GetRoomList":
                var list = rooms.Where(r => r.Type == (string)m["Type"] && !r.IsPrivate).ToList();
                data = new { RoomList = list.Skip(10 * (int)m["Page"]).Take(10), Total = list.Count };
                return 0;
        }
        if (room == null) return NotIn;
        switch (op)
        {
            case "LeaveRoom":
                Remove(room, me);
                Bst(room, "LeaveRoomBst", new { LeavePlayerId = me, RoomInfo = room });
                data = room;
                return 0;
            case "RemovePlayer":
                var removed = (string)m["RemovePlayerId"];
                if (room.Owner != me) return OwnerOnly;
                if (removed == me) return BadRequest;
                if (room.PlayerList.All(p => p.Id != removed)) return NoPlayer;
                Remove(room, removed);
                Bst(room, "RemovePlayerBst", new { RemovePlayerId = removed, RoomInfo = room }, extra: removed);
                data = room;
                return 0;
            case "ChangeRoom":
                if (room.Owner != me) return OwnerOnly;
                var owner = (string)m["Owner"];
                if (owner != null && room.PlayerList.All(p => p.Id != owner)) return NoPlayer;
                room.Owner = owner ?? room.Owner;
                room.Name = (string)m["Name"] ?? room.Name;
                room.CustomProperties = (string)m["CustomProperties"] ?? room.CustomProperties;
                room.IsPrivate = (bool?)m["IsPrivate"] ?? room.IsPrivate;
                room.IsForbidJoin = (bool?)m["IsForbidJoin"] ?? room.IsForbidJoin;
                Bst(room, "ChangeRoomBst", new { RoomInfo = room });
                data = room;
                return 0;
            case "ChangeCustomPlayerStatus":
                var status = (ulong)m["Status"];
                room.PlayerList.First(p => p.Id == me).CustomPlayerStatus = status;
                Bst(room, "ChangeCustomPlayerStatusBst", new { CustomPlayerStatus = status, RoomInfo = room });
                data = room;
                return 0;
            case "SendToClient":
                Bst(room, "RecvFromClientBst", new { SendPlayerId = me, Msg = (string)m["Msg"] }, me);
                return 0;
            case "SendToGameSvr":
                GameServer(c, room, me, JObject.Parse((string)m["Data"]));
                return 0;
        }
        return BadRequest;
    }

    RoomData Create(string me, JObject m)
    {
        const string letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        string id;
        do id = new string(Enumerable.Range(0, 9).Select(_ => letters[Random.Shared.Next(letters.Length)]).ToArray());
        while (rooms.Exists(r => r.Id == id));
        var room = new RoomData
        {
            Id = id, Name = (string)m["Name"], Type = (string)m["Type"], Owner = me, MaxPlayers = (uint)m["MaxPlayers"],
            IsPrivate = (bool?)m["IsPrivate"] ?? false, CustomProperties = (string)m["CustomProperties"],
        };
        rooms.Add(room);
        return Join(me, room, m);
    }

    RoomData Join(string me, RoomData room, JObject m)
    {
        var p = m["Player"].ToObject<Player>();
        p.Id = me;
        p.CommonNetworkState = 0;
        room.PlayerList.Add(p);
        roomOf[me] = room;
        Bst(room, "JoinRoomBst", new { JoinPlayerId = me, RoomInfo = room }, me);
        return room;
    }

    void Remove(RoomData room, string playerId)
    {
        room.PlayerList.RemoveAll(p => p.Id == playerId);
        roomOf.Remove(playerId);
        if (room.PlayerList.Count == 0) rooms.Remove(room);
        else if (room.Owner == playerId) room.Owner = (room.PlayerList.Find(p => p.CommonNetworkState == 0) ?? room.PlayerList[0]).Id;
    }

    // game-server stand-in: the room stays at Stage Prepare (later stages come from the game's Test* hooks);
    // every command is acknowledged by the caller's reply, drawings are kept for FetchPaintCache
    void GameServer(Conn c, RoomData room, string me, JObject command)
    {
        var args = command["Args"];
        Commands.Enqueue(me + " " + command.ToString(Formatting.None));
        switch ((string)command["Command"])
        {
            case "GetCurrentStage":
                ToSender(c, room, State(room));
                break;
            case "PlayerSubmitPaint":
                var index = (int)args["index"];
                if (index == 0 || !room.Paints.ContainsKey(me)) room.Paints[me] = new string[(int)args["count"]];
                room.Paints[me][index] = (string)args["paint"];
                break;
            case "FetchPaintCache":
                var state = State(room);
                state["RewindingPaints"] = new JObject(args.Select(t => (string)t).Distinct().Select(id => new JProperty(id,
                    room.Paints.TryGetValue(id, out var chunks) && chunks.All(x => x != null)
                        ? JObject.FromObject(new { ConfirmState = 1, Paint = chunks })
                        : new JObject { ["ConfirmState"] = 0 })));
                ToSender(c, room, state);
                break;
        }
    }

    // Version = the leading number of the room type ("7;jielong" -> 7), i.e. the game version that made the room;
    // stamped with the server time at which it is sent, as GameStateController.Test stamps the states it injects
    static JObject State(RoomData room)
    {
        var now = Now();
        return new()
        {
            ["Stage"] = 0,
            ["Version"] = int.TryParse(new string(room.Type.TakeWhile(char.IsDigit).ToArray()), out var v) ? v : 0,
            ["StartServerUTC"] = now,
            ["CurrentServerUTC"] = now,
        };
    }

    void ToSender(Conn c, RoomData room, JObject state) =>
        outbox.Add((c, JsonConvert.SerializeObject(new { Bst = "RecvFromGameSvrBst", Data = new { RoomId = room.Id, Data = state.ToString(Formatting.None) } })));
}
