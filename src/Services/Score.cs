using ViceLauncher.Model;

namespace ViceLauncher.Services;

/// <summary>
/// How far a port has got (Percent) and how well it suits this PC (Fit).
/// </summary>
public static class Score
{
    /// <summary>
    /// The tracker's ladder: ten points each for loads, boots, menu, world and playable, then
    /// twenty for the story, ten for rendering, ten for speed (full at 30 fps) and ten for
    /// stability. Checkpoints and shares are read as 0..1.
    /// </summary>
    public static double Percent(Effort e)
    {
        double steps = Share(e.Loads) + Share(e.Boots) + Share(e.Menu) + Share(e.World) + Share(e.Playable);
        double p = steps * 10 + Share(e.Story) * 20 + Share(e.Render) * 10
                 + Math.Min(Math.Max(e.Fps, 0) / 30, 1) * 10 + Share(e.Stability) * 10;
        return Math.Round(p, 1);
    }

    /// <summary>
    /// 0 to 100. A build that does not run scores 0. Otherwise: the GPU vendor (30 for a match,
    /// 20 when the port names none or the card is unknown, 0 for another vendor), how far along
    /// it is (0.3 per percent), speed (20, full at 30 fps), stability (10), and 10 more when the
    /// card is no bigger than the one the port is tuned for.
    /// </summary>
    public static int Fit(Effort e, Rig rig)
    {
        if (!Runs(e)) return 0;
        double fit = MatchVendor(e, rig) switch { VendorMatch.Match => 30, VendorMatch.Other => 0, _ => 20 };
        fit += Math.Clamp(e.Percent, 0, 100) * 0.3;
        fit += Math.Min(Math.Max(e.Fps, 0) / 30, 1) * 20;
        fit += Share(e.Stability) * 10;
        if (TunedFor(e, rig)) fit += 10;
        return (int)Math.Clamp(Math.Round(fit), 0, 100);
    }

    public static string FitLabel(int fit) => fit switch
    {
        >= 80 => "a great fit",
        >= 60 => "a good fit",
        >= 40 => "worth a try",
        > 0 => "a poor fit",
        _ => "will not run",
    };

    /// <summary>The share of the scene drawn right, 0..1, in words.</summary>
    public static string RenderLabel(double render) => render switch
    {
        >= 0.9 => "nearly all drawn right",
        >= 0.6 => "mostly drawn right",
        >= 0.3 => "partly drawn right",
        > 0 => "mostly missing",
        _ => "not measured",
    };

    /// <summary>One plain sentence on why the fit is what it is.</summary>
    public static string FitReason(Effort e, Rig rig, int fit)
    {
        if (e.FromHails)
            return "This number is the ranking site's own score from players' reports, not a fit worked out for this PC.";
        if (!Runs(e) || fit <= 0)
            return "There is no playable build yet, so there is nothing to fit to this PC.";
        string reason = MatchVendor(e, rig) switch
        {
            VendorMatch.Match => $"Made for {string.Join("/", e.Gpu)} cards, which matches your {rig.GpuName}.",
            VendorMatch.Other => $"Made for {string.Join("/", e.Gpu)} cards, and your {rig.GpuName} is not one, so expect trouble.",
            _ => "Not tied to one GPU maker.",
        };
        if (TunedFor(e, rig)) reason += $" Tuned for {e.Vram} GB cards like yours.";
        if (e.Fps > 0) reason += $" About {e.Fps:0} fps on the test rig.";
        return reason;
    }

    enum VendorMatch { Any, Match, Other }

    static VendorMatch MatchVendor(Effort e, Rig rig)
    {
        if (e.Gpu.Length == 0 || string.IsNullOrWhiteSpace(rig.GpuVendor)
            || string.Equals(rig.GpuVendor, "Unknown", StringComparison.OrdinalIgnoreCase))
            return VendorMatch.Any;
        return e.Gpu.Any(g => g.Contains(rig.GpuVendor, StringComparison.OrdinalIgnoreCase))
            ? VendorMatch.Match : VendorMatch.Other;
    }

    /// <summary>A build runs when it has a frame rate or reaches playable.</summary>
    static bool Runs(Effort e) => e.Fps > 0 || e.Playable >= 1;

    static bool TunedFor(Effort e, Rig rig) => e.Vram > 0 && rig.VramGb > 0 && rig.VramGb <= e.Vram;

    static double Share(double v) => Math.Clamp(v, 0, 1);
}
