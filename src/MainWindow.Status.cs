/*
 * Runs the port-status side of the main window: a background Windows Defender scan of a port's
 * installed binaries, the dialogs and diagnostic zips used after a failure, the state of the
 * primary action button and the progress bar, and the handling of settings, folder, theme and GPU
 * changes. Scan progress is posted back to the UI thread through the Dispatcher, and it is shown
 * only while the scanned port (matched by `_effort.Id`) is still on screen and no install is busy.
 * The fields `_effort`, `_state`, `_busy`, `_bar`, `_phaseText`, `_rows`, `_settings` and the
 * `_log` buffer are shared by all of these paths. Folder changes save settings first and then
 * rewrite or reload each row's stored state, so the list and the open detail agree with the new
 * locations.
 */
using WinForms = System.Windows.Forms;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ViceLauncher.Model;
using ViceLauncher.Services;

namespace ViceLauncher;

public partial class MainWindow
{
    /// <summary>
    /// Scans one file after another on a thread-pool task. The scan passes
    /// `CancellationToken.None`, so switching ports or starting an install does not stop it; it
    /// only hides the scan's progress.
    /// </summary>
    void ScanInstalledFiles(PortState state, Effort effort)
    {
        // The list is built on the UI thread before `Task.Run`, because `FilesToScan` reads
        // `_recipe` and `_settings`.
        var files = FilesToScan(state, effort);
        // With nothing to scan, the status text and security line are left exactly as they were.
        if (files.Count == 0) return;
        _ = Task.Run(() =>
        {
            // Written only by the background loop and read by the final callback, which is queued
            // after the last write. If several files are infected, it holds the last one's name.
            string? infected = null;
            for (int index = 0; index < files.Count; index++)
            {
                // The `for` variable is shared across iterations, so each queued lambda needs its
                // own copy. Without it, a callback could run after `index` has moved on and show
                // or log the wrong file.
                int step = index;
                Dispatcher.BeginInvoke(() =>
                {
                    // Progress is drawn only when no install owns the bar and the port being
                    // scanned is still the one displayed.
                    if (!_busy && _effort?.Id == effort.Id && _bar is not null && _phaseText is not null)
                    {
                        var leaf = Path.GetFileName(files[step]);
                        // For example, the first of three files reads "1 of 3 · " followed by that
                        // file's name.
                        StatusText.Text = $"Checking for malware… {step + 1} of {files.Count} · {leaf}";
                        _bar.Visibility = Visibility.Visible; _bar.IsIndeterminate = true;
                        _phaseText.Text = $"Checking for malware… {step + 1} of {files.Count}";
                        _phaseText.Visibility = Visibility.Visible;
                    }
                });
                // Blocks this background thread until Defender answers for this one file. `detail`
                // is logged whatever the result.
                var (result, detail) = Checksums.DefenderScan(files[step], CancellationToken.None);
                if (result == ScanResult.Infected) infected = Path.GetFileName(files[step]);
                Dispatcher.BeginInvoke(() =>
                {
                    AppendLog("Security check: " + Path.GetFileName(files[step]) + " — " + detail);
                    // Each infected file gets its own modal warning, owned by the window and shown
                    // on the UI thread.
                    if (result == ScanResult.Infected)
                        System.Windows.MessageBox.Show(this, "Windows Defender reports a threat in " + Path.GetFileName(files[step]) + ".\n\nDo not run it. Uninstall the port and download it again from its own repository.", "ViceLauncher",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                });
            }
            // Queued after every per-file callback at the same priority, so it runs after all of
            // them. The status line is updated even when another port is now on screen.
            Dispatcher.BeginInvoke(() =>
            {
                StatusText.Text = "Malware check finished for " + files.Count + " file(s).";
                // The security summary belongs to the scanned port, so it is written only while
                // that port is displayed.
                if (_effort?.Id == effort.Id && _securityText is not null)
                {
                    _securityText.Text = infected is null
                        ? $"Clean · {files.Count} file(s) · {DateTime.Now:HH:mm}"
                        : "Threat found in " + infected;
                    _securityText.Foreground = Brush(infected is null ? "MutedBrush" : "DangerBrush");
                }
                // The bar is hidden only if the phase text still shows the scan. This keeps
                // progress that something else wrote in the meantime from being cleared.
                if (!_busy && _effort?.Id == effort.Id && _bar is not null && _phaseText is not null
                    && _phaseText.Text.StartsWith("Checking for malware", StringComparison.OrdinalIgnoreCase))
                {
                    _bar.Visibility = Visibility.Collapsed; _phaseText.Visibility = Visibility.Collapsed;
                }
            });
        });
    }

    /// <summary>
    /// Builds the scan list in priority order: the recorded executable first, then binaries at the
    /// top level of the app folder and the port folder, then game-folder binaries that match the
    /// recipe's asset pattern.
    /// </summary>
    List<string> FilesToScan(PortState state, Effort effort)
    {
        var files = new List<string>();
        // Skips null paths and paths already listed in any letter case, so the executable found
        // again in a folder is not scanned twice.
        void add(string? path) { if (path is not null && !files.Contains(path, StringComparer.OrdinalIgnoreCase)) files.Add(path); }
        add(state.Exe);
        var appDir = PathService.AppDir(_settings, effort.Id);
        if (Directory.Exists(appDir))
            foreach (var f in Directory.EnumerateFiles(appDir, "*", SearchOption.TopDirectoryOnly))
                if (IsBinary(f)) add(f);
        var portDir = PathService.PortDir(_settings, effort.Id);
        if (Directory.Exists(portDir))
            foreach (var f in Directory.EnumerateFiles(portDir, "*", SearchOption.TopDirectoryOnly))
                if (IsBinary(f)) add(f);
        var gameDir = PathService.GameDir(_settings, effort.Id);
        // With no asset pattern, or the catch-all "*", the game folder is skipped entirely. Only
        // files the recipe names are scanned there.
        var asset = _recipe?.Source.Asset ?? "";
        if (Directory.Exists(gameDir) && asset.Length > 0 && asset != "*")
            foreach (var f in Directory.EnumerateFiles(gameDir, "*", SearchOption.TopDirectoryOnly))
                if (IsBinary(f) && Hardlinker.GlobMatch(Path.GetFileName(f), asset)) add(f);
        // Keeps the first 12 in insertion order, so the executable always survives and matching
        // game-folder files are the first to be dropped.
        return files.Take(12).ToList();
    }

    /// <summary>
    /// Decides by extension alone, ignoring case. Script types (.bat, .cmd, .ps1) count along with
    /// executables and libraries.
    /// </summary>
    static bool IsBinary(string path) =>
        path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith(".asi", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".bat", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase);

    /// Everything about a failed install/update in one place: what went wrong, who caused
    /// it, a report button aimed at the right repository, and one-click bundling of the
    /// launcher log, the port's logs and its state into a zip the reporter can attach.
    void ShowInstallFailure(Effort effort, string message, FailureInfo failure)
    {
        // The raw error goes through `FailureClassifier.Strip` before being shown; the reason,
        // explanation and advice come from the classified `failure`.
        var detail = $"Install failed for {effort.Name} ({effort.Repo}).\n\n{failure.Reason}.\n\n{failure.Explanation}\n\n{failure.Advice}\n\nError:\n{FailureClassifier.Strip(message)}";
        try
        {
            // The repository link is offered only when `Repo` is non-blank. The blame label
            // follows `failure.Kind`, and the last argument lets the dialog build the diagnostics
            // zip on demand.
            new ErrorReportWindow("Install failed for " + effort.Name, detail,
                failure.Explanation + " " + failure.Advice, false,
                string.IsNullOrWhiteSpace(effort.Repo) ? null : "https://github.com/" + effort.Repo,
                failure.Kind == FailureKind.ReporterSide ? "This is the project, not the launcher" : "This is the machine or the network, not the launcher",
                body => SaveFailureDiagnostics(effort, body))
            { Owner = this }.ShowDialog();
        }
        catch (Exception err)
        {
            // The dialog itself failing is its own event; a second dialog would compound it.
            AppendLog("Could not show the failure details: " + err.Message);
        }
    }

    /// Gather the logs, put them next to the report body in one zip, and return the
    /// zip's path so a report the reader has not sent yet can still attach it.
    string? SaveFailureDiagnostics(Effort effort, string body)
    {
        // Any failure, including one during staging or zipping, returns null instead of a path, so
        // callers must handle having no attachment.
        try
        {
            var dir = Path.Combine(PortTools.OutputRoot(_settings), "diagnostics");
            Directory.CreateDirectory(dir);
            // Named by port id and time to the second. A second save within the same second
            // replaces the earlier zip.
            var zip = Path.Combine(dir, $"{effort.Id}-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
            // Stage each sanitised text file in a temporary folder and bundle once.
            var staging = Path.Combine(Path.GetTempPath(), "vl-diagnostics-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            try
            {
                // The report body and every copied file pass through `ErrorReporter.Sanitize` with
                // the same effort and settings before they are written.
                File.WriteAllText(Path.Combine(staging, "report.txt"),
                    ErrorReporter.Sanitize(body, effort, _settings));
                // Only the most recently written launcher debug log is included.
                var launcherLog = Directory.EnumerateFiles(DebugLog.Folder, "debug-*.log")
                    .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
                if (launcherLog is not null)
                    File.WriteAllText(Path.Combine(staging, "launcher.log"), ErrorReporter.Sanitize(File.ReadAllText(launcherLog), effort, _settings));
                var portLogs = PathService.LogsDir(_settings, effort.Id);
                // At most the four newest files in the port's logs folder, each renamed with a
                // "port-" prefix so its name cannot clash with the launcher's files.
                if (Directory.Exists(portLogs))
                    foreach (var log in Directory.EnumerateFiles(portLogs).OrderByDescending(File.GetLastWriteTimeUtc).Take(4))
                        File.WriteAllText(Path.Combine(staging, "port-" + Path.GetFileName(log)), ErrorReporter.Sanitize(File.ReadAllText(log), effort, _settings));
                var state = Path.Combine(PathService.PortDir(_settings, effort.Id), "state.json");
                if (File.Exists(state))
                    File.WriteAllText(Path.Combine(staging, "state.json"), ErrorReporter.Sanitize(File.ReadAllText(state), effort, _settings));
                // `ZipFile.CreateFromDirectory` throws if the destination already exists, so a
                // same-named zip is removed first.
                if (File.Exists(zip)) File.Delete(zip);
                System.IO.Compression.ZipFile.CreateFromDirectory(staging, zip);
            }
            finally
            {
                // Cleanup is best effort: a staging folder that cannot be deleted does not stop
                // the zip path from being returned.
                try { Directory.Delete(staging, true); } catch { }
            }
            return zip;
        }
        catch { return null; }
    }

    /// User choice wins: the issue is only offered, never sent.
    void OfferIssue(string stage, Effort effort, string error)
    {
        // Builds a prefilled report from the stage, error, the last 40 log lines, the settings and
        // `_rig`. It differs from `ShowInstallFailure` in passing `true` and no repository link.
        try
        {
            var title = ErrorReporter.Title(stage, effort.Name);
            var body = ErrorReporter.Body(stage, effort, error, LogTail(40), _settings, _rig);
            new ErrorReportWindow(title, body,
                stage + " for " + effort.Name + ". A prefilled report is ready — nothing is sent until you submit it on GitHub.",
                true, null, "Something went wrong",
                text => SaveFailureDiagnostics(effort, text))
            { Owner = this }.ShowDialog();
            // Runs after the modal dialog closes, so the detail view is rebuilt once the user is
            // back.
            BuildDetail();
        }
        catch (Exception err)
        {
            // A failure to build or show the report only reaches the status line; nothing is
            // logged.
            StatusText.Text = "Could not prepare the report: " + err.Message;
        }
    }

    /// <summary>
    /// Keeps the last `lines` elements after splitting on '\n'. For 100 elements and 40 lines, 60
    /// are skipped.
    /// </summary>
    string LogTail(int lines)
    {
        var all = _log.ToString().Split('\n');
        return string.Join("\n", all.Skip(Math.Max(0, all.Length - lines))).TrimEnd();
    }

    /// One file per play session under the port's logs folder, so a crash traceback can be
    /// kept and attached to an issue without digging through temp folders. Best effort.
    void SaveLaunchLog(Effort effort)
    {
        try
        {
            // The whole in-memory log is written, one file per second-stamped name. Any failure is
            // swallowed without a log line.
            var dir = PathService.LogsDir(_settings, effort.Id);
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, $"launch-{DateTime.Now:yyyyMMdd-HHmmss}.log");
            File.WriteAllText(path, _log.ToString());
            AppendLog("Log saved: " + path);
        }
        catch { }
    }

    /// Launch progress belongs to the port that was launched: it is only shown while that
    /// port is the one on screen.
    void SetLaunchStatus(string text)
    {
        // Compares references: text for a launch started from another port is dropped while a
        // different port is displayed.
        if (_effort != _launchOwner) return;
        StatusText.Text = text;
        if (_phaseText is not null) { _phaseText.Text = text; _phaseText.Foreground = Brush("MutedBrush"); }
        if (_bar is not null) { _bar.Visibility = Visibility.Collapsed; _bar.IsIndeterminate = false; }
    }

    /// <summary>
    /// Picks the primary button's label and enabled state. The checks run in order and the first
    /// match returns, so moving a branch changes which label wins.
    /// </summary>
    void UpdateActions()
    {
        // Before the detail controls exist there is nothing to update. `_cancel` is then assumed
        // to exist whenever `_primary` does.
        if (_primary is null) return;
        // True only while this displayed port is the one being installed, compared by exact id.
        var installingThis = _busy && string.Equals(_installingId, _effort?.Id, StringComparison.Ordinal);
        _primary.IsEnabled = true;
        _cancel!.Visibility = installingThis ? Visibility.Visible : Visibility.Collapsed;
        if (_uninstall is not null && _effort is not null)
            _uninstall.Visibility = PortStore.PortExists(_settings, _effort.Id) ? Visibility.Visible : Visibility.Collapsed;
        if (installingThis) { _primary.Content = "Working…"; _primary.IsEnabled = false; return; }
        // Another port's install blocks this one: only one install runs at a time.
        if (_busy) { _primary.Content = "Installing…"; _primary.IsEnabled = false; return; }
        if (_running) { _primary.Content = "Stop"; return; }
        // Either readiness flag leads to "Launch"; a running process has already taken the "Stop"
        // branch above.
        if (_state.CanLaunch) { _primary.Content = "Launch"; return; }
        if (_state.IsReady) { _primary.Content = "Launch"; return; }
        // Not installed and no automatic route (no recipe loaded, a "manual" source, or no stored
        // recipe). The button stays enabled to open the project's repository.
        if (_effort is not null && !PortStore.PortExists(_settings, _effort.Id)
            && (_recipe is null || string.Equals(_recipe.Source.Type, "manual", StringComparison.OrdinalIgnoreCase) || !RecipeStore.HasRecipe(_effort.Id)))
        {
            _primary.Content = "Open repository";
            _primary.IsEnabled = true;
            _primary.ToolTip = "This port has no automatic install: build it with the project's own steps.";
            return;
        }
        // A removed repository only blocks ports that are not installed yet; installed copies keep
        // their other labels.
        if (_effort is not null && _effort.RepoGone && !PortStore.PortExists(_settings, _effort.Id))
        {
            _primary.Content = "NUKED"; _primary.IsEnabled = false;
            _primary.ToolTip = "The repository is gone. Change the repository link in Tools, or wait for an update.";
            return;
        }
        // A Linux-only port is blocked on Windows unless it is already installed.
        if (_effort is not null && string.Equals(_effort.Platform, "linux", StringComparison.OrdinalIgnoreCase) && OperatingSystem.IsWindows()
            && !PortStore.PortExists(_settings, _effort.Id))
        {
            _primary.Content = "Linux only"; _primary.IsEnabled = false;
            _primary.ToolTip = "This is a native Linux build; install it on a Linux machine.";
            return;
        }
        if (_effort is not null && _effort.RepoGone && !PortStore.PortExists(_settings, _effort.Id))
        {
            _primary.Content = "NUKED"; _primary.IsEnabled = false;
            _primary.ToolTip = "The repository is gone. Change the repository link in Tools, or wait for an update.";
            return;
        }
        // Without a game folder there is nowhere to install, so the button is shown but disabled.
        if (string.IsNullOrWhiteSpace(_settings.GameFolder)) { _primary.Content = "Install"; _primary.IsEnabled = false; return; }
        // A failed or cancelled phase reads "Retry install". Otherwise a stored recipe gives
        // "Install" and no recipe gives "Install anyway".
        _primary.Content = _state.Phase is "Failed" or "Cancelled" ? "Retry install" :
            _effort is not null && RecipeStore.HasRecipe(_effort.Id) ? "Install" : "Install anyway";
    }

    /// The cards show what an open detail cannot: which install/update in the list is
    /// running and how far along, even while another port is being viewed.
    void ShowRowProgress(string id, InstallProgress? p)
    {
        // The latest progress is stored even when no row matches the id, so other code reading
        // these fields still sees it.
        _installProgress = p;
        // Active means progress exists and its phase is not one of the three terminal phases.
        _installActive = p is not null && p.Phase is not (Phase.Ready or Phase.Failed or Phase.Cancelled);
        PortRow? row = _rows.FirstOrDefault(r => string.Equals(r.Effort.Id, id, StringComparison.OrdinalIgnoreCase));
        if (row is null) return;
        // The row's bar is indeterminate only while active with no percent. A missing percent is
        // passed as 0 and a missing detail as "".
        row.SetInstallProgress(_installActive, p?.Percent ?? 0, _installActive && p?.Percent is null, p?.Detail ?? "");
    }

    /// <summary>
    /// Draws the detail view's bar from `p`, or from the saved state when `p` is null.
    /// </summary>
    void UpdateProgress(InstallProgress? p)
    {
        if (_bar is null || _phaseText is null) return;
        // Shader preparation owns the bar while it runs, and install progress must not overwrite
        // it.
        if (_shaderPrepRunning) return;
        if (p is null)
        {
            // A failed or cancelled install keeps its last error visible in the danger colour once
            // live progress ends.
            if (_state.Phase is "Failed" or "Cancelled")
            {
                _bar.Visibility = Visibility.Collapsed; _bar.IsIndeterminate = false;
                _phaseText.Text = _state.LastError ?? ""; _phaseText.Visibility = Visibility.Visible;
                _phaseText.Foreground = Brush("DangerBrush");
            }
            else if (_state.IsReady)
            {
                // Ready and every other state both clear the bar and text; only the failed branch
                // keeps something on screen.
                _bar.Visibility = Visibility.Collapsed; _phaseText.Text = ""; _phaseText.Visibility = Visibility.Collapsed;
            }
            else
            {
                _bar.Visibility = Visibility.Collapsed; _phaseText.Text = ""; _phaseText.Visibility = Visibility.Collapsed;
            }
            return;
        }
        _bar.Visibility = Visibility.Visible;
        // A terminal phase with no percent shows a fixed, empty bar instead of an animated one.
        _bar.IsIndeterminate = p.Percent is null && p.Phase is not Phase.Failed and not Phase.Cancelled;
        _bar.Value = p.Percent ?? 0;
        _phaseText.Text = p.Detail;
        _phaseText.Visibility = Visibility.Visible;
        _phaseText.Foreground = Brush(p.Phase is Phase.Failed or Phase.Cancelled ? "DangerBrush" : "MutedBrush");
    }

    void Suggest_Click(object sender, RoutedEventArgs e)
    {
        try { new SuggestionWindow { Owner = this }.ShowDialog(); }
        catch (Exception err) { StatusText.Text = "Could not open the suggestion window: " + err.Message; }
    }

    void Settings_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Captured before the dialog so a change to the sources can be detected once it
            // closes.
            var hails = _settings.HailsSources;
            new SettingsWindow(_settings, _rig, _scan, ApplyGameFolder, ApplyPortsFolder)
            {
                Owner = this,
                ThemeChanged = dark => { ApplyTheme(dark); ApplyWindowTheme(); if (_effort is not null) BuildDetail(); },
                CheckNow = async () => await LoadPortsAsync(true, true)
            }.ShowDialog();
            // After the dialog: the GPU is re-detected, the detail rebuilt and the settings saved,
            // before sources and timers are applied.
            ApplySelectedGpu();
            BuildDetail();
            PortStore.SaveSettings(_settings);
            // The source toggles show the dialog's choice; the list reloads when it changed.
            ApplySources();
            // The port list is reloaded only when the sources setting changed; the call is not
            // awaited.
            if (_settings.HailsSources != hails) LoadPortsAsync(true, false);
            ApplyCheckTimer();
            UpdateCheckText();
            if (_effort is not null) BuildDetail();
            PortList.Items.Refresh();
        }
        catch (Exception err)
        {
            StatusText.Text = "Settings failed: " + err.Message;
            // The crash log's own write errors are swallowed so the catch cannot throw again.
            try { PathService.EnsureLocal(); File.AppendAllText(Path.Combine(PathService.LocalRoot, "crash.log"), DateTime.Now + " settings: " + err + Environment.NewLine); } catch { }
        }
    }

    /// <summary>
    /// Called from the settings dialog. Being `async void`, any exception after the await is not
    /// returned to that caller.
    /// </summary>
    async void ApplyGameFolder(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return;
        if (!Directory.Exists(folder)) { StatusText.Text = "That folder does not exist."; return; }
        if (IsDriveRoot(folder))
        {
            System.Windows.MessageBox.Show(this, "Pick the folder that holds the game files, not the drive itself — the workspace would end up inside it.", "ViceLauncher", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Normalised without a trailing backslash, so "D:\Games\GTA\" becomes "D:\Games\GTA".
        // Resetting `WorkspaceRoot` sends the workspace back to its default for the new game
        // folder.
        folder = Path.GetFullPath(folder).TrimEnd('\\');
        _settings.GameFolder = folder; _settings.WorkspaceRoot = null; PortStore.SaveSettings(_settings);
        StatusText.Text = "Scanning " + folder + "…";
        // The folder scan runs off the UI thread and its result replaces `_scan`.
        _scan = await Task.Run(() => SystemInfo.Scan(folder));
        StatusText.Text = _scan.LooksLikeGame ? "Game folder: found " + _scan.Summary : "No GTA VI files found in that folder.";
        foreach (var row in _rows)
        {
            var state = PortStore.LoadState(_settings, row.Effort.Id);
            var stateRoot = state.GameRoot ?? "";
            // Any port whose recorded game root is empty or differs from the new folder is reset
            // to "NotInstalled" with its paths and snapshot cleared. Ports already tied to this
            // folder keep their state.
            if (string.IsNullOrWhiteSpace(stateRoot) || string.Equals(Path.GetFullPath(stateRoot).TrimEnd('\\'), folder, StringComparison.OrdinalIgnoreCase) == false)
            {
                state.Phase = "NotInstalled"; state.LastError = null; state.Exe = null; state.WorkDir = null; state.GameRoot = null; state.Snapshot.Clear(); PortStore.SaveState(_settings, row.Effort.Id, state);
            }
            row.Update(state, row.Effort);
        }
        if (_effort is not null) { _state = PortStore.LoadState(_settings, _effort.Id); BuildDetail(); }
    }

    void ApplyPortsFolder(string folder)
    {
        // An empty or missing folder is ignored without any message.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return;
        // Compares path roots: a game in "D:\Games" and ports in "E:\Ports" give "D:\" and "E:\"
        // and are refused. With no game folder the root is "", so any rooted folder is refused.
        var gameRoot = Path.GetPathRoot(_settings.GameFolder ?? "") ?? "";
        var workspaceDrive = Path.GetPathRoot(folder) ?? "";
        if (!string.Equals(gameRoot, workspaceDrive, StringComparison.OrdinalIgnoreCase))
        {
            System.Windows.MessageBox.Show(this, "The ports folder has to be on the game's drive, because port files are hardlinked to it.", "ViceLauncher", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Checked against a temporary Settings object, so `_settings` changes only after the check
        // passes.
        if (!PathService.IsWorkspaceSafe(new Settings { GameFolder = _settings.GameFolder, WorkspaceRoot = folder }, out var why))
        {
            System.Windows.MessageBox.Show(this, why, "ViceLauncher", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        _settings.WorkspaceRoot = folder; PortStore.SaveSettings(_settings);
        StatusText.Text = "Ports folder set · " + folder;
        foreach (var row in _rows) row.Update(PortStore.LoadState(_settings, row.Effort.Id), row.Effort);
        if (_effort is not null)
        {
            _state = PortStore.LoadState(_settings, _effort.Id);
            // Recipe-dependent paths in the state are recomputed for the new workspace before the
            // detail is rebuilt.
            if (_recipe is not null) RefreshStatePaths(_effort, _recipe, _state);
            BuildDetail();
        }
        // Started without awaiting, so the update check runs after this method returns.
        CheckPortUpdatesAsync();
    }

    /// <summary>
    /// "D:\" and "D:" both reduce to "D:" on each side and count as a root. "D:\Games" reduces to
    /// "D:\Games" against "D:" and does not.
    /// </summary>
    static bool IsDriveRoot(string folder) =>
        string.Equals(Path.GetFullPath(folder).TrimEnd('\\'), (Path.GetPathRoot(Path.GetFullPath(folder)) ?? "").TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    void ApplyTheme(bool dark)
    {
        // The palette is applied every time, but settings are saved only when the stored theme
        // actually changes.
        if (Application.Current is App app) app.ApplyTheme(dark);
        var theme = dark ? "dark" : "light";
        if (_settings.Theme == theme) return;
        _settings.Theme = theme; PortStore.SaveSettings(_settings);
    }

    void Theme_Checked(object sender, RoutedEventArgs e)
    {
    }

    /// Repaint the native title-bar chrome to match the active palette.
    void ApplyWindowTheme() => WindowChrome.Apply(this);

    /// <summary>
    /// Marks every row with this id, ignoring case. The board is then cleared, or told the port's
    /// id, name and GPU list joined by "/".
    /// </summary>
    void SetRowRunning(string id, bool running)
    {
        foreach (var row in _rows)
            if (string.Equals(row.Effort.Id, id, StringComparison.OrdinalIgnoreCase)) row.SetRunning(running);
        if (!running)
            ViceLauncher.Services.BoardClient.SetPlaying(null, null, null);
        else
        {
            // Tell the board which port is running and the GPUs it targets.
            foreach (var row in _rows)
                if (string.Equals(row.Effort.Id, id, StringComparison.OrdinalIgnoreCase))
                {
                    ViceLauncher.Services.BoardClient.SetPlaying(row.Effort.Id, row.Effort.Name, string.Join("/", row.Effort.Gpu));
                    return;
                }
        }
    }

    /// <summary>
    /// Returns the text after the last '-', or the whole id if there is none. "x-nvidia" gives
    /// "NVIDIA", while "x-beta" stays "beta".
    /// </summary>
    static string Suffix(string id)
    {
        var i = id.LastIndexOf('-');
        var s = i < 0 ? id : id[(i + 1)..];
        return s.ToUpperInvariant() is "AMD" or "NVIDIA" ? s.ToUpperInvariant() : s;
    }

    void OpenReview()
    {
        if (_effort is null) return;
        // State is read fresh from disk so the review shows the currently installed ref.
        var state = PortStore.LoadState(_settings, _effort.Id);
        new ReviewWindow(_settings, _effort, state.InstalledRef) { Owner = this }.ShowDialog();
    }

    /// Re-detect the GPU on a new adapter choice and re-decide what fits.
    void ApplySelectedGpu()
    {
        // A log line is written only when the detected GPU name changes; rows are re-scored either
        // way.
        var before = _rig.GpuName;
        _rig = SystemInfo.Detect(_settings.GpuAdapter);
        if (!string.Equals(before, _rig.GpuName, StringComparison.Ordinal))
            DebugLog.Write("system", "fit now uses " + _rig.GpuName + " · " + _rig.VramGb + " GB VRAM");
        foreach (var row in _rows)
        {
            // Each row's VRAM figure is reloaded before its fit is recomputed against the new
            // `_rig`. The list is then re-sorted.
            row.Effort.Vram = RecipeStore.TunedVram(row.Effort.Id);
            row.Effort.Fit = Score.Fit(row.Effort, _rig);
        }
        ApplySort();
        PortList.Items.Refresh();
        if (_effort is not null) BuildDetail();
    }

    /// <summary>
    /// Closes the console and stops the running process first. Then, only if an install is busy, it
    /// cancels the install and records it as failed.
    /// </summary>
    void OnClosingCleanup()
    {
        DebugLog.Write("app", "closing · busy=" + _busy + " running=" + _running + " port=" + (_effort?.Id ?? "none"));
        _console?.CloseWithoutPrompt();
        StopCurrentProcess();
        if (!_busy) return;
        _installCts?.Cancel();
        if (_installingId is not null)
        {
            var state = PortStore.LoadState(_settings, _installingId);
            // Saved as failed with the reason "interrupted" and an empty snapshot, so the next
            // start does not treat the half-finished install as in progress.
            state.Phase = Phase.Failed.ToString(); state.LastError = "interrupted";
            state.Snapshot.Clear();
            PortStore.SaveState(_settings, _installingId, state);
        }
    }

    void AppendLog(string line)
    {
        // Lines over 400 characters are cut to 400 before they reach both the debug log and the
        // buffer.
        var clean = line.Length > 400 ? line[..400] : line;
        DebugLog.Write("launcher", clean);
        _log.AppendLine(clean);
        // Once the buffer passes 200,000 characters, only the last 150,000 are kept. For example,
        // 200,010 characters drops the first 50,010.
        if (_log.Length > 200_000) _log.Remove(0, _log.Length - 150_000);
        // While the log is hidden, new text only enables the toggle and copy buttons. Otherwise
        // the timer is started if it is not already running.
        if (!_logVisible) { if (_logToggle is not null) _logToggle.IsEnabled = true; if (_copyLog is not null) _copyLog.IsEnabled = true; return; }
        if (!_logTimer.IsEnabled) _logTimer.Start();
    }

    void RefreshLogBox()
    {
        // An empty buffer disables both buttons, and a hidden or empty log collapses the box.
        bool any = _log.Length > 0;
        if (_logToggle is not null)
        {
            _logToggle.IsEnabled = any;
            _logToggle.Content = _logVisible ? "Hide log" : "Log";
        }
        if (_copyLog is not null) _copyLog.IsEnabled = any;
        if (_logBox is null) return;
        bool show = any && _logVisible;
        _logBox.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show) return;
        // The whole buffer is copied into the box on every refresh, then scrolled to the newest
        // line.
        _logBox.Text = _log.ToString();
        _logBox.ScrollToEnd();
    }

    UIElement Chip(string text)
    {
        // The pill's look comes from the "Chip" style resource; the text uses a monospace font in
        // the muted colour.
        var pill = new Border { Style = (Style)FindResource("Chip") };
        pill.Child = new TextBlock { Text = text, FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 10.5, Foreground = Brush("MutedBrush") };
        return pill;
    }

    /// <summary>
    /// Static, so it looks the brush up in the application resources and not the window's.
    /// </summary>
    static TextBlock Muted(string text) => new()
    {
        Text = text, Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("MutedBrush"), TextWrapping = TextWrapping.Wrap
    };

    /// Theme-backed colours so red/orange flip with light/dark instead of staying dark-on-dark.
    static System.Windows.Media.SolidColorBrush Brush(string key) => (System.Windows.Media.SolidColorBrush)Application.Current.FindResource(key);

    /// <summary>
    /// Both buttons pass a fixed address to `OpenPath`.
    /// </summary>
    void ViceBoard_Click(object sender, RoutedEventArgs e) => OpenPath("https://dalderex.github.io/ViceLauncher/");
    void Star_Click(object sender, RoutedEventArgs e) => OpenPath(StarAsk.Url);
}
