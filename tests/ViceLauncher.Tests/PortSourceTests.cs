/*
 * Exercises the three parsers that feed the port list: tracker JSON, the Build Watch board script
 * and a markdown ranking table. It also covers their offline paths. Parsing is tested on inline
 * text. The load paths get an already cancelled token so no network call completes, and
 * TestEnv.Init gives each a fresh per-user folder whose cache files decide what the fallback
 * returns.
 */
using ViceLauncher.Model;
using ViceLauncher.Services;

namespace ViceLauncher.Tests;

/// <summary>The sources of the port list: the tracker, Build Watch and the ranking site.</summary>
public class PortSourceTests
{
    /// <summary>
    /// A token created already cancelled; every use returns a fresh one.
    /// </summary>
    static CancellationToken Unreachable => new(canceled: true);

    [Fact]
    public async Task TheShippedListLoadsWhenTheTrackerCannotBeReached()
    {
        TestEnv.Init();
        // Removing the cached copy forces the fallback onto the list shipped with the app, which
        // BuiltIn then reports.
        File.Delete(PathService.TrackerCache);
        // A cancelled token fails the fetch before any connection, as an unreachable host would.
        var result = await TrackerClient.LoadAsync(force: true, Unreachable);
        Assert.True(result.Offline);
        Assert.True(result.BuiltIn);
        Assert.False(string.IsNullOrWhiteSpace(result.Error));
        Assert.True(result.Top.Count > 5, $"count={result.Top.Count}");
        Assert.Contains(result.Top, e => e.Id == "victory-nvidia" && e.Fps > 0);
    }

    [Fact]
    public void TrackerKeepsOnlyUsableEntriesAndRanksFromOne()
    {
        // Kept: low (watchlist tier), High Port (tier matched ignoring case, numeric 1 read as
        // true), tie and plain-true. Dropped: a blank repo, stats.missing, a nuked object whose
        // keepScore is false, an id containing a path step, and the archived tier.
        var list = TrackerClient.Parse("""
            {"efforts":[
             {"id":"low","name":"Low","repo":"x/low","tier":"watchlist","stats":{"stars":5},"gta":{"loads":true,"fps":2}},
             {"name":"High Port","repo":"x/high","tier":"Tracked","stats":{"stars":1},"gta":{"loads":1,"boots":1,"menu":1,"world":1,"playable":true,"fps":30}},
             {"id":"tie","name":"Tie","repo":"x/tie","tier":"tracked","stats":{"stars":9},"gta":{"loads":true,"fps":2}},
             {"id":"norepo","name":"N","repo":" ","tier":"tracked"},
             {"id":"gone","name":"G","repo":"x/g","tier":"tracked","stats":{"missing":true}},
             {"id":"nuked","name":"K","repo":"x/k","tier":"tracked","nuked":{"keepScore":false}},
             {"id":"plain-true","name":"T","repo":"x/t","tier":"tracked","nuked":true},
             {"id":"../evil","name":"E","repo":"x/e","tier":"tracked"},
             {"id":"other","name":"O","repo":"x/o","tier":"archived"}
            ]}
            """);
        // High Port has no id, so one is made from its lowercased, hyphenated name, and it ranks
        // first as the playable entry at 30 fps. Tie and low share loads and fps 2, and tie's 9
        // stars against 5 put it ahead. Plain-true has no gta block and comes last.
        Assert.Equal(new[] { "high-port", "tie", "low", "plain-true" }, list.Select(e => e.Id));
        // Ranks are renumbered from 1 after filtering, leaving no gaps for the dropped entries.
        Assert.Equal(new[] { 1, 2, 3, 4 }, list.Select(e => e.Rank));
        Assert.Equal(Score.Percent(list[0]), list[0].Percent);
        Assert.Equal(9, list[1].Stars);
    }

    [Fact]
    public void BuildWatchReadsTheScriptAndTidiesWords()
    {
        // The input is a script assigning window.BOARD. The object literal is read out of it, and
        // the entry without a name is skipped.
        var ports = BuildWatchClient.Parse("""
            window.BOARD = {"projects":[
             {"name":"Quiet Port","url":"https://example.org/q","vendor":"Intel","metrics":{"fps":"12","story":"0.412"}},
             {"name":"Vice: Port!","url":"https://github.com/portdev/Vice-Port/tree/main","vendor":"NVIDIA","score":81.5,"verified":true,
              "desc":"d","status":"alpha","metrics":{"fps":"31.5","story":"97.3%","graphics":"40%","stability":"80%"},
              "pros":["runs damn well",""],"cons":["crap menus","bullshit loader","fucking slow","scrap stays"]},
             {"url":"https://github.com/a/b"}
            ]};
            """);
        Assert.Equal(2, ports.Count);
        var p = ports[0];
        // The id comes from the name with punctuation collapsed to hyphens. The repo is owner/name
        // cut from the GitHub URL without /tree/main, and a given score becomes Percent as it is.
        Assert.Equal(("vice-port", "portdev/Vice-Port", 81.5), (p.Id, p.Repo, p.Percent));
        Assert.Equal(new[] { "NVIDIA" }, p.Gpu);
        Assert.True(p.FromBuildWatch && p.Verified);
        // Metrics arrive as strings: "97.3%" becomes 0.973 and "40%" becomes 0.4, while a plain
        // "0.412" is taken as a fraction already.
        Assert.Equal((31.5, 0.973, 0.4, 0.8), (p.Fps, Math.Round(p.Story, 3), p.Render, p.Stability));
        Assert.Equal(new[] { "runs very well" }, p.Highlights);
        // Coarse words are swapped for milder ones only as whole words, which is why scrap is left
        // alone. The empty pro is dropped.
        Assert.Equal(new[] { "rubbish menus", "nonsense loader", "mess slow", "scrap stays" }, p.Blockers);
        // No score of its own: no GitHub repo, no vendor, and a place from the ladder.
        var q = ports[1];
        // A URL outside GitHub leaves Repo empty, and Gpu comes out empty for this entry.
        Assert.Equal(("", 0, 0.412), (q.Repo, q.Gpu.Length, q.Story));
        Assert.Equal(Score.Percent(q), q.Percent);
        Assert.True(q.Percent > 0);
    }

    [Fact]
    public async Task TheRankingTableGivesAtMostFifteenPortsWithARepository()
    {
        // The second row's link has no target, so that row is dropped; the first and third keep
        // their order.
        var hails = HailsClient.Parse(
            "| # | Port | Ladder | Milestones | Notes |\n|---|---|---|---|---|\n" +
            "| 1 | [Vice-Port](https://github.com/portdev/Vice-Port) | 72% | 15 of 25 | x |\n" +
            "| 2 | [someteam/victory-world-runtime]() | 22% | 3 of 25 | x |\n" +
            "| 3 | [VIctory-NVIDIA](https://github.com/otherdev/VIctory-NVIDIA) | 63% | 9 of 25 | x |");
        Assert.Equal(2, hails.Count);
        // Percent is read from the Ladder column, so 72% gives 72.0.
        Assert.Equal(("portdev/Vice-Port", 72.0, 0.6), (hails[0].Repo, hails[0].Percent, hails[0].Render));
        Assert.Equal(63, hails[1].Percent);
        Assert.All(hails, e => Assert.True(e.FromHails));
        // Ids are the link text lowercased.
        Assert.Equal(new[] { "vice-port", "victory-nvidia" }, hails.Select(e => e.Id));
        Assert.Contains("15 of its 25", hails[0].Summary);
        // RepoKey strips the GitHub host, a www prefix, a .git suffix and a trailing slash, and
        // ignores case. Different owners still give different keys, and empty input stays empty.
        Assert.Equal(HailsClient.RepoKey("portdev/Vice-Port"), HailsClient.RepoKey("https://github.com/portdev/Vice-Port.git"));
        Assert.Equal(HailsClient.RepoKey("portdev/vice-port/"), HailsClient.RepoKey("https://www.github.com/PortDev/Vice-Port"));
        Assert.NotEqual(HailsClient.RepoKey("portdev/Vice-Port"), HailsClient.RepoKey("otherdev/Vice-Port"));
        Assert.Equal("", HailsClient.RepoKey(""));

        var twenty = string.Concat(Enumerable.Range(1, 20).Select(i => $"| {i} | [p{i}](https://github.com/o/p{i}) | {90 - i}% | {i} of 25 | x |\n"));
        // Twenty rows without a header row still parse, and only the first 15 are kept.
        Assert.Equal(15, HailsClient.Parse(twenty).Count);

        // Offline, the last copy is read again and marked as such.
        TestEnv.Init();
        // The cached markdown is written where LoadAsync looks. With the fetch cancelled, it is
        // parsed again, and the 15-row cap applies to it as well.
        File.WriteAllText(Path.Combine(PathService.LocalRoot, "cache", "hails.md"), twenty);
        var offline = await HailsClient.LoadAsync(force: true, Unreachable);
        Assert.True(offline.Offline);
        Assert.NotNull(offline.Error);
        Assert.Equal(15, offline.Ports.Count);
    }
}
