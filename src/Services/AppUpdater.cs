/*
 * Checks the project's latest GitHub release for a newer installer, downloads and verifies it,
 * then hands off to a hidden cmd script that installs it and relaunches the app. LatestAsync
 * builds an AppRelease only when a suitable .exe asset exists and its tag is newer than Current.
 * That record is what DownloadAsync consumes. The path DownloadAsync returns is what
 * ApplyAndRestart expects. Each call creates its own HttpClient through Client, and JSON fields
 * are read through Str, so missing or non-string values become "".
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace ViceLauncher.Services;

/// <summary>
/// One published release: its version tag, its notes, and the installer
/// asset. Comparing versions is done on the tag with the leading "v" dropped.
/// </summary>
public sealed record AppRelease(
    string Tag,
    string Name,
    string Notes,
    string AssetName,
    string AssetUrl,
    long Size,
    string? Digest,
    string HtmlUrl)
{
    /// <summary>
    /// A tag such as "v1.4.2" becomes 1.4.2. An unparseable tag falls back to 0.0, which sorts
    /// below any running version, so LatestAsync rejects it.
    /// </summary>
    public Version Version => Version.TryParse(Tag.TrimStart('v', 'V'), out var v) ? v : new Version(0, 0);
}

public static class AppUpdater
{
    public const string Repo = "DaldeRex/ViceLauncher";

    /// <summary>
    /// Used both for the newer-than check and, trimmed to three parts, in the User-Agent header.
    /// </summary>
    public static Version Current =>
        typeof(AppUpdater).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);

    /// <summary>
    /// The newest published release, or null when there is none, the tag will
    /// not parse, or it is not actually newer than what is running.
    /// </summary>
    public static async Task<AppRelease?> LatestAsync(CancellationToken ct = default)
    {
        using var http = Client();
        using var res = await http.GetAsync($"https://api.github.com/repos/{Repo}/releases/latest", ct);
        // GitHub answers 404 here when no release is published, which ends as null rather than an
        // exception.
        if (!res.IsSuccessStatusCode) return null;

        using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
        var root = doc.RootElement;
        var tag = Str(root, "tag_name");
        if (tag.Length == 0) return null;

        if (!root.TryGetProperty("assets", out var assets) || assets.ValueKind != JsonValueKind.Array)
            return null;

        var list = new List<(string Name, string Url, long Size, string Digest)>();
        foreach (var asset in assets.EnumerateArray())
        {
            var name = Str(asset, "name");
            var url = Str(asset, "browser_download_url");
            if (name.Length == 0 || url.Length == 0) continue;
            // A missing or non-numeric size becomes 0, which later disables both the download size
            // check and the size-based progress fallback.
            var size = asset.TryGetProperty("size", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetInt64() : 0;
            list.Add((name, url, size, Str(asset, "digest")));
        }

        // A "Setup" executable is preferred; otherwise any .exe is taken. With assets
        // "ViceLauncher.exe" and "ViceLauncher-Setup.exe", the second wins. A failed Find returns
        // the default tuple, whose Name is null.
        var installer = list.Find(a => a.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                                       && a.Name.Contains("Setup", StringComparison.OrdinalIgnoreCase));
        if (installer.Name is null)
            installer = list.Find(a => a.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
        if (installer.Name is null) return null;

        var release = new AppRelease(
            tag, Str(root, "name"), Str(root, "body"),
            installer.Name, installer.Url, installer.Size,
            installer.Digest.Length > 0 ? installer.Digest : null,
            Str(root, "html_url"));

        // Only a strictly newer version is offered; an equal tag returns null.
        return release.Version > Current ? release : null;
    }

    /// <summary>
    /// Download the installer to the temp folder and verify it against the
    /// checksum GitHub publishes with the asset. Returns the local path.
    /// </summary>
    public static async Task<string> DownloadAsync(AppRelease release, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var dir = Path.Combine(Path.GetTempPath(), "ViceLauncher-update");
        Directory.CreateDirectory(dir);
        // File.Create below overwrites any earlier download of the same asset name in this fixed
        // folder.
        var path = Path.Combine(dir, release.AssetName);

        using var http = Client(json: false);
        // ResponseHeadersRead streams the body instead of buffering the whole installer in memory.
        using var res = await http.GetAsync(release.AssetUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        res.EnsureSuccessStatusCode();

        // Content-Length takes priority over the published size; when both are zero, no progress
        // is reported.
        var total = res.Content.Headers.ContentLength ?? release.Size;
        long read = 0;
        await using (var source = await res.Content.ReadAsStreamAsync(ct))
        await using (var target = File.Create(path))
        {
            var buffer = new byte[81920];
            while (true)
            {
                var n = await source.ReadAsync(buffer, ct);
                if (n == 0) break;
                await target.WriteAsync(buffer.AsMemory(0, n), ct);
                read += n;
                // Progress is a percentage, for example 40,960 of 81,920 bytes reports 50.
                if (total > 0) progress?.Report(read * 100.0 / total);
            }
        }

        // This runs after the streams above are disposed, so the file length on disk is final.
        if (release.Size > 0 && new FileInfo(path).Length != release.Size)
            throw new InvalidOperationException("The download was incomplete.");

        // Only digests in the form "sha256:<hex>" are checked; any other or absent digest skips
        // verification.
        if (release.Digest != null && release.Digest.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase))
        {
            var expected = release.Digest["sha256:".Length..];
            await using var file = File.OpenRead(path);
            using var sha = SHA256.Create();
            // ToHexString yields uppercase hex, so the comparison ignores case.
            var actual = Convert.ToHexString(await sha.ComputeHashAsync(file, ct));
            if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The download did not match its published checksum.");
        }

        return path;
    }

    /// <summary>
    /// Run the downloaded installer silently, then start the new build. A small
    /// cmd file does the work because this process has to be allowed to exit
    /// first - the installer's own /CLOSEAPPLICATIONS cannot overwrite a file
    /// that is still locked.
    /// </summary>
    public static void ApplyAndRestart(string setupPath)
    {
        var appDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "ViceLauncher");
        var exe = Path.Combine(appDir, "ViceLauncher.exe");

        var script = Path.Combine(Path.GetDirectoryName(setupPath)!, "apply-update.cmd");
        // The script pauses two seconds, runs the installer silently and waits for it, starts the
        // installed exe, waits twenty seconds, then deletes the installer. This method does not
        // end the current process itself.
        File.WriteAllLines(script, new[]
        {
            "@echo off",
            "timeout /t 2 /nobreak >nul",
            $"start /wait \"\" \"{setupPath}\" /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS",
            $"start \"\" \"{exe}\"",
            "timeout /t 20 /nobreak >nul",
            $"del /q \"{setupPath}\" 2>nul"
        });

        Process.Start(new ProcessStartInfo("cmd.exe", $"/c \"{script}\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        });
    }

    private static HttpClient Client(bool json = true)
    {
        // The five-minute timeout also bounds the whole installer download.
        var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"ViceLauncher/{Current.ToString(3)}");
        // The GitHub media type is sent only for API calls; the asset download omits it.
        if (json) http.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.github+json");
        return http;
    }

    private static string Str(JsonElement element, string name) =>
        element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
