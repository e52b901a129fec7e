/*
 * Fetches GitHub API JSON as strings through one shared HttpClient, remembering each URL's ETag
 * and body so a repeat request is sent conditionally and a 304 Not Modified is answered from
 * memory. Every failure comes back as null rather than an exception. The RateLimited and ResetAt
 * values left by the last call are what UnavailableMessage turns into text.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace ViceLauncher.Services;

/// <summary>
/// Result of one update check, with a short line such as "abc1234 → def5678" and a longer detail
/// sentence.
/// </summary>
public sealed record UpdateStatus(
    bool Available,
    string InstalledRef,
    string LatestRef,
    string Url,
    string VersionLine,
    string VersionDetail);

/// <summary>
/// Small GitHub JSON client. Honours unauthenticated rate limits (60/h) via
/// If-None-Match conditional requests.
/// </summary>
public static class GitHubApi
{
    private static readonly HttpClient Http = CreateClient();
    /// <summary>
    /// Keyed by URL ignoring case; an entry is added only when the response carried an ETag, and
    /// entries are never removed.
    /// </summary>
    private static readonly Dictionary<string, (string ETag, string Body)> Cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object Gate = new();

    public static bool RateLimited { get; private set; }
    public static DateTime? ResetAt { get; private set; }

    public static async Task<string?> GetAsync(string url, CancellationToken ct)
    {
        string? etag = null;
        string? cached = null;
        // The lock covers only the dictionary, and the request itself runs outside it.
        lock (Gate)
        {
            if (Cache.TryGetValue(url, out var entry))
            {
                etag = entry.ETag;
                cached = entry.Body;
            }
        }

        try
        {
            using HttpRequestMessage request = new(HttpMethod.Get, url);
            if (!string.IsNullOrEmpty(etag))
                request.Headers.TryAddWithoutValidation("If-None-Match", etag);

            using HttpResponseMessage response = await Http.SendAsync(request, ct);

            // A 304 is not a success status, so without a cached body it falls into the failure
            // branch, which returns null with RateLimited false.
            if (response.StatusCode == HttpStatusCode.NotModified && cached != null)
            {
                RateLimited = false;
                return cached;
            }

            if (!response.IsSuccessStatusCode)
            {
                // 401, 403 and 429 are all read as rate limiting.
                RateLimited = response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.TooManyRequests
                    || response.StatusCode == HttpStatusCode.Unauthorized;
                if (RateLimited
                    && response.Headers.TryGetValues("X-RateLimit-Reset", out var resetVals)
                    && long.TryParse(resetVals.FirstOrDefault(), out long unix))
                {
                    // The header holds Unix seconds, shown in local time; ResetAt keeps its last
                    // value and is only read while RateLimited is true.
                    ResetAt = DateTimeOffset.FromUnixTimeSeconds(unix).ToLocalTime().DateTime;
                }
                return null;
            }

            string body = await response.Content.ReadAsStringAsync(ct);
            string? newEtag = response.Headers.ETag?.Tag;
            if (!string.IsNullOrEmpty(newEtag))
            {
                lock (Gate) { Cache[url] = (newEtag, body); }
            }

            RateLimited = false;
            return body;
        }
        catch
        {
            // Timeouts, cancellation and network errors end here as null and leave RateLimited as
            // it was.
            return null;
        }
    }

    private static HttpClient CreateClient()
    {
        HttpClient client = new() { Timeout = TimeSpan.FromSeconds(20) };
        // GitHub's API refuses requests without a User-Agent.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("ViceLauncher/1.5");
        client.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.github+json");
        return client;
    }

    public static string UnavailableMessage()
    {
        if (RateLimited && ResetAt is { } t)
            return $"Could not check · GitHub allows 60 an hour, resets at {t:HH:mm}";
        if (RateLimited)
            return "Could not check · GitHub rate limit reached";
        return "Could not check just now";
    }
}
