/*
 * Metrics is a single snapshot, and SystemMonitor.Sample assembles it from CPU time deltas,
 * GlobalMemoryStatusEx and PdhGpu. CPU load needs an earlier reading kept in fields, so the first
 * Sample reports 0 CPU, and every later call measures the interval since the call before it. Total
 * VRAM is the constructor argument passed through unchanged, never measured. Dispose releases the
 * GPU counters.
 */
using System.Runtime.InteropServices;

namespace ViceLauncher.Services;

/// <summary>
/// CPU / RAM / GPU / VRAM, sampled on demand: GlobalMemoryStatusEx and GetSystemTimes are native
/// calls that cost nothing, and GPU load and VRAM in use come from the GPU performance counters.
/// </summary>
public sealed record Metrics(double CpuPercent, double RamUsedGb, double RamTotalGb,
                             double GpuPercent, double VramUsedGb, double VramTotalGb);

public sealed class SystemMonitor : IDisposable
{
    private readonly double _vramTotalGb;
    /// <summary>
    /// Cumulative idle, kernel and user times from the previous call, in the units GetSystemTimes
    /// reports.
    /// </summary>
    private ulong _prevIdle, _prevKernel, _prevUser;
    private bool _hasCpuBaseline;

    [StructLayout(LayoutKind.Sequential)]
    private struct FileTime
    {
        public uint Low, High;
        public ulong ToUInt64() => ((ulong)High << 32) | Low;
    }

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemTimes(out FileTime idle, out FileTime kernel, out FileTime user);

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
    /// Created together with the monitor, so its first counter collection happens before the first
    /// Sample.
    /// </summary>
    private readonly PdhGpu _gpu = new();

    public SystemMonitor(double vramTotalGb)
    {
        _vramTotalGb = vramTotalGb;
    }

    public Metrics Sample()
    {
        double cpu = CpuPercent();

        var mem = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        GlobalMemoryStatusEx(ref mem);
        double ramTotal = mem.TotalPhys / 1024.0 / 1024 / 1024;
        // Used RAM is total minus available: 16 GB total with 6 GB available gives 10.
        double ramUsed = (mem.TotalPhys - mem.AvailPhys) / 1024.0 / 1024 / 1024;

        _gpu.Sample(out double gpuPct, out double vramBytes);
        double vramUsed = vramBytes / 1024.0 / 1024 / 1024;

        return new Metrics(cpu, ramUsed, ramTotal, gpuPct, vramUsed, _vramTotalGb);
    }

    private double CpuPercent()
    {
        if (!GetSystemTimes(out var idle, out var kernel, out var user)) return 0;
        ulong i = idle.ToUInt64(), k = kernel.ToUInt64(), u = user.ToUInt64();
        if (!_hasCpuBaseline)
        {
            _prevIdle = i; _prevKernel = k; _prevUser = u; _hasCpuBaseline = true;
            return 0;
        }
        // Example: idle rises 300, kernel 500 and user 200, so total is 700 and busy is 1 -
        // 300/700, about 57.1%.
        ulong idleDelta = i - _prevIdle;
        // Kernel time INCLUDES idle time, so busy = (kernel - idle) + user.
        ulong total = (k - _prevKernel) + (u - _prevUser);
        // The baseline advances even when the result below is 0, so each reading covers only its
        // own interval.
        _prevIdle = i; _prevKernel = k; _prevUser = u;
        // Two calls inside the same timer tick give a zero total; returning 0 avoids dividing by
        // zero.
        if (total == 0) return 0;
        double busy = 1.0 - ((double)idleDelta / total);
        return Math.Clamp(busy * 100.0, 0, 100);
    }

    public void Dispose() => _gpu.Dispose();
}
