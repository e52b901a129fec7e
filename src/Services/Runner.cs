using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ViceLauncher.Model;

namespace ViceLauncher.Services;

/// <summary>Runs a program with its working directory and environment explicitly set, streaming every line to a
/// callback. Environment only affects the child process, never this launcher or any other port.</summary>
public sealed class Runner
{
    /// <param name="stdin">When set, written to the child first and then the pipe closed - for prompts that want Enter.</param>
    public static async Task<int> RunAsync(string exe, string workdir, string args, IDictionary<string, string>? env,
        Action<string> onLine, CancellationToken ct, Action<Process>? onStarted = null, string? stdin = null)
    {
        // The child cannot start in a working directory that does not exist, so a fresh port's
        // folder is created here first.
        Directory.CreateDirectory(workdir);
        var psi = new ProcessStartInfo(exe, args)
        {
            WorkingDirectory = workdir,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        // psi.Environment starts as a copy of this process's environment; entries here override or
        // add to the child's copy only.
        if (env is not null)
            foreach (var kv in env) psi.Environment[kv.Key] = kv.Value;

        using var p = Process.Start(psi) ?? throw new InvalidOperationException("could not start " + exe);
        try
        {
            // Closing stdin gives the child end-of-input, so a tool waiting for a keypress sees it
            // and goes on. If the child has already exited, the write throws and is ignored.
            if (!string.IsNullOrEmpty(stdin)) p.StandardInput.WriteLine(stdin);
            p.StandardInput.Close();
        }
        catch { }
        // Called before reading starts, so the caller holds the process before the first line
        // arrives.
        onStarted?.Invoke(p);
        p.OutputDataReceived += (_, e) => { if (e.Data is not null) onLine(e.Data); };
        p.ErrorDataReceived += (_, e) => { if (e.Data is not null) onLine(e.Data); };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        try
        {
            // The parameterless WaitForExit also waits for the redirected streams to drain, so the
            // last output lines reach onLine before the exit code is returned.
            await p.WaitForExitAsync(ct);
            p.WaitForExit();
        }
        catch (OperationCanceledException)
        {
            // Killing the whole tree also stops the tool's child processes. Kill fails if the
            // process has already exited, which is ignored, and the rethrow still reports the
            // cancellation.
            try { p.Kill(entireProcessTree: true); } catch { }
            throw;
        }
        return p.ExitCode;
    }

    public static async Task CheckAsync(string exe, string args, CancellationToken ct)
    {
        try
        {
            // Discarded on purpose: this only asks whether the tool is present, its output is noise.
            var code = await RunAsync(exe, Path.GetTempPath(), args, null, _ => { }, ct);
            // Any non-zero exit counts as the tool being unusable, not only a missing one.
            if (code != 0) throw new InvalidOperationException($"{exe} {args} exited with {code}.");
        }
        catch (Win32Exception)
        {
            // Starting an executable that cannot be found raises Win32Exception.
            throw new InvalidOperationException(exe + " is not on PATH. Install it first (Rust: rustup.rs, C++ build tools: Visual Studio Installer).");
        }
    }

    /// <summary>Run a short command and hand back what it printed, or null if it failed - for reading versions.</summary>
    public static string? RunCapture(string exe, string workdir, string args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(exe, args)
            {
                WorkingDirectory = workdir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                CreateNoWindow = true,
            });
            if (p is null) return null;
            try { p.StandardInput.Close(); } catch { }
            // Output is read at the end rather than awaited line by line - nothing here streams.
            // Standard error is drained alongside, so a tool that fills it cannot block both sides.
            var errText = p.StandardError.ReadToEndAsync();
            var outText = (p.StandardOutput.ReadToEnd() + errText.Result).Trim();
            // Waits at most 15 seconds. A process still running then gives null, as does any
            // non-zero exit.
            p.WaitForExit(15_000);
            return p.HasExited && p.ExitCode == 0 ? outText : null;
        }
        catch { return null; }
    }

    /// <summary>Quote one argument for a command line. Plain values are left alone so the line stays readable.</summary>
    public static string Quote(string value)
    {
        // Examples: abc stays abc; C:\My Games\ becomes "C:\My Games\\"; C:\x\ becomes "C:\x\\".
        if (!value.Contains(' ') && !value.Contains('"') && !value.EndsWith("\\")) return value;
        // a"b becomes "a\"b".
        var inner = value.Replace("\"", "\\\"");
        if (inner.EndsWith("\\")) inner += "\\"; // keep the closing quote from being escaped away
        return "\"" + inner + "\"";
    }

    /// <summary>The recipe's launch line with the game folder filled in, plus the checked flags. Environment
    /// options are handled separately so they never ride along as command-line text.</summary>
    public static string BuildArgs(Recipe recipe, IEnumerable<FlagOption> flags, string gameDir, string? gameExe)
    {
        // Checked before substitution, so a missing executable fails with a clear message instead
        // of an empty path in the launch line.
        if (recipe.Run.Args.Contains("{gameExe}") && gameExe is null)
            throw new InvalidOperationException("Could not find the game executable in the folder you selected. Check that the folder holds the Xbox install.");
        // A {port} placeholder is replaced with nothing.
        var launch = recipe.Run.Args
            .Replace("{game}", gameDir)
            .Replace("{gameExe}", gameExe ?? "")
            .Replace("{port}", "");
        var parts = new List<string>();
        // An empty launch line adds nothing, so the result has no leading space.
        if (!string.IsNullOrWhiteSpace(launch)) parts.Add(launch.Trim());
        foreach (var f in flags)
        {
            // Only checked, non-env flags whose key starts with "-" are emitted.
            if (f.Kind == FlagKind.Env || !f.IsChecked || !f.Key.StartsWith("-")) continue;
            // A value flag with a blank value is dropped entirely. A key holding {value} is a
            // template: --res={value} with 1920 1080 gives --res="1920 1080". Otherwise -w with
            // C:\x gives -w C:\x.
            if (f.Kind == FlagKind.Value && !string.IsNullOrWhiteSpace(f.Value))
                parts.Add(f.Key.Contains("{value}") ? f.Key.Replace("{value}", Quote(f.Value)) : f.Key + " " + Quote(f.Value));
            else if (f.Kind == FlagKind.Toggle) parts.Add(f.Key);
        }
        return string.Join(" ", parts);
    }

    /// <summary>Environment variables from the checked env flags.</summary>
    public static Dictionary<string, string> BuildEnv(IEnumerable<FlagOption> flags)
    {
        // Names are matched case-insensitively, as Windows does, so a later flag with the same
        // name in another case replaces the earlier one.
        var env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in flags)
            if (f.Kind == FlagKind.Env && f.IsChecked && !string.IsNullOrWhiteSpace(f.Value))
                env[f.Key] = f.Value;
        return env;
    }
}
