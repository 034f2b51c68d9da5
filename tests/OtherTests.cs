/*
 * Tests for the debug hooks, the privacy bar links, the error-code texts, render frame pacing, the
 * settings asset, a refused server key, lifecycle logging and the demo scene. Each test drives a
 * Game harness through typed command lines with g.Do, waits with g.Until and g.Check, and reads
 * the log with g.Logged and g.Seen. Most tests dispose the harness through `using var g`, but
 * J36_SettingsAsset only resets Frames and works on the loaded asset. Frames.RunFor advances the
 * frame clock, and the frame-rate test uses it to bracket when the render interval changes back.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HykbAuxSDK.listener;
using IndieStudio.DrawingAndColoring.Logic;
using LeTai.TrueShadow;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Xunit;

public class OtherTests
{
    [Fact]
    public void J9_DebugHooks()
    {
        using var g = new Game();
        // The hook is reached by reflection, so the error it raises arrives wrapped in
        // TargetInvocationException rather than as its own type.
        Assert.Throws<TargetInvocationException>(() => g.Do("gameStateController.TestError"));
        g.CreateRoom();
        g.Do("gameStateController.TestPaint");
        g.Check(g.Until(() => g.Active("paintCanvas")));
        g.Do("draw 0,0 1,1 2,0");
        g.Do("gameStateController.TestPaintNew rtPool0");
        // the canvas and its restored copy
        var rt = g.Get<RenderTexture>("rtPool0");
        // The logged stroke payload lists every drawn point as x,y,z with z = 0, and uses
        // semicolons between points.
        g.Check(g.Logged("\"p\":\"0,0,0;1,1,0;2,0,0\""));
        // The stroke must be present exactly twice, once in each render target, with the three
        // points in drawing order.
        Assert.Equal(2, rt.renderedLines.Count(l => l.positions.SequenceEqual(new Vector3[] { new(0, 0), new(1, 1), new(2, 0) })));
        g.Do("gameStateController.TestWordFilter 你是笨蛋吗");
        // The filter keeps the text around the match and puts one asterisk for each masked
        // character, so the two matched characters become "**".
        g.Check(g.Logged("filter res;你是**吗"));
        g.Do("gameStateController.TestReport me him paint room 举报备注");
        var f = Path.Combine(g.Data, "reports.log");
        // The report is written to reports.log under the harness data folder. The test polls for
        // it, so a write that ends after the command returns still passes.
        g.Check(g.Until(() => File.Exists(f) && File.ReadAllText(f).Contains("举报备注")));
    }

    [Theory]
    [InlineData(8, "userWindow")]
    [InlineData(15, "privacyWindow")]
    [InlineData(13, null)]
    [InlineData(8, null, true)]
    public void J32_PrivacyBarLinks(int x, string window, bool behindRoomList = false)
    {
        using var g = new Game();
        if (behindRoomList) g.ToRoomList();
        g.Do($"click {x},0");
        // When window is null, both asserts expect the window to stay closed.
        Assert.Equal(window == "userWindow", g.Active("userWindow"));
        Assert.Equal(window == "privacyWindow", g.Active("privacyWindow"));
    }

    [Theory]
    [InlineData(10, "房间不存在")]
    [InlineData(99999, "错误码:99999")]
    public void J34_ErrorCodes(int code, string message)
    {
        using var g = new Game();
        // Until the updated table has loaded, every code falls back to the prefix plus the number.
        // Afterwards code 10 has its own text and 99999 keeps the fallback.
        Assert.Equal("错误码:" + code, ErrorCodeMessages.GetErrorMessage(code));
        g.Check(g.Logged("更新ErrorCode成功"));
        Assert.Equal(message, ErrorCodeMessages.GetErrorMessage(code));
    }

    [Fact]
    public void J35_FrameRate()
    {
        using var g = new Game();
        // Captures what the "screen" command prints and returns only its first line. The finally
        // block restores Console.Out even when the command throws.
        string Rendering()
        {
            var output = Console.Out;
            var screen = new StringWriter();
            Console.SetOut(screen);
            try { g.Do("screen"); }
            finally { Console.SetOut(output); }
            return screen.ToString().Split('\n')[0];
        }
        g.ToRoomList();
        g.Check(g.Until(() => OnDemandRendering.renderFrameInterval == 2));
        Assert.Equal("[渲染] 目标帧率60 渲染间隔2", Rendering());
        g.Do("roomListView.TryCreateRoom");
        g.Do("roomSettingsView.timeNode.OnRightClicked");
        // A click on a settings node drops the interval to 1 at once, and the next wait shows it
        // returning to 2.
        Assert.Equal("[渲染] 目标帧率60 渲染间隔1", Rendering());
        g.Check(g.Until(() => OnDemandRendering.renderFrameInterval == 2));
        g.Do("press 1,1");
        Frames.RunFor(1);
        Assert.Equal(1, OnDemandRendering.renderFrameInterval);
        g.Do("release");
        // After release the interval is still 1 at 0.45 s and back to 2 by 0.55 s, which brackets
        // the delay before pacing drops.
        Frames.RunFor(0.45f);
        Assert.Equal(1, OnDemandRendering.renderFrameInterval);
        Frames.RunFor(0.1f);
        Assert.Equal(2, OnDemandRendering.renderFrameInterval);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void J36_SettingsAsset(bool dev)
    {
        Frames.Reset();
        var s = Resources.Load<DrawGameSettings>("game_settings");
        Assert.Equal("127.0.0.1:5701", s.mgobeURL);
        // Only devServer is overwritten; every other field keeps its value from the loaded asset.
        JsonUtility.FromJsonOverwrite($"{{\"devServer\":{(dev ? "true" : "false")}}}", s);
        // Each public property, named with a lowercased first letter ("MgobeURL" becomes
        // "mgobeURL"), must equal the private field that carries the dev or release prefix, such
        // as devMgobeURL when dev is true.
        foreach (var n in new[] { "MgobeAPPID", "MgobeKey", "MgobeURL", "TcbURL" })
            Assert.Equal(typeof(DrawGameSettings).GetField((dev ? "dev" : "hykb") + n, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(s),
                typeof(DrawGameSettings).GetProperty(char.ToLower(n[0]) + n[1..]).GetValue(s));
    }

    [Fact]
    public void J36_AnotherGameKeyRefused()
    {
        // The server accepts the dev game id only together with a different key, so the login is
        // expected to fail.
        using var g = new Game(server: StandInServer.Start(0, 0, Path.Combine(AppContext.BaseDirectory, "tcb_data.json"), StandInServer.DevGameId, "another key"));
        // Marks the privacy window as already handled, so startup goes on to the server login.
        PlayerPrefs.SetInt("privacy_first", 1);
        g.Check(g.Logged("[对话框] 游戏ID或密钥错误，无法登录服务器"));
        // The dialog offers a retry, and no connection is ever logged.
        Assert.True(g.Text("errorDialog.yesText") == "重试" && !g.Seen("已连接服务器"));
    }

    [Fact]
    public void J37_UmengLifecycle()
    {
        using var g = new Game();
        foreach (var (line, call) in new[] { ("pause", "onPause"), ("resume", "onResume"), ("quit", "onKillProcess") })
        {
            g.Do(line);
            Assert.True(g.Seen("[Umeng] " + call), call);
        }
        // Unity attaches a MonoBehaviour through the file of its name
        foreach (var t in typeof(Main).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(MonoBehaviour))))
            Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "../../../../src", t.Name + ".cs")), t.Name);
    }

    [Fact]
    public void J38_HykbDemoScene()
    {
        using var g = new Game();
        Frames.Reset();
        // Replaces the harness scene with the demo scene in both the harness and Program. The
        // single Step then starts the scene.
        g.Scene = Program.scene = GameScene.BuildHykb();
        Frames.Step();
        var ui = g.Get<GameObject>("activationObj");
        Assert.False(ui.activeSelf);
        g.Do("main.OnInitClick");
        g.Do("main.OnInitClick");
        // The second init click must not log a second success toast.
        Assert.Single(g.Log, l => l.Contains("[Toast] 初始化成功"));
        g.Do("main.OnActivationClick");
        g.Do("main.OnGiftClick");
        Assert.True(g.Seen("[Toast] 激活码无效") && g.Seen("[Toast] 本设备没有可领取的礼包"));
        // Builds one of Main's private nested listener types by reflection and passes the main
        // component to its constructor.
        object L(string n) => Activator.CreateInstance(typeof(Main).GetNestedType(n, BindingFlags.NonPublic), new object[] { g.Get<Main>("main") });
        ((HykbAuxActivationCheckListener)L("AuxActivationCheckListener")).OnActivationCheck(true);
        // A positive activation check leaves the activation panel hidden.
        Assert.False(ui.activeSelf);
        g.Do("main.OnCustomActivationClick");
        Assert.True(ui.activeSelf && g.Get<ActivationUI>("activationObj").enabled);
        ((HykbAuxInitListener)L("AuxInitListener")).OnInitFinished(2001, "");
        // An init result with code 2001 makes the app request quit.
        Assert.True(Application.quitRequested);
    }
}
