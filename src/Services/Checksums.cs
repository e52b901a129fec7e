using System.Security.Cryptography;
using ViceLauncher.Model;

namespace ViceLauncher.Services;

/// <summary>Whether files are the ones they should be: download checksums, a virus scan, and the game folder.</summary>
public static class Checksums
{
    /// <summary>The file's SHA-256 as lowercase hex.</summary>
    public static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    /// <summary>
    /// Whether the file has the expected SHA-256. The expected value may carry GitHub's
    /// "sha256:" prefix; case is ignored.
    /// </summary>
    public static bool Matches(string path, string expected)
    {
        var want = expected.Trim();
        if (want.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase)) want = want[7..];
        return string.Equals(Sha256(path), want, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Scan one file with Windows Defender's command-line scanner: clean, infected, or could
    /// not scan, with a line saying which.
    /// </summary>
    public static (ScanResult, string) DefenderScan(string path, CancellationToken ct)
    {
        var scanner = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Windows Defender", "MpCmdRun.exe");
        if (!File.Exists(scanner)) return (ScanResult.Failed, "not scanned: Windows Defender's scanner is not on this PC");
        var lines = new List<string>();
        try
        {
            // -DisableRemediation reports a threat without quarantining the port's file.
            var code = Runner.RunAsync(scanner, Path.GetTempPath(), $"-Scan -ScanType 3 -File \"{path}\" -DisableRemediation",
                null, line => { lock (lines) lines.Add(line); }, ct).GetAwaiter().GetResult();
            // MpCmdRun exits with 0 when nothing was found and 2 when a threat was.
            if (code == 0) return (ScanResult.Clean, "clean (Windows Defender)");
            if (code == 2)
                return (ScanResult.Infected, "threat found: " +
                    (lines.FirstOrDefault(l => l.Contains("Threat", StringComparison.OrdinalIgnoreCase))?.Trim() ?? "see Windows Security"));
            return (ScanResult.Failed, $"not scanned: Windows Defender exited with code {code}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return (ScanResult.Failed, "not scanned: " + ex.Message);
        }
    }

    /// <summary>
    /// What is wrong with the game folder for this install: not set, missing, not the one the
    /// port was installed against, or game files changed since the install. The scan is what
    /// GameBuildCheck reads; the checks here need only the settings and the state.
    /// </summary>
    public static List<string> CheckGameFolder(Settings s, PortState state, GameFolderScan? scan)
    {
        var problems = new List<string>();
        var folder = (s.GameFolder ?? "").Trim();
        if (folder.Length == 0) { problems.Add("No game folder is set."); return problems; }
        if (!Directory.Exists(folder)) { problems.Add("The game folder " + folder + " does not exist."); return problems; }

        if (!string.IsNullOrWhiteSpace(state.GameRoot) &&
            !string.Equals(Path.GetFullPath(state.GameRoot).TrimEnd('\\'), Path.GetFullPath(folder).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            problems.Add($"The port was installed against {state.GameRoot}, not {folder}. Install it again.");
        else
        {
            var changed = InstallEngine.VerifyGameFolder(state);
            if (changed.Count > 0)
                problems.Add($"{changed.Count} game file(s) changed since the install: {string.Join(", ", changed.Take(3))}. Repair install relinks what is missing.");
        }
        return problems;
    }
}
