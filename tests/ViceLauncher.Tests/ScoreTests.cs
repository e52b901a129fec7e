/*
 * Checks Score. Percent places an Effort on the tracker's ladder of checkpoints and measures. Fit
 * rates an Effort for a given Rig, and FitReason and FitLabel describe that result.
 */
using ViceLauncher.Model;
using ViceLauncher.Services;

namespace ViceLauncher.Tests;

public class ScoreTests
{
    [Fact]
    public void PercentFollowsTheTrackersLadder()
    {
        var ladder = new Effort { Loads = 1, Boots = 1, Menu = 1, World = 1, Playable = 1, Story = 0.25, Render = 0.25, Fps = 10, Stability = 0.8 };
        // Every checkpoint passed, with quarter story and render, 10 fps and 0.8 stability, lands
        // between 68.5 and 69.1.
        Assert.InRange(Score.Percent(ladder), 68.5, 69.1);
        Assert.Equal(0, Score.Percent(new Effort()));
        // Each rung counts: one more checkpoint scores higher, and fps past the cap adds nothing.
        Assert.True(Score.Percent(new Effort { Loads = 1, Boots = 1 }) > Score.Percent(new Effort { Loads = 1 }));
        // 30 and 300 fps score alike, so fps is capped at or below 30.
        Assert.Equal(Score.Percent(new Effort { Fps = 30 }), Score.Percent(new Effort { Fps = 300 }));
        // Every measure at its top reaches exactly 100.
        Assert.Equal(100, Score.Percent(new Effort { Loads = 1, Boots = 1, Menu = 1, World = 1, Playable = 1, Story = 1, Render = 1, Fps = 60, Stability = 1 }));
    }

    [Fact]
    public void FitFollowsTheRigAndTheBuild()
    {
        var rig = new Rig { GpuVendor = "NVIDIA", GpuName = "test card", VramGb = 12 };
        var more = new Effort { Fps = 20, Stability = 0.80, Gpu = new[] { "NVIDIA" }, Playable = 1 };
        var less = new Effort { Fps = 20, Stability = 0.80, Gpu = new[] { "AMD" }, Playable = 1 };
        // The same build scores more than 20 points higher when its listed GPU vendor matches the
        // rig's.
        Assert.True(Score.Fit(more, rig) > Score.Fit(less, rig) + 20);
        // Zero fps gives a fit of zero.
        Assert.Equal(0, Score.Fit(new Effort { Fps = 0 }, rig));
        Assert.Contains("no playable build", Score.FitReason(new Effort(), rig, 0));

        var behind = new Effort { Fps = 19, Stability = 0.8, Story = 0.05, Gpu = new[] { "NVIDIA" }, Playable = 1, Percent = 45 };
        var ahead = new Effort { Fps = 19, Stability = 0.8, Story = 0.05, Gpu = new[] { "NVIDIA" }, Playable = 1, Percent = 85 };
        // Only Percent differs, 85 against 45, and that is worth more than 4 points.
        Assert.True(Score.Fit(ahead, rig) > Score.Fit(behind, rig) + 4);

        var on6gb = new Rig { GpuVendor = "NVIDIA", GpuName = "test card", VramGb = 6 };
        var tuned = new Effort { Fps = 16, Stability = 0.85, Story = 0.2, Gpu = new[] { "NVIDIA" }, Playable = 1, Percent = 68, Vram = 6 };
        var untuned = new Effort { Fps = 16, Stability = 0.85, Story = 0.2, Gpu = new[] { "NVIDIA" }, Playable = 1, Percent = 68 };
        // A build tuned for 6 GB gains at least 10 points on a 6 GB card, yet nothing on the 12 GB
        // one.
        Assert.True(Score.Fit(tuned, on6gb) >= Score.Fit(untuned, on6gb) + 10);
        Assert.Equal(Score.Fit(untuned, rig), Score.Fit(tuned, rig));
        Assert.Contains("6 GB", Score.FitReason(tuned, on6gb, Score.Fit(tuned, on6gb)));

        var best = new Effort { Fps = 90, Stability = 1, Gpu = new[] { "NVIDIA" }, Playable = 1, Percent = 100, Vram = 12 };
        // The best value on every measure gives exactly 100.
        Assert.Equal(100, Score.Fit(best, rig));
        Assert.NotEqual(Score.FitLabel(100), Score.FitLabel(10));
    }
}
