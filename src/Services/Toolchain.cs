using System.Diagnostics;

namespace ViceLauncher.Services;

/// <summary>
/// git and Rust, which source ports need. Each is found on PATH or where its installer puts it,
/// and installed through winget the first time a port needs it.
/// </summary>
public static class Toolchain
{
    /// <summary>The git to run, or null when there is none.</summary>
    public static string? Git => Found("git",
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Git", "cmd", "git.exe"));

    /// <summary>The cargo to run, or null when Rust is not installed.</summary>
    public static string? Cargo => Found("cargo",
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cargo", "bin", "cargo.exe"));

    public static bool HasGit() => Git != null;

    public static bool HasCargo => Cargo != null;

    /// <summary>The git to run, installing it through winget first when it is missing.</summary>
    public static Task<string> EnsureGitAsync(Action<string> log, CancellationToken ct) =>
        EnsureAsync("git", () => Git, "Git.Git", log, ct);

    /// <summary>The cargo to run, installing Rust through winget first when it is missing.</summary>
    public static Task<string> EnsureCargoAsync(Action<string> log, CancellationToken ct) =>
        EnsureAsync("Rust", () => Cargo, "Rustlang.Rustup", log, ct);

    // A program that answers --version is on PATH; after a fresh winget install it is not on
    // this process's PATH yet, so the installer's own folder is looked at too.
    static string? Found(string name, string installed) =>
        Runner.RunCapture(name, Path.GetTempPath(), "--version") != null ? name
        : File.Exists(installed) ? installed : null;

    static async Task<string> EnsureAsync(string label, Func<string?> find, string wingetId, Action<string> log, CancellationToken ct)
    {
        var exe = find();
        if (exe != null) return exe;

        var command = $"install --id {wingetId} -e --accept-package-agreements --accept-source-agreements";
        log($"{label} is not installed. Installing it through winget: approve the Windows prompt.");
        try
        {
            // The "runas" verb works only with shell execute, and it raises the elevation prompt.
            using var p = Process.Start(new ProcessStartInfo("winget", command) { UseShellExecute = true, Verb = "runas" });
            if (p != null) await p.WaitForExitAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log("winget: " + ex.Message);
        }
        return find() ?? throw new InvalidOperationException(
            $"{label} is missing and could not be installed automatically. Install it once by hand (winget {command}), then press Retry install.");
    }
}
