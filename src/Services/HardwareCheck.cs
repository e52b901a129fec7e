namespace ViceLauncher.Services;

using ViceLauncher.Model;

/// <summary>
/// One line in the install summary's hardware block: the label ("GPU", "Free space") and the
/// value. <c>Warn</c> marks a level under the comfortable floor, so the row can be coloured.
/// </summary>
public sealed record HardwareLine(string Label, string Value, bool Warn);

/// <summary>
/// The machine's spec as lines for the install summary. Nothing here refuses to start: a
/// warning only colours a row.
/// </summary>
public static class HardwareCheck
{
    /// <summary>
    /// The floor for a comfortable run. Thresholds only colour a row; a machine under
    /// them still installs, and a machine over them is simply not warned about.
    /// </summary>
    private const int RamFloorGb = 16, VramFloorGb = 8;

    public static List<HardwareLine> Run(Settings settings, Rig rig, string? portsRoot)
    {
        // A zero VRAM or RAM figure means not detected and is never warned about.
        var lines = new List<HardwareLine>
        {
            new("GPU", string.IsNullOrWhiteSpace(rig.GpuName) ? "not detected" : rig.GpuName, Warn: false),
            new("VRAM", rig.VramGb > 0 ? $"{rig.VramGb} GB" : "not detected", rig.VramGb > 0 && rig.VramGb < VramFloorGb),
            new("CPU", rig.Cpu, Warn: false),
            new("RAM", $"{rig.RamGb} GB", rig.RamGb > 0 && rig.RamGb < RamFloorGb),
            new("Windows", $"{rig.Os} · build {Environment.OSVersion.Version.Build}", Warn: false),
        };

        double freeGb;
        // The first non-null of the ports root, workspace root and game folder decides the drive.
        string? drive = FreeSpace(portsRoot ?? settings.WorkspaceRoot ?? settings.GameFolder, out freeGb);
        // -1 means the drive could not be read, and the free-space line is then left out. Anything
        // under 10 GB warns.
        if (freeGb >= 0)
            lines.Add(new HardwareLine("Free space", $"{freeGb:0} GB" + (drive == null ? "" : $" on {drive}"), freeGb < 10));

        // A game or port runs on these.
        lines.Add(new HardwareLine("DirectX 12", FilePresent("d3d12.dll") ? "present" : "missing", !FilePresent("d3d12.dll")));
        lines.Add(new HardwareLine("DXGI", FilePresent("dxgi.dll") ? "present" : "missing", !FilePresent("dxgi.dll")));
        lines.Add(new HardwareLine("D3D compiler", FilePresent("d3dcompiler_47.dll") ? "present" : "missing", !FilePresent("d3dcompiler_47.dll")));

        return lines;
    }

    /// <summary>
    /// One short sentence about the machine being thin, or null when it is not.
    /// </summary>
    public static string? Note(Rig rig)
    {
        // VRAM is checked first, so when both VRAM and RAM are low only the VRAM sentence is
        // returned.
        if (rig.VramGb > 0 && rig.VramGb < VramFloorGb) return $"{rig.VramGb} GB of VRAM, under the {VramFloorGb} GB most ports ask for";
        if (rig.RamGb > 0 && rig.RamGb < RamFloorGb) return $"{rig.RamGb} GB of RAM, under the {RamFloorGb} GB most ports ask for";
        return null;
    }

    private static bool FilePresent(string name)
    {
        // Any exception counts as missing, so that row warns.
        try { return File.Exists(Path.Combine(Environment.SystemDirectory, name)); }
        catch { return false; }
    }

    /// <summary>
    /// Free space on the drive the install lands on, in GB, with the drive's letter for the line.
    /// -1 when the drive cannot be read: a missing drive is not a reason to refuse to start.
    /// </summary>
    private static string? FreeSpace(string? path, out double gigabytes)
    {
        gigabytes = -1;
        if (string.IsNullOrWhiteSpace(path)) return null;

        try
        {
            string? root = Path.GetPathRoot(Path.GetFullPath(path));
            if (string.IsNullOrWhiteSpace(root)) return null;

            var drive = new DriveInfo(root);
            if (!drive.IsReady) return null;

            // Bytes to GB in steps of 1024: 53,687,091,200 bytes gives 50, shown rounded to whole
            // GB.
            gigabytes = drive.AvailableFreeSpace / 1024.0 / 1024 / 1024;
            // "C:\" becomes "C:".
            return drive.Name.TrimEnd('\\');
        }
        catch { return null; }
    }
}
