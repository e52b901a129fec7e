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
    /// <summary>
    /// Returns null instead of throwing. That covers a port that is not installed, a blank repo, a
    /// ref that cannot be read, and any failed step, cancellation included, since the catch below
    /// takes every exception.
    /// </summary>
    public static async Task<UpdateStatus?> CheckAsync(Effort effort, Recipe recipe,
        PortState state, string portDir, CancellationToken ct)
    {
        // A port counts as installed when it is ready or can launch. A blank Repo skips the check
        // even for a URL recipe.
        if ((!state.IsReady && !state.CanLaunch) || string.IsNullOrWhiteSpace(recipe.Repo)) return null;

        try
        {
            // A release recipe is checked against the releases API, and a
            // release is available exactly when the tag differs from what
            // is installed.
            if (recipe.Source.Type == "release")
            {
                var rel = await GitHubApi.GetAsync(
                    $"https://api.github.com/repos/{recipe.Repo}/releases/latest", ct);
                if (rel is null) return null;
                using var d = JsonDocument.Parse(rel);
                var r0 = d.RootElement;
                string tag = r0.TryGetProperty("tag_name", out var tg)
                    ? tg.GetString() ?? "" : "";
                if (tag.Length == 0) return null;
                DateTime? rpub = r0.TryGetProperty("published_at", out var pa)
                         && DateTime.TryParse(pa.GetString(), out var dtp) ? dtp : null;
                var have0 = state.InstalledRef;
                // With no recorded tag this falls back on time. A port that was never stamped gets
                // an update; otherwise the release must be newer than five minutes before the
                // install. Installed at 12:00, a release from 11:57 counts as newer and one from
                // 11:54 does not. Tags compare case-insensitively.
                bool avail0 = have0 is null
                    ? (!state.InstalledAt.HasValue || (rpub.HasValue &&
                       rpub.Value.ToUniversalTime() > state.InstalledAt.Value.ToUniversalTime().AddMinutes(-5)))
                    : !string.Equals(tag, have0, StringComparison.OrdinalIgnoreCase);
                var h0 = have0 ?? "an older release";
                var t0 = rpub.HasValue switch
                {
                    true => $"{tag} · {Relative(rpub)}",
                    _ => tag
                };
                return new UpdateStatus(avail0, have0, tag,
                    $"https://github.com/{recipe.Repo}/releases",
                    avail0 ? $"{h0} → {tag}" : $"{tag} · up to date",
                    avail0 ? $"installed {h0} · latest {t0} · update available"
                           : $"installed {h0} · latest {t0} · up to date");
            }

            string? latest;

            if (recipe.IsUrl)
            {
                var ok = await Task.Run(() =>
                    Runner.RunCapture("git", portDir, $"ls-remote {recipe.CloneUrl} {recipe.Branch}"), ct);
                // ls-remote prints lines of hash, tab, ref, and the hash from the first non-empty
                // line is taken. No output leaves latest null, which the check after this branch
                // turns into null.
                latest = ok?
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

                DateTime? pub = null;
                if (root.TryGetProperty("commit", out var commit))
                {
                    // The committer date is the one shown, not the author date. A missing or
                    // unparsable date only drops the relative age.
                    if (commit.TryGetProperty("committer", out var committer) &&
                        committer.TryGetProperty("date", out var dateEl) &&
                        DateTime.TryParse(dateEl.GetString(), out var dt))
                        pub = dt;
                }

                var have = state.InstalledRef;
                if (string.IsNullOrWhiteSpace(have))
                {
                    // No ref was recorded, so the hash is read from the
                    // game folder's own checkout.
                    var appDir = System.IO.Path.Combine(portDir, "app");
                    have = await Task.Run(() => Runner.RunCapture("git", appDir, "rev-parse HEAD"), ct);
                }
                if (string.IsNullOrWhiteSpace(have)) return null;
                // Hashes match when either is a prefix of the other, so a stored seven-character
                // ref equals the forty-character hash it starts.
                bool avail = !latest.StartsWith(have, StringComparison.OrdinalIgnoreCase)
                          && !have.StartsWith(latest, StringComparison.OrdinalIgnoreCase);
                var had = Short(have);
                var lat = Short(latest);
                var latShort = pub.HasValue switch
                {
                    true => $"{lat} · {Relative(pub)}",
                    _ => lat
                };
                return new UpdateStatus(avail, have, latest,
                    $"https://github.com/{recipe.Repo}/commits/{recipe.Branch}",
                    avail ? $"{had} → {lat}" : $"{had} · up to date",
                    avail ? $"installed {had} · latest {latShort} · update available"
                           : $"installed {had} · latest {latShort} · up to date");
            }

            // Only the URL route reaches here, because the other two branches always return.
            if (string.IsNullOrWhiteSpace(latest)) return null;
            var have2 = state.InstalledRef;
            if (string.IsNullOrWhiteSpace(have2))
            {
                // No ref was recorded, so the hash is read from the
                // game folder's own checkout.
                var appDir2 = System.IO.Path.Combine(portDir, "app");
                have2 = await Task.Run(() => Runner.RunCapture("git", appDir2, "rev-parse HEAD"), ct);
            }
            if (string.IsNullOrWhiteSpace(have2)) return null;
            bool avail2 = !latest.StartsWith(have2, StringComparison.OrdinalIgnoreCase)
                      && !have2.StartsWith(latest, StringComparison.OrdinalIgnoreCase);
            var h2 = Short(have2);
            var l2 = Short(latest);
            return new UpdateStatus(avail2, have2, latest, recipe.WebUrl,
                avail2 ? $"{h2} → {l2}" : $"{h2} · up to date",
                avail2 ? $"installed {h2} · latest {l2} · update available"
                       : $"installed {h2} · latest {l2} · up to date");
        }
        catch { return null; }
    }

    /// <summary>
    /// Gives the first seven characters. Shorter values come back whole, and null or empty gives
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
        // Under an hour rounds down to minutes with a floor of 1, so a time just past or in the
        // future reads "1 min ago". 90 minutes reads "1 h ago".
        if (span.TotalMinutes < 60) return $"{Math.Max(1, (int)span.TotalMinutes)} min ago";
        if (span.TotalHours < 24) return $"{(int)span.TotalHours} h ago";
        if (span.TotalDays < 7) return $"{(int)span.TotalDays} d ago";
        // A week or older shows the local date, using the current culture's month names.
        return when.Value.ToLocalTime().ToString("d MMM");
    }
}
