using ViceLauncher.Model;

namespace ViceLauncher.Services;

/// <summary>
/// The ranking site's ports. Offline means the fetch failed and Ports is the last copy (or empty);
/// Error then says why.
/// </summary>
public sealed record HailsResult(List<Effort> Ports, string? Error, bool Offline);
