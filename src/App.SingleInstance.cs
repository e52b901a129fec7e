using System.Threading;
using System.Windows;

namespace ViceLauncher;

public partial class App : Application
{
    /// <summary>
    /// True for the first copy, which keeps the named mutex while it runs. A second copy brings
    /// the first one's window to the front and gets false, so it exits.
    /// </summary>
    private static bool FirstInstance()
    {
        _instance = new Mutex(true, @"Local\ViceLauncher", out var created);
        if (created) return true;
        _instance.Dispose();
        _instance = null;
        // The main window and the first-run window are both titled "ViceLauncher".
        var hwnd = FindWindow(null!, "ViceLauncher");
        if (hwnd != 0)
        {
            ShowWindow(hwnd, 9); // SW_RESTORE, for a minimised window
            SetForegroundWindow(hwnd);
        }
        return false;
    }
}
