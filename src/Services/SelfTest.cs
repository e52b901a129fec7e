/*
 * Runs a fixed series of checks against the launcher's services and its port-row style, recording
 * one PASS or FAIL line for each check and returning how many failed. Each check feeds a service
 * hand-built input, such as tracker JSON, a README snippet, recipes, or exit codes with log tails,
 * and compares the result with the expected value. The link, copy and runtime checks create real
 * folders under the local data root and the temp folder and delete them again. The last group
 * shows a styled row in an off-screen window and pumps the dispatcher so its animation can
 * advance. An exception thrown outside that group or the per-recipe parse loop leaves Run before
 * the log is written.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ViceLauncher.Model;

namespace ViceLauncher.Services;

/// <summary>
/// Narrow coverage where a bug would be expensive:
///
///   - the tracker parser, because the port list comes out of it
///   - the glob matcher, because it decides which files get a real copy and
///     which ones are only linked to the game
///   - committed recipes, which a bad edit to the repository then turns into a
///     launcher that cannot clone anything
///
/// It builds a small game tree in a scratch folder under the launcher's local
/// data and removes it afterwards.
/// </summary>
public static class SelfTest
{
    /// <summary>
    /// Returns the number of failed checks, so zero means every check passed. The full report goes
    /// to PathService.SelfTestLog, not to the caller.
    /// </summary>
    public static int Run()
    {
        // Collects the report in check order, and the summary line is appended only after the last
        // check.
        var lines = new List<string>();
        int failures = 0;
        // Records one result and never throws. For example, Check("x", false, "count=1") adds
        // "FAIL  x  :: count=1" and raises failures by one, while an empty detail adds nothing
        // after the name.
        void Check(string name, bool ok, string detail = "")
        {
            lines.Add((ok ? "PASS  " : "FAIL  ") + name + (detail.Length > 0 ? "  :: " + detail : ""));
            if (!ok) failures++;
        }

        // Tracker parsing: tracked and watchlist entries stay, entries without a
        // repository or marked missing go.
        var efforts = TrackerClient.Parse("{\"efforts\":[{\"id\":\"a\",\"name\":\"A\",\"repo\":\"x/a\",\"tier\":\"tracked\",\"stats\":{\"stars\":1,\"missing\":false},\"gta\":{\"fps\":9}},{\"id\":\"b\",\"name\":\"B\",\"repo\":\"\",\"tier\":\"tracked\",\"stats\":{\"stars\":1,\"missing\":false}},{\"id\":\"c\",\"name\":\"C\",\"repo\":\"x/c\",\"tier\":\"tracked\",\"stats\":{\"stars\":1,\"missing\":true}},{\"id\":\"d\",\"name\":\"D\",\"repo\":\"x/d\",\"tier\":\"watchlist\",\"stats\":{\"stars\":1,\"missing\":false}}]}");
        // Of the four entries, a is kept, b is dropped for its empty repo, c is dropped for
        // stats.missing = true, and d is kept as watchlist, which gives 2.
        Check("tracker keeps tracked and watchlist repos, drops empty ones", efforts.Count == 2, $"count={efforts.Count}");
        // The count guard comes first so that efforts[0] is never read from an empty list.
        Check("tracker ranks from one", efforts.Count == 2 && efforts[0].Rank == 1, "");
        // Only entry a has a gta block, and its fps of 9 must reach Effort.Fps. The float
        // comparison uses a tolerance.
        Check("tracker reads fps", efforts.Any(t => Math.Abs(t.Fps - 9) < 0.01), "");

        // Entry a has no stats, b has null stats, the third has an id containing "../", and c has
        // stats without stars. Three must survive, which means only the path-like id is removed.
        var tolerant = TrackerClient.Parse("{\"efforts\":[{\"id\":\"a\",\"name\":\"A\",\"repo\":\"x/a\",\"tier\":\"tracked\",\"gta\":{\"fps\":4}},{\"id\":\"b\",\"name\":\"B\",\"repo\":\"x/b\",\"tier\":\"tracked\",\"stats\":null},{\"id\":\"../evil\",\"name\":\"E\",\"repo\":\"x/e\",\"tier\":\"tracked\",\"stats\":{}},{\"id\":\"c\",\"name\":\"C\",\"repo\":\"x/c\",\"tier\":\"tracked\",\"stats\":{\"missing\":false}}]}");
        Check("tracker survives a missing or null stats block", tolerant.Count == 3, $"count={tolerant.Count}");
        Check("tracker drops an id that is not a folder name", tolerant.All(t => t.Id != "../evil"), "");

        // The fallback list sits in a Data folder beside the binaries. When the file is absent, an
        // empty list is used, so the check fails with the path in its detail instead of throwing.
        var fallbackPath = Path.Combine(AppContext.BaseDirectory, "Data", "tracker-fallback.json");
        var fallback = File.Exists(fallbackPath) ? TrackerClient.Parse(File.ReadAllText(fallbackPath)) : new List<Effort>();
        // More than five ports is the bar, so a truncated or emptied fallback file fails here.
        Check("the app ships a fallback port list", fallback.Count > 5, $"count={fallback.Count} at {fallbackPath}");

        // Repository addresses: a full URL is used as it is, owner/name means GitHub.
        var mirror = new Recipe { Repo = "https://git.example.test/owner/port", Branch = "a-publier" };
        // A repo that is already a full URL only gets ".git" appended for cloning.
        Check("a full URL is cloned as it is", mirror.CloneUrl == "https://git.example.test/owner/port.git", mirror.CloneUrl);
        Check("a full URL is linked as it is", mirror.WebUrl == "https://git.example.test/owner/port", mirror.WebUrl);
        // A non-GitHub host serves the README at <repo>/raw/branch/<branch>/README.md, using the
        // recipe's Branch, which is "a-publier" here.
        Check("a mirror's README comes from its own host", mirror.ReadmeUrl == "https://git.example.test/owner/port/raw/branch/a-publier/README.md", mirror.ReadmeUrl);
        // A URL that already ends in ".git" must come out with a single ".git".
        Check("a .git URL is not doubled", new Recipe { Repo = "https://git.example.test/owner/port.git" }.CloneUrl.EndsWith("/port.git"), "");
        // A bare owner/name value is expanded to github.com for cloning, and
        // raw.githubusercontent.com with the branch is used for the README.
        var github = new Recipe { Repo = "owner/port", Branch = "main" };
        Check("owner/name still means GitHub", github.CloneUrl == "https://github.com/owner/port.git", github.CloneUrl);
        Check("and its README still comes from raw.githubusercontent", github.ReadmeUrl == "https://raw.githubusercontent.com/owner/port/main/README.md", github.ReadmeUrl);

        // Paths are relative to the game root and use forward slashes, and patterns are matched
        // the same way the writable list is in Link.
        var glob = (string path, string pattern) => Hardlinker.GlobMatch(path, pattern);
        // "**" has to cross into subfolders, while "*.log" has to match a bare file name at the
        // root.
        Check("glob: Saves/** matches a nested file", glob(@"Saves/slot1.zip", "Saves/**"));
        Check("glob: *.log matches at the root", glob("victory.log", "*.log"));
        Check("glob: *.log does not match .rpf", !glob("levels.rpf", "*.log"));

        // link/copy/verify on a real tree
        var scratch = Path.Combine(PathService.LocalRoot, "selftest");
        // Leftovers from an interrupted earlier run are removed so the file counts below start
        // from exactly three files.
        if (Directory.Exists(scratch)) Directory.Delete(scratch, true);
        var src = Path.Combine(scratch, "game");
        var ws = Path.Combine(scratch, "work");
        Directory.CreateDirectory(src);
        Directory.CreateDirectory(ws);
        // Three source files are created: one archive-like file of 4096 bytes, one text file, and
        // one log that the writable pattern will select.
        File.WriteAllText(Path.Combine(src, "big.rpf"), new string('x', 4096));
        File.WriteAllText(Path.Combine(src, "note.txt"), "hello");
        File.WriteAllText(Path.Combine(src, "victory.log"), "log");

        // The writable list is "*.log", so victory.log must be a real copy while big.rpf and
        // note.txt become links, which gives 2 linked and 1 copied.
        var result = Hardlinker.Link(src, ws, new[] { "*.log" }, null, default);
        Check("link copies only declared writable files", result.Linked == 2 && result.Copied == 1, $"linked={result.Linked} copied={result.Copied}");

        // This write goes to the workspace copy, so the source log must still read "log".
        File.AppendAllText(Path.Combine(ws, "victory.log"), " more");
        Check("writable copy does not touch the source", File.ReadAllText(Path.Combine(src, "victory.log")) == "log");

        // The snapshot is taken before the write through the link. Taking it after would record
        // the modified state and hide the change.
        var stamps = Hardlinker.Snapshot(src);
        Check("snapshot covers every source file", stamps.Count == 3, $"count={stamps.Count}");
        // Nothing has touched the source since the snapshot, so an immediate verify must report no
        // changes.
        Check("verify is clean before any write", Hardlinker.Verify(src, stamps).Count == 0);

        // A write through the link has to show up in the verify
        File.AppendAllText(Path.Combine(ws, "big.rpf"), "!");
        // big.rpf in the workspace is a hard link to the source file, so appending "!" there
        // changes the source as well. Verify must report that file alone by its relative name.
        var changed = Hardlinker.Verify(src, stamps);
        Check("verify reports a write through the link", changed.Count == 1 && changed[0] == "big.rpf", string.Join(",", changed));

        // Flag discovery from a README.
        var found = FlagScanner.FromReadme(
            "Usage:\n" +
            "--rt                 enable ray tracing\n" +
            "--no-rt              disable ray tracing on NVIDIA\n" +
            "--fsr-quality        tested upscaler profile\n" +
            "--console <profile>  series-x or another profile\n" +
            "Build with `cargo build --release --features diagnostics`.");
        // Keys are compared without regard to case, so "--RT" would also count as found.
        var keys = found.Select(f => f.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        Check("readme scan finds --rt", keys.Contains("--rt"));
        Check("readme scan finds --no-rt", keys.Contains("--no-rt"));
        Check("readme scan finds --fsr-quality", keys.Contains("--fsr-quality"));
        // "--console <profile>" carries an angle-bracket placeholder, and the scanner must
        // classify it as a Value flag rather than a Switch.
        Check("readme scan marks a value flag", found.Any(f => f.Key == "--console" && f.Kind == FlagKind.Value));
        // The flags inside the backticked cargo command are build options, not game options, and
        // must not be offered.
        Check("readme scan skips build flags", !keys.Contains("--release") && !keys.Contains("--features"));
        Check("readme scan keeps the text after the flag as description",
            found.Any(f => f.Key == "--rt" && f.Desc.Contains("ray tracing", StringComparison.OrdinalIgnoreCase)));

        // Launch assembly.
        var recipe = new Recipe { Run = new RunSpec { Args = @"run ""{gameExe}"" --execute" } };
        // The list mixes an unchecked switch, a checked switch, a checked value flag and a checked
        // environment flag, so each branch of BuildArgs and BuildEnv is exercised.
        var flags = new List<FlagOption>
        {
            new() { Key = "--rt",         Kind = FlagKind.Switch, IsChecked = false },
            new() { Key = "--validate",   Kind = FlagKind.Switch, IsChecked = true  },
            new() { Key = "--console",    Kind = FlagKind.Value,  IsChecked = true,  Value = "series-x" },
            new() { Key = "VICTORY_BVH",  Kind = FlagKind.Env,    IsChecked = true,  Value = "0" }
        };
        // The game path contains a space, and the template already wraps {gameExe} in quotes, so
        // the exe path is substituted inside those quotes.
        var argv = Runner.BuildArgs(recipe, flags, @"C:\Games\GTA VI", @"C:\Games\GTA VI\game.exe");
        // The template's own text has to come first, and the flags are appended after it.
        Check("argv keeps the template order", argv.StartsWith(@"run ""C:\Games\GTA VI\game.exe"" --execute", StringComparison.Ordinal), argv);
        Check("argv appends only checked switches", argv.Contains("--validate") && !argv.Contains("--rt "), argv);
        // This check only requires the key, one space and the value. "series-x" has no spaces, so
        // no quotes are expected here.
        Check("argv quotes a value flag", argv.Contains("--console series-x"), argv);

        // Only Env flags become variables. The variable takes the flag's Key as its name and the
        // flag's Value as its value, so VICTORY_BVH maps to "0".
        var env = Runner.BuildEnv(flags);
        Check("env flags become environment variables", env.TryGetValue("VICTORY_BVH", out var bvh) && bvh == "0", "");

        // A flag forwarded through Victory's own argument pool rides in the key
        // itself, and the option's value must land where `{value}` is written.
        var passthrough = new FlagOption { Key = "--set VICTORY_BVH_BUILDER={value}", Kind = FlagKind.Value, IsChecked = true, Value = "0" };
        // A null exe is passed because the "play" template has no {gameExe} to fill.
        var pooled = Runner.BuildArgs(new Recipe { Run = new RunSpec { Args = "play" } }, new[] { passthrough }, "g", null);
        // The flag value "0" replaces "{value}" inside the key itself, so the result reads "--set
        // VICTORY_BVH_BUILDER=0" rather than the key followed by a separate value.
        Check("value-in-key flags substitute {value}", pooled.Contains("--set VICTORY_BVH_BUILDER=0"), pooled);

        // These checks read the real machine, so a host without a loaded display adapter fails
        // here and skips the next check.
        var cards = SystemInfo.Adapters();
        Check("the machine's loaded adapters are listed", cards.Count > 0, cards.Count.ToString());
        if (cards.Count > 0)
        {
            // The last adapter is picked, and Detect must report that adapter when told to prefer
            // it, even when it is not the first one.
            var chosen = cards[^1].Name;
            var forRig = SystemInfo.Detect(chosen);
            Check("the chosen card is the one the rig reports", forRig.GpuName == chosen, forRig.GpuName + " vs " + chosen);
        }

        // The pick is passed as an environment variable, and only to a port that
        // declares one.
        var probe = new Recipe { Id = "probe", GpuEnv = "VICTORY_D3D12_ADAPTER", Flags = new System.Collections.Generic.List<FlagOption>() };
        // The adapter is pinned in Settings by its name, and LaunchEnv must pass that name under
        // the variable the recipe's GpuEnv declares.
        var pinned = new Settings { GpuAdapter = "AMD Radeon RX 9070 XT" };
        var adapterEnv = PortTools.LaunchEnv(pinned, probe.Id, probe);
        Check("the chosen card is passed to a port that can pick one", adapterEnv.TryGetValue("VICTORY_D3D12_ADAPTER", out var vga) && vga == pinned.GpuAdapter, vga ?? "");
        // Default Settings means automatic, so no adapter variable is set at all, not even an
        // empty one.
        Check("automatic passes no adapter at all", !PortTools.LaunchEnv(new Settings(), probe.Id, probe).ContainsKey("VICTORY_D3D12_ADAPTER"));
        // A recipe without GpuEnv gets no adapter variable even when a card is pinned.
        Check("a recipe without the switch passes nothing", !PortTools.LaunchEnv(pinned, probe.Id, new Recipe { Id = probe.Id }).ContainsKey("VICTORY_D3D12_ADAPTER"));

        // A working directory ending in "\" has to survive being put inside a
        // quoted argument.
        var trailed = Runner.Quote(@"C:\Games\GTA VI\");
        // On the Windows command line, backslashes before a closing quote escape it unless they
        // are doubled. So C:\Games\GTA VI\ must become "C:\Games\GTA VI\\".
        Check("quote doubles a trailing backslash", trailed == "\"C:\\Games\\GTA VI\\\\\"", trailed);

        // The rig has a 12 GB card. The two efforts below differ only in their GPU vendor list, so
        // any score gap comes from the vendor match.
        var rig = new Rig { GpuVendor = "NVIDIA", GpuName = "test card", VramGb = 12 };
        var more = new Effort { Fps = 20, Stability = 0.80, Gpu = new[] { "NVIDIA" }, Playable = 1 };
        var less = new Effort { Fps = 20, Stability = 0.80, Gpu = new[] { "AMD" },    Playable = 1 };
        // The matching vendor must add more than 20 points over the other vendor.
        Check("fit rewards the matching GPU vendor", Score.Fit(more, rig) > Score.Fit(less, rig) + 20, $"{Score.Fit(more, rig)} vs {Score.Fit(less, rig)}");
        // An effort with zero fps scores exactly zero, whatever the rig is.
        Check("fit is zero for a build that does not run", Score.Fit(new Effort { Fps = 0 }, rig) == 0, "");

        // Both efforts are identical except for Percent, 45 against 85, and the further one must
        // lead by more than 4.
        var behind = new Effort { Fps = 19, Stability = 0.8, Story = 0.05, Gpu = new[] { "NVIDIA" }, Playable = 1, Percent = 45 };
        var ahead = new Effort { Fps = 19, Stability = 0.8, Story = 0.05, Gpu = new[] { "NVIDIA" }, Playable = 1, Percent = 85 };
        Check("a build that is further along scores higher", Score.Fit(ahead, rig) > Score.Fit(behind, rig) + 4, $"{Score.Fit(ahead, rig)} vs {Score.Fit(behind, rig)}");

        // A 6 GB rig is used for the following pair, where only the tuned effort declares Vram =
        // 6.
        var on6gb = new Rig { GpuVendor = "NVIDIA", GpuName = "test card", VramGb = 6 };
        var tuned = new Effort { Fps = 16, Stability = 0.85, Story = 0.2, Gpu = new[] { "NVIDIA" }, Playable = 1, Percent = 68, Vram = 6 };
        var untuned = new Effort { Fps = 16, Stability = 0.85, Story = 0.2, Gpu = new[] { "NVIDIA" }, Playable = 1, Percent = 68 };
        // On a card of the declared size, the tuning must be worth at least 10 points.
        Check("a build tuned for a 6 GB card fits one better", Score.Fit(tuned, on6gb) >= Score.Fit(untuned, on6gb) + 10, $"{Score.Fit(tuned, on6gb)} vs {Score.Fit(untuned, on6gb)}");
        // On the 12 GB rig the Vram hint must change nothing, so both scores are equal.
        Check("and gains nothing on a card far above it", Score.Fit(tuned, rig) == Score.Fit(untuned, rig), $"{Score.Fit(tuned, rig)} vs {Score.Fit(untuned, rig)}");

        // Every stage flag is set to 1, story and render progress are each 0.25, fps is 10 and
        // stability is 0.8. Percent must land within 0.3 of 68.8.
        var ladder = new Effort { Loads = 1, Boots = 1, Menu = 1, World = 1, Playable = 1, Story = 0.25, Render = 0.25, Fps = 10, Stability = 0.8 };
        Check("percent follows the tracker's ladder", Math.Abs(Score.Percent(ladder) - 68.8) < 0.3, Score.Percent(ladder).ToString("0.0"));
        // Both entries have empty stats blocks. Only the entry carrying a "nuked" block must go,
        // even though it states keepScore false, so one entry remains.
        Check("tracker drops nuked entries",
            TrackerClient.Parse("{\"efforts\":[{\"id\":\"a\",\"name\":\"A\",\"repo\":\"x/a\",\"tier\":\"tracked\",\"stats\":{},\"gta\":{}},{\"id\":\"n\",\"name\":\"N\",\"repo\":\"x/n\",\"tier\":\"tracked\",\"stats\":{},\"nuked\":{\"keepScore\":false}}]}").Count == 1, "");

        // The hails ranking table: only rows that name a repository are kept.
        var hails = HailsClient.Parse(
            "| 1 | [Vice-Port](https://github.com/portdev/Vice-Port) | 72% | 15 of 25 | x |\n" +
            "| 2 | [someteam/victory-world-runtime]() | 22% | 3 of 25 | x |\n" +
            "| 3 | [VIctory-NVIDIA](https://github.com/otherdev/VIctory-NVIDIA) | 63% | 9 of 25 | x |");
        // Row 2 links to an empty target, so it is dropped and two rows remain.
        Check("hails keeps only rows that name a repository", hails.Count == 2, hails.Count.ToString());
        // The GitHub link is reduced to owner/name, and the "72%" cell becomes the number 72.
        Check("hails reads the repository and the percent",
            hails[0].Repo == "portdev/Vice-Port" && Math.Abs(hails[0].Percent - 72) < 0.01,
            hails[0].Repo + " " + hails[0].Percent);
        Check("every hails row is marked untested", hails.All(e => e.FromHails), "");
        // hails[1] is the third table row because the second row was dropped, which is why its
        // percent is 63.
        Check("hails rows carry the site's ranking as their progress", Math.Abs(hails[1].Percent - 63) < 0.01, "");
        // A full URL ending in .git and the bare owner/name form must produce the same key, so one
        // port listed on both sources can be matched.
        Check("the same port on two sites shares one key",
            HailsClient.RepoKey("https://github.com/portdev/Vice-Port.git") == HailsClient.RepoKey("portdev/Vice-Port"), "");
        // Twenty valid rows with percents from 89 down to 70 are parsed, and only 15 may come
        // back.
        Check("hails adds at most fifteen ports",
            HailsClient.Parse(string.Concat(Enumerable.Range(1, 20).Select(i => $"| {i} | [p{i}](https://github.com/o/p{i}) | {90 - i}% | {i} of 25 | x |\n"))).Count == 15, "");

        // Committed recipes. A bad edit here ships a launcher that cannot clone
        // anything, so the fields the app reads unconditionally are checked for
        // every file on disk rather than the ones someone remembered.
        foreach (var id in new[] { "kelvaroq", "victory-nvidia", "dexnom", "vitoriabr", "victory-gta6" })
        {
            // Each named recipe must load, its Id must match the file it came from, and its Repo
            // must be non-empty. A load that throws here ends Run.
            var loaded = RecipeStore.Load(id);
            Check($"recipe {id}", loaded.Id == id && loaded.Repo.Length > 0, loaded.Repo);
        }
        // Every JSON file in the shipped Recipes folder is loaded by its file name without
        // extension, so a newly added recipe is covered without editing this list.
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Recipes"), "*.json"))
        {
            var name = Path.GetFileName(file);
            bool parsed = true; string detail = "";
            // Each file is loaded inside its own try, so one broken recipe records a failure with
            // the parser's message and the loop goes on to the next file.
            try { RecipeStore.Load(Path.GetFileNameWithoutExtension(file)); }
            catch (Exception ex) { parsed = false; detail = ex.Message; }
            Check($"recipe parses: {name}", parsed, detail);
        }

        // Optional flags arrive unticked, so none of them is in argv until one
        // is chosen.
        var victory = RecipeStore.Load("victory-nvidia");
        // The recipe's flags are used as loaded. Since they arrive unchecked, the argv must
        // contain no "--set".
        var optionalArgs = Runner.BuildArgs(victory, victory.Flags, @"C:\g", @"C:\g\game.exe");
        Check("victory-nvidia passes no --set until one is chosen", !optionalArgs.Contains("--set"), optionalArgs);

        // Copies are made of the flags with every one checked and valued "0", so the loaded
        // recipe's own flag list is left as it was.
        var ticked = victory.Flags
            .Select(f => new FlagOption { Key = f.Key, Kind = f.Kind, IsChecked = true, Value = "0" }).ToList();
        var withBvh = Runner.BuildArgs(victory, ticked, @"C:\g", @"C:\g\game.exe");
        // This passes only if victory-nvidia declares a key containing
        // "VICTORY_BVH_BUILDER={value}".
        Check("and passes it once it is", withBvh.Contains("--set VICTORY_BVH_BUILDER=0"), withBvh);

        // An empty value is skipped rather than sent.
        var blank = new[] { new FlagOption { Key = "--set X={value}", Kind = FlagKind.Value, IsChecked = true, Value = " " } };
        // A value of a single space counts as empty, so the whole flag, key included, is left out
        // and the result is exactly "play". BuildArgs is called a second time only to fill the
        // detail text.
        Check("an empty value is not passed at all",
            Runner.BuildArgs(new Recipe { Run = new RunSpec { Args = "play" } }, blank, "g", null) == "play",
            Runner.BuildArgs(new Recipe { Run = new RunSpec { Args = "play" } }, blank, "g", null));

        // Feedback and the app panel are ours, so they have to land on our
        // repository even when a port recipe names somebody else's.
        var suggestion = Suggestions.Url("Add a thing", "It should do X & Y", "1.1.0", "Windows 11");
        // The URL must open the issue form of the launcher's own repository, whatever repository a
        // port recipe names.
        Check("suggestion opens the prefilled issue form", suggestion.StartsWith("https://github.com/DaldeRex/ViceLauncher/issues/new?labels=enhancement&title=", StringComparison.Ordinal), suggestion);
        Check("suggestion is labelled an enhancement", suggestion.Contains("labels=enhancement"));
        // The title gets a "[Suggestion] " prefix and is percent-encoded, with brackets as %5B and
        // %5D and spaces as %20.
        Check("suggestion title starts with its marker", suggestion.Contains("title=%5BSuggestion%5D%20Add%20a%20thing"), suggestion);
        Check("a title that already has the marker is not marked twice",
            Suggestions.Url("[Suggestion] Two", "b", "1", "w").Contains("title=%5BSuggestion%5D%20Two") &&
            !Suggestions.Url("[Suggestion] Two", "b", "1", "w").Contains("%5BSuggestion%5D%20%5BSuggestion%5D"));
        // The "&" in the body must be encoded as %26, or it would split the query string.
        Check("suggestion body is encoded", suggestion.Contains("X%20%26%20Y"));
        Check("suggestion names the app and version", suggestion.Contains("ViceLauncher%201.1.0"));

        // A body of 5000 characters grows when encoded, and the final URL must still stay under
        // 9000 characters.
        var capped = Suggestions.Url("t", new string('x', 5000), "1.1.1", "Windows");
        Check("a very long suggestion is capped", capped.Length < 9000, capped.Length + " chars");

        // A missing DLL is the Visual C++ runtime, which the launcher carries and
        // can place beside the port without asking for permission.
        var missingDll = FailureClassifier.Classify(unchecked((int)0xC0000135), "");
        // This exit code, with no output at all, must set NeedsVcRuntime so the launcher can offer
        // the runtime.
        Check("a missing DLL is marked as the Visual C++ runtime", missingDll.NeedsVcRuntime, missingDll.Reason);
        // The detail shows the Redist folder beside the binaries, which is where the shipped
        // runtime files are expected.
        Check("the launcher carries the runtime for the no-permission answer", VcRuntime.CanDeployLocal, Path.Combine(AppContext.BaseDirectory, "Redist"));

        // A fresh folder with a random six-character suffix keeps this check from seeing files
        // left by another run.
        var deployFolder = Path.Combine(Path.GetTempPath(), "vl-vc-" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(deployFolder);
        var copied = VcRuntime.DeployLocal(deployFolder);
        // Every file in VcRuntime.Files must be copied, and vcruntime140.dll must be among them.
        Check("and copies it beside the port", copied.Count == VcRuntime.Files.Length && File.Exists(Path.Combine(deployFolder, "vcruntime140.dll")), copied.Count + " files");
        // A path that does not exist must not pass the signature check.
        Check("a file with no signature is not accepted as Microsoft's", !VcRuntime.IsSignedByMicrosoft(Path.Combine(deployFolder, "not-there.dll")));
        Directory.Delete(deployFolder, true);

        // The runtime's location comes from the port's own folder, and a port with
        // no folder has to say so rather than invent one.
        var wsRoot = Path.Combine(Path.GetTempPath(), "vl-ws-" + Guid.NewGuid().ToString("N")[..6]);
        // Workspaces are laid out as <WorkspaceRoot>/<port id>/game, and that game folder is
        // created so TargetFolder can find it.
        var portGameDir = Path.Combine(wsRoot, "hails-port", "game");
        Directory.CreateDirectory(portGameDir);
        var wsSettings = new Settings { WorkspaceRoot = wsRoot };
        // An empty PortState has no known exe, so the game folder is the only place left.
        // TargetFolder is called again only for the detail text.
        Check("the runtime lands in the port's game folder when the exe is unknown",
            VcRuntime.TargetFolder(wsSettings, "hails-port", new PortState()) == portGameDir, VcRuntime.TargetFolder(wsSettings, "hails-port", new PortState()) ?? "null");
        // A port id with no folder under the workspace must yield null, not a path that was made
        // up.
        Check("and says so when the port has no folder at all", VcRuntime.TargetFolder(wsSettings, "not-installed", new PortState()) == null);

        // Both test trees are removed here. If a check above throws, the scratch tree remains
        // until the deletion at the start of the next run.
        Directory.Delete(wsRoot, true);
        Directory.Delete(scratch, true);

        // The shader note is derived from state the repair engine already keeps,
        // so it has to turn on after setup and off again once the files change.
        var state = new PortState { Phase = "Ready", InstalledRef = "v2" };
        // With ShadersPreparedFor unset, the port counts as neither prepared nor stale.
        Check("a fresh install has no shader note", !ShaderStatus.Prepared(state) && !ShaderStatus.Stale(state));
        // Shaders are recorded as prepared for the ref that is installed right now.
        state.ShadersPreparedFor = "v2";
        state.ShadersPreparedAt = DateTime.UtcNow;
        Check("shaders prepared for this build are not stale", ShaderStatus.Prepared(state) && !ShaderStatus.Stale(state));
        // Changing only InstalledRef must flip the state to stale, because the ref the shaders
        // were prepared for no longer matches.
        state.InstalledRef = "v3";
        Check("an updated build makes them stale", ShaderStatus.Stale(state));

        // The ask comes after a real session and stops once answered.
        Check("a star is asked for after a real session", StarAsk.Due(TimeSpan.FromMinutes(30), false) && !StarAsk.Due(TimeSpan.FromMinutes(2), false));
        Check("a star is never asked twice", !StarAsk.Due(TimeSpan.FromMinutes(30), true));
        Check("the star link is the project", StarAsk.Url == "https://github.com/DaldeRex/ViceLauncher", StarAsk.Url);

        // Exit codes and log tails: what stopped the game, and whether a report
        // is worth offering.
        var breakpoint = FailureClassifier.Classify(unchecked((int)0x80000003), "");
        // The exit code on its own, with empty output, is blamed on the port and no launcher issue
        // is offered.
        Check("0x80000003 with no output is the port", breakpoint.Kind == FailureKind.Port && !breakpoint.OfferIssue, breakpoint.Reason);

        var crashReporter = FailureClassifier.Classify(unchecked((int)0x80000003),
            "INFO title: BacktraceBreakpad:c:\\code\\xbox\\breakpad\\src\\src\\common\\windows\\http_upload.cc:488");
        // The same code, now with the port's crash-reporter title in the log, still points at the
        // port.
        Check("the port's own crash reporter marks it as the port", crashReporter.Kind == FailureKind.Port && !crashReporter.OfferIssue, crashReporter.Reason);

        // -1073741819 is the signed int form of 0xC0000005, the value the check name uses.
        var accessViolation = FailureClassifier.Classify(-1073741819, "");
        Check("0xC0000005 is the port", accessViolation.Kind == FailureKind.Port, accessViolation.Reason);

        var unlisted = FailureClassifier.Classify(unchecked((int)0xC0000001), "something broke");
        // A code that has no specific case still falls back to the port and offers no issue.
        Check("an unlisted NTSTATUS code is still the port", unlisted.Kind == FailureKind.Port && !unlisted.OfferIssue, unlisted.Reason);

        var missingRuntime = FailureClassifier.Classify(unchecked((int)0xC0000135), "");
        // The same code as the runtime check above must be classed as Environment, which keeps the
        // launcher's issue form out of it.
        Check("a missing DLL stays an environment problem", missingRuntime.Kind == FailureKind.Environment && !missingRuntime.OfferIssue, missingRuntime.Reason);

        var missingArchive = FailureClassifier.Classify(1, "Error: 2 of the game's archives are not beside C:\\p\\game: levels.rpf; shaders.rpf. The title stops without them.");
        // Exit code 1 with this message must be recognised from the text, and the advice must
        // point at Repair install.
        Check("a missing-archive stop names the archives", missingArchive.Kind == FailureKind.Port && missingArchive.Reason.Contains("archives") && missingArchive.Advice.Contains("Repair install"), missingArchive.Reason);

        var heapExhaustion = FailureClassifier.Classify(unchecked((int)0xC0000409),
            "memory allocation of 7154020 bytes failed\nnote: run with `RUST_BACKTRACE=1`");
        // 7154020 bytes is about 6.8 MiB, and the explanation must contain "6 MB".
        Check("a failed allocation is named as memory pressure", heapExhaustion.Kind == FailureKind.Port && heapExhaustion.Reason.Contains("memory") && heapExhaustion.Explanation.Contains("6 MB"), heapExhaustion.Reason);

        // Self-heal must not count a mod's own state file as damage to the game.
        Check("a game archive counts as damage", InstallEngine.IsGameAsset(@"pack\story000\story000.rpf"));
        Check("a game executable counts as damage", InstallEngine.IsGameAsset("game_scarlett_master.exe"));
        Check("a mod's state file does not", !InstallEngine.IsGameAsset("RTXMFG-Universal.status.json"));

        // A crash inside the port's own image names that module and the dump it
        // wrote; the blocked upload that follows is not the cause.
        var imageCrashLog = "INFO victory_hle::modules::net: HTTP connection blocked destination=submit.backtrace.io:443\n" +
            "  #0  victory-image-b99f876b74d4a77f.dll+0x247af2d\n" +
            "  #1  victory-image-b99f876b74d4a77f.dll+0x2479430\n" +
            "  #8  KERNEL32.DLL+0x2dda7\n" +
            "title file opened path=\"C:\\Users\\player\\AppData\\Local\\victory\\data\\7952987A\\temp\\\\324579f6-6cc6.dmp\"\n" +
            "title: BacktraceBreakpad:c:\\code\\xbox\\breakpad\\src\\src\\common\\windows\\http_upload.cc:48";
        var imageCrash = FailureClassifier.Classify(unchecked((int)0x80000003), imageCrashLog);
        // The frames name a module from the port's image, and the reason must quote that module
        // name in full, hash included.
        Check("a crash in the port's own image is named by its module", imageCrash.Kind == FailureKind.Port && imageCrash.Reason.Contains("victory-image-b99f876b74d4a77f.dll"), imageCrash.Reason);
        // The dump's file name is taken from the quoted path in the "title file opened" line.
        Check("and the dump it wrote is quoted back", imageCrash.Explanation.Contains("324579f6-6cc6.dmp"), imageCrash.Explanation);
        Check("the blocked Backtrace upload is called a consequence", imageCrash.Explanation.Contains("not its cause"), imageCrash.Explanation);
        Check("and no launcher issue is offered", !imageCrash.OfferIssue, "");

        // A quoted .dmp path with no stack frames must still be named a port crash that left a
        // dump.
        var dumpOnly = FailureClassifier.Classify(-1073741819, "crash handler wrote \"D:\\x\\abc.dmp\"");
        Check("a dump without frames is still the port crashing", dumpOnly.Kind == FailureKind.Port && dumpOnly.Reason.Contains("dump"), dumpOnly.Reason);

        // Exit code 29 is small, but the frames and the WER line must make the classifier name the
        // module and the crash log.
        var werCrash = FailureClassifier.Classify(29,
            "  #12 victory-image-b99f876b74d4a77f-p2f9ea84c.dll+0x4ec11ed\n" +
            "  #17 KERNEL32.DLL+0x11719\n" +
            "INFO title: WER - Saving t:\\victory-20261129-223735-212.crash.log - 2701 bytes");
        Check("a crash with a WER log names the module", werCrash.Kind == FailureKind.Port && werCrash.Reason.Contains("victory-image-"), werCrash.Reason);
        Check("and quotes the crash log", werCrash.Explanation.Contains("victory-20261129-223735-212.crash.log"), werCrash.Explanation);
        // The advice asks for the crash log by that name and must not assume what kind of machine
        // the player has.
        Check("and asks for it without saying laptop", werCrash.Advice.Contains("that crash log") && !werCrash.Advice.Contains("laptop", StringComparison.OrdinalIgnoreCase), werCrash.Advice);

        // The form is prefilled field by field, and the exit code is shown in decimal with hex, so
        // 29 becomes "29 (0x0000001D)" before encoding.
        var crashUrl = ErrorReporter.PortCrashUrl(new Effort { Name = "VIctory-NVIDIA" }, 29, "  #1 victory-image-x.dll+0x1\nWER", new Settings(), rig);
        Check("the port-crash form is prefilled by field", crashUrl.Contains("template=port-crash.yml") && crashUrl.Contains("&code=29%20%280x0000001D%29"), crashUrl);
        Check("and carries the log and the PC", crashUrl.Contains("&log=") && crashUrl.Contains("&system="), "");

        // A small exit code with a plain message is the port ending itself, not a crash.
        var selfStop = FailureClassifier.Classify(3, "could not open shaders.rpf");
        Check("a small exit code is the port stopping itself", selfStop.Kind == FailureKind.Port, selfStop.Reason);

        // A running row is outlined by a ring whose spin follows the row's
        // IsRunning flag, in a real window kept off screen.
        Window? probeWindow = null;
        // The whole UI probe shares one try, so a missing resource, a missing Application or a
        // template error becomes one failed check rather than ending Run.
        try
        {
            // The probe starts in the running state so the style's running trigger is active when
            // the template is applied.
            var running = new RunningProbe { IsRunning = true };
            // FindResource throws if the PortRow style is absent, and the catch below records that
            // as the failure.
            var row = new ListBoxItem
            {
                Style = (Style)System.Windows.Application.Current.FindResource("PortRow"),
                DataContext = running,
                Content = "probe"
            };
            // The window sits far off screen, stays off the taskbar and does not take focus, so it
            // is hidden from the user while the template loads and runs for real.
            probeWindow = new Window
            {
                Width = 640,
                Height = 120,
                Left = -4000,
                Top = -4000,
                WindowStyle = WindowStyle.None,
                ShowInTaskbar = false,
                ShowActivated = false,
                Content = row
            };
            // Showing the window and forcing a layout pass applies the row's template, and only
            // after that can FindName find the named parts.
            probeWindow.Show();
            probeWindow.UpdateLayout();

            // The names are looked up in the row's template scope, not in the window's, because
            // the ring and spin belong to the template.
            var ring = row.Template?.FindName("ring", row) as Border;
            Check("a running row is outlined", ring is not null && ring.Visibility == Visibility.Visible, ring is null ? "no ring in the template" : ring.Visibility.ToString());

            var spin = row.Template?.FindName("spin", row) as RotateTransform;
            // The starting angle is recorded so the check measures movement rather than one fixed
            // value.
            var before = spin?.Angle ?? 0;
            // The dispatcher is pumped for 450 ms so the spin animation gets frames. The angle
            // must move by more than one degree.
            Pump(450);
            Check("and the outline turns", spin is not null && Math.Abs(spin.Angle - before) > 1, spin is null ? "no spin transform" : $"{before:0.#} -> {spin.Angle:0.#}");
            // Setting IsRunning to false raises PropertyChanged, and the style's binding must hide
            // the ring. The 150 ms pump lets that update be processed.
            running.IsRunning = false;
            Pump(150);
            // A null ring passes here because its absence was already reported as a failure above.
            Check("and the outline goes when it stops", ring is null || ring.Visibility != Visibility.Visible, ring?.Visibility.ToString() ?? "no ring");
        }
        catch (Exception ex)
        {
            Check("the running row's outline animates without throwing", false, ex.Message);
        }
        finally
        {
            // The probe window is closed in every case, including after a failure.
            probeWindow?.Close();
        }

        lines.Add("");
        // The summary line follows a blank line and reads either "ALL PASS" or the number of
        // failures.
        lines.Add(failures == 0 ? "ALL PASS" : failures + " FAILED");
        // The local root is created first because the self-test may run before anything else has
        // made it.
        Directory.CreateDirectory(PathService.LocalRoot);
        File.WriteAllLines(PathService.SelfTestLog, lines);
        return failures;
    }

    /// <summary>
    /// Runs a nested message loop for about the given time and returns when the Background-priority
    /// timer clears the frame's Continue flag. It has to be called on the thread that owns the
    /// dispatcher, or the UI being tested gets no frames.
    /// </summary>
    static void Pump(int milliseconds)
    {
        var frame = new DispatcherFrame();
        var timer = new DispatcherTimer(TimeSpan.FromMilliseconds(milliseconds), DispatcherPriority.Background,
            (_, _) => frame.Continue = false, Dispatcher.CurrentDispatcher);
        timer.Start();
        Dispatcher.PushFrame(frame);
        // The timer is stopped so it cannot fire again into a frame that has already ended.
        timer.Stop();
    }

    /// <summary>
    /// A minimal bindable model holding only IsRunning, standing in for a real port row's
    /// DataContext so the PortRow style's bindings have a property to follow.
    /// </summary>
    sealed class RunningProbe : INotifyPropertyChanged
    {
        bool _running;

        public bool IsRunning
        {
            get => _running;
            set
            {
                // Setting the same value again raises no event, so only a real state change can
                // restart or stop the row's animation.
                if (_running == value) return;
                _running = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRunning)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
