/*
 * Runs a fixed series of setup checks against the settings and returns one SetupItem per check, in
 * display order, for Describe to turn into a headline and a text block. Later checks reuse earlier
 * results: the readability and same-drive checks both depend on the game-folder result, and the
 * free-space check reuses the workspace drive root. Only the workspace is written to; the game
 * folder is only listed.
 */
using System.IO;
using ViceLauncher.Model;

namespace ViceLauncher.Services;

public sealed record SetupItem(string Name, bool Ok, string Detail);

public static class SetupCheck
{
    public static List<SetupItem> Run(Settings s)
    {
        var items = new List<SetupItem>();

        var gameFolder = (s.GameFolder ?? "").Trim();
        bool gameOk = gameFolder.Length > 0 && Directory.Exists(gameFolder);
        // The executable is searched for only when the folder exists, and the item passes only
        // when both are present.
        string? exe = gameOk ? InstallEngine.FindGameExe(gameFolder) : null;
        items.Add(new SetupItem(
            "Game folder",
            gameOk && exe != null,
            !gameOk ? "Not set, or the folder is missing."
            : exe == null ? "No GTA VI executable in it."
            : Path.GetFileName(exe) + " found"));

        // Real read probe, never a write: the game folder is read-only by policy.
        bool canRead = false; string probeDetail = "";
        if (gameOk)
        {
            // Take(1).Any() stops at the first entry, so a large folder is never fully listed; an
            // empty folder counts as not readable.
            try { canRead = Directory.EnumerateFiles(gameFolder!, "*", SearchOption.TopDirectoryOnly).Take(1).Any(); if (!canRead) probeDetail = "The folder is empty."; }
            catch (Exception e) { probeDetail = e.Message; }
        }
        items.Add(new SetupItem(
            "Game folder readable",
            gameOk && canRead,
            !gameOk ? "Needs the folder above." : canRead ? "Readable, and never written to." : probeDetail));

        var ws = PathService.Workspace(s);
        string? gameRoot = null;
        // GetFullPath resolves a relative folder before its root is taken; any exception leaves
        // gameRoot null, which fails the drive check.
        try { gameRoot = gameOk ? Path.GetPathRoot(Path.GetFullPath(gameFolder!)) : null; } catch { }
        var wsRoot = Path.GetPathRoot(ws);
        // Ordinal ignore-case comparison makes roots such as "C:\" and "c:\" count as the same
        // drive.
        bool sameDrive = gameRoot != null && string.Equals(wsRoot, gameRoot, StringComparison.OrdinalIgnoreCase);
        items.Add(new SetupItem(
            "Ports on the game's drive",
            sameDrive,
            sameDrive ? ws : $"{wsRoot} is not {gameRoot}, so game files would be copied instead of linked."));

        // Prove writability now and report real errors.
        bool writable = false; string wErr = "";
        try
        {
            Directory.CreateDirectory(ws);
            // Six hex characters from a new Guid give a fresh file name, which is deleted right
            // after the write.
            var probe = Path.Combine(ws, ".vl-write-" + Guid.NewGuid().ToString("N")[..6] + ".tmp");
            File.WriteAllText(probe, "x"); File.Delete(probe); writable = true;
        }
        catch (Exception e) { wErr = e.Message; }
        items.Add(new SetupItem("Ports folder writable", writable, writable ? ws : wErr));

        double freeGb = -1;
        // Dividing by 2^30 gives gigabytes; freeGb stays -1 when the root is empty or DriveInfo
        // throws.
        try { if (!string.IsNullOrEmpty(wsRoot)) freeGb = new DriveInfo(wsRoot).AvailableFreeSpace / 1073741824.0; } catch {}
        items.Add(new SetupItem(
            "Free space for a source build",
            freeGb < 0 || freeGb >= 15,
            freeGb < 0 ? "Unknown" : $"{freeGb:0.0} GB free; a source build needs about 15 GB."));

        bool git = Toolchain.HasGit();
        items.Add(new SetupItem("git", git, git ? "Found" : "Not found yet: needed by source builds, and the launcher installs it on first use."));
        bool cargo = Toolchain.HasCargo;
        items.Add(new SetupItem("Rust", cargo, cargo ? "Found" : "Not installed yet: the launcher installs it when a port is built from source."));

        return items;
    }

    // One line under the results, so a first-timer knows what to do next.
    public static (string Headline, string Detail) Describe(List<SetupItem> items)
    {
        int bad = items.Count(i => !i.Ok);
        // The number of failed items picks the headline: zero, exactly one, or a count such as "3
        // things need attention".
        string headline = bad == 0 ? "Your setup is ready"
            : bad == 1 ? "One thing needs attention"
            : $"{bad} things need attention";
        // Each item becomes two lines, a mark and its name, then its detail indented underneath.
        var detail = string.Join("\n", items.Select(i => (i.Ok ? "✓ " : "✗ ") + i.Name + "\n     " + i.Detail));
        return (headline, detail);
    }
}
