namespace ViceLauncher.Services;

/// <summary>
/// One update from an install while it is still running: which part of it is happening and, where
/// the phase has one, how far along.
///
/// <c>Percent</c> is null for a phase that is a single step with no length to measure against.
/// </summary>
public sealed record InstallProgress(Phase Phase, double? Percent, string Detail);
