using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace ViceLauncher;

/// <summary>
/// Paints a window's non-client frame to match the app theme. WPF windows are
/// left to the OS for their frame, which renders in the default light colour
/// even when the rest of the app is dark - so the title bar reads white over
/// black window body.
/// </summary>
internal static class WindowChrome
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    /// <summary>
    /// Needs a window handle. Called before the handle exists, it does nothing, so call it once the
    /// window has been created.
    /// </summary>
    public static void Apply(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero) return;

        var dark = App.DarkTheme ? 1 : 0;
        // Attribute 20 is the current id and 19 the id on older Windows 10 builds. Both are set,
        // and their return codes are ignored, so the unsupported one does nothing.
        DwmSetWindowAttribute(hwnd, 20, ref dark, 4); // DWMWA_USE_IMMERSIVE_DARK_MODE
        DwmSetWindowAttribute(hwnd, 19, ref dark, 4); // DWMWA_USE_IMMERSIVE_DARK_MODE (pre-20H1)

        // COLORREF is 0x00BBGGRR.
        var caption = App.DarkTheme ? 0x0016_1616 : 0x00F4_FBF8;
        DwmSetWindowAttribute(hwnd, 35, ref caption, 4); // DWMWA_CAPTION_COLOR

        var border = App.DarkTheme ? 0x0036_3636 : 0x00DA_EBE5;
        DwmSetWindowAttribute(hwnd, 34, ref border, 4); // DWMWA_BORDER_COLOR

        var text = App.DarkTheme ? 0x00EA_E5EA : 0x0020_1B1A;
        DwmSetWindowAttribute(hwnd, 36, ref text, 4); // DWMWA_TEXT_COLOR
    }
}
