using ViceLauncher.Model;

namespace ViceLauncher.Services;

/// <summary>
/// One debug-*.log per run in the per-user logs folder. Lines written before Start or after Stop
/// go nowhere; every line is appended and the file is not held open, so a diagnostics zip can read
/// it while the launcher runs.
/// </summary>
public static class DebugLog
{
    private static readonly object Gate = new();
    private static string? _path;

    public static string Folder => Path.Combine(PathService.LocalRoot, "logs");

    public static void Start(Settings settings, string[] args)
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                _path = Path.Combine(Folder, $"debug-{DateTime.Now:yyyyMMdd-HHmmss}.log");
            }
            catch { _path = null; }
        }
        Write("app", $"ViceLauncher {BoardClient.Version} · {Environment.OSVersion} · log level {settings.LogLevel}" +
                     (args.Length > 0 ? " · args " + string.Join(" ", args) : ""));
    }

    public static void Stop()
    {
        Write("app", "exit");
        lock (Gate) _path = null;
    }

    public static void Write(string category, string? text)
    {
        lock (Gate)
        {
            if (_path is null) return;
            try { File.AppendAllText(_path, $"{DateTime.Now:HH:mm:ss.fff} [{category}] {text}{Environment.NewLine}"); }
            catch { }
        }
    }
}
