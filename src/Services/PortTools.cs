using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using ViceLauncher.Model;

namespace ViceLauncher.Services;

/// <summary>
/// Reports, prefs, shared saves, save export/import, environment, repair and shader warm-up.
/// </summary>
public static class PortTools
{
    // ----- paths -------------------------------------------------------

    /// <summary>Where export- and report-type files accumulate.</summary>
    public static string OutputRoot(Settings s) =>
        string.IsNullOrWhiteSpace(s.OutputFolder) ? Path.Combine(PathService.LocalRoot, "output") : s.OutputFolder;

    public static string ReportsDir(Settings s) => Path.Combine(OutputRoot(s), "reports");
    public static string SaveExportsDir(Settings s) => Path.Combine(OutputRoot(s), "saves");
    public static string SharedSavesDir(Settings s) => Path.Combine(OutputRoot(s), "shared-saves");

    private static string PrefsFile(Settings s, string id) => Path.Combine(PathService.PortDir(s, id), "prefs.json");

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
        WriteIndented = true,
    };

    // ----- prefs -------------------------------------------------------

    public static PortPrefs LoadPrefs(Settings s, string id)
    {
        // Any read or parse failure returns default prefs instead of throwing. The unreadable file
        // is renamed to prefs.json.bak, replacing an earlier backup, so the next save starts
        // fresh.
        try
        {
            var f = PrefsFile(s, id);
            if (File.Exists(f))
                return JsonSerializer.Deserialize<PortPrefs>(File.ReadAllText(f), Json) ?? new PortPrefs();
        }
        catch
        {
            // A corrupted prefs file shouldn't block launching.
            try { var f = PrefsFile(s, id); if (File.Exists(f)) File.Move(f, f + ".bak", overwrite: true); }
            catch { }
        }
        return new PortPrefs();
    }

    public static void SavePrefs(Settings s, string id, PortPrefs prefs)
    {
        Directory.CreateDirectory(PathService.PortDir(s, id));
        PortStore.WriteAtomic(PrefsFile(s, id), JsonSerializer.Serialize(prefs, Json));
    }

    // ----- relocation --------------------------------------------------

    /// <summary>
    /// Move the shared saves along when the data root is relocated, unless the
    /// new root already has some.
    /// </summary>
    public static void MigrateSharedSaves(string oldRoot, string newRoot)
    {
        // Failures are swallowed. If the move cannot happen, for example because Directory.Move
        // cannot cross volumes, the saves stay under the old root.
        try
        {
            var from = Path.Combine(oldRoot, "shared-saves");
            var to = Path.Combine(newRoot, "shared-saves");
            // An existing target is never merged into or overwritten, even if it is empty.
            if (!Directory.Exists(from) || Directory.Exists(to)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            Directory.Move(from, to);
        }
        catch { }
    }

    // ----- active launch parameters -------------------------------------

    public static LaunchPreset? ActivePreset(Settings s, Recipe recipe, string id)
    {
        // User presets are searched first, so one shadows a recipe preset of the same name. Names
        // compare case-insensitively.
        var prefs = LoadPrefs(s, id);
        if (!string.IsNullOrWhiteSpace(prefs.ActivePreset))
        {
            var preset = prefs.Presets.FirstOrDefault(p => p.Name.Equals(prefs.ActivePreset, StringComparison.OrdinalIgnoreCase));
            if (preset is not null) return preset;
        }
        // The recipe's presets are tried with the same name. The result is null when neither list
        // has it, and the launch then runs without a preset.
        return recipe.Presets.FirstOrDefault(p => p.Name.Equals(prefs.ActivePreset, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Environment for a launch: checked flags, then the user's overrides, then the
    /// preset — later sources win.
    /// </summary>
    public static Dictionary<string, string> LaunchEnv(Settings s, string id, Recipe recipe)
    {
        // Keys are case-insensitive, so a preset's "Path" replaces a flag's "PATH".
        var env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // A checked env flag with a blank value is exported as "1", so the flag acts as a plain on
        // switch.
        foreach (var f in recipe.Flags)
            if (f.Kind == FlagKind.Env && f.IsChecked && !string.IsNullOrWhiteSpace(f.Key))
                env[f.Key] = string.IsNullOrWhiteSpace(f.Value) ? "1" : f.Value;

        var preset = ActivePreset(s, recipe, id);
        var prefs = LoadPrefs(s, id);
        // Order matters: flags, then user overrides, then preset. Each assignment replaces the
        // earlier value for the same key.
        foreach (var kv in prefs.Env) env[kv.Key] = kv.Value;
        if (preset is not null)
            foreach (var kv in preset.Env) env[kv.Key] = kv.Value;   // preset is the reproducible source

        // The GPU adapter and log level are only fallbacks. They are set only when no flag,
        // override or preset already supplied that variable.
        if (!string.IsNullOrWhiteSpace(recipe.GpuEnv) && !string.IsNullOrWhiteSpace(s.GpuAdapter)
            && !env.ContainsKey(recipe.GpuEnv))
            env[recipe.GpuEnv] = s.GpuAdapter;

        // "normal" leaves RUST_LOG unset. Any other level, such as "debug", is passed through
        // verbatim.
        if (!string.Equals(s.LogLevel, "normal", StringComparison.OrdinalIgnoreCase)
            && !env.ContainsKey("RUST_LOG"))
            env["RUST_LOG"] = s.LogLevel;

        return env;
    }

    /// <summary>Extra command-line arguments for a launch: preset, then override.</summary>
    public static string LaunchArgs(Settings s, Recipe recipe, string id)
    {
        // Preset arguments win outright. The user's override is used only when the preset has none
        // or there is no active preset, and the two are never merged.
        var a = ActivePreset(s, recipe, id)?.Args;
        if (string.IsNullOrWhiteSpace(a)) a = LoadPrefs(s, id).Args;
        return string.IsNullOrWhiteSpace(a) ? "" : a.Trim();
    }

    /// <summary>The port's save folder, which lives inside the prepared install.</summary>
    public static string SaveDir(Settings s, string id, Recipe recipe)
    {
        var rel = string.IsNullOrWhiteSpace(recipe.Saves) ? Path.Combine("game", "Saves") : recipe.Saves;
        var root = PathService.PortDir(s, id);
        var full = Path.GetFullPath(Path.Combine(root, rel));
        // A recipe's save path must stay inside the port folder.
        var inside = Path.GetFullPath(root).TrimEnd('\\') + "\\";
        // An escaping path such as "..\..\Users" falls back to game\Saves rather than throwing.
        return full.StartsWith(inside, StringComparison.OrdinalIgnoreCase) ? full : Path.Combine(root, "game", "Saves");
    }

    // ----- shared saves ------------------------------------------------

    public static void PullSharedSaves(Settings s, string id, Recipe recipe, Action<string> log)
    {
        // Errors below are logged, not thrown, so a shared-save problem never stops the caller.
        if (!s.SharedSaves) return;
        try
        {
            var shared = SharedSavesDir(s);
            var dir = SaveDir(s, id, recipe);
            if (!Directory.Exists(shared)) return;
            CopyNewer(shared, dir);
            log("Shared saves copied in.");
        }
        catch (Exception ex)
        {
            log("Could not copy shared saves in: " + ex.Message);
        }
    }

    public static void PushSharedSaves(Settings s, string id, Recipe recipe, Action<string> log)
    {
        if (!s.SharedSaves) return;
        try
        {
            var shared = SharedSavesDir(s);
            var dir = SaveDir(s, id, recipe);
            if (!Directory.Exists(dir)) return;
            CopyNewer(dir, shared);
            log("Shared saves updated.");
        }
        catch (Exception ex)
        {
            log("Could not copy shared saves back: " + ex.Message);
        }
    }

    /// <summary>Copy anything from <paramref name="from"/> that is new or newer into <paramref name="to"/>.</summary>
    private static void CopyNewer(string from, string to)
    {
        // Files are only added or replaced, never deleted, so a save removed on one side comes
        // back from the other.
        Directory.CreateDirectory(to);
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(from, file);
            var target = Path.Combine(to, rel);
            var src = new FileInfo(file);
            var dst = new FileInfo(target);
            // Equal timestamps count as up to date.
            if (dst.Exists && dst.LastWriteTimeUtc >= src.LastWriteTimeUtc) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
            // Stamping the copy with the source time makes both sides equal, so the next pass in
            // the opposite direction does not copy it back.
            File.SetLastWriteTimeUtc(target, src.LastWriteTimeUtc);
        }
    }

    // ----- run reports -------------------------------------------------

    /// <summary>
    /// Write the evidence of a run somewhere that survives it. Returns the report's
    /// path, or an empty string when it could not be written.
    /// </summary>
    public static string WriteRunReport(Settings s, string id, string name, int exitCode, TimeSpan elapsed,
        string command, IDictionary<string, string> env, string classification, string tail)
    {
        try
        {
            // Any failure returns "" so a report problem never masks the run's own result.
            var dir = ReportsDir(s);
            Directory.CreateDirectory(dir);
            // Characters invalid in file names become '_', so any port id yields a usable file
            // name.
            var safe = new string(id.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            var path = Path.Combine(dir, $"{safe}-{DateTime.Now:yyyyMMdd-HHmmss}.txt");

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"{name} — run report");
            sb.AppendLine("when:       " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("exit code:  " + exitCode);
            // Rounded to whole seconds, e.g. 12.6 s prints as 13.
            sb.AppendLine("ran for:    " + elapsed.TotalSeconds.ToString("0") + " s");
            sb.AppendLine("result:     " + classification);
            sb.AppendLine("command:    " + command);
            if (env.Count > 0)
            {
                sb.AppendLine("environment (may contain values you typed into a preset):");
                foreach (var kv in env.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
                    sb.AppendLine("  " + kv.Key + "=" + kv.Value);
            }
            sb.AppendLine();
            sb.AppendLine("last output:");
            sb.AppendLine(tail);
            File.WriteAllText(path, sb.ToString());
            return path;
        }
        catch
        {
            return "";
        }
    }

    // ----- saves -------------------------------------------------------

    public static string ExportSaves(Settings s, string id, Recipe recipe)
    {
        var dir = SaveDir(s, id, recipe);
        if (!Directory.Exists(dir)) throw new InvalidOperationException("There are no saves to export yet.");
        var outDir = SaveExportsDir(s);
        Directory.CreateDirectory(outDir);
        // The millisecond stamp keeps two exports in the same second apart, such as a backup taken
        // just before an import.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
        var dest = Path.Combine(outDir, $"{id}-{stamp}.zip");
        if (File.Exists(dest)) File.Delete(dest);
        // includeBaseDirectory false puts the save files at the zip root, the layout ImportSaves
        // copies back.
        ZipFile.CreateFromDirectory(dir, dest, CompressionLevel.Optimal, includeBaseDirectory: false);
        return dest;
    }

    /// <summary>
    /// Replace the port's saves with <paramref name="source"/>, which may be a folder or
    /// a zip export. The old saves are exported first so an import is never destructive.
    /// </summary>
    public static string ImportSaves(Settings s, string id, Recipe recipe, string source, Action<string> log)
    {
        var dir = SaveDir(s, id, recipe);
        var backup = "";
        // A missing or empty save folder is not backed up, and the returned path then stays "".
        if (Directory.Exists(dir) && Directory.EnumerateFileSystemEntries(dir).Any())
            backup = ExportSaves(s, id, recipe);

        // This check must run before clearing, because clearing the save folder would also destroy
        // the source, whether it is the folder itself or anything inside it. Trailing separators
        // are trimmed so "...\Saves\" equals "...\Saves".
        var live = Path.GetFullPath(dir).TrimEnd('\\');
        var picked = Path.GetFullPath(source).TrimEnd('\\');
        if (picked.Equals(live, StringComparison.OrdinalIgnoreCase)
            || picked.StartsWith(live + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("That is the save folder itself or inside it.");

        Directory.CreateDirectory(dir);
        foreach (var entry in Directory.GetFileSystemEntries(dir))
        {
            // An entry that cannot be deleted, such as a locked file, stays in place and may be
            // overwritten by the copy.
            try { FsUtil.DeleteTree(entry); } catch { }
        }

        if (Directory.Exists(source))
        {
            foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(source, file);
                var target = Path.Combine(dir, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target, overwrite: true);
            }
        }
        else if (File.Exists(source))
        {
            // Extract to a scratch folder first, never straight over the live one.
            var tmp = Path.Combine(Path.GetTempPath(), "vl-saves-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(tmp);
                using (var zip = ZipFile.OpenRead(source))
                    zip.ExtractToDirectory(tmp, overwriteFiles: true);
                // A zip that wraps everything in a single folder is unwrapped.
                var entries = Directory.GetFileSystemEntries(tmp);
                // Example: a zip holding only "Saves\slot1.sav" is copied from "Saves", so
                // slot1.sav lands directly in the save folder. A single loose file is not
                // unwrapped.
                var from = entries.Length == 1 && Directory.Exists(entries[0]) ? entries[0] : tmp;
                CopyTree(from, dir);
            }
            finally
            {
                try { if (Directory.Exists(tmp)) Directory.Delete(tmp, recursive: true); } catch { }
            }
        }
        else
        {
            throw new InvalidOperationException("That file or folder does not exist.");
        }

        log("Saves imported into " + dir + (backup.Length > 0 ? "; previous saves saved to " + backup : "."));
        return backup;
    }

    // ----- shader prep -------------------------------------------------

    /// <summary>
    /// The command to warm up a port's shader cache. The recipe's command wins over
    /// the one the user has set.
    /// </summary>
    public static (string exe, string args) ShaderCommand(Settings s, string id, Recipe recipe)
    {
        // A recipe-defined command replaces the user's ShaderExe and ShaderArgs entirely, even
        // when those are set.
        if (recipe.ShaderPrep.IsConfigured)
            return (recipe.ShaderPrep.Exe, recipe.ShaderPrep.Args);

        var prefs = LoadPrefs(s, id);
        return (prefs.ShaderExe, prefs.ShaderArgs);
    }

    // ----- repair ---------------------------------------------------

    /// <summary>
    /// Link the install against the game folder again and refresh the stored snapshot.
    /// </summary>
    public static async Task<LinkResult> RepairAsync(Settings s, string id, Recipe recipe,
        PortState state, Action<string> log, CancellationToken ct = default)
    {
        var gameRoot = s.GameFolder;
        if (string.IsNullOrWhiteSpace(gameRoot) || !Directory.Exists(gameRoot))
            throw new InvalidOperationException("Set the game folder first.");

        var gameDir = PathService.GameDir(s, id);
        Directory.CreateDirectory(gameDir);

        // Runs on the thread pool so the caller stays responsive.
        var result = await Task.Run(() => Hardlinker.Link(gameRoot, gameDir, recipe.Writable, null, ct), ct);

        // The snapshot the safety gate compares against must reflect what is now installed.
        state.Snapshot = Hardlinker.Snapshot(gameRoot);
        PortStore.SaveState(s, id, state);

        log($"Repair: linked {result.Linked} missing file(s), copied {result.Copied}, skipped {result.Skipped}.");
        return result;
    }

    /// <summary>Copy every file under <paramref name="from"/> into <paramref name="to"/>, overwriting.</summary>
    private static void CopyTree(string from, string to)
    {
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(from, file);
            var target = Path.Combine(to, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }
    }

    // ----- shader prep -------------------------------------------------

    /// <summary>
    /// Run a port's shader warm-up.
    /// </summary>
    public static async Task<int> PrepareShadersAsync(Settings s, string id, Recipe recipe,
        Action<string> log, CancellationToken ct, Action<System.Diagnostics.Process>? started = null)
    {
        var (exe, argsTemplate) = ShaderCommand(s, id, recipe);
        if (string.IsNullOrWhiteSpace(exe))
            throw new InvalidOperationException("No warm-up command is known for this port. Set one under Shaders if the port documents it.");

        // The command may be relative to the install. It must resolve to an existing file before
        // anything runs.
        var path = InstallEngine.ResolvePath(s, id, exe);
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            throw new InvalidOperationException("The shader warm-up program is missing from this install.");

        var env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Only a recipe-defined warm-up adds environment variables. A user-set command gets none
        // here.
        if (recipe.ShaderPrep.IsConfigured)
            foreach (var line in recipe.ShaderPrep.Env.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                // Lines are "KEY=VALUE". Lines without '=' or starting with '=' are skipped, and
                // only the first '=' splits, so "A=b=c" sets A to "b=c".
                var eq = line.IndexOf('=');
                if (eq > 0) env[line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }

        // Placeholders match case-insensitively, and a missing game folder becomes an empty
        // string.
        var args = argsTemplate
            .Replace("{game}", s.GameFolder ?? "", StringComparison.OrdinalIgnoreCase)
            .Replace("{port}", PathService.PortDir(s, id), StringComparison.OrdinalIgnoreCase);

        var exit = await Runner.RunAsync(path, PathService.PortDir(s, id), args, env, log, ct, started);

        if (exit == 0)
        {
            // Only a clean exit counts as "ready".
            var st = PortStore.LoadState(s, id);
            // Records which installed ref the cache was built for. It is blank when no ref is
            // recorded.
            st.ShadersPreparedFor = st.InstalledRef ?? "";
            st.ShadersPreparedAt = DateTime.UtcNow;
            PortStore.SaveState(s, id, st);
        }
        return exit;
    }
}

/// <summary>
/// Suspend and resume a running process.
/// </summary>
public static class ProcessSuspender
{
    [System.Runtime.InteropServices.DllImport("ntdll.dll")]
    private static extern int NtSuspendProcess(IntPtr handle);

    [System.Runtime.InteropServices.DllImport("ntdll.dll")]
    private static extern int NtResumeProcess(IntPtr handle);

    /// <summary>Suspend the process. Returns false if it has already gone.</summary>
    public static bool Suspend(System.Diagnostics.Process process)
    {
        // Any nonzero status counts as failure. Handle throws once the process has exited, and
        // that is reported as false.
        try { return NtSuspendProcess(process.Handle) == 0; }
        catch { return false; }
    }

    /// <summary>
    /// Resume a suspended process. The inverse of <see cref="Suspend"/>;
    /// returns false if it has already gone.
    /// </summary>
    public static bool Resume(System.Diagnostics.Process process)
    {
        try { return NtResumeProcess(process.Handle) == 0; }
        catch { return false; }
    }
}
