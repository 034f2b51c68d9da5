// Test helpers: a stand-in server per test, the game scene as host/ builds it, typed lines through
// the host's own interpreter, frames run until a condition, and a second player on the MGOBE client.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using com.unity.mgobe;
using TMPro;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class Game : IDisposable
{
    public readonly StandInServer Server;
    public readonly string Data;
    public readonly List<string> Log = new();
    public GameScene Scene;
    readonly List<MgobeClient> others = new();

    public Game(bool player = false, string data = null, string tcbData = null, StandInServer server = null)
    {
        Frames.Reset();
        Data = data ?? Directory.CreateTempSubdirectory("drawgame").FullName;
        var file = Path.Combine(Data, "tcb.json");
        File.WriteAllText(file, tcbData ?? File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "tcb_data.json")));
        Server = server ?? StandInServer.Start(0, 0, file);
        Application.persistentDataPath = Data;
        Debug.onLog += OnLog;
        JsonUtility.FromJsonOverwrite($"{{\"devServer\":true,\"devMgobeURL\":\"127.0.0.1:{Server.MgobePort}\",\"devTcbURL\":\"http://127.0.0.1:{Server.TcbPort}\"}}", DrawGameSettings.Setting);
        Scene = Program.scene = GameScene.Build(player);
    }

    void OnLog(string s)
    {
        lock (Log) Log.Add(s);
    }

    public void Dispose()
    {
        Debug.onLog -= OnLog;
        foreach (var c in others) c.Dispose();
        Frames.RealTime = false;
        Frames.Reset();
        Server.Dispose();
    }

    public T Get<T>(string name) => Scene.Get<T>(name);
    public bool Active(string name) => Get<GameObject>(name).activeInHierarchy;
    public string Text(string name) => Get<TMP_Text>(name).GetParsedText();
    // a view a player can tap: shown and done fading in
    public bool Shown(string view) => Active(view) && Get<FadeableView>(view) is not { isFadingIn: true };

    // a typed line, as the host runs it
    public void Do(string line)
    {
        Input.SimulateKeyDown();
        Program.Run(line);
        Frames.Step();
    }

    // frames until the condition holds: gives up after the game seconds and at least 5 real seconds
    public bool Until(Func<bool> condition, float seconds = 30)
    {
        var end = Time.realtimeSinceStartupAsDouble + seconds;
        var real = Stopwatch.StartNew();
        while (!condition())
        {
            if (Time.realtimeSinceStartupAsDouble > end && real.ElapsedMilliseconds > 5000) return false;
            Frames.Step();
            Thread.Sleep(1);
        }
        return true;
    }
    public bool Logged(string text, float seconds = 30) => Until(() => Seen(text), seconds);

    public bool Seen(string text)
    {
        lock (Log) return Log.Any(l => l.Contains(text));
    }

    // the start flow up to the start menu, confirming the privacy window and closing the notice
    public void ToStartMenu()
    {
        Check(Until(() =>
        {
            if (Active("firstPrivacyWindow") && !Get<FirstPrivacyWindow>("firstPrivacyWindow").isFadingIn) Program.Run("firstPrivacyWindow.OnConfirmClicked");
            if (Shown("broadcastWindow") && !Get<BroadcastWindow>("broadcastWindow").isFadingOut) Program.Run("broadcastWindow.OnCloseClicked");
            return Get<GameStateController>("gameStateController").GameReady;
        }));
    }

    // fails with the log's tail
    public void Check(bool ok)
    {
        lock (Log) Assert.True(ok, string.Join("\n", Log.TakeLast(15)));
    }

    public void ToRoomList()
    {
        ToStartMenu();
        Do("transitionManager.OnStartGameClicked");
        Assert.True(Until(() => Active("roomListView") && !Get<ConnectionCircle>("connectionCircle").IsOn));
    }

    // creates a room with the default settings and waits for the ready room
    public string CreateRoom()
    {
        ToRoomList();
        Do("roomListView.TryCreateRoom");
        Do("roomSettingsView.OnConfirmClicked");
        Assert.True(Until(() => Active("readyListView") && !Get<ConnectionCircle>("connectionCircle").IsOn));
        NetworkManager.TryGetCurrentRoom(out var room);
        return room.RoomInfo.Id;
    }

    // another player on the same server, through the MGOBE client stand-in
    public MgobeClient Player(string id)
    {
        var c = Client(id);
        others.Add(c);
        Call(c.Connect);
        return c;
    }

    public MgobeClient Client(string id) => new("127.0.0.1:" + Server.MgobePort, id, DrawGameSettings.Setting.mgobeAPPID, DrawGameSettings.Setting.mgobeKey);

    public static PlayerInfo Me(string name) => new() { Name = name, CustomProfile = "{\"userIconSeed\":3}" };

    // runs frames until a client call answers; returns its reply
    public ResponseEvent Call(Action<Action<ResponseEvent>> call)
    {
        ResponseEvent r = null;
        call(e => r = e);
        Assert.True(Until(() => r != null));
        return r;
    }
}
