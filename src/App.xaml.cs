/*
 * Starts the launcher: it sets portable paths and crash logging, handles the --selftest and
 * --purge command-line modes, and leaves if another instance is already running. Otherwise it
 * loads the settings once and walks through up to three modal dialogs (hardlink notice, first-run
 * folder choice, data-sharing consent) before it shows the main window. The settings are saved
 * after each step that changes them. Each dialog runs with ShutdownMode set to OnExplicitShutdown,
 * so closing it does not end the process before a main window exists.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using ViceLauncher.Services;

namespace ViceLauncher;

public partial class App : Application
{
    public static bool DarkTheme { get; private set; } = true;
    private static Mutex? _instance;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint FindWindow(string className, string title);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hwnd, int command);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hwnd);

    public void ApplyTheme(bool dark)
    {
        DarkTheme = dark;
        // Assumes slot 0 of the merged dictionaries holds the theme, so replacing that entry swaps
        // the whole theme at once.
        Resources.MergedDictionaries[0] = (ResourceDictionary)LoadComponent(
            new Uri(dark ? "Theme/Dark.xaml" : "Theme/Light.xaml", UriKind.Relative));
    }

    private static void LogCrash(object? error)
    {
        DebugLog.Write("error", error?.ToString());
        // Any failure here is swallowed, so logging cannot throw a second exception from inside an
        // exception handler.
        try
        {
            PathService.EnsureLocal();
            var path = System.IO.Path.Combine(PathService.LocalRoot, "crash.log");
            var info = new System.IO.FileInfo(path);
            // Rotation: once crash.log passes 1,000,000 bytes it is moved to crash.log.old,
            // overwriting any older copy, and the append below starts a fresh file.
            if (info.Exists && info.Length > 1_000_000) System.IO.File.Move(path, path + ".old", true);
            System.IO.File.AppendAllText(path, $"{DateTime.Now} {error}{Environment.NewLine}");
        }
        catch { }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Runs before the handlers are attached, because LogCrash builds its path from
        // PathService.LocalRoot.
        PathService.InitPortable(AppContext.BaseDirectory);
        DispatcherUnhandledException += (_, args) =>
        {
            LogCrash(args.Exception);
            MessageBox.Show(args.Exception.Message, "ViceLauncher", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the application running after the message box.
            args.Handled = true;
        };
        // This handler only logs, since an AppDomain-level unhandled exception cannot be
        // cancelled.
        AppDomain.CurrentDomain.UnhandledException += (_, args) => LogCrash(args.ExceptionObject);
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            LogCrash(args.Exception);
            args.SetObserved();
        };
        PathService.MigrateLocal();
        RunnerCatalog.Load();
        // Flags match case-insensitively at any position, and --selftest is checked first, so it
        // wins if both flags are given; its return value becomes the exit code.
        if (e.Args.Any(a => string.Equals(a, "--selftest", StringComparison.OrdinalIgnoreCase)))
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Shutdown(SelfTest.Run());
            return;
        }
        if (e.Args.Any(a => string.Equals(a, "--purge", StringComparison.OrdinalIgnoreCase)))
        {
            // Purge runs before the single-instance check and before debug logging starts.
            Purge();
            Shutdown(0);
            return;
        }
        if (!FirstInstance())
        {
            Shutdown();
            return;
        }
        var settings = PortStore.LoadSettings();
        DebugLog.Start(settings, e.Args);
        if (!settings.SeenHardlinkNotice)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            new NoticeWindow().ShowDialog();
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            settings.SeenHardlinkNotice = true;
            PortStore.SaveSettings(settings);
        }
        if (string.IsNullOrWhiteSpace(settings.GameFolder))
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            new FirstRunWindow(settings).ShowDialog();
            ShutdownMode = ShutdownMode.OnMainWindowClose;
        }
        // A version with earlier data notes sees the choice once more, with the current wording.
        if (settings.ShareData == null
            && !string.Equals(settings.ShareAskedVersion, BoardClient.Version, StringComparison.Ordinal))
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var ask = new ConsentWindow(settings);
            ask.ShowDialog();
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            // A null answer ("later") leaves ShareData null, but the asked version is still
            // recorded below, so the prompt returns only once BoardClient.Version differs from the
            // stored value.
            if (ask.Share != null)
            {
                settings.ShareData = ask.Share.Value;
                // An install id is created only on an explicit yes.
                if (ask.Share.Value) BoardClient.InstallId(settings);
            }
            settings.ShareAskedVersion = BoardClient.Version;
            PortStore.SaveSettings(settings);
        }
        // Reporting starts only when sharing is explicitly true; a null answer counts as no.
        if (settings.ShareData == true) BoardClient.Start(settings);
        var window = new MainWindow();
        // MainWindow is assigned before Show so that OnMainWindowClose ties shutdown to this
        // window.
        MainWindow = window;
        window.Show();
    }

    private static void Purge()
    {
        var settings = PortStore.LoadSettings();
        // The workspace is deleted only when IsWorkspaceSafe passes; the local root is removed
        // regardless.
        if (PathService.IsWorkspaceSafe(settings, out _)) Delete(PathService.Workspace(settings));
        Delete(PathService.LocalRoot);
    }

    private static void Delete(string path)
    {
        // Errors are ignored so that a failed workspace delete does not stop the local-root
        // delete.
        try { FsUtil.DeleteTree(path); }
        catch { }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        DebugLog.Stop();
        base.OnExit(e);
    }
}
