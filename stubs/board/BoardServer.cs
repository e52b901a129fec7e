// A STAND-IN for the board server that the launcher's Services/BoardClient.cs talks to. The real
// board cannot be had, so this small program serves the same three calls on a loopback port, in
// the shapes BoardClient writes and reads, and keeps everything in memory:
//   POST /api/heartbeat  {install, version, os[, port, name, gpu]}
//   GET  /api/board      {online, playing, installs, reviews:{total, verdict:{"1":n..}}, ports:[..]}
//   POST /api/review     200 {ok, next_allowed} · 409 {error, next_allowed} · 422 {error} · 400 {error}
// Run it standalone with `dotnet run --project stubs/board -- --port 5077` and set the launcher's
// BoardUrl setting to http://127.0.0.1:5077; the tests start it in-process on a free port.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BoardStub;

/// <summary>The board stand-in: heartbeats, the board snapshot and reviews, held in memory.</summary>
public sealed class BoardServer : IDisposable
{
    /// <summary>An install counts as online for a while after its last beat (an idle beat comes
    /// every five minutes), and as playing while its beats name a port (one a minute).</summary>
    static readonly TimeSpan OnlineFor = TimeSpan.FromMinutes(6), PlayingFor = TimeSpan.FromMinutes(2);
    static readonly TimeSpan ReviewEvery = TimeSpan.FromDays(1);

    sealed record Beat(DateTime At, string? Port);
    sealed record StoredReview(string Install, string Port, int Verdict, DateTime At);

    readonly HttpListener _listener = new();
    readonly object _gate = new();
    readonly Dictionary<string, Beat> _last = new();                      // install -> its latest beat
    readonly Dictionary<string, (string Name, string Gpu)> _ports = new(); // port -> as last named
    readonly Dictionary<string, HashSet<string>> _seenOn = new();         // port -> installs that ran it
    readonly List<StoredReview> _reviews = new();

    public string Url { get; }

    public BoardServer(int port)
    {
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    /// <summary>Starts on a loopback port nothing else holds.</summary>
    public static BoardServer OnFreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return new BoardServer(port);
    }

    async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            try
            {
                var (code, body) = Handle(ctx.Request.HttpMethod, ctx.Request.Url!.AbsolutePath,
                    new StreamReader(ctx.Request.InputStream).ReadToEnd());
                var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
                ctx.Response.StatusCode = code;
                ctx.Response.ContentType = "application/json";
                ctx.Response.OutputStream.Write(bytes);
            }
            catch (Exception ex) { Console.Error.WriteLine("board stub: " + ex.Message); ctx.Response.StatusCode = 500; }
            finally { ctx.Response.Close(); }
        }
    }

    (int, object) Handle(string method, string path, string text)
    {
        var now = DateTime.UtcNow;
        lock (_gate)
        {
            if (method == "GET" && path == "/api/board") return (200, Snapshot(now));
            if (method != "POST" || path is not ("/api/heartbeat" or "/api/review"))
                return (404, new { error = "no such call" });
            JsonObject req;
            try { req = JsonNode.Parse(text) as JsonObject ?? throw new JsonException("not an object"); }
            catch (JsonException) { return (400, new { error = "the body is not a JSON object" }); }
            var install = Str(req, "install");
            if (install is null) return (400, new { error = "no install id" });
            return path == "/api/heartbeat" ? Heartbeat(req, install, now) : Review(req, install, now);
        }
    }

    (int, object) Heartbeat(JsonObject req, string install, DateTime now)
    {
        var port = Str(req, "port");
        _last[install] = new Beat(now, port);
        if (port is not null)
        {
            _ports[port] = (Str(req, "name") ?? port, Str(req, "gpu") ?? "");
            if (!_seenOn.TryGetValue(port, out var set)) _seenOn[port] = set = new();
            set.Add(install);
        }
        return (200, new { ok = true });
    }

    (int, object) Review(JsonObject req, string install, DateTime now)
    {
        var port = Str(req, "port");
        if (port is null || !_ports.ContainsKey(port))
            return (422, new { error = "No heartbeat has named this port yet. Run it once, then review it." });
        var verdict = req["verdict"] is JsonValue v && v.TryGetValue(out int n) ? n : 0;
        if (verdict is < 1 or > 5) return (400, new { error = "The verdict must be 1 to 5." });
        var earlier = _reviews.LastOrDefault(r => r.Install == install && r.Port == port);
        if (earlier is not null && now - earlier.At < ReviewEvery)
            return (409, new { error = "Already reviewed today.", next_allowed = Unix(earlier.At + ReviewEvery) });
        _reviews.Add(new StoredReview(install, port, verdict, now));
        return (200, new { ok = true, next_allowed = Unix(now + ReviewEvery) });
    }

    object Snapshot(DateTime now)
    {
        var online = _last.Where(kv => now - kv.Value.At < OnlineFor).Select(kv => kv.Key).ToHashSet();
        // Playing means the install's latest beat names a port (this one, when one is asked about).
        bool Playing(string install, string? port) =>
            _last[install] is var b && b.Port is not null && (port is null || b.Port == port) && now - b.At < PlayingFor;
        var ports = _ports.Select(kv =>
        {
            var reviews = _reviews.Where(r => r.Port == kv.Key).ToList();
            return new Dictionary<string, object?>
            {
                ["id"] = kv.Key, ["name"] = kv.Value.Name, ["gpu"] = kv.Value.Gpu,
                ["playing"] = online.Count(i => Playing(i, kv.Key)),
                ["online"] = online.Count(i => _seenOn[kv.Key].Contains(i)),
                ["reviews"] = reviews.Count,
                ["verdict"] = reviews.Count > 0 ? Math.Round(reviews.Average(r => r.Verdict), 2) : null,
            };
        }).ToList();
        return new Dictionary<string, object>
        {
            ["online"] = online.Count,
            ["playing"] = online.Count(i => Playing(i, null)),
            ["installs"] = _last.Count,
            ["reviews"] = new Dictionary<string, object>
            {
                ["total"] = _reviews.Count,
                ["verdict"] = _reviews.GroupBy(r => r.Verdict).ToDictionary(g => g.Key.ToString(), g => g.Count()),
            },
            ["ports"] = ports,
        };
    }

    static string? Str(JsonObject o, string name) =>
        o[name] is JsonValue v && v.TryGetValue(out string? s) && !string.IsNullOrWhiteSpace(s) ? s : null;

    static long Unix(DateTime utc) => new DateTimeOffset(utc).ToUnixTimeSeconds();

    public void Dispose() => _listener.Close();
}
