using ViceLauncher.Model;
using ViceLauncher.Services;

namespace ViceLauncher.Tests;

public class DailyTrendTests
{
    [Fact]
    public void PortsMoveAgainstAnEarlierDay()
    {
        TestEnv.Init();
        // What an earlier day's load left in the cache.
        File.WriteAllText(Path.Combine(PathService.LocalRoot, "cache", "trend.json"),
            """{"Day":"2000-01-01","Before":{},"Today":{"up":50,"same":60,"DOWN":70}}""");
        List<Effort> Today() => new()
        {
            new() { Id = "up", Percent = 55 }, new() { Id = "same", Percent = 60 },
            new() { Id = "down", Percent = 65 }, new() { Id = "new", Percent = 10 },
        };
        var first = Today();
        DailyTrend.Apply(first);
        Assert.Equal(new[] { 1, 0, -1, 0 }, first.Select(e => e.Trend));
        // A second load the same day still compares against the earlier day.
        var again = Today();
        DailyTrend.Apply(again);
        Assert.Equal(new[] { 1, 0, -1, 0 }, again.Select(e => e.Trend));
    }
}
