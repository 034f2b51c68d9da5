using System.Linq;
using com.unity.mgobe;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class ReadyRoomTests
{
    static MgobeClient In(Game g, string who, string room, bool ready = false)
    {
        var c = g.Player(who);
        g.Call(cb => c.JoinRoom(room, Game.Me(who), cb));
        // The player status is a bit mask, so readiness is the single bit at the IsReady index of
        // UserSharedBooleanType.
        if (ready) g.Call(cb => c.ChangeCustomPlayerStatus(1UL << (int)UserSharedBooleanType.IsReady, cb));
        return c;
    }

    // another player's room that this one joins from the room list
    static MgobeClient Join(Game g, out string id)
    {
        var a = g.Player("a");
        // Client a creates a public room with room for eight players, and the room id is read from
        // the response data.
        id = ((RoomInfo)g.Call(cb => a.CreateRoom(Game.Me("a"), "r", Constants.PublicGameMode, 8, false, null, cb)).Data).Id;
        g.ToRoomList();
        g.Do("roomListView.TryJoinRoom " + id);
        // The join is done only once the ready list shows and the connection circle has turned
        // off.
        g.Check(g.Until(() => g.Active("readyListView") && !g.Get<ConnectionCircle>("connectionCircle").IsOn));
        return a;
    }

    static bool On(Game g, string name) => g.Get<Behaviour>(name).enabled;

    /// <summary>
    /// Null when the game's player is in no room.
    /// </summary>
    static Room Now => NetworkManager.TryGetCurrentRoom(out var r) ? r : null;

    [Fact]
    public void J17_RoomViewSeats()
    {
        using var g = new Game();
        var id = g.CreateRoom();
        Assert.False(g.Get<ReadyListView>("readyListView").IsReady);
        Assert.True(On(g, "readyListView.readyButtonShadow"));
        In(g, "b", id);
        // Dropping b's connection keeps b in the seat but marks the name as offline.
        g.Server.DropConnection("b");
        g.Check(g.Until(() => g.Text("headNodes1.nameText") == "[离线] b"));
        Assert.Equal($"房间号：{id}|随机词库|{UserInfo.userCustomName}", $"{g.Text("readyListView.roomIDText")}|{g.Text("readyListView.dictionaryText")}|{g.Text("headNodes0.nameText")}");
        // Builds one code per seat: "-" for a hidden seat, otherwise A for a visible body, O for
        // the owner icon, M for the player's own outline and ? for the unknown mark. The expected
        // "AOM,A,?,..." means seat 0 is the player's own owner seat, seat 1 is b, seats 2-7 are
        // empty and seats 8-11 are hidden.
        var seats = string.Join(",", Enumerable.Range(0, 12).Select(i => $"headNodes{i}").Select(n => !g.Active(n) ? "-"
            : (On(g, n + ".head.body") ? "A" : "") + (On(g, n + ".ownerIcon") ? "O" : "") + (On(g, n + ".outline") ? "M" : "") + (On(g, n + ".unknownMark") ? "?" : "")));
        Assert.Equal("AOM,A,?,?,?,?,?,?,-,-,-,-", seats);
    }

    [Fact]
    public void J18_ReadyAndCancel()
    {
        using var g = new Game();
        g.ToRoomList();
        g.Do("roomListView.TryCreateRoom");
        g.Do("roomSettingsView.OnConfirmClicked");
        g.Check(g.Until(() => g.Active("readyListView")));
        // a tap while the ready room fades in is not taken
        g.Do("readyListView.OnReadyButtonClicked");
        g.Check(g.Until(() => g.Shown("readyListView") && !g.Get<ConnectionCircle>("connectionCircle").IsOn));
        // The early tap sent nothing to the server.
        Assert.DoesNotContain(g.Server.Commands, c => c.Contains("\"PlayerReady\""));
        // Starts at 9, which is neither 0 nor 1, so the wait below only passes after b has
        // received a status event.
        ulong status = 9;
        In(g, "b", Now.RoomInfo.Id).OnChangeCustomPlayerStatus += e => status = e.CustomPlayerStatus;
        // The first click sets ready (status 1) and the second clears it (status 0). Each round
        // checks the button text, the status b sees, the command sent and the ready icon on seat
        // 0.
        foreach (var (text, cmd, ready) in new[] { ("准备就绪", "PlayerReady", 1UL), ("请准备", "PlayerCancelReady", 0UL) })
        {
            g.Do("readyListView.OnReadyButtonClicked");
            g.Check(g.Until(() => g.Text("readyListView.readyButtonText") == text && status == ready && g.Server.Commands.Any(c => c.Contains($"\"{cmd}\""))));
            Assert.Equal($"{ready == 1}", $"{g.Get<ReadyListView>("readyListView").IsReady}");
            Assert.Equal(ready == 1, On(g, "headNodes0.readyIcon"));
        }
    }

    [Fact]
    public void J19_OwnerKicks()
    {
        using var g = new Game();
        var id = g.CreateRoom();
        var b = In(g, "b", id);
        g.Check(g.Until(() => g.Text("headNodes1.nameText") == "b"));
        g.Do("readyListView.OnKickButtonClicked");
        var layout = g.Get<GridLayoutGroup>("readyListView.layout");
        // Kick mode shrinks the grid cells to 214x254 and shows the kick icon on other seats but
        // not on the player's own seat.
        g.Check(g.Until(() => layout.cellSize == new Vector2(214, 254) && On(g, "headNodes1.kickIcon") && !On(g, "headNodes0.kickIcon")));
        g.Do("headNodes1.OnClick");
        g.Check(g.Until(() => Now.RoomInfo.PlayerList.Count == 1 && g.Text("headNodes1.nameText") == ""));
        // b's own room query returns no room, so the kick took effect on the server and not only
        // in the view.
        Assert.Null(g.Call(b.GetMyRoom).Data);
    }

    [Fact]
    public void NonOwnerIsRefusedThenKicked()
    {
        using var g = new Game();
        var a = Join(g, out _);
        g.Do("readyListView.OnKickButtonClicked");
        g.Do("readyListView.OnSettingsButtonClicked");
        // A non-owner gets a tip for kicking, and the settings view opens with its tip text
        // showing.
        Assert.True(g.Seen("[提示] 只有房主才能踢人") && g.Active("roomSettingsView.tipText"));
        g.Do("roomSettingsView.timeNode.OnRightClicked");
        g.Do("roomSettingsView.OnConfirmClicked");
        Frames.RunFor(1);
        // The settings change never reaches the room: the view has closed, no failure is logged
        // and the custom properties are still null.
        Assert.False(g.Active("roomSettingsView") || g.Seen("修改房间失败") || Now.RoomInfo.CustomProperties != null);
        // The owner removes the game's player, which must send the view back to the room list with
        // the removal notice.
        g.Call(cb => a.RemovePlayer(NetworkManager.MyPlayerId, cb));
        g.Check(g.Until(() => g.Active("roomListView") && g.Seen("[提示] 您被移出了房间")));
    }

    [Fact]
    public void J20_OwnerChangesSettings()
    {
        using var g = new Game();
        var id = g.CreateRoom();
        ChangeRoomBst seen = null;
        In(g, "b", id).OnChangeRoom += e => seen = e;
        g.Do("readyListView.OnSettingsButtonClicked");
        // The owner sees neither the non-owner tip nor the capacity settings.
        Assert.False(g.Active("roomSettingsView.tipText") || g.Active("roomSettingsView.capacitySettings"));
        foreach (var n in "timeNode jieLongNode dictNode".Split(' ')) g.Do($"roomSettingsView.{n}.OnRightClicked");
        g.Do("roomSettingsView.OnConfirmClicked");
        g.Check(g.Until(() => seen != null && g.Text("readyListView.dictionaryText") == "动物"));
        // The other client receives the full custom properties as JSON, and the test checks the
        // exact key order and values after one right step on each of the three nodes.
        Assert.Equal("{\"dictName\":\"动物\",\"paintTime\":90,\"loop\":1,\"maxRound\":9}", seen.RoomInfo.CustomProperties);
    }

    [Fact]
    public void J21_J23_PlayerShareSheetAndOwnerEvent()
    {
        using var g = new Game(player: true);
        var host = g.Get<ChatView>("chatView");
        // Runs the network start directly, with chatView hosting the coroutines, because the
        // player-mode harness is not taken through the usual startup.
        host.StartCoroutine(NetworkManager.Initialize("me", DrawGameSettings.Setting.mgobeAPPID, DrawGameSettings.Setting.mgobeKey, "127.0.0.1:" + g.Server.MgobePort, null));
        g.Check(g.Logged("已连接服务器"));
        host.StartCoroutine(NetworkManager.CreateRoom("甲", "{}", default, "r", Constants.PublicGameMode, 8, false, DrawGameRoomCustomProperties.GetDefault(), null));
        g.Check(g.Until(() => Now != null));
        g.Get<ReadyListView>("readyListView").OnCopyClicked();
        // The share text carries the room id wrapped in "[@" and "@]".
        Assert.Contains($"[@{Now.RoomInfo.Id}@]", GUIUtility.systemCopyBuffer);
        Assert.True(g.Seen("[提示] 您也可以直接粘贴分享文本！"));
        // One MoveNext runs the state handler up to its first yield, which is far enough for the
        // event to be logged.
        g.Get<ReadyListView>("readyListView").OnMyStateChanged(new GameStateJson { Stage = GameStateJson.GameState.PrepareTick, TotalTickTime = 5 }).MoveNext();
        Assert.True(g.Seen("[Umeng] Event 1 dict=Default time=60 player=1"));
    }

    [Fact]
    public void J22_Leave()
    {
        using var g = new Game();
        var id = g.CreateRoom();
        LeaveRoomBst left = null;
        In(g, "b", id).OnLeaveRoom += e => left = e;
        g.Do("readyListView.OnBackButtonClicked");
        // b must see a leave event carrying the game player's own id.
        g.Check(g.Until(() => g.Active("roomListView") && !g.Active("readyListView") && left?.LeavePlayerId == NetworkManager.MyPlayerId));
    }

    [Fact]
    public void J23_PrepareTickCountdown()
    {
        using var g = new Game();
        g.CreateRoom();
        g.Do("gameStateController.TestPrepareTick");
        g.Check(g.Until(() => g.Active("timingClock")));
        Frames.RunFor(1);
        // One second into the countdown, the second line of the clock reads 4.
        Assert.Equal("准备开始游戏\n4", g.Text("timingClock.text"));
        g.Do("gameStateController.TestPrepare");
        // A switch to the prepare state interrupts the countdown and hides the clock.
        g.Check(g.Logged("准备阶段被打断"));
        Assert.False(g.Active("timingClock"));
    }

    [Fact]
    public void J24_NewOwnerAndAfk()
    {
        using var g = new Game();
        var a = Join(g, out var id);
        // a leaves, which makes the game's player the owner.
        g.Call(a.LeaveRoom);
        g.Check(g.Until(() => g.Seen("[提示] 您成为了房主！") && g.Text("chatView.content").Contains("a 离开了房间。")));
        foreach (var p in "bcd") In(g, p.ToString(), id, true);
        g.Server.DropConnection("b");
        // b, c and d were joined as ready, and b is now offline, so all three count.
        g.Check(g.Until(() => Now.RoomInfo.PlayerList.Count(p => p.IsReady() || !p.IsPlayerOnline()) == 3));
        Frames.RunFor(7);
        In(g, "e", id);
        Frames.RunFor(7);
        // After these 14 seconds the ownership transfer has not been logged yet.
        Assert.False(g.Seen("您的房主身份已被转移"));
        // Ownership passes to c and not to the offline b.
        g.Check(g.Until(() => Now.RoomInfo.Owner == "c" && g.Seen("[提示] 您的房主身份已被转移。")));
        Frames.RunFor(7);
        g.Do("chatView.input = 在");
        Frames.RunFor(7);
        // Typing in chat does not count as enough activity to keep the player in the room for
        // good: the player is still in it here but leaves later.
        Assert.True(g.Active("readyListView"));
        g.Check(g.Until(() => g.Active("roomListView") && g.Seen("[对话框] 由于您长时间未执行操作，已经自动退出了房间")));
    }

    [Theory]
    [InlineData(2, 2, false)]
    [InlineData(3, 1, false)]
    [InlineData(3, 3, true)]
    public void IdleWithoutAfk(int others, int ready, bool meReady)
    {
        using var g = new Game();
        var id = g.CreateRoom();
        // The first `ready` of the other players join already ready.
        for (var i = 0; i < others; i++) In(g, "p" + i, id, i < ready);
        if (meReady) g.Do("readyListView.OnReadyButtonClicked");
        g.Check(g.Until(() => Now.RoomInfo.PlayerList.Count(p => p.IsReady()) == ready + (meReady ? 1 : 0)));
        // With these ready counts, 15 seconds pass without any idle handover or exit.
        Frames.RunFor(15);
        Assert.True(NetworkManager.AmIOwner() && g.Active("readyListView"));
    }

    [Theory]
    [InlineData("OnLeftClicked", "4人|False|True")]
    [InlineData("OnRightClicked", "12人|True|False")]
    public void SettingsNodeStopsAtEnds(string click, string shown)
    {
        using var g = new Game();
        g.ToRoomList();
        g.Do("roomListView.TryCreateRoom");
        g.Check(g.Until(() => g.Shown("roomSettingsView")));
        var n = g.Get<RoomSettingsNode>("roomSettingsView.capacityNode");
        n.SetDataSourceAndIndex(new() { 4, 8, 12 }, 8);
        // Three clicks are more than the two steps the list allows, so the last click shows
        // whether the node stops at its end and disables that button.
        for (var i = 0; i < 3; i++) g.Do($"roomSettingsView.capacityNode.{click}");
        Assert.Equal(shown, $"{n.text.GetParsedText()}|{n.leftButton.interactable}|{n.rightButton.interactable}");
    }
}
