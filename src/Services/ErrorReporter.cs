using System.Diagnostics;
using System.Text.RegularExpressions;
using ViceLauncher.Model;

namespace ViceLauncher.Services;

/// <summary>
/// Prefilled reports: the launcher's own issue page for a launcher fault, and the port's
/// port-crash form for a port that stopped. Nothing is sent from here; the browser opens the
/// page and the reader submits it. Paths and names that say who the reader is are replaced first.
/// </summary>
public static class ErrorReporter
{
    static string Version => AppUpdater.Current.ToString(3);

    /// <summary>"Launch failed for VIctory-NVIDIA".</summary>
    public static string Title(string stage, string portName) => $"{stage} for {portName}";

    /// <summary>
    /// The report body: stage, port and repository, the error, the log tail, the PC and the
    /// launcher version, with personal paths replaced.
    /// </summary>
    public static string Body(string stage, Effort effort, string error, string logTail, Settings settings, Rig rig)
    {
        var body =
            $"**Stage:** {stage}\n" +
            $"**Port:** {effort.Name} ({(string.IsNullOrWhiteSpace(effort.Repo) ? "no repository" : effort.Repo)})\n\n" +
            "### Error\n```\n" + FailureClassifier.Strip(error ?? "").Trim() + "\n```\n\n" +
            "### Log (last lines)\n```\n" + FailureClassifier.Strip(logTail ?? "").Trim() + "\n```\n\n" +
            "### PC\n" + System(rig) + "\n";
        return Sanitize(body, effort, settings);
    }

    /// <summary>
    /// Opens the launcher's new-issue page with the title and body filled in. The body is clipped
    /// as a suggestion's is, so the URL stays short enough for the browser. Throws when no browser
    /// can be started; the caller says so.
    /// </summary>
    public static void OpenIssue(string title, string body)
    {
        var b = (body ?? "").Trim();
        if (b.Length > Suggestions.BodyLimit) b = b[..Suggestions.BodyLimit].TrimEnd() + "...";
        var url = "https://github.com/" + Suggestions.Repo + "/issues/new?title=" + Uri.EscapeDataString((title ?? "").Trim())
                + "&body=" + Uri.EscapeDataString(b);
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>
    /// The port's own port-crash form, each field filled in: the exit code in decimal and hex,
    /// the last lines of output (sanitised, the end kept when clipped) and the PC.
    /// </summary>
    public static string PortCrashUrl(Effort effort, int exitCode, string output, Settings settings, Rig rig)
    {
        var log = Sanitize(FailureClassifier.Tail(output ?? "", 40), effort, settings);
        if (log.Length > Suggestions.BodyLimit) log = "..." + log[^Suggestions.BodyLimit..].TrimStart();
        return "https://github.com/" + effort.Repo + "/issues/new?template=port-crash.yml"
             + "&code=" + Uri.EscapeDataString($"{exitCode} (0x{(uint)exitCode:X8})")
             + "&log=" + Uri.EscapeDataString(log)
             + "&system=" + Uri.EscapeDataString(System(rig));
    }

    /// <summary>
    /// Replaces the port's folder, the ports folder, the game folder and the user's profile with
    /// placeholders, longest first so a folder inside another keeps its own name, then the user's
    /// name wherever it stands as a word. Each path is also matched with forward slashes and as
    /// JSON writes it (backslashes doubled).
    /// </summary>
    public static string Sanitize(string text, Effort effort, Settings settings)
    {
        var places = new List<(string Path, string Mark)>
        {
            (PathService.PortDir(settings, effort.Id), "<port>"),
            (PathService.Workspace(settings), "<ports>"),
            (settings.GameFolder ?? "", "<game>"),
            (Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "<home>"),
        };
        foreach (var (path, mark) in places.OrderByDescending(p => p.Path.Length))
        {
            var p = path.Trim().TrimEnd('\\', '/');
            if (p.Length < 3) continue;
            foreach (var form in new[] { p.Replace("\\", "\\\\"), p, p.Replace('\\', '/') })
                text = text.Replace(form, mark, StringComparison.OrdinalIgnoreCase);
        }
        var user = Environment.UserName;
        if (user.Trim().Length > 1)
            text = Regex.Replace(text, @"(?<![\w-])" + Regex.Escape(user) + @"(?![\w-])", "<user>", RegexOptions.IgnoreCase);
        return text;
    }

    static string System(Rig rig) =>
        $"{rig.GpuName} ({(rig.VramGb > 0 ? rig.VramGb + " GB VRAM" : "VRAM unknown")}) · {rig.Cpu} · " +
        $"{rig.RamGb} GB RAM · {rig.Os} · ViceLauncher {Version}";
}
