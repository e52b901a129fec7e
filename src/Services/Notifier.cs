/*
 * Shows balloon notifications from a tray icon that becomes visible as soon as the object is built
 * and stays until Dispose. Its icon comes from app.ico beside the app, else the running
 * executable's icon, else the system default.
 */
using System.IO;
using System.Windows.Forms;
using Application = System.Windows.Application;

namespace ViceLauncher.Services;

/// <summary>Tray icon used to show balloon notifications.</summary>
public sealed class Notifier : IDisposable
{
    private readonly NotifyIcon _icon;

    public Notifier()
    {
        _icon = new NotifyIcon { Text = "ViceLauncher", Visible = true, Icon = LoadIcon() };
    }

    public void Notify(string title, string body)
    {
        // The balloon is asked to stay six seconds, and any failure is swallowed so a notification
        // never throws into its caller.
        try { _icon.ShowBalloonTip(6000, title, body, ToolTipIcon.None); }
        catch { }
    }

    private static System.Drawing.Icon LoadIcon()
    {
        try
        {
            string beside = Path.Combine(AppContext.BaseDirectory, "app.ico");
            if (File.Exists(beside)) return new System.Drawing.Icon(beside);
        }
        catch { }
        try
        {
            // A single-file publish has no assembly file to read, so use the path of the running process.
            string? exe = Environment.ProcessPath;
            // A null extraction also falls back to the system default.
            if (!string.IsNullOrEmpty(exe)) return System.Drawing.Icon.ExtractAssociatedIcon(exe) ?? System.Drawing.SystemIcons.Application;
        }
        catch { }
        return System.Drawing.SystemIcons.Application;
    }

    public void Dispose()
    {
        // Hidden before disposal so the tray entry is removed first.
        _icon.Visible = false;
        _icon.Dispose();
    }
}
