/*
 * Tests the launcher's installer download and two shortlist upkeep passes against a small
 * in-process HTTP server. The download test shows that a file is kept only when its size and
 * SHA-256 digest match. The repository test shows that a 404 marks an effort, a 503 leaves it
 * unmarked and asks again, and answers outlive the objects. The star test shows that cached counts
 * apply with no network.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using ViceLauncher.Model;
using ViceLauncher.Services;

namespace ViceLauncher.Tests;

/// <summary>The launcher's own update and the shortlist's upkeep, against loopback servers.</summary>
public class UpkeepTests
{
    [Fact]
    public async Task AnUpdateIsKeptOnlyWhenItMatchesItsPublishedDigestAndSize()
    {
        var installer = RandomNumberGenerator.GetBytes(200_000);
        using var server = new Loopback(_ => (200, installer));
        // The random suffix gives each run a distinct file name.
        var name = "ViceLauncher-Setup-" + Guid.NewGuid().ToString("N")[..6] + ".exe";
        // The digest is written as "sha256:" followed by lowercase hex.
        var digest = "sha256:" + Convert.ToHexString(SHA256.HashData(installer)).ToLowerInvariant();
        var release = new AppRelease("v9.0.0", "9.0", "", name, server.Url + "/" + name, installer.Length, digest, "");

        var seen = new Seen();
        var path = await AppUpdater.DownloadAsync(release, seen);
        Assert.Equal(installer, File.ReadAllBytes(path));
        // Progress ends at 100, so it is reported as a percentage.
        Assert.Equal(100, seen.Values[^1]);

        var wrong = "sha256:" + new string('0', 64);
        var bad = await Assert.ThrowsAsync<InvalidOperationException>(() => AppUpdater.DownloadAsync(release with { Digest = wrong }));
        Assert.Contains("checksum", bad.Message);
        // Expecting one byte more than is served must fail as incomplete, not as a checksum
        // mismatch.
        var cut = await Assert.ThrowsAsync<InvalidOperationException>(() => AppUpdater.DownloadAsync(release with { Size = installer.Length + 1 }));
        Assert.Contains("incomplete", cut.Message);
        File.Delete(path);
    }

    [Fact]
    public async Task AGoneRepositoryIsMarkedOnceAndANetworkFaultIsNotEvidence()
    {
        TestEnv.Init();
        var hits = new Dictionary<string, int>();
        using var server = new Loopback(path =>
        {
            // The lock guards the counts, which the server task writes while the test reads them.
            lock (hits) hits[path] = hits.GetValueOrDefault(path) + 1;
            return (path switch { "/o/gone" => 404, "/o/here" => 200, _ => 503 }, []);
        });
        // Each pass gets new objects, so the second pass can only learn RepoGone from what
        // CheckAsync keeps between calls.
        Effort[] Efforts() => new[] { "gone", "here", "flaky" }.Select(n => new Effort { Id = n, Repo = $"{server.Url}/o/{n}" }).ToArray();

        var first = Efforts();
        var changed = new List<string>();
        await RepoCheck.CheckAsync(first, e => changed.Add(e.Id));
        // Only efforts whose flag changed are reported. The 503 leaves "flaky" unmarked.
        Assert.Equal(["gone"], changed);
        Assert.Equal([true, false, false], first.Select(e => e.RepoGone));

        // The answers are kept for a day; only the one that could not tell is asked again.
        var second = Efforts();
        changed.Clear();
        await RepoCheck.CheckAsync(second, e => changed.Add(e.Id));
        // The new "gone" object goes from false to true again, so it is reported again without a
        // request.
        Assert.Equal(["gone"], changed);
        Assert.True(second[0].RepoGone);
        // gone: 1, here: 1, flaky: 1 + 1, because only the 503 answer was not kept.
        Assert.Equal((1, 1, 2), (hits["/o/gone"], hits["/o/here"], hits["/o/flaky"]));
    }

    [Fact]
    public async Task CachedStarCountsShowWithoutTheNetwork()
    {
        TestEnv.Init();
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var cache = Path.Combine(PathService.LocalRoot, "cache", "stars.json");
        Directory.CreateDirectory(Path.GetDirectoryName(cache)!);
        // Entries are keyed by owner/name with count N and Unix time At. The stale entry is
        // 200,000 seconds old.
        File.WriteAllText(cache, JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["o/fresh"] = new { N = 42, At = now },
            ["o/stale"] = new { N = 7, At = now - 200_000 },
            ["o/none"] = new { N = 0, At = now },
        }));
        var efforts = new[]
        {
            new Effort { Repo = "o/fresh" },
            new Effort { Repo = "https://github.com/o/stale.git" },
            new Effort { Repo = "o/none", Stars = 3 },
        };
        // Cancelled from the start: the stale count would be asked for again, and nothing is.
        await StarCounts.ApplyAsync(efforts, new CancellationToken(true));
        // 42 is fresh, the stale 7 is still shown, and a cached 0 leaves the existing 3.
        Assert.Equal([42, 7, 3], efforts.Select(e => e.Stars));
    }

    sealed class Seen : IProgress<double>
    {
        public readonly List<double> Values = [];
        public void Report(double value) => Values.Add(value);
    }
}

/// <summary>An HTTP server on a free loopback port that answers each request path with a status
/// and a body.</summary>
sealed class Loopback : IDisposable
{
    readonly HttpListener _listener = new();
    public string Url { get; }

    public Loopback(Func<string, (int Code, byte[] Body)> answer)
    {
        // Port 0 lets the system choose a free port. The probe is stopped so HttpListener can take
        // it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // Once the listener closes, GetContextAsync throws and the loop ends.
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                var (code, body) = answer(ctx.Request.Url!.AbsolutePath);
                ctx.Response.StatusCode = code;
                ctx.Response.ContentLength64 = body.Length;
                // Write failures, such as a client that hung up, are ignored so the loop keeps
                // serving.
                try { ctx.Response.OutputStream.Write(body); } catch { }
                ctx.Response.Close();
            }
        });
    }

    /// <summary>
    /// Closing the listener also stops the serving task.
    /// </summary>
    public void Dispose() => _listener.Close();
}
