/*
 * Starts ports as real child processes through /bin/sh scripts, and checks what Runner passes to
 * them, how a cancel ends them, and how PortTools.WriteRunReport and ErrorReporter turn a failed
 * run into a report. The launch test builds the command in steps: Runner.BuildArgs from the recipe
 * and flags, Runner.BuildEnv from the flags, PortTools.LaunchEnv laid over that, then the active
 * preset's args appended. The reporting tests check that game and port paths, the home folder, the
 * user name and terminal colour codes are replaced by placeholders.
 */
using System.Diagnostics;
using ViceLauncher.Model;
using ViceLauncher.Services;

namespace ViceLauncher.Tests;

/// <summary>Launching a port as a real child process, and the report a crash turns into.</summary>
public class LaunchTests
{
    /// <summary>
    /// An unchecked switch that must not appear, a checked switch, a checked value containing a
    /// space, and an env flag that becomes VICTORY_BVH=0.
    /// </summary>
    static readonly List<FlagOption> Flags =
    [
        new() { Key = "--rt", Kind = FlagKind.Switch, IsChecked = false },
        new() { Key = "--validate", Kind = FlagKind.Switch, IsChecked = true },
        new() { Key = "--console", Kind = FlagKind.Value, IsChecked = true, Value = "series x" },
        new() { Key = "VICTORY_BVH", Kind = FlagKind.Env, IsChecked = true, Value = "0" },
    ];

    /// <summary>A port stand-in: a shell script that says what it was given, then exits 3.</summary>
    static string Script(string body)
    {
        // Carriage returns are removed so sh can run the script even if the text has Windows line
        // endings.
        var path = Path.Combine(TestEnv.Temp("port"), "port.sh");
        File.WriteAllText(path, body.Replace("\r", ""));
        return path;
    }

    /// <summary>As the window launches: args from the recipe and flags plus the preset's, the
    /// environment from the flags then PortTools.LaunchEnv, the recipe's stdin; then the run report.</summary>
    [Fact]
    public async Task APortRunsWithItsArgumentsEnvironmentAndInputAndLeavesARunReport()
    {
        var s = TestEnv.Settings();
        s.GpuAdapter = "GeForce RTX 4070";
        s.LogLevel = "debug";
        // The script echoes its args, one line of stdin, four env vars and its working folder,
        // writes to stderr, then exits 3.
        var exe = Script("echo \"args: $*\"\nread answer\necho \"stdin: $answer\"\n" +
                         "echo \"env: $VICTORY_BVH $VICTORY_ADAPTER $RUST_LOG $MODE\"\npwd\necho oops >&2\nexit 3\n");
        var recipe = new Recipe
        {
            Id = "vice", GpuEnv = "VICTORY_ADAPTER", Flags = Flags,
            Run = new RunSpec { Args = "{gameExe} --execute", Stdin = "yes" },
            Presets = [new LaunchPreset { Name = "Fast", Env = { ["MODE"] = "fast" }, Args = "--fast" }],
        };
        // The stored "fast" selects the preset named "Fast", as MODE=fast and --fast in the output
        // show.
        PortTools.SavePrefs(s, "vice", new PortPrefs { ActivePreset = "fast" });
        // {gameExe} becomes the script's path, so sh runs the script and the words after it become
        // $*. The unchecked --rt is left out, and "--console series x" reaches the script
        // unquoted.
        var args = Runner.BuildArgs(recipe, Flags, "/games/vi", exe);
        var env = Runner.BuildEnv(Flags);
        // LaunchEnv adds the GPU name under the recipe's GpuEnv key, RUST_LOG from LogLevel and
        // the preset's MODE, overwriting any flag with the same key.
        foreach (var (key, value) in PortTools.LaunchEnv(s, "vice", recipe)) env[key] = value;
        if (PortTools.ActivePreset(s, recipe, "vice") is not null) args += " " + PortTools.LaunchArgs(s, recipe, "vice");
        // The folder "fresh" does not exist yet; pwd printing it shows that RunAsync creates it.
        var work = Path.Combine(TestEnv.Temp("run"), "fresh");
        // The lock guards lines in case the callback runs on a thread other than the test's.
        var lines = new List<string>();
        Process? started = null;

        var code = await Runner.RunAsync("/bin/sh", work, args, env,
            l => { lock (lines) lines.Add(l); }, CancellationToken.None, p => started = p, recipe.Run.Stdin);

        Assert.Equal(3, code);
        Assert.NotNull(started);
        Assert.Contains("args: --execute --validate --console series x --fast", lines);
        Assert.Contains("stdin: yes", lines);
        Assert.Contains("env: 0 GeForce RTX 4070 debug fast", lines);
        Assert.Contains(work, lines);
        // stderr lines reach the same callback as stdout lines.
        Assert.Contains("oops", lines);

        var output = string.Join("\n", lines);
        // The slash in "vice/x" becomes an underscore in the report's file name, and 12.6 s is
        // shown as 13 s.
        var report = PortTools.WriteRunReport(s, "vice/x", "Vice Port", code, TimeSpan.FromSeconds(12.6), "/bin/sh " + args, env,
            FailureClassifier.Classify(code, output).Reason, FailureClassifier.Tail(output));
        Assert.Equal(PortTools.ReportsDir(s), Path.GetDirectoryName(report));
        Assert.StartsWith("vice_x-", Path.GetFileName(report));
        var text = File.ReadAllText(report);
        // MODE and RUST_LOG appear as adjacent lines, each indented by two spaces.
        foreach (var part in new[] { "Vice Port — run report", "exit code:  3", "ran for:    13 s", "command:    /bin/sh " + args, "  MODE=fast\n  RUST_LOG=debug\n", "oops" })
            Assert.Contains(part, text.Replace("\r", ""));
        s.OutputFolder = exe; // a file, so no reports folder can be made
        // When the reports folder cannot be made, WriteRunReport returns an empty string instead
        // of throwing.
        Assert.Equal("", PortTools.WriteRunReport(s, "vice", "Vice Port", 3, TimeSpan.Zero, "x", env, "", ""));
    }

    [Fact]
    public async Task CancellingALaunchEndsThePort()
    {
        var exe = Script("echo started\nsleep 30\n");
        using var cts = new CancellationTokenSource();
        int pid = 0;
        var clock = Stopwatch.StartNew();
        // The output callback cancels as soon as the script prints "started", while it sleeps 30
        // s. The launch must throw, and the process must be gone well before the sleep would end.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Runner.RunAsync("/bin/sh", TestEnv.Temp("run"), exe, null,
            l => { if (l == "started") cts.Cancel(); }, cts.Token, p => pid = p.Id));

        // GetProcessById throws ArgumentException once no process has that id, which also counts
        // as gone.
        bool Gone() { try { using var p = Process.GetProcessById(pid); return p.HasExited; } catch (ArgumentException) { return true; } }
        while (!Gone() && clock.Elapsed < TimeSpan.FromSeconds(10)) await Task.Delay(50);
        Assert.True(Gone());
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10));
    }

    [Fact]
    public void ACrashTurnsIntoAPrefilledPortCrashFormAndASanitisedReport()
    {
        var game = TestEnv.Temp("game");
        var s = TestEnv.Settings(game);
        var effort = new Effort { Id = "vice", Name = "Vice Port", Repo = "portdev/Vice-Port" };
        var rig = new Rig { GpuName = "GeForce RTX 4070", VramGb = 12, Cpu = "Ryzen 7", RamGb = 32, Os = "Windows 11 Pro" };
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var output = string.Concat(Enumerable.Range(1, 50).Select(i => $"line {i}\n")) +
                     $"\x1B[31mERROR\x1B[0m could not open {Path.Combine(game, "pack", "levels.rpf")}\n" +
                     $"  #1 victory-image-x.dll+0x1\nwrote {Path.Combine(PathService.PortDir(s, "vice"), "logs", "crash.dmp")}\n" +
                     $"config in {home}/AppData for {Environment.UserName}\n";

        var url = ErrorReporter.PortCrashUrl(effort, 29, output, s, rig);
        // The exit code is written in decimal with its 8-digit hex after it, 29 (0x0000001D),
        // URL-encoded.
        Assert.StartsWith("https://github.com/portdev/Vice-Port/issues/new?template=port-crash.yml&code=29%20%280x0000001D%29&log=", url);
        // Splits the query on & and each field on the first = only, then unescapes each value.
        var fields = url[(url.IndexOf('?') + 1)..].Split('&').Select(f => f.Split('=', 2))
            .ToDictionary(f => f[0], f => Uri.UnescapeDataString(f[1]));
        // The fields come in a fixed order: template, code, log, system.
        Assert.Equal(["template", "code", "log", "system"], fields.Keys);
        var log = fields["log"];
        Assert.StartsWith("line 15\n", log);
        Assert.Contains("ERROR could not open <game>", log);
        Assert.Contains("wrote <port>", log);
        Assert.Contains("config in <home>/AppData for <user>", log);
        Assert.DoesNotContain(game, log);
        Assert.DoesNotContain("\x1B", log, StringComparison.Ordinal);
        Assert.Equal($"GeForce RTX 4070 (12 GB VRAM) · Ryzen 7 · 32 GB RAM · Windows 11 Pro · ViceLauncher {AppUpdater.Current.ToString(3)}", fields["system"]);
        // A negative exit code is shown as unsigned hex: -1073741819 becomes 0xC0000005.
        Assert.Contains("&code=-1073741819%20%280xC0000005%29&", ErrorReporter.PortCrashUrl(effort, -1073741819, "", s, rig));

        var failure = FailureClassifier.Classify(29, output);
        // Body sanitises free text too: the game path in the reason becomes <game>, and the 5-line
        // tail still holds the dump line.
        var body = ErrorReporter.Body("Launch failed", effort, $"Exit code 29: {failure.Reason} in {game}", FailureClassifier.Tail(output, 5), s, rig);
        Assert.Equal("Launch failed for Vice Port", ErrorReporter.Title("Launch failed", effort.Name));
        foreach (var part in new[] { "Launch failed", "Vice Port (portdev/Vice-Port)", failure.Reason + " in <game>", "wrote <port>", "GeForce RTX 4070", "ViceLauncher " + AppUpdater.Current.ToString(3) })
            Assert.Contains(part, body);
        Assert.DoesNotContain(game, body);
        // The check uses home + "/" because the output writes the home path followed by
        // "/AppData".
        Assert.DoesNotContain(home + "/", body);
    }

    [Fact]
    public void SanitisingReplacesWindowsPathsAsWrittenAndAsJsonWritesThem()
    {
        // Windows-style paths are used as plain strings, so the sanitiser is tested the same way
        // on any host.
        var s = new Settings { GameFolder = @"D:\Games\GTA VI", WorkspaceRoot = @"D:\ViceLauncher\ports" };
        var effort = new Effort { Id = "vice" };
        var text = @"exe D:\games\gta vi\game.exe; ""exe"": ""D:\\Games\\GTA VI\\game.exe""; D:\ViceLauncher\ports\other; D:/ViceLauncher/ports/vice/logs";
        // Matching ignores case, accepts doubled JSON backslashes and forward slashes, and gives
        // the port's own folder <port> ahead of the ports root <ports> when both would match.
        Assert.Equal(@"exe <game>\game.exe; ""exe"": ""<game>\\game.exe""; <ports>\other; <port>/logs", ErrorReporter.Sanitize(text, effort, s));
    }
}
