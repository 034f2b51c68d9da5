// Stand-in for the game's TCB backend (ban state, word lists + notice, reports, word filter): HTTP on 127.0.0.1.
// GET /GetBan?userId=ID -> unban time in Unix ms (0 = not banned); GET /GetKeyWords?name=N -> {wordKey, notice};
// POST /Report {playerId, targetPlayerId, paint, roomId, note} -> appended to reports.log beside the data file;
// POST /WordFilter {text} -> the text with the listed bad words masked by '*' (a JSON string).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

sealed class TcbService : IDisposable
{
    sealed class Data
    {
        public Dictionary<string, long> bans = new();
        public List<string> wordKey = new();
        public string notice;
        public List<string> badWords = new();
    }

    public readonly int Port;
    readonly HttpListener http = new();
    readonly Data data;
    readonly string reportFile;

    public TcbService(int port, string dataFile)
    {
        data = JsonConvert.DeserializeObject<Data>(File.ReadAllText(dataFile));
        reportFile = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dataFile)), "reports.log");
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Port = port;
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public void Dispose() => http.Close();

    void Serve()
    {
        while (http.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = http.GetContext(); }
            catch (Exception) { return; }
            // a request cut off by Dispose
            try { Handle(ctx); } catch (Exception) { }
        }
    }

    void Handle(HttpListenerContext ctx)
    {
        var q = ctx.Request.QueryString;
        object answer = null;
        try
        {
            var body = ctx.Request.HasEntityBody ? JObject.Parse(new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd()) : null;
            switch (ctx.Request.Url.AbsolutePath)
            {
                case "/GetBan":
                    answer = data.bans.TryGetValue(q["userId"] ?? "", out var until) && until > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() ? until : 0L;
                    break;
                case "/GetKeyWords":
                    answer = new { data.wordKey, data.notice };
                    break;
                case "/Report":
                    File.AppendAllText(reportFile, $"{DateTime.UtcNow:O} {body.ToString(Formatting.None)}\n");
                    answer = 0;
                    break;
                case "/WordFilter":
                    var text = (string)body["text"] ?? "";
                    foreach (var w in data.badWords)
                        if (w.Length > 0) text = text.Replace(w, new string('*', w.Length), StringComparison.OrdinalIgnoreCase);
                    answer = text;
                    break;
            }
            ctx.Response.StatusCode = answer == null ? 404 : 200;
        }
        catch (Exception)
        {
            ctx.Response.StatusCode = 400;
            answer = null;
        }
        if (answer != null)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.OutputStream.Write(bytes);
        }
        ctx.Response.Close();
    }
}
