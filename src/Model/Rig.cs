using System;

namespace ViceLauncher.Model;

/// <summary>The PC a port is ranked for: its GPU, CPU, memory and Windows.</summary>
public sealed class Rig
{
    /// <summary>What is shown until detection has run.</summary>
    public static Rig Unknown { get; } = new();

    public string GpuName { get; set; } = "Unknown GPU";
    public string GpuVendor { get; set; } = "Unknown";  // NVIDIA | AMD | Intel | Unknown
    public string Cpu { get; set; } = "Unknown CPU";
    public string Os { get; set; } = "Windows";
    public int VramGb { get; set; }
    public int RamGb { get; set; }
}

/// <summary>What a look through a game folder found.</summary>
public sealed class GameFolderScan
{
    public string? Folder { get; set; }
    public bool HasConfig { get; set; }      // MicrosoftGame.config somewhere inside
    public string? Exe { get; set; }
    public int FileCount { get; set; }
    public long TotalBytes { get; set; }
    public int RpfCount { get; set; }

    /// <summary>The game's config or archives are there; an exe alone could be anything.</summary>
    public bool LooksLikeGame => HasConfig || RpfCount > 0;

    public string Summary =>
        $"{RpfCount} archives in {FileCount:N0} files ({TotalBytes / 1024d / 1024 / 1024:0.#} GB)" +
        (Exe is null ? ", no game executable" : ", " + System.IO.Path.GetFileName(Exe));
}
