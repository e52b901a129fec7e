using ViceLauncher.Model;

namespace ViceLauncher.Services;

/// <summary>
/// The tracker's port list and where it came from: fetched now, the cache when offline, or the
/// list that shipped with the launcher.
/// </summary>
public sealed record TrackerResult(List<Effort> Top, DateTime? FetchedAt, bool Offline, string? Error, bool BuiltIn);
