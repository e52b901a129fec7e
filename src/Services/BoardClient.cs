using System.Text.Json;
using ViceLauncher.Model;

namespace ViceLauncher.Services;

/// <summary>
/// The phone-home signal. Two kinds of data leave the machine, and the panel
/// says so plainly:
///
/// <para>Heartbeats carry an install id (a guid made locally, not a person) and
/// the launcher version. Only when a game is running do they also carry the
/// port, its name and the card it runs on. Nothing else about the machine is
/// sent. The same <see cref="Settings.ShareData"/> switch as everything else
/// gates it.</para>
///
/// <para>A review carries the detected rig and the verdict you chose, and it is
/// only sent when you send it yourself.</para>
/// </summary>
public static class BoardClient
{
    public const string DefaultUrl = "https://board.example";
    public const string Website = "https://launcher.example/";

    static readonly TimeSpan Idle = TimeSpan.FromMinutes(5);
    static readonly TimeSpan Playing = TimeSpan.FromSeconds(60);

    /// <summary>
    /// One shared client for every call; a request over 15 seconds throws and lands in each
    /// caller's catch.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// The naming policy covers object properties only; dictionary keys such as ram_gb go out
    /// exactly as written.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    static readonly object Gate = new();

    // The version the launcher reports, which is the assembly's own, in the
    // three-part shape the launcher uses everywhere else (1.2.0).
    public static string Version =>
        (typeof(BoardClient).Assembly.GetName().Version ?? new Version(1, 2, 0)).ToString(3);

    static System.Threading.Timer? _timer;
    static Settings? _settings;
    // What is running right now, here or somewhere the launcher caught.
    // Null means nothing is, and the next beat is the quiet one.
    static string? _portId;
    static string? _portName;
    static string? _portGpu;
    static DateTime _sent = DateTime.MinValue;

    public static string BaseUrl(Settings s) =>
        string.IsNullOrWhiteSpace(s.BoardUrl) ? DefaultUrl : s.BoardUrl.TrimEnd('/');

    /// <summary>
    /// The guid that says one install is one install. Made here, well after the
    /// settings were first written, so an older settings file simply grows one.
    /// It sits in settings rather than beside the library because a library can
    /// be moved, copied or shared, and three copies of the same install would
    /// count as three.
    /// </summary>
    public static string InstallId(Settings s)
    {
        // A blank id counts as none. It is saved at once so every later beat and review reuses it;
        // only the first call writes.
        if (!string.IsNullOrWhiteSpace(s.InstallId)) return s.InstallId;
        s.InstallId = Guid.NewGuid().ToString();
        PortStore.SaveSettings(s);
        return s.InstallId;
    }

    public static void Start(Settings s)
    {
        lock (Gate)
        {
            _settings = s;
            // A second Start only swaps the settings the running timer reads; it never makes a
            // second timer.
            if (_timer is not null) return;
            // Three seconds in, not at once: start-up is busy enough already
            // and a failed beat then has nothing to say about the network.
            _timer = new System.Threading.Timer(_ => Tick(), null,
                TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(15));
        }
    }

    /// <summary>What the launcher knows, right now. Null names put the machine
    /// back to nothing and the beat back to the quiet five-minute one.</summary>
    public static void SetPlaying(string? id, string? name, string? gpu)
    {
        // Resetting _sent to MinValue puts the change on the very next tick, within 15 seconds,
        // instead of after the old interval runs out.
        lock (Gate) { _portId = id; _portName = name; _portGpu = gpu; _sent = DateTime.MinValue; }
    }

    /// <summary>
    /// Runs as the timer callback, so nothing awaits it; the catch is what keeps a failed beat from
    /// escaping the callback.
    /// </summary>
    static async void Tick()
    {
        try
        {
            Settings? s; string? port; string? name; string? gpu;
            lock (Gate) { s = _settings; port = _portId; name = _portName; gpu = _portGpu; }
            // Only an explicit true lets a beat out; the check runs on every tick, so switching
            // sharing off stops the next beat.
            if (s is null || s.ShareData != true) return; // the bouncer
            var interval = port is null ? Idle : Playing;
            // _sent is stamped before the send, so a beat that fails or times out still waits a
            // full interval before the next try. The 15-second timer is only the polling grain: a
            // playing beat goes out about every 60 to 75 seconds.
            lock (Gate)
            {
                if (DateTime.UtcNow - _sent < interval) return;
                // Read again with the stamp, so a SetPlaying since the read above is what goes out.
                _sent = DateTime.UtcNow; port = _portId; name = _portName; gpu = _portGpu;
            }
            await SendAsync(s, port, name, gpu, CancellationToken.None);
        }
        catch (Exception ex)
        {
            DebugLog.Write("board", "heartbeat failed: " + ex.Message);
        }
    }

    static async Task SendAsync(Settings s, string? port, string? name, string? gpu, CancellationToken ct)
    {
        // No port when nothing is running.
        var body = new Dictionary<string, object?>
        {
            ["install"] = InstallId(s),
            ["version"] = Version,
            ["os"] = "windows",
        };
        // The port for the gallery, the name and the card for this view. Card
        // names and game only: never a mod, a file, a path or the machine it
        // runs on.
        if (!string.IsNullOrWhiteSpace(port))
        {
            // Only the port is checked, so a null name or card goes out as JSON null.
            body["port"] = port;
            body["name"] = name;
            body["gpu"] = gpu;
        }
        using var content = new StringContent(JsonSerializer.Serialize(body, Json),
            System.Text.Encoding.UTF8, "application/json");
        using var res = await Http.PostAsync(BaseUrl(s) + "/api/heartbeat", content, ct);
        if (!res.IsSuccessStatusCode)
            DebugLog.Write("board", $"heartbeat answered {(int)res.StatusCode}");
    }

    // What one port's board card shows. Null on any failure, and the card
    // simply says nothing about the board, which is the truth when nobody
    // could be asked.
    public sealed record PortCounts(int Playing, int Online, int Reviews, double? Verdict);

    public static async Task<PortCounts?> CountsAsync(Settings s, string portId, CancellationToken ct = default)
    {
        try
        {
            // The whole snapshot comes down rather than one card's slice out
            // of it, and the card picks its own port from it.
            using var res = await Http.GetAsync(BaseUrl(s) + "/api/board", ct);
            if (!res.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
            if (!doc.RootElement.TryGetProperty("ports", out var ports)) return null;
            foreach (var p in ports.EnumerateArray())
            {
                // A missing field or one of the wrong kind on the matching port throws and ends as
                // null through the catch, where the gallery below would use 0 instead.
                if (!p.TryGetProperty("id", out var id) || id.GetString() != portId) continue;
                // Absent or non-numeric (a JSON null, say) gives no verdict, not zero.
                double? verdict = p.TryGetProperty("verdict", out var v) && v.ValueKind == JsonValueKind.Number
                    ? v.GetDouble() : null;
                return new PortCounts(
                    p.GetProperty("playing").GetInt32(),
                    p.GetProperty("online").GetInt32(),
                    p.GetProperty("reviews").GetInt32(),
                    verdict);
            }
        }
        catch (Exception ex)
        {
            DebugLog.Write("board", "counts failed: " + ex.Message);
        }
        return null;
    }

    // What the panel is told about the answer, so it can show a message
    // and know whether to close. Built here because only this class knows
    // what the board's words mean.
    public sealed record ReviewAnswer(bool Ok, string Message, DateTime? NextAllowed);

    public sealed record ReviewRequest(
        string Port, string Name, string Gpu,
        int Verdict, string Reached, int? Fps, string Resolution,
        string[] Issues, string Build);

    public static async Task<ReviewAnswer> ReviewAsync(Settings s, ReviewRequest request,
        CancellationToken ct = default)
    {
        // The rig is detected here, on the adapter the settings name.
        var rig = SystemInfo.Detect(s.GpuAdapter);
        // The rig detection and install id run outside the try, so a failure there reaches the
        // caller rather than becoming a ReviewAnswer. Issues go as one string: ["a","b"] becomes
        // "a,b", and an empty array becomes "".
        var body = new Dictionary<string, object?>
        {
            ["install"] = InstallId(s),
            ["port"] = request.Port,
            ["verdict"] = request.Verdict,
            ["reached"] = request.Reached,
            ["fps"] = request.Fps,
            ["resolution"] = request.Resolution,
            ["issues"] = string.Join(",", request.Issues),
            ["cpu"] = rig.Cpu,
            ["ram_gb"] = rig.RamGb,
            ["gpu"] = rig.GpuName,
            ["os"] = "windows",
            ["version"] = Version,
            ["build"] = request.Build,
        };
        try
        {
            using var content = new StringContent(JsonSerializer.Serialize(body, Json),
                System.Text.Encoding.UTF8, "application/json");
            using var res = await Http.PostAsync(BaseUrl(s) + "/api/review", content, ct);
            var text = await res.Content.ReadAsStringAsync(ct);
            // Parsed before the status check because both success and 409 carry it; a body that is
            // not JSON gives null.
            var next = NextAllowed(text);
            if (res.IsSuccessStatusCode)
                return new ReviewAnswer(true, "Sent. It is on the board.", next);
            if (res.StatusCode == System.Net.HttpStatusCode.Conflict)
                return new ReviewAnswer(false, next is { } n
                    ? $"This port was already reviewed today. The next one opens {n.ToLocalTime():ddd HH:mm}."
                    : "This port was already reviewed today.", next);
            if (res.StatusCode == System.Net.HttpStatusCode.UnprocessableEntity)
                return new ReviewAnswer(false,
                    ServerSays(text) ?? "The board has not seen this port yet. Run it once, then try again.", null);
            DebugLog.Write("board", $"review answered {(int)res.StatusCode}: {text}");
            return new ReviewAnswer(false, $"The board refused the review ({(int)res.StatusCode}).", null);
        }
        catch (Exception ex)
        {
            DebugLog.Write("board", "review failed: " + ex.Message);
            return new ReviewAnswer(false,
                "The board could not be reached, so nothing was sent.", null);
        }
    }

    // A rejection can say what went wrong, in the board's own words.
    static string? ServerSays(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String
                ? e.GetString() : null;
        }
        // A body that is JSON but not an object throws InvalidOperationException.
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { return null; }
    }

    static DateTime? NextAllowed(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            // The board answers with when the next review may be sent, in
            // Unix seconds.
            if (doc.RootElement.TryGetProperty("next_allowed", out var d)
                && d.TryGetInt64(out var unix))
                return DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime;
        }
        // Not an object, or a next_allowed that is not a number, throws InvalidOperationException.
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { }
        return null;
    }

    // Every port the board knows, so the panel's gallery can show all of
    // them. One call, one snapshot; nothing about this install is sent with it.
    //
    // Null on any failure.
    public static async Task<BoardSnapshot?> BoardAsync(Settings s, CancellationToken ct = default)
    {
        try
        {
            using var res = await Http.GetAsync(BaseUrl(s) + "/api/board", ct);
            if (!res.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
            var root = doc.RootElement;
            var boardPorts = new List<BoardPort>();
            // Missing or non-array ports still give a snapshot with an empty list. Missing fields
            // become "", 0 or null, and only a JSON true counts as verified.
            if (root.TryGetProperty("ports", out var ports) && ports.ValueKind == JsonValueKind.Array)
                foreach (var p in ports.EnumerateArray())
                    boardPorts.Add(new BoardPort(
                        Str(p, "id"), Str(p, "name"), Str(p, "gpu"),
                        Int(p, "playing"), Int(p, "online"), Int(p, "reviews"),
                        Num(p, "verdict"), IntOrNull(p, "score"),
                        p.TryGetProperty("verified", out var vf)
                        && vf.ValueKind == JsonValueKind.True));
            // A default element is Undefined; the Object check and total > 0 keep TryGetProperty
            // from ever being called on it, which would throw.
            var reviews = root.TryGetProperty("reviews", out var r) ? r : default;
            int total = reviews.ValueKind == JsonValueKind.Object ? Int(reviews, "total") : 0;
            double? verdict = null;
            // total > 0 keeps the division off zero, and with no reviews the verdict stays null.
            if (total > 0
                && reviews.TryGetProperty("verdict", out var tally)
                && tally.ValueKind == JsonValueKind.Object)
            {
                // Counts, not medians, because counts are what reviews carry.
                double sum = 0;
                foreach (var t in tally.EnumerateObject())
                    if (int.TryParse(t.Name, out var v)) sum += v * t.Value.GetInt32();
                // Keys are verdict values and values their counts: {"1":2,"3":1} with total 3
                // gives (2 + 3) / 3 = 1.67, shown as 1.7. The divisor is the board's total, not
                // the sum of counts, and a key that is not a number adds nothing.
                verdict = Math.Round(sum / total, 1);
            }
            return new BoardSnapshot(
                Int(root, "online"),
                Int(root, "playing"),
                Int(root, "installs"),
                total,
                verdict,
                boardPorts);
        }
        catch (Exception ex)
        {
            DebugLog.Write("board", "board view failed: " + ex.Message);
            return null;
        }
    }

    static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    static int Int(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : 0;

    static int? IntOrNull(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : null;

    static double? Num(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var n) ? n : null;
}
