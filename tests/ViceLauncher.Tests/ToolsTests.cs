/*
 * Drives PortTools, the service behind the Tools window, against real files under TestEnv folders.
 * Prefs saved per port feed LaunchEnv and LaunchArgs, which merge recipe flags, user overrides, an
 * active preset, the GPU adapter and the log level. Save export and import swap a port's save
 * folder for a zip or a folder and return a backup zip. Shared saves copy newer files through one
 * folder, and shader preparation runs a script and records the build in the port state.
 */
using System.IO.Compression;
using ViceLauncher.Model;
using ViceLauncher.Services;

namespace ViceLauncher.Tests;

/// <summary>The services behind the Tools window: presets, saves, shared saves and shader warm-up.</summary>
public class ToolsTests
{
    /// <summary>
    /// A shared sink for progress lines that the tests do not inspect.
    /// </summary>
    static readonly List<string> Log = [];

    /// <summary>
    /// Creates the parent folder and writes the text. When a time is given, it also sets the UTC
    /// write time so newer-first copying can be arranged.
    /// </summary>
    static void Write(string path, string text, DateTime? when = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        if (when is { } t) File.SetLastWriteTimeUtc(path, t);
    }

    [Fact]
    public void TheLaunchEnvironmentTakesFlagsThenOverridesThenTheActivePreset()
    {
        var s = TestEnv.Settings();
        s.GpuAdapter = "RX 9070";
        s.LogLevel = "trace";
        // A has a value, B has none and C is unchecked; the recipe preset P sets D and RUST_LOG.
        var recipe = new Recipe
        {
            Id = "vice", GpuEnv = "ADAPTER",
            Flags =
            [
                new() { Key = "A", Kind = FlagKind.Env, IsChecked = true, Value = "flag" },
                new() { Key = "B", Kind = FlagKind.Env, IsChecked = true },
                new() { Key = "C", Kind = FlagKind.Env, IsChecked = false, Value = "off" },
            ],
            Presets = [new LaunchPreset { Name = "P", Env = { ["D"] = "recipe", ["RUST_LOG"] = "warn" }, Args = "--recipe" }],
        };
        // A user preset shadows the recipe's of the same name.
        var prefs = new PortPrefs
        {
            ActivePreset = "p", Env = { ["a"] = "user", ["D"] = "user" }, Args = "--mine",
            Presets = [new LaunchPreset { Name = "p", Env = { ["D"] = "preset" } }],
        };
        PortTools.SavePrefs(s, "vice", prefs);
        // Trace: the flags give A=flag and B=1, since B has no value. The prefs override a
        // replaces A ignoring case, and D=user is added. The active preset p finds the user
        // preset, which shadows the recipe's P and sets D=preset. So RUST_LOG comes from the trace
        // log level, and ADAPTER from GpuEnv with the chosen adapter.
        var env = PortTools.LaunchEnv(s, "vice", recipe);
        Assert.Equal(["A=user", "ADAPTER=RX 9070", "B=1", "D=preset", "RUST_LOG=trace"],
            env.Select(kv => kv.Key + "=" + kv.Value).Order(StringComparer.Ordinal));
        Assert.Equal("preset", PortTools.ActivePreset(s, recipe, "vice")?.Env["D"]);
        // The user preset has no Args, so the prefs' own --mine is used.
        Assert.Equal("--mine", PortTools.LaunchArgs(s, recipe, "vice"));

        // The recipe's preset, once no user preset has the name; its RUST_LOG beats the log level.
        prefs.Presets.Clear();
        PortTools.SavePrefs(s, "vice", prefs);
        env = PortTools.LaunchEnv(s, "vice", recipe);
        // Now p matches the recipe's P ignoring case. Its D beats the prefs value, and its warn
        // beats trace.
        Assert.Equal(("recipe", "warn"), (env["D"], env["RUST_LOG"]));
        Assert.Equal("--recipe", PortTools.LaunchArgs(s, recipe, "vice"));

        // No preset and the normal log level; no adapter picked, or a recipe without gpuEnv.
        prefs.ActivePreset = "";
        PortTools.SavePrefs(s, "vice", prefs);
        s.LogLevel = "normal";
        s.GpuAdapter = null;
        // An empty ActivePreset means no preset.
        Assert.Null(PortTools.ActivePreset(s, recipe, "vice"));
        // D remains from the prefs Env. The normal log level adds no RUST_LOG, and a null adapter
        // adds no ADAPTER.
        Assert.Equal(["A", "B", "D"], PortTools.LaunchEnv(s, "vice", recipe).Keys.Order(StringComparer.Ordinal));
        s.GpuAdapter = "RX 9070";
        recipe.GpuEnv = "";
        // An empty GpuEnv drops ADAPTER even when an adapter is chosen.
        Assert.Equal(["A", "B", "D"], PortTools.LaunchEnv(s, "vice", recipe).Keys.Order(StringComparer.Ordinal));
        Assert.Equal("--mine", PortTools.LaunchArgs(s, recipe, "vice"));
    }

    [Fact]
    public void ACorruptPrefsFileIsSetAside()
    {
        var s = TestEnv.Settings();
        var file = Path.Combine(PathService.PortDir(s, "vice"), "prefs.json");
        Write(file, "{ not json");
        // Defaults come back, and the bad file is moved unchanged to prefs.json.bak.
        Assert.Equal("", PortTools.LoadPrefs(s, "vice").ActivePreset);
        Assert.False(File.Exists(file));
        Assert.Equal("{ not json", File.ReadAllText(file + ".bak"));
    }

    [Fact]
    public void SavesAreExportedAndImportedFromAZipOrAFolderWithTheOldOnesBackedUp()
    {
        var s = TestEnv.Settings();
        var recipe = new Recipe { Id = "vice" };
        // Nothing has been saved yet, so there is nothing to export.
        Assert.Throws<InvalidOperationException>(() => PortTools.ExportSaves(s, "vice", recipe));
        var saves = PortTools.SaveDir(s, "vice", recipe);
        Write(Path.Combine(saves, "slot1.sav"), "one");
        Write(Path.Combine(saves, "profile", "p.cfg"), "cfg");
        var zip = PortTools.ExportSaves(s, "vice", recipe);
        Assert.Equal(PortTools.SaveExportsDir(s), Path.GetDirectoryName(zip));

        Write(Path.Combine(saves, "slot1.sav"), "changed");
        Write(Path.Combine(saves, "extra.sav"), "x");
        // Import replaces the whole folder: the changed slot is restored and the extra file is
        // removed. The returned zip holds the contents that were there before.
        var backup = PortTools.ImportSaves(s, "vice", recipe, zip, Log.Add);
        Assert.Equal("one", File.ReadAllText(Path.Combine(saves, "slot1.sav")));
        Assert.Equal("cfg", File.ReadAllText(Path.Combine(saves, "profile", "p.cfg")));
        Assert.False(File.Exists(Path.Combine(saves, "extra.sav")));
        using (var old = ZipFile.OpenRead(backup))
            Assert.Equal(["extra.sav", "profile/p.cfg", "slot1.sav"], old.Entries.Select(e => e.FullName.Replace('\\', '/')).Order(StringComparer.Ordinal));

        var folder = TestEnv.Temp("import");
        Write(Path.Combine(folder, "slot2.sav"), "two");
        backup = PortTools.ImportSaves(s, "vice", recipe, folder, Log.Add);
        // A folder import likewise leaves only that folder's files.
        Assert.Equal(["slot2.sav"], Directory.GetFiles(saves, "*", SearchOption.AllDirectories).Select(f => Path.GetFileName(f)));
        using (var old = ZipFile.OpenRead(backup))
            Assert.Contains(old.Entries, e => e.Name == "slot1.sav");

        // A zip that wraps everything in one folder is unwrapped.
        var wrapped = Path.Combine(TestEnv.Temp("zip"), "wrapped.zip");
        using (var z = ZipFile.Open(wrapped, ZipArchiveMode.Create))
            using (var w = new StreamWriter(z.CreateEntry("Saves/slot3.sav").Open())) w.Write("three");
        // The single Saves folder wrapping the zip's entries is stripped, so slot3 lands at the
        // top.
        PortTools.ImportSaves(s, "vice", recipe, wrapped, Log.Add);
        Assert.Equal("three", File.ReadAllText(Path.Combine(saves, "slot3.sav")));

        // Importing the save folder onto itself is refused.
        Assert.Throws<InvalidOperationException>(() => PortTools.ImportSaves(s, "vice", recipe, saves, Log.Add));
        // A folder inside the save folder would be cleared before it is read.
        Write(Path.Combine(saves, "old", "slot4.sav"), "four");
        Assert.Throws<InvalidOperationException>(() => PortTools.ImportSaves(s, "vice", recipe, Path.Combine(saves, "old"), Log.Add));
        // The refused import left the folder untouched.
        Assert.True(File.Exists(Path.Combine(saves, "slot3.sav")));
    }

    [Fact]
    public void SharedSavesArePushedAndPulledNewerFirstOnlyWhenSwitchedOn()
    {
        var s = TestEnv.Settings();
        s.OutputFolder = TestEnv.Temp("out");
        var recipe = new Recipe();
        var a = PortTools.SaveDir(s, "a", recipe);
        var b = PortTools.SaveDir(s, "b", recipe);
        var shared = PortTools.SharedSavesDir(s);
        var then = DateTime.UtcNow.AddHours(-1);
        Write(Path.Combine(a, "slot1.sav"), "a1", then);

        PortTools.PushSharedSaves(s, "a", recipe, Log.Add);
        // With SharedSaves off, push does nothing, not even create the shared folder.
        Assert.False(Directory.Exists(shared));

        s.SharedSaves = true;
        PortTools.PushSharedSaves(s, "a", recipe, Log.Add);
        PortTools.PullSharedSaves(s, "b", recipe, Log.Add);
        Assert.Equal("a1", File.ReadAllText(Path.Combine(b, "slot1.sav")));

        // Setup: b's slot1 is newer than a's, and a's slot2 is newer than the shared copy.
        Write(Path.Combine(b, "slot1.sav"), "b1", then.AddMinutes(30));
        Write(Path.Combine(a, "slot2.sav"), "a2", then.AddMinutes(30));
        Write(Path.Combine(shared, "slot2.sav"), "old", then);
        PortTools.PushSharedSaves(s, "b", recipe, Log.Add);
        PortTools.PullSharedSaves(s, "a", recipe, Log.Add);
        // Pushing b puts b1 in the shared folder. Pulling into a takes b1 because it is newer, and
        // keeps a2 over the older shared slot2.
        Assert.Equal(("b1", "a2"), (File.ReadAllText(Path.Combine(a, "slot1.sav")), File.ReadAllText(Path.Combine(a, "slot2.sav"))));

        // A save path that climbs out of the port folder is pulled into game/Saves, as SaveDir gives it.
        var escaping = new Recipe { Saves = Path.Combine("..", "escaped") };
        PortTools.PullSharedSaves(s, "c", escaping, Log.Add);
        Assert.True(File.Exists(Path.Combine(PortTools.SaveDir(s, "c", escaping), "slot1.sav")));
        Assert.False(Directory.Exists(Path.Combine(PathService.Workspace(s), "escaped")));
    }

    [Fact]
    public async Task AShaderWarmUpRunsItsCommandAndRecordsTheBuildItWasPreparedFor()
    {
        var game = TestEnv.Temp("game");
        var s = TestEnv.Settings(game);
        var port = PathService.PortDir(s, "vice");
        var recipe = new Recipe { Id = "vice" };
        // A recipe without a ShaderPrep command is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => PortTools.PrepareShadersAsync(s, "vice", recipe, Log.Add, default));
        // Args placeholders match ignoring case. Env is read as KEY=VALUE lines, and the line
        // without = and the one with an empty key are skipped.
        recipe.ShaderPrep = new ShaderPrepSpec { Exe = "app/warm.sh", Args = "{GAME} {port}", Env = "WARM=yes\nnothing\n=x\nFAIL=0" };
        // The command now names a script that does not exist yet, which is refused too.
        await Assert.ThrowsAsync<InvalidOperationException>(() => PortTools.PrepareShadersAsync(s, "vice", recipe, Log.Add, default));

        var script = Path.Combine(port, "app", "warm.sh");
        Write(script, "#!/bin/sh\necho \"warm $1 $2 $WARM\"\nexit ${FAIL:-0}\n");
        // Outside Windows the script needs the execute bit to be started directly.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        PortStore.SaveState(s, "vice", new PortState { Phase = "Ready", InstalledRef = "v2" });
        var lines = new List<string>();
        Assert.Equal(0, await PortTools.PrepareShadersAsync(s, "vice", recipe, lines.Add, default));
        // {GAME} became the game folder, {port} the port folder, and WARM came from Env.
        Assert.Equal([$"warm {game} {port} yes"], lines);
        var state = PortStore.LoadState(s, "vice");
        // Success records the installed ref the shaders were prepared for.
        Assert.Equal("v2", state.ShadersPreparedFor);
        Assert.True(ShaderStatus.Prepared(state) && !ShaderStatus.Stale(state));

        // A failed warm-up after an update records nothing, so the cache stays stale.
        state.InstalledRef = "v3";
        PortStore.SaveState(s, "vice", state);
        recipe.ShaderPrep.Env = "FAIL=4";
        // The script's exit code is returned, here 4.
        Assert.Equal(4, await PortTools.PrepareShadersAsync(s, "vice", recipe, Log.Add, default));
        state = PortStore.LoadState(s, "vice");
        Assert.Equal("v2", state.ShadersPreparedFor);
        Assert.True(ShaderStatus.Stale(state));

        // Without a recipe command, the user's own runs, with no recipe environment.
        recipe.ShaderPrep = new ShaderPrepSpec();
        PortTools.SavePrefs(s, "vice", new PortPrefs { ShaderExe = "app/warm.sh", ShaderArgs = "mine" });
        lines.Clear();
        Assert.Equal(0, await PortTools.PrepareShadersAsync(s, "vice", recipe, lines.Add, default));
        // Only mine is passed and no WARM is set, so $2 and $WARM print empty. Success now records
        // v3.
        Assert.Equal(["warm mine  "], lines);
        Assert.Equal("v3", PortStore.LoadState(s, "vice").ShadersPreparedFor);
    }
}
