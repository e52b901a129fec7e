/*
 * Checks three services that read the local machine. The first is a recursive game-folder scan and
 * the missing-build check built on it. The second builds hardware lines from a Rig. The third
 * chooses the folder that receives a port's runtime installer. Each test makes its own folders
 * under TestEnv.Temp, so the results depend only on the files written here.
 */
using ViceLauncher.Model;
using ViceLauncher.Services;

namespace ViceLauncher.Tests;

/// <summary>What the launcher reads about the machine: the game folder, the hardware lines and
/// where a port's runtime goes.</summary>
public class MachineTests
{
    /// <summary>
    /// Writes a zero-filled file of the given size under root, creating the parent folders first.
    /// The sizes matter because the scan sums them and picks the largest exe by size.
    /// </summary>
    static void Write(string root, string relative, int bytes)
    {
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
    }

    [Fact]
    public void AGameFolderScanFindsTheConfigTheArchivesAndTheNamedExe()
    {
        var game = TestEnv.Temp("game");
        Write(game, "Content/MicrosoftGame.config", 10);
        Write(game, "pack/story000/story000.rpf", 300);
        Write(game, "pack/levels.RPF", 200);
        Write(game, "Content/Default.exe", 50);
        Write(game, "tools/bigger-tool.exe", 5000);

        var scan = SystemInfo.Scan(game);
        Assert.True(scan.HasConfig && scan.LooksLikeGame);
        // Trace: 5 files and 10 + 300 + 200 + 50 + 5000 = 5560 bytes. There are 2 archives because
        // the uppercase levels.RPF counts too, so the extension match ignores case.
        Assert.Equal((5, 5560L, 2), (scan.FileCount, scan.TotalBytes, scan.RpfCount));
        // A known name wins over a larger exe.
        Assert.Equal("Default.exe", Path.GetFileName(scan.Exe));
        Assert.StartsWith("2 archives in 5 files", scan.Summary);

        // Without a known name the largest exe is taken; an exe alone is not the game.
        var other = TestEnv.Temp("other");
        Write(other, "a.exe", 10);
        Write(other, "b/c.exe", 20);
        var loose = SystemInfo.Scan(other);
        // c.exe (20 bytes) beats a.exe (10 bytes) although it sits a folder deeper, so the search
        // recurses.
        Assert.Equal("c.exe", Path.GetFileName(loose.Exe));
        Assert.False(loose.LooksLikeGame);
        // The Tools window's check names what such a folder lacks, and nothing for the full one.
        Assert.Empty(GameBuildCheck.Check(scan));
        // The loose folder has no config and no archive, which gives exactly two lines, one naming
        // each.
        var lacks = GameBuildCheck.Check(loose).ToList();
        Assert.Equal(2, lacks.Count);
        Assert.Contains(lacks, l => l.Contains("MicrosoftGame.config"));
        Assert.Contains(lacks, l => l.Contains(".rpf"));

        // A folder that does not exist scans to an empty result instead of throwing.
        var missing = SystemInfo.Scan(Path.Combine(other, "nope"));
        Assert.Equal((0, null, false), (missing.FileCount, missing.Exe, missing.LooksLikeGame));
    }

    [Fact]
    public void HardwareLinesWarnUnderTheFloorAndNotForWhatWasNotDetected()
    {
        var s = TestEnv.Settings();
        // 6 GB of video memory and 8 GB of RAM are both under the floor and warn, while 16 and 32
        // GB below do not.
        var thin = HardwareCheck.Run(s, new Rig { GpuName = "RX 6600", VramGb = 6, RamGb = 8 }, s.WorkspaceRoot)
            .ToDictionary(l => l.Label);
        Assert.True(thin["VRAM"].Warn && thin["RAM"].Warn);
        Assert.Equal(("RX 6600", "6 GB", "8 GB"), (thin["GPU"].Value, thin["VRAM"].Value, thin["RAM"].Value));
        Assert.True(thin.ContainsKey("Free space"));
        // These runtime lines warn exactly when their value is missing, whatever the machine
        // running the test has installed.
        foreach (var dll in new[] { "DirectX 12", "DXGI", "D3D compiler" })
            Assert.Equal(thin[dll].Value == "missing", thin[dll].Warn);

        // Zero and an empty name mean not detected, which is shown but never warns. A null
        // workspace root is accepted.
        var unknown = HardwareCheck.Run(s, new Rig { GpuName = "", VramGb = 0, RamGb = 0 }, null).ToDictionary(l => l.Label);
        Assert.Equal(("not detected", "not detected"), (unknown["GPU"].Value, unknown["VRAM"].Value));
        Assert.False(unknown["VRAM"].Warn || unknown["RAM"].Warn);
        var roomy = HardwareCheck.Run(s, new Rig { VramGb = 16, RamGb = 32 }, null).ToDictionary(l => l.Label);
        Assert.False(roomy["VRAM"].Warn || roomy["RAM"].Warn);
    }

    [Fact]
    public void TheRuntimeGoesBesideTheExeElseTheWorkFolderGameFolderOrPortFolder()
    {
        var s = TestEnv.Settings();
        // With neither the port folder nor the game folder on disk, there is nowhere to put the
        // runtime.
        Assert.Null(VcRuntime.TargetFolder(s, "vice", new PortState()));

        var port = PathService.PortDir(s, "vice");
        Directory.CreateDirectory(port);
        Assert.Equal(port, VcRuntime.TargetFolder(s, "vice", new PortState()));
        var game = PathService.GameDir(s, "vice");
        Directory.CreateDirectory(game);
        // Once both folders exist, the game folder is preferred over the port folder.
        Assert.Equal(game, VcRuntime.TargetFolder(s, "vice", new PortState()));

        var work = Directory.CreateDirectory(Path.Combine(port, "app", "run")).FullName;
        var gone = new PortState { Exe = Path.Combine(port, "app", "gone", "port.exe"), WorkDir = work };
        // The exe's own folder does not exist, so the work folder is used.
        Assert.Equal(work, VcRuntime.TargetFolder(s, "vice", gone));
        var bin = Directory.CreateDirectory(Path.Combine(port, "app", "bin")).FullName;
        // Once the exe's folder exists, it wins over the work folder.
        Assert.Equal(bin, VcRuntime.TargetFolder(s, "vice", new PortState { Exe = Path.Combine(bin, "port.exe"), WorkDir = work }));

        // Nothing unsigned, or missing, passes for Microsoft's installer.
        File.WriteAllBytes(Path.Combine(bin, "vc_redist.x64.exe"), new byte[64]);
        // A 64-byte file of zeros carries no signature, and a path that does not exist returns
        // false rather than throwing.
        Assert.False(VcRuntime.IsSignedByMicrosoft(Path.Combine(bin, "vc_redist.x64.exe")));
        Assert.False(VcRuntime.IsSignedByMicrosoft(Path.Combine(bin, "not-there.dll")));
    }
}
