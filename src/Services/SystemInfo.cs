/*
 * Builds a machine inventory from the registry and kernel32. ActiveAdapters follows the video
 * device map to each listed adapter's driver key and reads its description and memory size.
 * Adapters removes duplicates from that list and sorts it, while BestGpu picks a single adapter
 * for Detect and falls back to scanning the display class key when the map yields nothing. Detect
 * also fills in the CPU name, total RAM and OS name, and Scan walks a folder tree to find a config
 * file and an executable and to count files, bytes and .rpf archives. Registry and file-system
 * failures are caught and leave defaults in place.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using ViceLauncher.Model;

namespace ViceLauncher.Services;

/// <summary>
/// Machine inventory: display adapters with their VRAM, the GPU/CPU names (registry, not WMI),
/// and game-folder scanning.
/// </summary>
public static class SystemInfo
{
    /// <summary>
    /// Device class key whose numeric subkeys hold per-adapter driver values; only BestGpu's last
    /// fallback reads it.
    /// </summary>
    private const string DisplayClass = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    /// <summary>
    /// VramGb is whole gigabytes rounded to nearest, and 0 when no memory size was found.
    /// </summary>
    public sealed record Adapter(string Name, int VramGb, bool Discrete);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile;
        public ulong TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

    /// <summary>
    /// Every active display adapter with its VRAM, discrete adapters first and then most-VRAM-first.
    /// </summary>
    public static List<Adapter> Adapters()
    {
        var list = new List<Adapter>();

        foreach (var (desc, bytes, discrete) in ActiveAdapters())
        {
            if (string.IsNullOrWhiteSpace(desc)) continue;
            // Sizes of 0 or 1 byte become 0 GB; 6442450944 bytes is 6.0 GB and rounds to 6.
            int gb = bytes > 1 ? (int)Math.Round(bytes / 1024.0 / 1024 / 1024) : 0;
            // Duplicates are matched by name, ignoring case, and the first one found is kept, so
            // two identical cards collapse into a single entry.
            if (list.Any(x => string.Equals(x.Name, desc, StringComparison.OrdinalIgnoreCase))) continue;
            list.Add(new Adapter(desc, gb, discrete));
        }

        // Discrete adapters sort ahead of the rest, and each group is ordered by descending
        // VramGb; List.Sort is unstable, so adapters with equal VramGb may swap places.
        list.Sort((a, b) => b.Discrete == a.Discrete ? b.VramGb.CompareTo(a.VramGb) : (b.Discrete ? 1 : -1));
        return list;
    }

    /// <summary>Enabled display adapters listed in the video device map, with their registry VRAM.</summary>
    private static List<(string Name, long Bytes, bool Discrete)> ActiveAdapters()
    {
        var result = new List<(string Name, long Bytes, bool Discrete)>();
        try
        {
            using var map = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\VIDEO");
            if (map is null) return result;
            // Only the values Video0 through Video7 are checked, and a missing index is skipped
            // rather than ending the loop.
            for (int i = 0; i < 8; i++)
            {
                if (map.GetValue($@"\Device\Video{i}") is not string path) continue;
                const string prefix = @"\Registry\Machine\";
                // Each map value is a kernel path under \Registry\Machine\; the prefix is cut off
                // so the rest can be opened under HKLM, and values in any other form are ignored.
                if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                // A failure on one adapter key skips only that adapter.
                try
                {
                    using var adapter = Registry.LocalMachine.OpenSubKey(path[prefix.Length..]);
                    var name = (adapter?.GetValue("DriverDesc") as string)?.Trim();
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    long bytes = 0;
                    // The QWORD size is preferred; otherwise the first eight bytes of the binary
                    // value are read as an Int64, and anything else leaves 0.
                    if (adapter!.GetValue("HardwareInformation.qwMemorySize") is long qw) bytes = qw;
                    else if (adapter.GetValue("HardwareInformation.MemorySize") is byte[] raw && raw.Length >= 8) bytes = BitConverter.ToInt64(raw, 0);
                    result.Add((name, bytes, IsDiscrete(name)));
                }
                catch { }
            }
        }
        catch { }
        return result;
    }

    /// <summary>
    /// Any name containing NVIDIA counts as discrete. Otherwise any name containing Intel does not.
    /// Otherwise Radeon or AMD counts only without Graphics, Vega or APU in the name, so "AMD
    /// Radeon RX 6700 XT" is discrete and "AMD Radeon(TM) Graphics" is not.
    /// </summary>
    private static bool IsDiscrete(string name) =>
           name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)
        || (name.Contains("Intel", StringComparison.OrdinalIgnoreCase) ? false
            : (name.Contains("Radeon", StringComparison.OrdinalIgnoreCase) || name.Contains("AMD", StringComparison.OrdinalIgnoreCase))
              && !name.Contains("Graphics", StringComparison.OrdinalIgnoreCase)
              && !name.Contains("Vega", StringComparison.OrdinalIgnoreCase)
              && !name.Contains("APU", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The GPU and CPU names from the registry, with no PowerShell/WMI process cost.
    /// </summary>
    public static Rig Detect(string? preferredAdapter = null)
    {
        var rig = new Rig();

        // A null or blank preferredAdapter goes straight to the automatic choice.
        var (gpu, vram) = BestGpu(preferredAdapter);
        rig.GpuName = gpu;
        rig.VramGb = vram;
        rig.GpuVendor = Vendor(gpu);

        // A missing key or value gives null, so the chain falls through to PROCESSOR_IDENTIFIER
        // and then to a literal name.
        rig.Cpu = ReadString(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString")?.Trim()
            ?? Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "Unknown CPU";

        // 15.9 GB of physical memory reports as 16, and a failed memory query reports 0.
        rig.RamGb = (int)Math.Round(TotalRamGb());
        rig.Os = ReadString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName") ?? "Windows";
        // A ProductName that starts with "Windows 10" is rewritten to "Windows 11" whenever the
        // build number is 22000 or higher.
        if (rig.Os.StartsWith("Windows 10", StringComparison.OrdinalIgnoreCase) && Environment.OSVersion.Version.Build >= 22000)
            rig.Os = rig.Os.Replace("Windows 10", "Windows 11");

        return rig;
    }

    /// <summary>What's in a game folder: config, game executable, file count, total size and .rpf archives.</summary>
    public static GameFolderScan Scan(string? folder)
    {
        var scan = new GameFolderScan { Folder = folder };
        // A null, blank or nonexistent folder returns a scan with only Folder set.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return scan;

        // An exception here stops the config and executable search partway, and any values already
        // set are kept.
        try
        {
            scan.HasConfig = File.Exists(Path.Combine(folder, "MicrosoftGame.config"))
                || Directory.EnumerateFiles(folder, "MicrosoftGame.config", SearchOption.AllDirectories).Any();

            // GameExeNames is tried in order, and the first name with any match in the tree wins.
            scan.Exe = InstallEngine.GameExeNames
                .Select(n => Directory.EnumerateFiles(folder, n, SearchOption.AllDirectories).FirstOrDefault())
                .FirstOrDefault(p => p is not null);
            // When no known name matches, the largest .exe anywhere in the tree is used.
            scan.Exe ??= Directory.EnumerateFiles(folder, "*.exe", SearchOption.AllDirectories)
                .Select(f => new FileInfo(f))
                .OrderByDescending(f => f.Length)
                .FirstOrDefault()?.FullName;
        }
        catch { }

        // This separate try lets counting run even if the executable search failed; an enumeration
        // error ends the count early but keeps the totals reached so far.
        try
        {
            foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
            {
                // A file counts here even if reading its size later throws.
                scan.FileCount++;
                try
                {
                    var info = new FileInfo(file);
                    scan.TotalBytes += info.Length;
                    if (info.Extension.Equals(".rpf", StringComparison.OrdinalIgnoreCase)) scan.RpfCount++;
                }
                catch { }
            }
        }
        catch { }

        return scan;
    }

    /// <summary>
    /// The GPU to report: the one the user picked, else the active discrete adapter with the most
    /// VRAM, else any active adapter with the most VRAM, else the display class key reporting the
    /// most memory.
    /// </summary>
    private static (string Name, int VramGb) BestGpu(string? preferredAdapter = null)
    {
        // Honour an explicit user pick first.
        if (!string.IsNullOrWhiteSpace(preferredAdapter))
        {
            var active = ActiveAdapters();
            // An exact name match, ignoring case, is tried first, then a substring match; a
            // default tuple with a null Name means no adapter matched.
            var picked = active.FirstOrDefault(a => string.Equals(a.Name, preferredAdapter, StringComparison.OrdinalIgnoreCase));
            if (picked.Name is null)
                picked = active.FirstOrDefault(a => a.Name is not null && a.Name.Contains(preferredAdapter, StringComparison.OrdinalIgnoreCase));
            // A pick that matches nothing falls through to the automatic choice below.
            if (picked.Name is not null)
                return (picked.Name, picked.Bytes > 1 ? (int)Math.Round(picked.Bytes / 1024.0 / 1024 / 1024) : 0);
        }

        var adapters = ActiveAdapters();
        if (adapters.Count > 0)
        {
            // Prefer the discrete adapter with the most VRAM; fall back to the one with the most VRAM overall.
            var best = adapters.Where(a => a.Discrete).OrderByDescending(a => a.Bytes).FirstOrDefault().Name is not null
                        ? adapters.Where(a => a.Discrete).OrderByDescending(a => a.Bytes).First()
                        : adapters.OrderByDescending(a => a.Bytes).First();
            return (best.Name, best.Bytes > 1 ? (int)Math.Round(best.Bytes / 1024.0 / 1024 / 1024) : 0);
        }

        // Registry fallback — the display class key reporting the most memory, Basic Display excluded.
        var gpu = "Unknown GPU";
        long maxBytes = 0;
        try
        {
            using var klass = Registry.LocalMachine.OpenSubKey(DisplayClass);
            // A missing class key yields "Unknown GPU" with 0 GB.
            if (klass is null) return (gpu, 0);
            foreach (var name in klass.GetSubKeyNames())
            {
                // Only all-digit subkeys such as 0000 are per-adapter instances; any other subkey
                // name is skipped.
                if (!name.All(char.IsDigit)) continue;
                try
                {
                    using var key = klass.OpenSubKey(name);
                    if (key is null) continue;
                    var desc = (key.GetValue("DriverDesc") as string)?.Trim();
                    if (string.IsNullOrWhiteSpace(desc) || desc.Contains("Basic Display", StringComparison.OrdinalIgnoreCase)) continue;
                    long bytes = 0;
                    if (key.GetValue("HardwareInformation.qwMemorySize") is long qw) bytes = qw;
                    else if (key.GetValue("HardwareInformation.MemorySize") is byte[] raw && raw.Length >= 8) bytes = BitConverter.ToInt64(raw, 0);
                    long value = bytes > 0 ? bytes : 1;
                    if (value <= maxBytes) continue;
                    maxBytes = value;
                    gpu = desc;
                }
                catch { }
            }
        }
        catch { }
        int vram = maxBytes > 1 ? (int)Math.Round(maxBytes / 1024.0 / 1024 / 1024) : 0;
        return (gpu, vram);
    }

    /// <summary>
    /// Checks run in order NVIDIA, then Radeon or AMD, then Intel, so a name containing several of
    /// these takes the earliest vendor.
    /// </summary>
    private static string Vendor(string gpu) =>
        gpu.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ? "NVIDIA"
        : gpu.Contains("Radeon", StringComparison.OrdinalIgnoreCase) || gpu.Contains("AMD", StringComparison.OrdinalIgnoreCase) ? "AMD"
        : gpu.Contains("Intel", StringComparison.OrdinalIgnoreCase) ? "Intel"
        : "Unknown";

    /// <summary>
    /// Returns null for a missing key, a value that is not a string, or any exception.
    /// </summary>
    private static string? ReadString(string path, string name)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(path);
            return key?.GetValue(name) as string;
        }
        catch { return null; }
    }

    /// <summary>Free physical memory in GB, or -1 if it cannot be read.</summary>
    public static double FreeRamGb()
    {
        // GlobalMemoryStatusEx requires Length to hold the struct size before the call.
        var mem = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        // -1 tells a failed query apart from 0 GB free.
        if (!GlobalMemoryStatusEx(ref mem)) return -1;
        return mem.AvailPhys / 1024.0 / 1024 / 1024;
    }

    private static double TotalRamGb()
    {
        var mem = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        if (!GlobalMemoryStatusEx(ref mem)) return 0;
        return mem.TotalPhys / 1024.0 / 1024 / 1024;
    }
}
