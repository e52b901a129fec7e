/*
 * Checks the on-disk stores: round trips for settings and per-port state, and recovery of a
 * corrupt settings file. It also covers the flag cache's tolerance of an old kind name and
 * FailureHistory's matching of repeated failures. The other classes cover workspace checks, shader
 * freshness, suggestion URLs, the star prompt and the debug log; those that touch disk start from
 * TestEnv.Init or TestEnv.Settings.
 */
using ViceLauncher.Model;
using ViceLauncher.Services;

namespace ViceLauncher.Tests;

/// <summary>Settings and port state on disk. Settings share the one per-user folder, so these run alone.</summary>
[Collection("settings file")]
public class StoreTests
{
    [Fact]
    public void SettingsAndStateSurviveARoundTrip()
    {
        // Theme, repo overrides and workspace root must all come back from the saved file.
        var s = TestEnv.Settings("/games/gta");
        s.Theme = "light";
        s.RepoOverrides["kelvaroq"] = "me/fork";
        PortStore.SaveSettings(s);
        var back = PortStore.LoadSettings();
        Assert.Equal("light", back.Theme);
        Assert.Equal("me/fork", back.RepoOverrides["kelvaroq"]);
        Assert.Equal(s.WorkspaceRoot, back.WorkspaceRoot);

        // The port folder is made first, since the state is saved inside it.
        Directory.CreateDirectory(PathService.PortDir(s, "p"));
        // Snapshot uses a collection initializer, which adds one stamp to the list the state
        // already holds.
        PortStore.SaveState(s, "p", new PortState { Phase = "Ready", InstalledRef = "abc", Snapshot = { new FileStamp { Rel = "a.rpf", Size = 3 } } });
        var state = PortStore.LoadState(s, "p");
        Assert.True(state.IsReady);
        Assert.Equal("abc", state.InstalledRef);
        Assert.Equal(3, state.Snapshot.Single().Size);
        // A port with no saved state loads as NotInstalled instead of failing.
        Assert.Equal("NotInstalled", PortStore.LoadState(s, "never").Phase);

        // A hand-edited cache may name the no-value kind "toggle".
        File.WriteAllText(Path.Combine(PathService.PortDir(s, "p"), "flags.json"), "[{\"key\":\"--rt\",\"kind\":\"toggle\"}]");
        // "toggle" is read as FlagKind.Switch.
        Assert.Equal(FlagKind.Switch, PortStore.LoadFlagCache(s, "p").Single().Kind);
    }

    [Fact]
    public void ACorruptSettingsFileIsRecoveredFromItsBackup()
    {
        var s = TestEnv.Settings();
        s.Theme = "light";
        PortStore.SaveSettings(s);
        s.Theme = "dark";
        PortStore.SaveSettings(s);   // the light copy is now the .bak
        // The live file is now unreadable, while its .bak holds the light theme.
        File.WriteAllText(PathService.SettingsFile, "{ not json");

        Assert.Equal("light", PortStore.LoadSettings().Theme);
        // The unreadable file is kept as .broken alongside the restored one.
        Assert.True(File.Exists(PathService.SettingsFile + ".broken"));
    }

    [Fact]
    public void AFailureSeenBeforeIsNotedAndADifferentOneIsNot()
    {
        TestEnv.Init();
        // A Guid makes the last line unique, so no earlier run can match it.
        var tail = "boom " + Guid.NewGuid();
        Assert.Null(FailureHistory.Note(5, "start\n" + tail));
        // Same exit code and same last line, though the lines before it differ and a trailing
        // newline was added. Even seconds later it reads as 1 minutes.
        Assert.Equal("The same failure happened 1 minutes ago.", FailureHistory.Note(5, "other start\n" + tail + "\n"));
        // Exit code 6 differs, so the same text does not count as a repeat.
        Assert.Null(FailureHistory.Note(6, tail));
    }
}

public class WorkspaceTests
{
    [Fact]
    public void AWorkspaceIsRefusedAtADriveRootOrOnTheGameFolder()
    {
        // Separate workspace and game folders pass. The same folder and a drive root are refused,
        // with the reason in the out string.
        Assert.True(PathService.IsWorkspaceSafe(new Settings { WorkspaceRoot = "/data/ports", GameFolder = "/data/game" }, out _));
        Assert.False(PathService.IsWorkspaceSafe(new Settings { WorkspaceRoot = "/data/game", GameFolder = "/data/game" }, out var same));
        Assert.Contains("cannot be the game folder", same);
        Assert.False(PathService.IsWorkspaceSafe(new Settings { WorkspaceRoot = "/" }, out var root));
        Assert.Contains("not a whole drive", root);
    }

    [Fact]
    public void ShaderPreparationIsStaleOnceTheBuildChanges()
    {
        var state = new PortState { Phase = "Ready", InstalledRef = "v2" };
        Assert.False(ShaderStatus.Prepared(state));
        Assert.False(ShaderStatus.Stale(state));
        // The prepared ref is compared ignoring case, so V2 matches v2.
        state.ShadersPreparedFor = "V2";
        state.ShadersPreparedAt = DateTime.UtcNow;
        Assert.True(ShaderStatus.Prepared(state));
        Assert.False(ShaderStatus.Stale(state));
        state.InstalledRef = "v3";
        // Installing v3 leaves the preparation made for v2, which is now stale.
        Assert.True(ShaderStatus.Stale(state));
    }

    [Fact]
    public void ASuggestionOpensTheLaunchersPrefilledFormOnce()
    {
        // The title is URL-encoded with a [Suggestion] prefix, and the body carries the version
        // and the Windows line.
        var url = Suggestions.Url("Add a thing", "It should do X & Y", "1.1.0", "Windows 11");
        Assert.StartsWith("https://github.com/DaldeRex/ViceLauncher/issues/new?labels=enhancement&title=%5BSuggestion%5D%20Add%20a%20thing", url);
        Assert.Contains("X%20%26%20Y", url);
        Assert.Contains("ViceLauncher%201.1.0", url);
        // A title that already has the prefix does not get it twice.
        Assert.DoesNotContain("%5BSuggestion%5D%20%5BSuggestion%5D", Suggestions.Url("[Suggestion] Two", "b", "1", "w"));
        // A 5000-character body is cut so the URL stays under 9000 characters.
        Assert.True(Suggestions.Url("t", new string('x', 5000), "1.1.1", "Windows").Length < 9000);
    }

    [Fact]
    public void AStarIsAskedAfterARealSessionAndNeverTwice()
    {
        // A 30-minute session is due and a 2-minute one is not; once the star has been asked for,
        // it is never due again.
        Assert.True(StarAsk.Due(TimeSpan.FromMinutes(30), false));
        Assert.False(StarAsk.Due(TimeSpan.FromMinutes(2), false));
        Assert.False(StarAsk.Due(TimeSpan.FromMinutes(30), true));
    }
}

public class DebugLogTests
{
    [Fact]
    public void ARunWritesItsOwnLogBetweenStartAndStop()
    {
        TestEnv.Init();
        var mark = Guid.NewGuid().ToString("N");
        DebugLog.Write("app", "before " + mark);
        DebugLog.Start(new Settings(), new[] { "--x" });
        DebugLog.Write("tracker", "during " + mark);
        DebugLog.Stop();
        DebugLog.Write("app", "after " + mark);

        // Only the write between Start and Stop reaches the run's log, tagged with its category in
        // brackets.
        var text = string.Concat(Directory.GetFiles(DebugLog.Folder, "debug-*.log").Select(File.ReadAllText));
        Assert.Contains("[tracker] during " + mark, text);
        Assert.DoesNotContain("before " + mark, text);
        Assert.DoesNotContain("after " + mark, text);
    }
}
