using System.Collections.Generic;
using System.IO;
using ViceLauncher.Model;

namespace ViceLauncher.Services;

/// <summary>Where everything lives. Ports never write beside the game, and never inside the launcher's own folder.</summary>
public static class PathService
{
    // The folder name is new, but the places the launcher has used before are still found so an existing install keeps
    // its ports and its game copies instead of quietly starting over. New installs always land in the new
    // places - see MigrateLocal and MigrateWorkspace below for what gets moved and when.
    private const string ProductFolder = "ViceLauncher";
    /// <summary>
    /// Checked in this order. Once one legacy folder has moved, the new folder exists, so the rest
    /// are skipped.
    /// </summary>
    private static readonly string[] LegacyFolders = { "GTAVI Port Launcher", "VIPorts" };

    // Volumes already checked this session, so each drive is only migrated once.
    private static readonly HashSet<string> MigratedVolumes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>True when there is a portable.txt beside the exe: the per-user folder then lives in a data folder
    /// beside the exe instead of the local application data folder.</summary>
    public static bool IsPortable { get; private set; }

    /// <summary>The per-user folder settings, caches and logs live in.</summary>
    public static string LocalRoot { get; private set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProductFolder);

    /// <summary>Detect a portable.txt marker beside the exe and switch to exe-relative paths. Call once at startup,
    /// before anything reads a setting.</summary>
    public static void InitPortable(string baseDirectory)
    {
        try
        {
            // Without the marker, the local application data default stays.
            if (!File.Exists(Path.Combine(baseDirectory, "portable.txt"))) return;
            IsPortable = true;
            // Anything that computed a path from LocalRoot before this call still points at the
            // old place, hence call once before reading settings.
            LocalRoot = Path.Combine(baseDirectory, "data");
        }
        catch { IsPortable = false; }
    }

    /// <summary>Move an existing install's per-user folder under ViceLauncher\. Only when the new one does not exist,
    /// so running the renamed launcher can never clobber a migrated install.</summary>
    public static void MigrateLocal()
    {
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        foreach (string legacy in LegacyFolders)
        {
            try
            {
                string old = Path.Combine(appData, legacy);
                // The move happens only while the new folder is absent, so it never overwrites an
                // existing ViceLauncher folder.
                if (Directory.Exists(old) && !Directory.Exists(LocalRoot))
                    Directory.Move(old, LocalRoot);
            }
            catch { /* a locked folder just stays where it is; nothing is lost, it is only not found until moved */ }
        }
    }

    /// <summary>
    /// These are recomputed on every read, so they follow a LocalRoot changed by InitPortable.
    /// </summary>
    public static string TrackerCache => Path.Combine(LocalRoot, "cache", "tracker.json");
    public static string SettingsFile => Path.Combine(LocalRoot, "settings.json");
    public static string SelfTestLog => Path.Combine(LocalRoot, "selftest.log");

    /// <summary>Where ports live: one folder per port. Defaults to a ViceLauncher folder on the same drive as the
    /// game; when the game folder cannot be resolved it falls back to the per-user folder.</summary>
    public static string Workspace(Settings s)
    {
        // An explicit workspace wins as given: no drive lookup, no migration.
        if (!string.IsNullOrWhiteSpace(s.WorkspaceRoot)) return s.WorkspaceRoot;
        string? volume = GameVolume(s.GameFolder);
        if (volume is null) return Path.Combine(LocalRoot, "ports");
        string productRoot = Path.Combine(volume, ProductFolder);
        // Migration runs before the path is returned, so the caller already sees moved ports.
        MigrateWorkspace(volume, productRoot);
        return Path.Combine(productRoot, "ports");
    }

    /// <summary>Whether the workspace is somewhere that can be installed into at all. Picking a drive's root would
    /// make cleaning up a failed install recursively delete the whole drive, so that is refused outright, before any
    /// download starts rather than halfway through one.</summary>
    public static bool IsWorkspaceSafe(Settings s, out string reason)
    {
        reason = "";
        string workspace;
        // Full paths without a trailing backslash compare alike. For example, D:\ becomes D:,
        // matches its root D:, and is refused.
        try { workspace = Path.GetFullPath(Workspace(s)).TrimEnd('\\'); }
        catch { reason = "That ports folder path is not valid."; return false; }

        string root = (Path.GetPathRoot(workspace) ?? "").TrimEnd('\\');
        if (root.Length > 0 && string.Equals(workspace, root, StringComparison.OrdinalIgnoreCase))
        {
            reason = "Pick a folder for ports, not a whole drive.";
            return false;
        }

        // A workspace that is, or holds, the game folder would let cleaning up a port reach into the game itself.
        if (!string.IsNullOrWhiteSpace(s.GameFolder))
        {
            string game;
            try { game = Path.GetFullPath(s.GameFolder).TrimEnd('\\'); }
            catch { return true; }
            if (string.Equals(workspace, game, StringComparison.OrdinalIgnoreCase))
            {
                reason = "The ports folder cannot be the game folder.";
                return false;
            }
            // The appended backslash keeps D:\Ports from counting as containing D:\Ports2\game.
            if (game.StartsWith(workspace + "\\", StringComparison.OrdinalIgnoreCase))
            {
                reason = "The ports folder cannot contain the game folder.";
                return false;
            }
        }
        return true;
    }

    // Older installs kept their ports under a legacy folder on the game's drive. That folder moves over once per
    // volume per session, and only when the new place does not exist yet, so a move can never overwrite what a
    // newer location already holds.
    private static void MigrateWorkspace(string volumeRoot, string productRoot)
    {
        // A volume is marked even when the move fails on a locked folder, so that drive is not
        // retried until the next session.
        if (!MigratedVolumes.Add(volumeRoot)) return;
        foreach (string legacy in LegacyFolders)
        {
            try
            {
                string old = Path.Combine(volumeRoot, legacy);
                if (Directory.Exists(old) && !Directory.Exists(productRoot))
                    Directory.Move(old, productRoot);
            }
            catch { /* a locked folder just stays where it is; nothing is lost, it is only not found until moved */ }
        }
    }

    /// <summary>The root of whatever drive the game sits on, so downloads and installs all land there.</summary>
    public static string? GameVolume(string gameFolder)
    {
        if (string.IsNullOrWhiteSpace(gameFolder)) return null;
        // E:\Games\GTA gives E:\. A UNC path gives \\server\share.
        try { return Path.GetPathRoot(Path.GetFullPath(gameFolder)); }
        catch { return null; }
    }

    /// <summary>
    /// The id is used verbatim as the folder name.
    /// </summary>
    public static string PortDir(Settings s, string id) => Path.Combine(Workspace(s), id);
    /// <summary>The folder a port is installed into.</summary>
    public static string AppDir(Settings s, string id) => Path.Combine(PortDir(s, id), "app");
    /// <summary>The port's copy of the game files.</summary>
    public static string GameDir(Settings s, string id) => Path.Combine(PortDir(s, id), "game");
    /// <summary>Downloaded release archives.</summary>
    public static string ArchiveDir(Settings s, string id) => Path.Combine(PortDir(s, id), "archive");
    /// <summary>The port's log files.</summary>
    public static string LogsDir(Settings s, string id) => Path.Combine(PortDir(s, id), "logs");

    public static string[] EnsurePortDirs(Settings s, string id)
    {
        // Returned in the order app, game, archive, logs.
        string[] dirs = { AppDir(s, id), GameDir(s, id), ArchiveDir(s, id), LogsDir(s, id) };
        foreach (var d in dirs) Directory.CreateDirectory(d);
        return dirs;
    }

    public static string EnsureLocal()
    {
        // Settings sit in LocalRoot itself and the tracker cache in its cache subfolder, so both
        // folders are created.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        Directory.CreateDirectory(Path.GetDirectoryName(TrackerCache)!);
        return LocalRoot;
    }
}
