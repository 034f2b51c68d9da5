/*
 * Tests the lobby: creating rooms with settings, paging the room list, joining by tap, search,
 * random match, shared invites and refused joins. The host is driven through its interpreter, and
 * rooms belonging to others are made with Room, whose clients Game keeps until it is disposed.
 * Most checks read node texts, button states and log prompts. Some checks read a room back from
 * the server through another client, so they test what the host actually sent.
 */
using System.Linq;
using com.unity.mgobe;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;

public class LobbyTests
{
    // a room made by another player
    public static RoomInfo Room(Game g, string id, uint max = 8, string props = null, bool isPrivate = false)
    {
        var c = g.Player(id);
        // The room type is the public game mode. A null props value leaves the custom properties
        // to the server.
        return (RoomInfo)g.Call(cb => c.CreateRoom(Game.Me(id), "r", Constants.PublicGameMode, max, isPrivate, props, cb)).Data;
    }

    /// <summary>
    /// For example "id|默认|1/12|90秒": the room id, the dictionary name, players out of capacity, and
    /// the paint time.
    /// </summary>
    static string Node(Game g, int i) => string.Join("|", "roomNameText dictionaryNameText roomCapacityText roomTimerText".Split(' ').Select(t => g.Text($"roomListNodes{i}.{t}")));

    [Fact]
    public void J13_CreateRoomWithSettings()
    {
        using var g = new Game();
        g.ToRoomList();
        g.Do("roomListView.TryCreateRoom");
        // Tapping the background closes the settings without creating a room, which is checked
        // after a second of frames.
        g.Do("roomSettingsView.OnBackgroundClicked");
        Frames.RunFor(1);
        Assert.False(g.Active("roomSettingsView") || NetworkManager.TryGetCurrentRoom(out _));
        g.Do("roomListView.TryCreateRoom");
        // These taps must produce the values asserted below: capacity 12, dictionary 动物, paint
        // time 90, loop 3 and maxRound 6.
        foreach (var l in ("capacityNode.OnRightClicked capacityNode.OnRightClicked dictNode.OnRightClicked timeNode.OnRightClicked " +
            "roundNode.OnRightClicked roundNode.OnRightClicked jieLongNode.OnLeftClicked jieLongNode.OnLeftClicked").Split(' '))
            g.Do("roomSettingsView." + l);
        g.Do("roomSettingsView.isPrivate = true");
        // The later public setting wins, so the room is created with IsPrivate False.
        g.Do("roomSettingsView.isPublic = true");
        g.Do("roomSettingsView.OnConfirmClicked");
        g.Check(g.Until(() => g.Active("readyListView")));
        NetworkManager.TryGetCurrentRoom(out var r);
        var b = g.Player("b");
        // Reads the room back through another client, so the assertion checks what reached the
        // server.
        var info = ((GetRoomByRoomIdRsp)g.Call(cb => b.GetRoomById(r.RoomInfo.Id, cb)).Data).RoomInfo;
        Assert.Equal("12 False 7;jielong {\"dictName\":\"动物\",\"paintTime\":90,\"loop\":3,\"maxRound\":6}",
            $"{info.MaxPlayers} {info.IsPrivate} {info.Type} {info.CustomProperties}");
    }

    [Fact]
    public void J10_RoomListPages()
    {
        using var g = new Game();
        g.ToRoomList();
        var v = g.Get<RoomListView>("roomListView");
        // Stops automatic refresh while the rooms are made, so only explicit refreshes change the
        // page.
        v.autoRefreshTime = 1e6f;
        Assert.True(g.Get<TMPro.TMP_Text>("roomListView.emptyAlert").enabled);
        Assert.False(v.randomJoinButton.interactable || v.prevButton.interactable || v.nextButton.interactable);
        var props = JsonConvert.SerializeObject(new DrawGameRoomCustomProperties { dictName = "Default", paintTime = 90, loop = 1, maxRound = 8 });
        var rooms = Enumerable.Range(0, 11).Select(i => Room(g, "p" + i, 12, props)).ToList();
        g.Do("roomListView.TryToRefresh 0");
        g.Check(g.Until(() => v.nextButton.interactable));
        Assert.Equal($"{rooms[0].Id}|默认|1/12|90秒", Node(g, 0));
        Assert.False(g.Get<UnityEngine.UI.Image>("roomListNodes0.gamingMark").enabled || v.prevButton.interactable);
        // Page 1 shows only the eleventh room, so each page holds ten rooms.
        g.Do("roomListView.TryToRefresh 1");
        g.Check(g.Until(() => v.prevButton.interactable && !g.Active("roomListNodes1")));
        Assert.Equal(rooms[10].Id, g.Text("roomListNodes0.roomNameText"));
        Assert.False(v.nextButton.interactable);
        // Automatic refresh every 5 s is turned back on. Once the eleventh room's owner leaves,
        // ten rooms fit on one page and the previous button is disabled.
        v.autoRefreshTime = 5;
        g.Call(cb => g.Player("p10").LeaveRoom(cb));
        g.Check(g.Until(() => g.Active("roomListNodes9") && !v.prevButton.interactable, 8));
    }

    [Fact]
    public void J11_JoinByTap()
    {
        using var g = new Game();
        Room(g, "a");
        var r = Room(g, "c");
        g.ToRoomList();
        g.Call(cb => g.Player("a").LeaveRoom(cb));
        g.Do("roomListNodes0.OnSelfButtonClicked");
        // Tapping a's room after a has left gives 房间不存在, and the refreshed list keeps only c's
        // room.
        g.Check(g.Until(() => g.Active("errorDialog") && !g.Active("roomListNodes1")));
        Assert.Equal("房间不存在", g.Text("errorDialog.text"));
        g.Do("errorDialog.OnYesClicked");
        g.Do("roomListNodes0.OnSelfButtonClicked");
        g.Check(g.Until(() => g.Active("readyListView")));
        Assert.True(NetworkManager.TryGetCurrentRoom(out var now) && now.RoomInfo.Id == r.Id);
    }

    [Theory]
    [InlineData(4, false, "60秒|False|False", "已经满员")]
    [InlineData(2, true, "60秒|False|True", "正在游戏中")]
    [InlineData(0, true, "房间关闭中|True|False", "正在游戏中")]
    public void RoomNodeRefusesJoin(int players, bool forbid, string shown, string alert)
    {
        using var g = new Game();
        g.ToRoomList();
        // The room is built locally and never created on the server.
        var info = new RoomInfo { Id = "ABCDEFGHJ", MaxPlayers = 4, IsForbidJoin = forbid };
        info.PlayerList.AddRange(Enumerable.Range(0, players).Select(i => new PlayerInfo { Id = "p" + i }));
        // the list shows one room
        g.Get<GameObject>("roomListNodes0").SetActive(true);
        g.Get<RoomListNode>("roomListNodes0").SyncRoomInfo(info);
        Assert.Equal(shown, $"{g.Text("roomListNodes0.roomTimerText")}|{g.Get<UnityEngine.UI.Image>("roomListNodes0.disableCover").enabled}|{g.Get<UnityEngine.UI.Image>("roomListNodes0.gamingMark").enabled}");
        g.Do("roomListNodes0.OnSelfButtonClicked");
        Frames.RunFor(1);
        // The join is refused locally with the prompt, so no failed server join is logged.
        g.Check(g.Seen($"[提示] 不能加入{alert}的房间") && !g.Seen("加入房间失败"));
    }

    [Fact]
    public void J12_SearchFromClipboard()
    {
        using var g = new Game();
        var r = Room(g, "a", 8, null, true);
        g.ToRoomList();
        Frames.Step();
        // The id between [@ and @] is taken from the invite text and prefilled into the search
        // field.
        g.Do($"clipboard 房间号：[@{r.Id}@]，复制");
        g.Do("roomListView.OnSearchButtonClicked");
        Assert.Equal(r.Id, g.Get<TMPro.TMP_InputField>("searchRoomView.input").text);
        g.Do("searchRoomView.input = ");
        g.Check(g.Until(() => g.Shown("searchRoomView")));
        // An empty id is refused with a prompt.
        g.Do("searchRoomView.OnConfirm");
        Assert.True(g.Seen("[提示] 请输入正确的房间号"));
        g.Do("searchRoomView.OnCancelClick");
        g.Check(g.Until(() => !g.Active("searchRoomView")));
        g.Do("roomListView.OnSearchButtonClicked");
        g.Do("searchRoomView.input = " + r.Id);
        g.Check(g.Until(() => g.Shown("searchRoomView")));
        g.Do("searchRoomView.OnConfirm");
        g.Check(g.Until(() => g.Active("readyListView") && !g.Active("searchRoomView")));
    }

    [Theory]
    [InlineData("ABCDEFGHJ", "ABCDEFGHJ")]
    [InlineData("[@1234@]", "")]
    public void SearchPrefillFromClipboard(string clip, string id)
    {
        using var g = new Game();
        g.ToRoomList();
        Frames.Step();
        g.Do("clipboard " + clip);
        g.Do("roomListView.OnSearchButtonClicked");
        Assert.Equal(id, g.Get<TMPro.TMP_InputField>("searchRoomView.input").text);
    }

    [Fact]
    public void J14_RandomMatch()
    {
        using var g = new Game();
        // Rooms of capacity 4, 8 and 12, keyed by capacity. The log names the size that was
        // picked, and the joined room must be the one of that size.
        var rooms = new uint[] { 4, 8, 12 }.ToDictionary(n => n, n => Room(g, "p" + n, n).Id);
        g.ToRoomList();
        g.Do("roomListView.TryRandomStartGame");
        g.Check(g.Until(() => g.Active("readyListView")));
        NetworkManager.TryGetCurrentRoom(out var r);
        Assert.True(g.Seen($"大小为{r.RoomInfo.MaxPlayers}的") && rooms[r.RoomInfo.MaxPlayers] == r.RoomInfo.Id);
    }

    [Fact]
    public void J15_SharedInvite()
    {
        using var g = new Game();
        var r = Room(g, "a", 8, null, true);
        g.ToRoomList();
        // Unrelated clipboard text on focus brings up no dialog and stays in the clipboard.
        g.Do("clipboard 别的文字");
        g.Do("focus");
        Assert.Equal("别的文字", GUIUtility.systemCopyBuffer);
        // Both invite forms ask before joining, and the clipboard is emptied. Declining the first
        // leaves the list, and accepting the second joins.
        foreach (var (clip, yes) in new[] { ($"房间号：[@{r.Id}@]，复制", false), (r.Id, true) })
        {
            g.Do("clipboard " + clip);
            g.Do("focus");
            g.Check(g.Until(() => g.Active("errorDialog")));
            Assert.Equal("是否加入来自分享的房间？|", g.Text("errorDialog.text") + "|" + GUIUtility.systemCopyBuffer);
            g.Do(yes ? "errorDialog.OnYesClicked" : "errorDialog.OnNoClicked");
        }
        g.Check(g.Until(() => g.Active("readyListView")));
        Assert.Equal(2, g.Log.Count(l => l.Contains("分享的房间")));
    }

    [Fact]
    public void J16_AltTapAndBackToStartMenu()
    {
        using var g = new Game();
        Room(g, "a");
        g.ToRoomList();
        // With alt, tapping a node logs the room owner's player details.
        g.Do("alt roomListNodes0.OnSelfButtonClicked");
        g.Check(g.Logged("ID = a, Name = a, IsOnline = True, Owner = True"));
        g.Do("roomListView.QuitToStartMenu");
        // Going back to the start menu also leaves no current room.
        Assert.True(g.Active("startMenuView") && !g.Active("roomListView") && !NetworkManager.TryGetCurrentRoom(out _));
    }
}
