/*
 * Holds board-wide totals, an optional mean verdict, and the per-port entries.
 */
namespace ViceLauncher.Services;

public sealed record BoardSnapshot(int Online, int Playing, int Installs, int Reviews, double? MeanVerdict, IReadOnlyList<BoardPort> Ports);
