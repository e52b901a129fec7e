/*
 * Holds one port's board figures: player counts, reviews, an optional verdict and score.
 */
namespace ViceLauncher.Services;

public sealed record BoardPort(string Id, string Name, string Gpu, int Playing, int Online, int Reviews, double? Verdict, int? Score, bool Verified);
