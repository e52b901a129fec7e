/*
 * Helpers for the main window: ranking candidate executables by name, asking once after a run
 * whether to open the repository page, opening paths through the shell with failures shown in the
 * status text, and formatting text for display.
 */
using System.Windows;
using ViceLauncher.Model;
using ViceLauncher.Services;

namespace ViceLauncher;

public partial class MainWindow
{
    static readonly (string Id, string Name)[] RetiredPorts =
    {
        ("belobug-amd", "Belobug VIctory (AMD)"),
    };

    internal static int ScoreExecutable(string name)
    {
        var n = name.ToLowerInvariant();
        var score = 0;
        // Weights add up, so "EnginePlay.exe" scores 4+3=7; the penalty below matches only the
        // whole lowercased name.
        if (n.Contains("engine")) score += 4;
        if (n.Contains("play")) score += 3;
        if (n.Contains("victory") || n.Contains("kelvar") || n.Contains("dexnom")) score += 2;
        if (n is "kelvaroq.exe" or "setup.exe") score -= 3;
        return score;
    }

    sealed record LaunchAttempt(int ExitCode, TimeSpan Elapsed, string Window, string Output);

    void MaybeAskForStar(TimeSpan ran)
    {
        if (!StarAsk.Due(ran, _settings.StarAsked)) return;
        // The flag is saved before the dialog appears, so the question is not asked again whatever
        // the answer.
        _settings.StarAsked = true;
        PortStore.SaveSettings(_settings);
        if (MessageBox.Show(this,
            "If ViceLauncher has done well for you, a star on GitHub helps other people find it.\n\n" +
            "Open the repository and leave one?",
            "ViceLauncher", MessageBoxButton.YesNo, MessageBoxImage.None, MessageBoxResult.No) == MessageBoxResult.Yes)
            OpenPath(StarAsk.Url);
    }

    void OpenPath(string path)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex) { StatusText.Text = "Could not open: " + ex.Message; }
    }

    public static string Shorten(string value, int max)
        => value.Length <= max ? value : "…" + value[^Math.Max(0, max - 1)..];

    public static string Ago(DateTime utc)
    {
        var d = DateTime.UtcNow - utc;
        if (d.TotalSeconds < 45) return "just now";
        // Casts truncate, so 90 seconds reads "1 min ago"; future times read "just now".
        if (d.TotalMinutes < 60) return $"{(int)d.TotalMinutes} min ago";
        if (d.TotalHours < 24) return $"{(int)d.TotalHours} h ago";
        return $"{(int)d.TotalDays} d ago";
    }
}
