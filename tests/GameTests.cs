using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using com.m3839.sdk;
using com.unity.mgobe;
using IndieStudio.DrawingAndColoring.Logic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LeTai.TrueShadow;
using Unity.Collections;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class GameTests
{
    // A's room with other players in it (b by default); returns their clients
    static MgobeClient[] InRoom(Game g, params string[] names)
    {
        // CreateRoom leaves the host in its ready room, and the returned id is the room every
        // other client joins.
        var id = g.CreateRoom();
        // With no names, one player b joins. Each name is both the client's player id and, through
        // Game.Me, its display name.
        var cs = (names.Length == 0 ? new[] { "b" } : names).Select(p =>
        {
            var c = g.Player(p);
            g.Call(cb => c.JoinRoom(id, Game.Me(p), cb));
            return c;
        }).ToArray();
        // Waits until the host's own view of the room counts every joined player plus itself, so
        // two names give 3.
        g.Check(g.Until(() => NetworkManager.TryGetCurrentRoom(out var r) && r.RoomInfo.PlayerList.Count == cs.Length + 1));
        return cs;
    }

    /// <summary>
    /// Null when the host is in no room. J4 uses this to prove that a refused join left it outside
    /// any room.
    /// </summary>
    static string RoomId => NetworkManager.TryGetCurrentRoom(out var r) ? r.RoomInfo.Id : null;
    static string Me => NetworkManager.MyPlayerId;
    /// <summary>
    /// Matches substrings of the raw command text the server recorded, so expectations are written
    /// as JSON fragments with their quotes and escapes.
    /// </summary>
    static bool Sent(Game g, string text) => g.Server.Commands.Any(c => c.Contains(text));
    // a Test* hook a frame after the last one (a state stamped in the same frame counts as older), then frames until done
    static void Hook(Game g, string hook, Func<bool> done)
    {
        Frames.Step();
        g.Do("gameStateController." + hook);
        g.Check(g.Until(done));
    }

    // each line a texture got from the screenshot camera: points, colour, width, material
    static string Lines(Texture t) => string.Join("|", ((RenderTexture)t).renderedLines.Select(l =>
        $"{string.Join(";", l.positions.Select(p => $"{p.x},{p.y},{p.z}"))} {l.color.r},{l.color.g},{l.color.b},{l.color.a} {l.width} {l.material?.name}").Order());
    /// <summary>
    /// One line in the Lines format: three points from (-2,-2,0) to (2,-2,0), opaque black, width
    /// 0.1, material pen. The controller's default drawing renders to this.
    /// </summary>
    const string DefaultPaint = "-2,-2,0;0,2,0;2,-2,0 0,0,0,1 0.1 pen";

    // a texture's first pixel: white where the fallback sprite was drawn, clear under lines only
    static Color Pixel(Texture t)
    {
        // ReadPixels copies from the active render texture, so the texture is made active for the
        // read and the active one is cleared afterwards.
        RenderTexture.active = (RenderTexture)t;
        var x = new Texture2D(1, 1);
        x.ReadPixels(new Rect(0, 0, 1, 1), 0, 0);
        RenderTexture.active = null;
        return x.GetPixel(0, 0);
    }

    [Fact]
    public void J4_EnterLeaveAndVersion()
    {
        using var g = new Game();
        g.CreateRoom();
        g.Do("readyListView.OnBackButtonClicked");
        g.Check(g.Until(() => g.Active("roomListView") && !g.Active("readyListView")));
        // Another client creates each room with a type that begins with a version number. Version
        // 8 and version 6 are each refused with their own dialog text.
        foreach (var (v, text) in new[] { (8, "游戏已经更新，请更新后继续游戏。"), (6, "游戏房间版本号过老。") })
        {
            var b = g.Player("v" + v);
            var r = (RoomInfo)g.Call(cb => b.CreateRoom(Game.Me("b"), "r", v + ";jielong", 4, false, null, cb)).Data;
            g.Do("roomListView.OnSearchButtonClicked");
            g.Check(g.Until(() => g.Shown("searchRoomView")));
            g.Do("searchRoomView.input = " + r.Id);
            g.Do("searchRoomView.OnConfirm");
            g.Check(g.Until(() => g.Active("errorDialog")));
            Assert.Equal(text, g.Text("errorDialog.text"));
            Assert.Null(RoomId);
            // Both answers must bring back the room list without entering the room.
            g.Do(v == 8 ? "errorDialog.OnYesClicked" : "errorDialog.OnNoClicked");
            g.Check(g.Until(() => g.Active("roomListView") && !g.Active("readyListView")));
        }
        Assert.True(g.Seen("[OpenURL] https://www.3839.com/a/137599.htm"));
    }

    [Fact]
    public void J5_StatesSwitchViewsOlderIgnoredRewindPaintCached()
    {
        using var g = new Game();
        InRoom(g);
        var gsc = g.Get<GameStateController>("gameStateController");
        // Each hook moves the game to a stage. That stage's view must then be shown and the
        // background music must switch to the named track.
        foreach (var (hook, view, music) in new[] { ("TestPrepareTick", "readyListView", "Lobby"), ("TestChooseWord", "paintView", "Gaming"), ("TestRewind1", "rewindView", "Rewinding") })
        {
            Hook(g, hook, () => g.Shown(view));
            Assert.Equal(music, SoundController.CurrentMusic.ToString());
        }
        // states older than the kept one, as the server sends them: ignored, but a rewinding drawing is cached
        var now = (long)(NetworkManager.GetCurrentServerUTC() - DateTime.UnixEpoch).TotalMilliseconds;
        // Calls the private server handler through reflection, which bypasses the network.
        // Insert(1, …) puts the timestamps right after the opening brace, so {"Stage":"Choosing"}
        // becomes {"StartServerUTC":now-9000,"CurrentServerUTC":now,"Stage":"Choosing"}.
        void Old(string json) => typeof(GameStateController).GetMethod("OnMessageFromServer", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(gsc,
            new object[] { new RecvFromGameSvrBst { RoomId = RoomId, Data = json.Insert(1, $"\"StartServerUTC\":{now - 9000},\"CurrentServerUTC\":{now},") } });
        Old("{\"Stage\":\"Choosing\"}");
        g.Check(g.Logged("服务器时间戳太老了，因此无视"));
        // Half a second of frames gives the ignored Choosing state time to show the paint view if
        // it had been applied.
        Frames.RunFor(0.5f);
        Assert.False(g.Active("paintView"));
        // A Rewinding state is ignored as a stage, but b's drawing in it must still be parsed into
        // the cache.
        Old($"{{\"Stage\":\"Rewinding\",\"RewindingType\":\"Paint\",\"ThisPlayerID\":\"b\",\"Paint\":[\"{gsc.defaultPaintJson}\"]}}");
        g.Check(g.Logged("解析缓存中玩家=b的图像"));
        // another one arriving while b's drawing is still being restored
        Old($"{{\"Stage\":\"Rewinding\",\"RewindingType\":\"Paint\",\"ThisPlayerID\":\"c\",\"Paint\":[\"{gsc.defaultPaintJson}\"]}}");
        g.Check(g.Logged("解析缓存中玩家=c的图像"));
        Hook(g, "TestRate", () => g.Text("rewindChooseView.tipText") != "");
        Assert.Equal(DefaultPaint, Lines(g.Get<RewindChooseNode>("rewindChooseNodes1").rawImage.texture));
        // The closing ]} limits the fetch to the host alone, so b's drawing on rewindChooseNodes1
        // came from the cache and was never requested.
        Assert.True(Sent(g, $"\"FetchPaintCache\",\"Args\":[\"{Me}\"]}}"));
        Hook(g, "Test rankJson", () => g.Shown("rewardRankView"));
        // The music stays on the Rewinding track when the ranking view opens.
        Assert.Equal("Rewinding", SoundController.CurrentMusic.ToString());
    }

    [Fact]
    public void J6_ChatLines()
    {
        using var g = new Game();
        var b = InRoom(g)[0];
        // Each room event appends a line to the chat, so this waits for the newest line to match.
        bool Chat(string end) => g.Until(() => g.Text("chatView.content").EndsWith(end));
        g.Check(Chat("b 加入了房间。"));
        // The server drops b's connection, and the host must report b offline. Reconnecting the
        // same client must then report b online again.
        g.Server.DropConnection("b");
        g.Check(Chat("b 已经离线。"));
        g.Call(b.Connect);
        g.Check(Chat("b 重新上线了。"));
        g.Call(cb => b.SendToClient("你好", cb));
        g.Check(Chat("b：你好"));
        string got = null;
        b.OnRecvFromClient += e => got = e.Msg;
        // The filtered word is masked as ** both in the host's own chat line and in the text that
        // b receives.
        g.Do("chatView.input = 你这个笨蛋");
        g.Do("chatView.OnSendClicked");
        g.Check(Chat(UserInfo.userCustomName + "：你这个**") && g.Until(() => got == "你这个**"));
        g.Server.DropConnection(Me);
        g.Check(Chat("与服务器失去连接，请检查您的网络。") && g.Seen("[提示] 您已与服务器失去连接"));
        // Counts the state requests made before recovery, so the check below proves that a new
        // GetCurrentStage was sent after the connection came back.
        var syncs = g.Server.Commands.Count(c => c.Contains("GetCurrentStage"));
        g.Check(Chat("网络恢复，正在重新同步状态。") && g.Until(() => g.Server.Commands.Count(c => c.Contains("GetCurrentStage")) > syncs));
        g.Call(b.LeaveRoom);
        g.Check(Chat("b 离开了房间。"));
    }

    [Fact]
    public void J25_ChooseAWordOnce()
    {
        using var g = new Game();
        var b = InRoom(g)[0];
        Hook(g, "TestChooseWord", () => g.Shown("selectWordView"));
        Assert.Equal("苹果 长颈鹿 火锅", string.Join(" ", new[] { 0, 1, 2 }.Select(i => g.Text("selectWordView.buttonText" + i))));
        // The range 18 to 20 allows for the frames that passed since the hook.
        Assert.InRange(int.Parse(g.Text("selectWordView.timerText")), 18, 20);
        g.Do("selectWordView.OnChooseClicked 1");
        // A second tap after a choice must not send again: the only PlayerChooseWord recorded
        // carries index 1.
        g.Do("selectWordView.OnChooseClicked 2");
        g.Check(g.Until(() => g.Text("selectWordView.waitingView.text") == "正在等待：b" && Sent(g, "\"PlayerChooseWord\",\"Args\":1}")));
        // The WordChosen flag is read from b's view of the room, so it must have reached the
        // server as the host's player status.
        var mine = ((RoomInfo)g.Call(b.GetMyRoom).Data).PlayerList.First(p => p.Id == Me);
        Assert.True(((UserSharedBooleanMask)mine.CustomPlayerStatus)[UserSharedBooleanType.WordChosen]);
        Assert.Single(g.Server.Commands, c => c.Contains("PlayerChooseWord"));
    }

    [Fact]
    public void J26_PaintAndSubmitInChunks()
    {
        using var g = new Game();
        var b = InRoom(g)[0];
        Hook(g, "TestPaint", () => g.Shown("paintCanvas"));
        Assert.Equal($"房间编号 [ {RoomId} ]\n作画题目 [ 2/4 ]\n长颈鹿|来自\nb", g.Text("paintView.paintQuestionText") + "|" + g.Text("paintView.fromText"));
        Assert.InRange(int.Parse(g.Text("paintCanvas.timerText")), 88, 90);
        g.Do("paintCanvas.OnSubmitClicked");
        // An empty canvas is refused with a prompt.
        Assert.True(g.Seen("[提示] 画布还是空的，先画点什么吧！"));
        // two strokes fit in a chunk of 500 bytes, the third starts the next
        for (var k = 0; k < 3; k++) g.Do("draw " + string.Join(" ", Enumerable.Range(0, 25).Select(i => $"{i + 25 * k},{i % 5}")));
        g.Do("paintCanvas.OnSubmitClicked");
        g.Check(g.Until(() => Sent(g, "\"index\":1,\"count\":2")));
        string state = null;
        b.OnRecvFromGameSvr += e => state = e.Data;
        // b asks the server for the host's cached drawing. It must equal the chunks the paint view
        // builds locally, and each chunk's JSON must be 1 to 500 characters long.
        g.Call(cb => b.SendToGameSvr(NetworkCommand.FetchPaintCache.Get(new() { Me }), cb));
        g.Check(g.Until(() => state != null));
        var buf = new List<PaintData>();
        g.Get<PaintView>("paintView").CurrentPaintToData(buf, Allocator.Temp);
        Assert.All(buf, d => Assert.InRange(d.ToJson().Length, 1, 500));
        Assert.Equal(buf.Select(d => d.ToJson()), JsonConvert.DeserializeObject<GameStateJson>(state).RewindingPaints[Me].Paint);
        // time running out submits what is drawn
        Hook(g, "Test {\"Stage\":\"Painting\",\"TotalTickTime\":1,\"NowRound\":3,\"Question\":\"猫\"}", () => g.Text("paintCanvas.questionText") == "猫");
        g.Do("draw 0,0 1,1");
        g.Check(g.Until(() => Sent(g, "\"count\":1,\"paint\":\"[{\\\"m\\\":0,\\\"w\\\":\\\"0.1\\\",\\\"c\\\":\\\"0,0,0,1\\\",\\\"p\\\":\\\"0,0,0;1,1,0")));
        Assert.True(g.Seen("作画时间到，自动提交画作"));
    }

    [Fact]
    public void J27_AnswerThePreviousDrawing()
    {
        using var g = new Game();
        InRoom(g);
        Hook(g, "TestAnswer", () => g.Shown("answerView"));
        var v = g.Get<PaintAnswerView>("answerView");
        // The answer view's image must show the render texture it keeps, and that texture holds
        // the previous round's default drawing.
        Assert.Same(v.paintRT, v.paintImage.texture);
        Assert.Equal(DefaultPaint, Lines(v.paintRT));
        Assert.Equal("第3轮 词库 [ Default ]\nb 画的是什么？", g.Text("answerView.infoText"));
        g.Do("answerView.inputField = 斑马");
        g.Do("answerView.OnSubmitClicked");
        g.Check(g.Until(() => Sent(g, "\"PlayerSubmitAnswer\",\"Args\":\"斑马\"")));
    }

    [Fact]
    public void J28_RewindEntries()
    {
        using var g = new Game();
        InRoom(g);
        // The fourth hook is the host's Paint entry for round 4 of loop 2/2. It carries no
        // drawing, so node 3 shows the white fallback.
        var hooks = new[] { "TestRewind1", "TestRewind2", "TestRewind3",
            $"Test {{\"Stage\":\"Rewinding\",\"RewindingType\":\"Paint\",\"NowLoop\":2,\"TotalLoop\":2,\"NowRound\":4,\"ThisPlayerID\":\"{Me}\",\"Question\":\"猫\",\"ConfirmState\":\"NoValue\"}}" };
        // The lambda captures the loop variable. This works because Hook finishes waiting before i
        // changes.
        for (var i = 0; i < hooks.Length; i++) Hook(g, hooks[i], () => g.Active("rewindNodes" + i));
        var me = UserInfo.userCustomName;
        Assert.Equal($"第1轮\n{me}:选择了题目\n长颈鹿|第2轮\nb:猜测是\n斑马|第3轮\nb:画出了\n斑马|第4轮\n{me}:画出了\n猫|2/2",
            string.Join("|", Enumerable.Range(0, 4).Select(i => g.Text($"rewindNodes{i}.nameText") + ":" + g.Text($"rewindNodes{i}.contentText"))) + "|" + g.Text("rewindView.currentRoundText"));
        Assert.Equal(DefaultPaint, Lines(g.Get<RewindNode>("rewindNodes2").rawImage.texture));
        Assert.Equal(Color.white, Pixel(g.Get<RewindNode>("rewindNodes3").rawImage.texture));
        // Each of the four entries plays one popup sound.
        Assert.Equal(4, g.Log.Count(l => l == "[音效] RewindPopup"));
        // The list must end scrolled to the bottom.
        g.Check(g.Until(() => g.Get<RewindView>("rewindView").scrollRect.verticalNormalizedPosition == 0));
    }

    [Fact]
    public void J29_ChooseAndRewardDrawings()
    {
        using var g = new Game();
        var c = InRoom(g, "b", "c")[1];
        // c submits one red stroke with material index 1 before the rewind. Lines names that
        // material eraser, as index 0 is pen in DefaultPaint.
        g.Call(cb => c.SendToGameSvr(NetworkCommand.PlayerSubmitPaint.Get(0, 1, "[{\"m\":1,\"w\":\"0.2\",\"c\":\"1,0,0,1\",\"p\":\"1,1,0;3,3,0\"}]"), cb));
        Hook(g, "TestRewind3", () => g.Active("rewindNodes0"));
        Hook(g, "TestRate", () => g.Text("rewindChooseView.tipText") == "选出你最喜欢的一幅画");
        var n = g.Get<RewindChooseView>("rewindChooseView").nodes;
        // The fetch asks for the host's and c's drawings.
        Assert.True(Sent(g, $"\"FetchPaintCache\",\"Args\":[\"{Me}\",\"c\"]"));
        Assert.Equal(Color.white, Pixel(n[0].rawImage.texture));
        // Node 0 is the host's own drawing: it shows the fallback, is marked as yours and cannot
        // be picked. Node 1 can be picked.
        Assert.True(n[0].yoursText.enabled && !n[0].interactionButton.interactable && n[1].interactionButton.interactable);
        Assert.Equal(DefaultPaint, Lines(n[1].rawImage.texture));
        Assert.Equal("1,1,0;3,3,0 1,0,0,1 0.2 eraser", Lines(n[2].rawImage.texture));
        // Setting the button to true through the interpreter taps it, which votes for c and
        // highlights node 2.
        g.Do("rewindChooseNodes2.interactionButton = true");
        g.Check(g.Until(() => Sent(g, "\"PlayerRate\",\"Args\":\"c\"")));
        Assert.True(n[2].selectedShadow.enabled);
        // The owner's confirmation marks b's drawing on node 1 as rewarded.
        Hook(g, "TestOwnerConfirmJson", () => n[1].rewarded.enabled);
        Assert.Equal("最佳画作", g.Text("rewindChooseView.tipText"));
    }

    [Fact]
    public void J30_RankingWithALeftPlayer()
    {
        using var g = new Game();
        var b = InRoom(g)[0];
        Hook(g, "TestRate", () => g.Shown("rewindChooseView"));
        g.Call(b.LeaveRoom);
        g.Check(g.Until(() => NetworkManager.TryGetCurrentRoom(out var r) && r.RoomInfo.PlayerList.Count == 1));
        Hook(g, "Test rankJson", () => g.Shown("rewardRankView"));
        string Node(int i) => g.Text($"rewardRankNodes{i}.nameText") + " " + g.Text($"rewardRankNodes{i}.cupText");
        // The host has two cups. b, gone from the room, is shown as 未知玩家 with one cup, and no
        // third node is shown.
        Assert.Equal($"{UserInfo.userCustomName} x2|未知玩家 x1|False", Node(0) + "|" + Node(1) + "|" + g.Active("rewardRankNodes2"));
    }

    [Fact]
    public void J31_ReportAPlayer()
    {
        using var g = new Game(player: true);
        var gsc = g.Get<GameStateController>("gameStateController");
        // the licence check refuses; the start goes on past it
        g.Check(g.Until(() => g.Active("errorDialog")));
        // Starts private coroutines by name through reflection. The network is confirmed as
        // connected before the tick loop starts.
        void Run(string m) => gsc.StartCoroutine((IEnumerator)typeof(GameStateController).GetMethod(m, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(gsc, null));
        Run("InitHYKBSDK");
        Run("InitializeNetworkAndSDK");
        g.Check(g.Logged("已连接服务器"));
        Run("TickLogic");
        var b = g.Player("b");
        // b's profile carries hykbID hykb-b, which the report must name as its target.
        var room = (RoomInfo)g.Call(cb => b.CreateRoom(new PlayerInfo { Name = "b", CustomProfile = "{\"hykbID\":\"hykb-b\"}" }, "r", Constants.PublicGameMode, 4, false,
            JsonConvert.SerializeObject(DrawGameRoomCustomProperties.GetDefault()), cb)).Data;
        gsc.StartCoroutine(NetworkManager.JoinRoom(UserInfo.userCustomName, UserInfo.GetProperty(true), default, room.Id, null, null));
        g.Check(g.Until(() => g.Shown("readyListView")));
        Hook(g, "TestRewind3", () => g.Active("rewindNodes0"));
        g.Do("rewindNodes0.OnReportClicked");
        g.Check(g.Until(() => g.Shown("reportWindow")));
        var w = g.Get<ReportWindowView>("reportWindow");
        // The window opens titled with b, with only the first of the four toggles on and an empty
        // note.
        Assert.Equal("举报玩家\nb|True False False False|", g.Text("reportWindow.reportUserName") + "|" + string.Join(" ", w.allToggles.Select(t => t.isOn)) + "|" + w.inputField.text);
        // Turning on the third toggle adds its reason, so the saved note is the typed text
        // followed by both reasons, joined by " | ".
        g.Do("reportWindow.allToggles2 = true");
        g.Do("reportWindow.inputField = 乱画");
        g.Do("reportWindow.OnReportButtonClicked");
        var file = Path.Combine(g.Data, "reports.log");
        g.Check(g.Until(() => File.Exists(file) && !g.Active("reportWindow") && !g.Active("rewindNodes0.reportButton")));
        // Each report line is a prefix, a space and then JSON. Split(' ', 2) keeps the JSON whole
        // even though it contains spaces.
        var r = JObject.Parse(File.ReadAllText(file).Split(' ', 2)[1]);
        Assert.Equal($"{HykbPlatform.getUser().getUserId()} hykb-b {room.Id} 乱画 | 不适当的画作 | 辱骂他人", $"{r["playerId"]} {r["targetPlayerId"]} {r["roomId"]} {r["note"]}");
        // The decoded drawing starts with "P6", the header of a binary PPM image.
        Assert.StartsWith("P6", System.Text.Encoding.ASCII.GetString(Convert.FromBase64String((string)r["paint"])));
        // a second report within 20 s: the window closes, nothing is sent
        Hook(g, "TestRewind2", () => g.Active("rewindNodes1"));
        g.Do("rewindNodes1.OnReportClicked");
        g.Check(g.Until(() => g.Shown("reportWindow")));
        g.Do("reportWindow.OnReportButtonClicked");
        g.Check(g.Until(() => !g.Active("reportWindow")));
        Frames.RunFor(1);
        Assert.Equal(2, g.Log.Count(l => l == "[提示] 已向后台举报！"));
        // The prompt appears for both reports, but the log file still holds a single line.
        Assert.Single(File.ReadAllLines(file));
    }

    [Fact]
    public void PaintData_RoundTripThroughJson()
    {
        using var g = new Game();
        var pv = g.Get<PaintView>("paintView");
        var pen = g.Get<GameManager>("drawManager");
        pv.gameObject.SetActive(true);
        for (var k = 0; k < 4; k++)
        {
            (pen.penWidth, pen.penColor, pen.penMaterial) = (0.05f + k / 7f, new Color(k / 3f, 0.25f, 1 - k / 9f, 1), pv.lineMaterials[k % 2]);
            pen.DrawStroke(Enumerable.Range(0, 8).Select(i => new Vector3(i / 3f - k, i * k % 5 / 7f, k)).ToArray());
        }
        var rt = new RenderTexture(64, 64, 0);
        pv.screenShotCamera.targetTexture = rt;
        pv.screenShotCamera.Render();
        var drawn = Lines(rt);
        var buf = new List<PaintData>();
        pv.CurrentPaintToData(buf, Allocator.Persistent);
        // The four strokes pack into two data items.
        Assert.Equal(2, buf.Count);
        var back = buf.Select(d =>
        {
            var x = new PaintData();
            x.FromJson(d.ToJson(), Allocator.Persistent);
            return x;
        }).ToList();
        // The screen is cleared, and then the round-tripped data is restored into the same
        // texture. Draining the enumerator runs the restore synchronously, and the rendered lines
        // must match the originals.
        pen.CleanCurrentShapeScreen();
        for (var e = pv.RestoreDataIntoRTAsync(back, rt, true); e.MoveNext();) { }
        Assert.Equal(drawn, Lines(rt));
        var empty = new PaintData();
        empty.FromJson(null, Allocator.Persistent);
        // Null JSON gives empty data: zero lines and "[]".
        Assert.Equal("0 []", $"{empty.GetRequiredLineCount()} {empty.ToJson()}");
    }

    [Theory]
    [InlineData("64,-64", 188, 68)]
    [InlineData("1000,-1000", 247, 8)]
    public void J33_ColourPicker(string at, int x, int y)
    {
        using var g = new Game();
        InRoom(g);
        Hook(g, "TestPaint", () => g.Shown("paintCanvas"));
        var canvas = g.Get<Canvas>("colorPickerUI.colorPickerCanvas");
        g.Do("press " + at);
        // The picker canvas is shown only between the press and the release.
        Assert.True(canvas.enabled);
        g.Do("drag " + at);
        var c = new Color(x / 255f, y / 255f, 0.5f);
        Assert.Equal(c, GameManager.instance.penColor);
        Assert.Equal(c, g.Get<Image>("colorPickerUI.colorPicker").color);
        Assert.Equal(c, g.Get<Image>("colorPickerUI.colorPresenter").color);
        // The picker's shadow has the same colour at half alpha.
        Assert.Equal(c with { a = 0.5f }, g.Get<TrueShadow>("colorPickerUI.colorPicker").Color);
        g.Do("release");
        Assert.False(canvas.enabled);
    }
}
