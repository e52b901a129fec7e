using System.Runtime.InteropServices;

namespace ViceLauncher.Services;

internal sealed partial class PdhGpu
{
    /// <summary>
    /// Every instance of a counter with its value. The first call asks for the buffer size, the
    /// second fills the buffer; any other answer reads as no instances.
    /// </summary>
    private static IEnumerable<(string Name, double Value)> Read(IntPtr counter)
    {
        var items = new List<(string, double)>();
        uint size = 0;
        if (PdhGetFormattedCounterArrayW(counter, PdhFmtDouble, ref size, out _, IntPtr.Zero) != PdhMoreData || size == 0)
            return items;
        IntPtr buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            if (PdhGetFormattedCounterArrayW(counter, PdhFmtDouble, ref size, out uint count, buffer) != 0)
                return items;
            int stride = Marshal.SizeOf<CounterItem>();
            for (int i = 0; i < count; i++)
            {
                var item = Marshal.PtrToStructure<CounterItem>(buffer + i * stride);
                if (item.Value.Status != 0) continue; // PDH_CSTATUS_VALID_DATA is 0
                items.Add((Marshal.PtrToStringUni(item.Name) ?? "", item.Value.DoubleValue));
            }
        }
        finally { Marshal.FreeHGlobal(buffer); }
        return items;
    }

    public void Dispose()
    {
        if (_query == IntPtr.Zero) return;
        PdhCloseQuery(_query);
        _query = IntPtr.Zero;
        _ready = false;
    }
}
