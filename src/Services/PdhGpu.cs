using System.Runtime.InteropServices;

namespace ViceLauncher.Services;

/// <summary>
/// GPU load and dedicated VRAM in use, over the same Windows counters Task Manager's
/// Performance tab reads, all active adapters included.
/// </summary>
internal sealed partial class PdhGpu : IDisposable
{
    /// <summary>
    /// Sequential layout puts DoubleValue at offset 8 after the status, matching the native
    /// status-then-value layout. Item is the name pointer followed by this value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CounterValue
    {
        public uint Status;
        public double DoubleValue;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CounterItem
    {
        public IntPtr Name;
        public CounterValue Value;
    }

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhOpenQueryW(string? dataSource, IntPtr userData, out IntPtr query);

    /// <summary>
    /// English counter paths resolve on localized Windows as well.
    /// </summary>
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhAddEnglishCounterW(IntPtr query, string path, IntPtr userData, out IntPtr counter);

    [DllImport("pdh.dll")]
    private static extern uint PdhCollectQueryData(IntPtr query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern uint PdhGetFormattedCounterArrayW(
        IntPtr counter, uint format, ref uint bufferSize, out uint itemCount, IntPtr buffer);

    [DllImport("pdh.dll")]
    private static extern uint PdhCloseQuery(IntPtr query);

    private const uint PdhFmtDouble = 0x00000200;
    private const uint PdhMoreData = 0x800007D2;

    private IntPtr _query;
    private IntPtr _engineCounter;
    private IntPtr _memoryCounter;
    private bool _ready;

    public PdhGpu()
    {
        if (PdhOpenQueryW(null, IntPtr.Zero, out _query) != 0) return;
        uint engineStatus = PdhAddEnglishCounterW(_query,
            @"\GPU Engine(*)\Utilization Percentage", IntPtr.Zero, out _engineCounter);
        uint memoryStatus = PdhAddEnglishCounterW(_query,
            @"\GPU Adapter Memory(*)\Dedicated Usage", IntPtr.Zero, out _memoryCounter);
        // Both counters are required. If either failed to add, Sample always reports zeros.
        _ready = engineStatus == 0 && memoryStatus == 0;
        PdhCollectQueryData(_query); // rate counters need a second sample to emit a value
    }

    public void Sample(out double gpuPercent, out double vramBytes)
    {
        gpuPercent = 0;
        vramBytes = 0;
        if (!_ready) return;
        // A failed collection also reports zeros.
        if (PdhCollectQueryData(_query) != 0) return;

        // Engine utilization counts per-engine instances (engtype_3D, _Copy, _Video_Decode...).
        double best = 0;
        foreach (var (name, value) in Read(_engineCounter))
        {
            // Only 3D engine instances count, and the highest single one is taken rather than a
            // sum: instances at 30 and 55 give 55.
            if (!name.Contains("engtype_3D", StringComparison.OrdinalIgnoreCase)) continue;
            if (value > best) best = value;
        }
        gpuPercent = Math.Clamp(best, 0, 100);

        // VRAM in use is the busiest adapter's dedicated usage, not a sum across adapters.
        foreach (var (_, value) in Read(_memoryCounter))
        {
            // Values are bytes, which SystemMonitor converts to GB.
            if (value > vramBytes)
                vramBytes = value;
        }
    }
}
