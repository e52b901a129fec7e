/*
 * Loads the list of ports from a tracker JSON feed, keeping a local copy and falling back to it
 * when the network fails. LoadAsync serves the cached copy if it was written in the last three
 * hours and force is false. Otherwise it downloads, retrying once over TLS 1.2 when the handshake
 * fails, parses, and overwrites the cache only when at least one port survives Parse. Any failure
 * goes to Offline, which tries the cached copy at any age, then a list shipped beside the
 * executable, then an empty list.
 */
using System.Net.Http;
using System.Net.Security;
using System.Security.Authentication;
using System.Text.Json;
using ViceLauncher.Model;

namespace ViceLauncher.Services;

public static class TrackerClient
{
    private const string Url = "https://tracker.example/data/tracker.json";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(25) };
    /// <summary>
    /// Second client limited to TLS 1.2, used only by the retry in LoadAsync.
    /// </summary>
    private static readonly HttpClient HttpTls12 = new(new SocketsHttpHandler
    {
        SslOptions = new SslClientAuthenticationOptions { EnabledSslProtocols = SslProtocols.Tls12 },
    })
    { Timeout = TimeSpan.FromSeconds(25) };

    private static string FallbackPath => Path.Combine(AppContext.BaseDirectory, "Data", "tracker-fallback.json");

    public static async Task<TrackerResult> LoadAsync(bool force, CancellationToken ct = default)
    {
        PathService.EnsureLocal();
        string cachePath = PathService.TrackerCache;

        // Fresh means written less than three hours ago, e.g. a cache written at 09:00 UTC is
        // served without a download until 12:00 UTC.
        bool fresh = File.Exists(cachePath)
            && File.GetLastWriteTimeUtc(cachePath) > DateTime.UtcNow.AddHours(-3);
        if (!force && fresh)
        {
            // An unreadable or empty cache yields null here, and the code falls through to a
            // download.
            var cached = TryParseFile(cachePath);
            if (cached != null)
                return Success(cachePath, cached, false, null);
        }

        try
        {
            string json;
            // Only failures that look like TLS errors are retried; any other error, or a second
            // TLS failure, goes to the outer catch.
            try
            {
                json = await FetchAsync(Http, ct);
            }
            catch (Exception first) when (IsTlsFailure(first))
            {
                DebugLog.Write("tracker", "TLS handshake failed, retrying with TLS 1.2 · " + first.Message);
                json = await FetchAsync(HttpTls12, ct);
            }

            var parsed = Parse(json);
            // An empty result counts as a failure, so a feed with nothing usable never replaces a
            // good cache and Offline serves the old copy instead.
            if (parsed.Count == 0)
                throw new InvalidOperationException("tracker returned no usable ports");

            Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
            // The raw JSON is stored rather than the parsed list, so every later read runs the
            // same Parse filters again.
            await File.WriteAllTextAsync(cachePath, json, ct);
            return Success(cachePath, parsed, false, null);
        }
        catch (Exception ex)
        {
            // Every exception, including cancellation, lands here, and its message becomes the
            // error shown with whatever fallback list is found.
            return Offline(ex);
        }
    }

    private static async Task<string> FetchAsync(HttpClient client, CancellationToken ct)
    {
        using HttpRequestMessage req = new(HttpMethod.Get, Url);
        req.Headers.UserAgent.ParseAdd("ViceLauncher/1.5 (+desktop launcher)");
        using HttpResponseMessage res = await client.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct);
        res.EnsureSuccessStatusCode();
        return await res.Content.ReadAsStringAsync(ct);
    }

    private static bool IsTlsFailure(Exception ex)
    {
        // Walks the InnerException chain because HttpClient wraps the handshake error; an
        // AuthenticationException, or "SSL" or "TLS" anywhere in a message, counts as a match.
        for (Exception? current = ex; current != null; current = current.InnerException)
        {
            if (current is AuthenticationException)
                return true;
            if (current.Message.Contains("SSL", StringComparison.OrdinalIgnoreCase)
                || current.Message.Contains("TLS", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    private static TrackerResult Offline(Exception ex)
    {
        string cachePath = PathService.TrackerCache;
        // The cache is used here whatever its age, flagged offline together with the error.
        var cached = File.Exists(cachePath) ? TryParseFile(cachePath) : null;
        if (cached != null)
            return Success(cachePath, cached, true, ex.Message);

        var shipped = File.Exists(FallbackPath) ? TryParseFile(FallbackPath) : null;
        // The shipped list is dated by its file time and is the only result whose last flag is
        // true.
        if (shipped != null)
            return new TrackerResult(shipped, File.GetLastWriteTimeUtc(FallbackPath), true,
                ex.Message + " — showing the list that shipped with this version", true);

        // Nothing usable anywhere gives an empty list with no date.
        return new TrackerResult([], null, true, ex.Message, false);
    }

    private static TrackerResult Success(string cachePath, List<Effort> list, bool offline, string? error)
    {
        // The date comes from the cache file, so a fresh download is dated now and a cached read
        // by when it was last written.
        DateTime? updated = File.Exists(cachePath) ? File.GetLastWriteTimeUtc(cachePath) : null;
        return new TrackerResult(list, updated, offline, error, false);
    }

    private static List<Effort>? TryParseFile(string path)
    {
        try
        {
            var list = Parse(File.ReadAllText(path));
            return list.Count == 0 ? null : list;
        }
        catch { return null; }
    }

    public static List<Effort> Parse(string json)
    {
        List<Effort> list = [];
        using JsonDocument doc = JsonDocument.Parse(json);
        // A root without an efforts array gives an empty list, which LoadAsync and TryParseFile
        // treat as no data.
        if (!doc.RootElement.TryGetProperty("efforts", out var efforts) || efforts.ValueKind != JsonValueKind.Array)
            return list;

        foreach (JsonElement e in efforts.EnumerateArray())
        {
            if (e.ValueKind != JsonValueKind.Object) continue;

            string repo = Str(e, "repo");
            string tier = Str(e, "tier");
            // If stats is absent, stats stays a default element of kind Undefined, so Num reads
            // stars as 0 further down.
            bool missing = e.TryGetProperty("stats", out var stats) && Bool(stats, "missing");

            bool nuked = e.TryGetProperty("nuked", out var nuke) && nuke.ValueKind == JsonValueKind.Object;

            // Entries without a repo, flagged missing or carrying a nuked object are dropped, as
            // are tiers other than tracked or watchlist, compared ignoring case.
            if (string.IsNullOrWhiteSpace(repo) || missing || nuked)
                continue;
            if (!string.Equals(tier, "tracked", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(tier, "watchlist", StringComparison.OrdinalIgnoreCase))
                continue;

            string id = Str(e, "id");
            if (string.IsNullOrWhiteSpace(id))
                id = Str(e, "name").ToLowerInvariant().Replace(' ', '-');
            if (!IsSafeId(id))
                continue;

            Effort item = new()
            {
                Id = id,
                Name = Str(e, "name"),
                Repo = repo,
                Approach = Str(e, "approach"),
                Target = Str(e, "target"),
                Summary = Str(e, "summary"),
                Gpu = Strings(e, "gpu"),
                Highlights = Strings(e, "highlights"),
                Blockers = Strings(e, "blockers"),
                BasedOn = Strings(e, "basedOn"),
                Stars = (int)Num(stats, "stars"),
                Missing = missing,
                Nuked = nuked,
            };

            if (e.TryGetProperty("manualScore", out var ms) && ms.ValueKind == JsonValueKind.Number)
                item.ManualScore = ms.GetDouble();

            // Groundwork is set only when the property is an object.
            if (e.TryGetProperty("groundwork", out var gw) && gw.ValueKind == JsonValueKind.Object)
                item.Groundwork = new GroundworkInfo
                {
                    Loader = Num(gw, "loader"),
                    Shaders = Num(gw, "shaders"),
                    Graphics = Num(gw, "graphics"),
                    Proven = Num(gw, "proven"),
                };

            // gta and proof are not checked for being objects; Num, Val and Str give 0 or "" for
            // anything else.
            if (e.TryGetProperty("gta", out var gta))
            {
                item.Fps = Num(gta, "fps");
                item.Story = Num(gta, "story");
                item.Render = Num(gta, "render");
                item.Stability = Num(gta, "stability");
                item.Loads = Val(gta, "loads");
                item.Boots = Val(gta, "boots");
                item.Menu = Val(gta, "menu");
                item.World = Val(gta, "world");
                item.Playable = Val(gta, "playable");
            }

            if (e.TryGetProperty("proof", out var proof))
                item.ProofUrl = Str(proof, "url");

            // Percent is computed only after all fields above are filled, and the sort below
            // depends on it.
            item.Percent = Score.Percent(item);

            list.Add(item);
        }

        // Sorted by Percent, then Stars, both descending, with 1-based ranks; e.g. entries at 80%
        // with 5 stars, 80% with 12 stars and 60% with 40 stars rank 2nd, 1st and 3rd.
        list = list.OrderByDescending(x => x.Percent).ThenByDescending(x => x.Stars).ToList();
        for (int i = 0; i < list.Count; i++) list[i].Rank = i + 1;
        return list;
    }

    /// <summary>
    /// Checkpoints are numbers or true; anything else counts as 0.
    /// </summary>
    private static double Val(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v))
            return 0;
        return v.ValueKind switch
        {
            JsonValueKind.Number => v.GetDouble(),
            JsonValueKind.True => 1,
            _ => 0,
        };
    }

    private static string Str(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return "";
        return v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    }

    private static bool Bool(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return false;
        return v.ValueKind == JsonValueKind.True;
    }

    private static double Num(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return 0;
        return v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
    }

    private static string[] Strings(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return [];
        if (v.ValueKind != JsonValueKind.Array) return [];
        // Non-string items and empty strings are dropped, so ["a", 3, ""] gives ["a"].
        return v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
            .Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToArray();
    }

    internal static bool IsSafeId(string id)
    {
        // Accepts only ids that work as one file-name segment: not blank, not "." or "..", no
        // invalid file-name characters and no slash of either kind.
        if (string.IsNullOrWhiteSpace(id) || id is "." or "..") return false;
        if (id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
        return !id.Contains('\\') && !id.Contains('/');
    }
}
