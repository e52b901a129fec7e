/*
 * Carries what LoadAsync produced; after a failed fetch, Updated is null and Error holds the
 * message.
 */
using ViceLauncher.Model;

namespace ViceLauncher.Services;

public sealed record BuildWatchResult(List<Effort> Ports, DateTime? Updated, bool Offline, string? Error);
