// Stand-in services for DrawGame on 127.0.0.1: the MGOBE room service + game server (Mgobe.cs) and the TCB backend (Tcb.cs).
// dotnet run --project stubs/Server -- --mgobe 5701 --tcb 5702 [--data FILE] [--game-id ID] [--key KEY]; Ctrl-C or end of stdin stops it.
// The MGOBE service serves one game: its id and key default to the dev values in src/Resources/game_settings.json.
using System;
using System.IO;
using System.Threading;

public sealed class StandInServer : IDisposable
{
    MgobeService mgobe;
    TcbService tcb;

    public int MgobePort => mgobe.Port;
    public int TcbPort => tcb.Port;
    public System.Collections.Generic.IEnumerable<string> Commands => mgobe.Commands;

    public const string DevGameId = "YOUR_DEV_MGOBE_APP_ID", DevKey = "YOUR_DEV_MGOBE_SECRET_KEY";

    // port 0 = a free port
    public static StandInServer Start(int mgobePort, int tcbPort, string dataFile, string gameId = DevGameId, string key = DevKey)
    {
        var s = new StandInServer { mgobe = new MgobeService(mgobePort, gameId, key) };
        s.tcb = new TcbService(tcbPort, dataFile);
        return s;
    }

    // closes a player's connection as a network loss would (the player is shown offline until it reconnects)
    public void DropConnection(string playerId) => mgobe.Drop(playerId);

    public void Dispose()
    {
        mgobe.Dispose();
        tcb.Dispose();
    }

    static void Main(string[] args)
    {
        string Arg(string name, string fallback)
        {
            var i = Array.IndexOf(args, name);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
        }
        var data = Arg("--data", Path.Combine(AppContext.BaseDirectory, "tcb_data.json"));
        using var server = Start(int.Parse(Arg("--mgobe", "5701")), int.Parse(Arg("--tcb", "5702")), data, Arg("--game-id", DevGameId), Arg("--key", DevKey));
        Console.WriteLine($"MGOBE stand-in: 127.0.0.1:{server.MgobePort}  TCB stand-in: http://127.0.0.1:{server.TcbPort}/  data: {Path.GetFullPath(data)}");
        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        new Thread(() => { while (Console.In.ReadLine() != null) { } stop.Set(); }) { IsBackground = true }.Start();
        stop.Wait();
        Console.WriteLine("stopped");
    }
}
