/*
 * Startup tests: the privacy window and the notice on first and second runs, the licence dialog,
 * the prompt to rejoin a previous room, the ban check, and parsing of the word lists and notice.
 * Each test builds a Game harness, some with a data folder, player mode or server data, and then
 * waits on UI or log lines. The ban test calls private GameStateController coroutines by
 * reflection, so it can run startup steps one at a time.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using com.unity.mgobe;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;

public class StartTests
{
    [Fact]
    public void J1_FirstRunShowsPrivacyThenStartMenu()
    {
        string d;
        using (var g = new Game())
        {
            g.Check(g.Until(() => g.Active("firstPrivacyWindow")));
            g.ToStartMenu();
            Assert.True(g.Seen("[公告]") && g.Active("startMenuStartGameButton"));
            Assert.Equal(Application.version, g.Text("versionText"));
            // Keeps the data folder, so the second run starts from the state the first run saved.
            d = g.Data;
        }
        // second run, same data: no privacy window, notice already read
        using (var g = new Game(data: d))
        {
            // Waits for whichever screen comes first and then requires that it is the start menu.
            g.Check(g.Until(() => g.Active("startMenuStartGameButton") || g.Active("firstPrivacyWindow") || g.Active("broadcastWindow")));
            Assert.True(g.Active("startMenuStartGameButton"));
        }
    }

    [Fact]
    public void J2_LicenceRefusedAskedAgain()
    {
        using var g = new Game(player: true);
        g.Check(g.Logged("[对话框] 该游戏仅授权好游快爆APP独家发布"));
        g.Do("errorDialog.OnYesClicked");
        var t = Time.realtimeSinceStartupAsDouble;
        // Yes opens the download page and hides the dialog.
        Assert.True(g.Seen("[OpenURL] https://www.3839.com/a/") && !g.Active("errorDialog"));
        g.Check(g.Until(() => g.Active("errorDialog")));
        // The dialog comes back between 3 and 3.1 seconds later.
        Assert.InRange(Time.realtimeSinceStartupAsDouble - t, 3, 3.1);
        // typed lines reach no private method past the licence
        foreach (var m in new[] { "InitHYKBSDK", "InitializeNetworkAndSDK", "TickLogic" }) g.Do("gameStateController." + m);
        // Within the 3-unit wait given to Logged, no server connection appears.
        Assert.False(g.Logged("已连接服务器", 3));
        Assert.Equal("该游戏仅授权好游快爆APP独家发布，请前往好游快爆下载安装正版游戏。", g.Text("errorDialog.text"));
        Assert.False(g.Active("startMenuStartGameButton") || g.Active("firstPrivacyWindow") || g.Seen("已连接服务器"));
    }

    [Theory]
    [InlineData(7, "OnYesClicked")]
    [InlineData(7, "OnNoClicked")]
    [InlineData(6, null)]
    public void J3_PreviousRoom(int version, string tap)
    {
        using var g = new Game();
        // Skips the privacy window so startup goes straight on to check for a previous room.
        PlayerPrefs.SetInt("privacy_first", 1);
        // the game's own player, in a room before the game's first frame (callbacks inline: no frame runs meanwhile)
        var frames = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(null);
        using (var me = g.Client(SystemInfo.deviceUniqueIdentifier))
        {
            SynchronizationContext.SetSynchronizationContext(frames);
            // Connects, then creates a room whose mode string starts with the given version. Each
            // call waits up to 5 s for its callback and needs code 0.
            foreach (var call in new Action<Action<ResponseEvent>>[] { me.Connect, c => me.CreateRoom(Game.Me("A"), "r", version + ";jielong", 4, false, JsonConvert.SerializeObject(DrawGameRoomCustomProperties.GetDefault()), c) })
            {
                var done = new ManualResetEventSlim();
                var code = -1;
                call(r => { code = r.Code; done.Set(); });
                Assert.True(done.Wait(5000) && code == 0);
            }
        }
        // Version 7 brings up the rejoin dialog, and version 6 instead logs a version mismatch.
        g.Check(g.Until(() => g.Active("errorDialog") || g.Seen("游戏版本号不一致")));
        // frames paced as the host paces them from here on
        Frames.RealTime = true;
        if (tap != null) g.Do("errorDialog." + tap);
        g.ToStartMenu();
        Assert.Equal(tap != null, g.Seen("要返回上次所在的房间继续游戏吗？"));
        // Only Yes leaves the player in the old room, and the ready view then shows that room's
        // id.
        Assert.Equal(tap == "OnYesClicked", NetworkManager.TryGetCurrentRoom(out var room));
        if (room != null) g.Check(g.Until(() => g.Active("readyListView") && g.Text("readyListView.roomIDText") == "房间号：" + room.RoomInfo.Id, 5));
    }

    [Theory]
    [InlineData(true, "ban")]
    [InlineData(false, "ban")]
    [InlineData(true, "free")]
    [InlineData(true, "down")]
    [InlineData(false, "down")]
    public void J7_BanBehindLicence(bool atStart, string tcb)
    {
        var d = Directory.CreateTempSubdirectory("drawgame").FullName;
        // A fresh temporary folder becomes the data path before the harness is built.
        Application.persistentDataPath = d;
        using var g = new Game(true, d, $"{{\"bans\":{{\"{SystemInfo.deviceUniqueIdentifier}\":{(tcb == "ban" ? 4102444800000 : 1000)}}}}}");
        var gsc = g.Get<GameStateController>("gameStateController");
        var done = 0;
        // Runs either the named private coroutine or the given one, then counts its completion in
        // done.
        IEnumerator Run(string m, IEnumerator e = null)
        {
            yield return e ?? (IEnumerator)typeof(GameStateController).GetMethod(m, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(gsc, null);
            done++;
        }
        gsc.StartCoroutine(Run("InitHYKBSDK"));
        gsc.StartCoroutine(Run("InitializeNetworkAndSDK"));
        g.Check(g.Until(() => done == 2));
        gsc.StartCoroutine(NetworkManager.MatchAndJoinRandomRoom("A", "{}", default, Constants.PublicGameMode, 4, null));
        g.Check(g.Until(() => NetworkManager.TryGetCurrentRoom(out _)));
        var ok = typeof(GameStateController).GetField("checkBanOK", BindingFlags.NonPublic | BindingFlags.Instance);
        // At start the ban flag is cleared, so the result shows whether CheckBan sets it back.
        if (atStart) ok.SetValue(gsc, false);
        // Points the ban service URL at port 1 on the local host so that its requests fail.
        if (tcb == "down") JsonUtility.FromJsonOverwrite("{\"devTcbURL\":\"http://127.0.0.1:1\"}", DrawGameSettings.Setting);
        gsc.StartCoroutine(Run("CheckBan", atStart ? null : BanStateChecker.Check(g.Get<ErrorDialog>("errorDialog"))));
        g.Check(g.Until(() => done == 3, 60));
        // Three request log lines appear when the service is down, and none appear otherwise.
        Assert.Equal(tcb == "down" ? 3 : 0, g.Log.Count(l => l.Contains("TCB请求/GetBan")));
        Assert.Equal(tcb == "free", g.Seen("封号检查通过"));
        Assert.Equal(tcb == "ban", g.Seen("[对话框] 您的账号已被封停<br>解封日期为" + new DateTime(2100, 1, 1, 0, 0, 0, DateTimeKind.Utc).ToLocalTime().ToString(CultureInfo.CurrentCulture)));
        Assert.Equal(tcb != "ban", NetworkManager.TryGetCurrentRoom(out _));
        // The flag stays false only when a ban is found during the start check.
        Assert.Equal(tcb != "ban" || !atStart, ok.GetValue(gsc));
        g.Do("errorDialog.OnNoClicked");
        // Declining the dialog quits only for a banned device.
        Assert.Equal(tcb == "ban", Application.quitRequested);
    }

    [Theory]
    [InlineData("[3]三号公告", 3, "三号公告")]
    [InlineData("没有版本", 0, "没有版本")]
    [InlineData("[x]坏版本", 0, "[x]坏版本")]
    public void J8_WordListsAndNotice(string notice, int version, string text)
    {
        using var g = new Game(tcbData: JsonConvert.SerializeObject(new { wordKey = new[] { "Default", "测试词库" }, notice }));
        g.ToStartMenu();
        Assert.Equal(new[] { "Default", "测试词库" }, UserInfo.dictionarySelection);
        // A leading "[n]" gives version n and is stripped from the text. Text with no brackets
        // gives version 0 and is kept whole, and a non-numeric "[x]" also gives 0, keeps the text
        // and logs a parse error.
        Assert.Equal((version, text), (BroadcastWindow.version, BroadcastWindow.message));
        Assert.True(g.Seen("[公告] " + text));
        Assert.Equal(notice[1] == 'x', g.Seen("解析版本号出错"));
    }
}
