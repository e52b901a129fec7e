using ViceLauncher.Model;
using ViceLauncher.Services;

namespace ViceLauncher.Tests;

/// <summary>
/// The per-user folder the way the program sets it up (portable.txt beside a base folder), in a
/// temporary folder, once per test run; and scratch folders for each test.
/// </summary>
internal static class TestEnv
{
    static readonly object Gate = new();
    static bool _ready;

    public static void Init()
    {
        lock (Gate)
        {
            if (_ready) return;
            var baseDir = Temp("base");
            File.WriteAllText(Path.Combine(baseDir, "portable.txt"), "");
            PathService.InitPortable(baseDir);
            PathService.EnsureLocal();
            _ready = true;
        }
    }

    /// <summary>A new empty folder under the system's temp folder.</summary>
    public static string Temp(string name)
    {
        var dir = Path.Combine(Path.GetTempPath(), "vl-tests", name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Settings whose ports folder is a temporary folder.</summary>
    public static Settings Settings(string? gameFolder = null)
    {
        Init();
        return new Settings { WorkspaceRoot = Temp("ports"), GameFolder = gameFolder };
    }
}
