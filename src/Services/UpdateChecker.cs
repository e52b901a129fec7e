/*
 * CheckAsync finds the latest ref in one of three ways: the GitHub releases API for release
 * sources, git ls-remote for recipes given as a URL, or the GitHub commits API otherwise. Each
 * path compares that ref with the recorded installed ref, or with git rev-parse HEAD in the port's
 * app folder when none is recorded. It then builds an UpdateStatus with short and long display
 * lines. Any exception, failed request or empty ref yields null.
 */
using System;
using System.Text.Json;
using ViceLauncher.Model;

namespace ViceLauncher.Services;

/// <summary>
/// Checks an installed port for a newer commit or release. The latest ref
/// is read from the git remote itself, or from GitHub when a repo is known,
/// then compared with what is installed. A port whose ref cannot be read is
/// simply skipped — the app never makes up an update.
/// </summary>
public static class UpdateChecker
{
    public static async Task<UpdateStatus?> CheckAsync(Effort effort, Recipe recipe,
        PortState state, string portDir, CancellationToken ct)
    {
        // Ports that are neither ready nor launchable, and recipes with no repo, are not checked.
        if ((!state.IsReady && !state.CanLaunch) || string.IsNullOrWhiteSpace(recipe.Repo)) return null;

        try
        {
            // A release recipe is checked against the releases API, and a
            // release is available exactly when the tag differs from what
            // is installed.
            if (recipe.Source.Type == "release")
            {
                var releaseJson = await GitHubApi.GetAsync(
                    $"https://api.github.com/repos/{recipe.Repo}/releases/latest", ct);
                if (releaseJson is null) return null;
                using var doc = JsonDocument.Parse(releaseJson);
                var root = doc.RootElement;
                string tag = root.TryGetProperty("tag_name", out var tagEl)
                    ? tagEl.GetString() ?? "" : "";
                if (tag.Length == 0) return null;
                DateTime? published = root.TryGetProperty("published_at", out var publishedEl)
                         && DateTime.TryParse(publishedEl.GetString(), out var dt) ? dt : null;
                var have = state.InstalledRef;
                // Without a recorded ref, an update is assumed when no install time is known;
                // otherwise the release must be published after the install time minus five
                // minutes. For example, an install at 12:00 UTC and a release published at 11:57
                // UTC count as available, since 11:57 is later than 11:55.
                bool avail = have is null
                    ? (!state.InstalledAt.HasValue || (published.HasValue &&
                       published.Value.ToUniversalTime() > state.InstalledAt.Value.ToUniversalTime().AddMinutes(-5)))
                    : !string.Equals(tag, have, StringComparison.OrdinalIgnoreCase);
                // With no recorded ref the status carries a null installed ref, and the text says
                // "an older release".
                var had = have ?? "an older release";
                var latestText = published.HasValue ? $"{tag} · {Relative(published)}" : tag;
                return new UpdateStatus(avail, have, tag,
                    $"https://github.com/{recipe.Repo}/releases",
                    avail ? $"{had} → {tag}" : $"{tag} · up to date",
                    avail ? $"installed {had} · latest {latestText} · update available"
                           : $"installed {had} · latest {latestText} · up to date");
            }

            string? latest;

            if (recipe.IsUrl)
            {
                // The git call runs on the thread pool; the token only cancels the task before it
                // starts.
                var lsRemote = await Task.Run(() =>
                    Runner.RunCapture("git", portDir, $"ls-remote {recipe.CloneUrl} {recipe.Branch}"), ct);
                // ls-remote prints "hash<TAB>ref" lines; the first non-empty hash is taken, or
                // null when the output is null or blank.
                latest = lsRemote?
                    .Split('\n').Select(l => l.Split('\t')[0].Trim())
                    .FirstOrDefault(s => s.Length > 0);
            }
            else
            {
                var body = await GitHubApi.GetAsync(
                    $"https://api.github.com/repos/{recipe.Repo}/commits/{recipe.Branch}", ct);
                if (body is null) return null;
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                latest = root.TryGetProperty("sha", out var sha) ? sha.GetString() ?? "" : "";
                if (latest.Length == 0) return null;

                DateTime? committed = null;
                // The committer date, when present and parseable, only feeds the relative time in
                // the detail text.
                if (root.TryGetProperty("commit", out var commit))
                {
                    if (commit.TryGetProperty("committer", out var committer) &&
                        committer.TryGetProperty("date", out var dateEl) &&
                        DateTime.TryParse(dateEl.GetString(), out var dt))
                        committed = dt;
                }

                var have = state.InstalledRef;
                if (string.IsNullOrWhiteSpace(have))
                {
                    // No ref was recorded, so the hash is read from the
                    // port's own checkout in app\.
                    var appDir = System.IO.Path.Combine(portDir, "app");
                    have = await Task.Run(() => Runner.RunCapture("git", appDir, "rev-parse HEAD"), ct);
                }
                if (string.IsNullOrWhiteSpace(have)) return null;
                // Hashes match when either is a prefix of the other, so a recorded 7-character
                // hash still matches the full 40-character sha.
                bool avail = !latest.StartsWith(have, StringComparison.OrdinalIgnoreCase)
                          && !have.StartsWith(latest, StringComparison.OrdinalIgnoreCase);
                var had = Short(have);
                var lat = Short(latest);
                var latestText = committed.HasValue ? $"{lat} · {Relative(committed)}" : lat;
                // This branch always returns, so the code after the if/else runs only for URL
                // recipes.
                return new UpdateStatus(avail, have, latest,
                    $"https://github.com/{recipe.Repo}/commits/{recipe.Branch}",
                    avail ? $"{had} → {lat}" : $"{had} · up to date",
                    avail ? $"installed {had} · latest {latestText} · update available"
                           : $"installed {had} · latest {latestText} · up to date");
            }

            if (string.IsNullOrWhiteSpace(latest)) return null;
            var installedHash = state.InstalledRef;
            if (string.IsNullOrWhiteSpace(installedHash))
            {
                // No ref was recorded, so the hash is read from the
                // port's own checkout in app\.
                var appDir = System.IO.Path.Combine(portDir, "app");
                installedHash = await Task.Run(() => Runner.RunCapture("git", appDir, "rev-parse HEAD"), ct);
            }
            if (string.IsNullOrWhiteSpace(installedHash)) return null;
            bool available = !latest.StartsWith(installedHash, StringComparison.OrdinalIgnoreCase)
                      && !installedHash.StartsWith(latest, StringComparison.OrdinalIgnoreCase);
            var installedShort = Short(installedHash);
            var latestShort = Short(latest);
            // URL recipes link to recipe.WebUrl rather than to a GitHub commits page.
            return new UpdateStatus(available, installedHash, latest, recipe.WebUrl,
                available ? $"{installedShort} → {latestShort}" : $"{installedShort} · up to date",
                available ? $"installed {installedShort} · latest {latestShort} · update available"
                       : $"installed {installedShort} · latest {latestShort} · up to date");
        }
        catch { return null; }
    }

    /// <summary>
    /// Cuts a hash to 7 characters, e.g. "3f9a2c7d1e" becomes "3f9a2c7"; null or empty gives
    /// "unknown".
    /// </summary>
    public static string Short(string value) =>
        string.IsNullOrEmpty(value) ? "unknown" :
        value.Length <= 7 ? value : value[..7];

    private static string Relative(DateTime? when)
    {
        if (when is null) return "";
        var utc = when.Value.ToUniversalTime();
        var span = DateTime.UtcNow - utc;
        // Under an hour shows at least "1 min ago". For example, 90 minutes gives "1 h ago" and 30
        // hours gives "1 d ago", while a week or more falls back to a local day and month.
        if (span.TotalMinutes < 60) return $"{Math.Max(1, (int)span.TotalMinutes)} min ago";
        if (span.TotalHours < 24) return $"{(int)span.TotalHours} h ago";
        if (span.TotalDays < 7) return $"{(int)span.TotalDays} d ago";
        return when.Value.ToLocalTime().ToString("d MMM");
    }
}
