/*
 * Runs the launcher's upkeep chores: update checks for installed ports and for the launcher
 * itself, automatic updates, repair and uninstall, toolchain and Visual C++ runtime help, and the
 * process running and failure reporting used when a port launches. CheckPortUpdatesAsync checks
 * installed ports in the background and tallies the results in shared counters. UpdateSummary
 * turns those counters into the status line, and the scan may then hand off to
 * AutoUpdatePortsAsync, which selects each port that is behind and calls InstallAsync in turn.
 * Most actions refuse to start while _busy or _running is set, because installs, repairs and
 * launches share the log and the selected port. RunOnceAsync notes where the log stood before a
 * run so that run's output can be sliced out afterwards, while WatchWindowAsync polls for the game
 * window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ViceLauncher.Model;
using ViceLauncher.Services;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using MessageBox = System.Windows.MessageBox;
using Panel = System.Windows.Controls.Panel;

namespace ViceLauncher;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Sorts the rows first: a row whose saved state is neither ready nor launchable is marked
    /// unknown at once, and the rest become candidates. Only candidates are checked, each in its
    /// own task. For example, with five rows of which three are installed, the scan shows "Checking
    /// 3 installed ports…".
    /// </summary>
    private async Task CheckPortUpdatesAsync()
    {
        // Check only what is already on the PC, in the background; anything
        // that never installed is left out of the check.
        var rows = _rows.ToList();
        var candidates = new List<PortRow>();
        foreach (var r in rows)
        {
            var state = PortStore.LoadState(_settings, r.Effort.Id);
            if (state.IsReady || state.CanLaunch) candidates.Add(r);
            else r.SetUnknown();
        }

        // The counters are reset before the early return. A scan with nothing installed therefore
        // leaves zero checked, and UpdateSummary then says nothing about ports.
        _portsChecked = 0; _portsOutdated = 0; _portsUnknown = 0;
        if (candidates.Count == 0) { UpdateSummary(); return; }

        foreach (var r in candidates) r.SetChecking();
        // While this flag is set, UpdateSummary leaves the status line alone, so the progress text
        // above stays visible until the scan ends.
        _portsChecking = true;
        ShowCheck(true, $"Checking {candidates.Count} installed ports…");
        StatusText.Text = $"Checking {candidates.Count} installed ports for updates…";

        // At most three checks run at once; a fourth task waits here until one finishes. The
        // release sits in finally, so a check that throws still frees its slot.
        using var gate = new SemaphoreSlim(3); // don't check every port at once
        var tasks = candidates.Select(async row =>
        {
            await gate.WaitAsync();
            try
            {
                // State and recipe are loaded again inside the task, so each check works on its
                // own copies rather than on the loop's locals.
                var state = PortStore.LoadState(_settings, row.Effort.Id);
                var recipe = RecipeStore.Load(row.Effort.Id);
                // The user's repository link from Tools wins, as in LoadPort.
                if (_settings.RepoOverrides.TryGetValue(row.Effort.Id, out var alt) && !string.IsNullOrWhiteSpace(alt))
                    recipe.Repo = alt;
                // Without a repository there is nothing to compare against. The row is still
                // counted as checked as well as unknown, so the summary's "could not be checked"
                // count includes it.
                if (string.IsNullOrWhiteSpace(recipe.Repo))
                {
                    // Counter and row changes go through the dispatcher, so all the tallies and UI
                    // updates happen on the UI thread.
                    await Dispatcher.InvokeAsync(() => { row.SetUnknown(); _portsChecked++; _portsUnknown++; });
                    return;
                }
                var dir = PathService.PortDir(_settings, row.Effort.Id);
                // A null status means the check gave no answer and is tallied as unknown. The
                // check cannot be cancelled from here.
                var status = await UpdateChecker.CheckAsync(row.Effort, recipe, state, dir, CancellationToken.None);
                await Dispatcher.InvokeAsync(() =>
                {
                    if (status == null) row.SetUnknown();
                    else row.SetUpdate(status.Available, status.Url, status.LatestRef, status.VersionLine, status.VersionDetail);
                    DebugLog.Write("updates", $"{row.Effort.Id}: {(status == null ? "could not check" : (status.Available ? "behind · " : "current · ") + status.VersionLine)}");
                    if (status == null) _portsUnknown++;
                    else if (status.Available) _portsOutdated++;
                    _portsChecked++;
                    // The detail pane is rebuilt only when the checked port is the one currently
                    // shown.
                    if (_effort == row.Effort) BuildDetail();
                });
            }
            catch
            {
                // Any exception from loading or checking turns the row unknown and counts it, so
                // the scan carries on with the other ports.
                await Dispatcher.InvokeAsync(() => { row.SetUnknown(); _portsChecked++; _portsUnknown++; });
            }
            finally { gate.Release(); }
        });
        await Task.WhenAll(tasks);

        // The flag is cleared before UpdateSummary; while it is set, that method returns without
        // writing anything.
        _portsChecking = false;
        ShowCheck(false, null);
        UpdateSummary();
        DebugLog.Write("updates", $"ports: checked={_portsChecked} behind={_portsOutdated} unknown={_portsUnknown}");

        // Automatic updating runs only after the whole scan, because it picks its ports from the
        // NeedsUpdate state that the scan just set.
        if (_settings.AutoUpdatePorts) await AutoUpdatePortsAsync();
    }

    private async Task AutoUpdatePortsAsync()
    {
        // Quietly refresh every installed port that is behind. One at a time,
        // and never while something else is running or building.
        if (_autoUpdating || _busy || _running) return;
        // Works on a snapshot of the rows that were behind when it started.
        var behind = _rows.Where(r => r.NeedsUpdate).ToList();
        if (behind.Count == 0) return;

        // _autoUpdating keeps a second call from starting its own loop while this one is still
        // installing.
        _autoUpdating = true;
        try
        {
            foreach (var row in behind)
            {
                // Checked again before every port, because the user may start a launch or build
                // between installs.
                if (_busy || _running) break;
                StatusText.Text = "Updating " + row.Name + " automatically…";
                // InstallAsync takes no argument, so the port to install is chosen by selecting
                // its row. A short pause follows the selection before the install starts.
                PortList.SelectedItem = row;
                await Task.Delay(150);
                await InstallAsync();
            }
        }
        finally { _autoUpdating = false; }
    }

    private void UpdateSummary()
    {
        if (_portsChecking) return; // the in-progress note owns the line until the scan ends
        var parts = new List<string>();
        // An outdated count takes priority over unknowns in the wording. For example, 6 checked, 0
        // outdated and 2 unknown gives "4 ports up to date, 2 could not be checked".
        if (_portsChecked > 0)
        {
            if (_portsOutdated > 0) parts.Add(_portsOutdated + " of " + _portsChecked + " installed ports need an update");
            else if (_portsUnknown > 0) parts.Add((_portsChecked - _portsUnknown) + " ports up to date, " + _portsUnknown + " could not be checked");
            else parts.Add("all " + _portsChecked + " installed ports up to date");
        }
        if (_appChecked) parts.Add(_appOutdated ? "app update available" : "app up to date");
        if (parts.Count == 0) return;
        // The first part is capitalised and each later part is prefixed with " · ". For example,
        // "all 4 installed ports up to date" plus "app up to date" becomes "All 4 installed ports
        // up to date · app up to date · checked just now".
        StatusText.Text = char.ToUpperInvariant(parts[0][0]) + parts[0][1..] + string.Join(" · ", parts.Skip(1).Select(p => " · " + p)) + " · checked just now";
    }

    /// <summary>
    /// LatestAsync returning null is taken as "up to date". A release that was found is kept in
    /// _appRelease, which both the update button and later calls rely on.
    /// </summary>
    private async Task CheckAppUpdateAsync()
    {
        // A release found earlier still stands; no need to ask again.
        if (_appRelease != null)
        {
            _appChecked = true; _appOutdated = true; UpdateSummary();
            return;
        }
        try
        {
            var release = await AppUpdater.LatestAsync();
            _appChecked = true;
            if (release == null) { _appOutdated = false; DebugLog.Write("updates", "app: up to date"); UpdateSummary(); return; }

            _appOutdated = true;
            _appRelease = release;
            DebugLog.Write("updates", $"app: {release.Tag} available ({release.AssetName})");
            // The update button is shown only for an installed copy. Any other copy gets the
            // summary text but no button.
            Dispatcher.Invoke(() =>
            {
                AppUpdateButton.Content = "Update launcher · " + release.Tag;
                AppUpdateButton.Visibility = IsInstalledCopy() ? Visibility.Visible : Visibility.Collapsed;
                UpdateSummary();
            });

            // The automatic install runs only for an installed copy and only when nothing is
            // building or running. It downloads the release, applies it, then shuts the app down.
            // A failure is logged and the app keeps running.
            if (_settings.AutoUpdateApp && IsInstalledCopy() && !_busy && !_running)
            {
                try
                {
                    AppendLog("Installing ViceLauncher " + release.Tag + " automatically…");
                    var extracted = await AppUpdater.DownloadAsync(release);
                    AppUpdater.ApplyAndRestart(extracted);
                    System.Windows.Application.Current.Shutdown();
                }
                catch (Exception ex)
                {
                    AppendLog("Automatic update failed: " + ex.Message);
                }
            }
        }
        catch
        {
            // Nothing was learned, so the summary says nothing about the app.
            _appChecked = false;
            DebugLog.Write("updates", "app: could not check");
            UpdateSummary();
        }
    }

    /// <summary>
    /// A copy counts as installed when its executable path starts, ignoring case, with the per-user
    /// LocalApplicationData\Programs\ViceLauncher folder. If ProcessPath is null, the empty string
    /// fails the test, so the copy counts as not installed.
    /// </summary>
    private static bool IsInstalledCopy()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var exe = Environment.ProcessPath ?? "";
        return exe.StartsWith(Path.Combine(local, "Programs", "ViceLauncher"), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Does nothing until a release has been found. It refuses while a port runs or builds, because
    /// the update ends with the app shutting down.
    /// </summary>
    private void AppUpdate_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_appRelease == null) return;
        if (_running || _busy)
        {
            MessageBox.Show(this, "Stop the port first: updating ViceLauncher restarts it, which would close the game.",
                "ViceLauncher", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var window = new AppUpdateWindow(_appRelease) { Owner = this };
        window.ShowDialog();
        // The detail pane is rebuilt after the dialog closes, whether or not the update went
        // ahead.
        BuildDetail();
        if (window.Updated)
        {
            AppendLog("Updating to " + _appRelease.Tag + " and restarting…");
            System.Windows.Application.Current.Shutdown(); // the wrapper swaps files while the app is closed
        }
    }

    private async void UpdateNow_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // This guard mirrors InstallAsync's other callers, so a click during a run or build is
        // ignored.
        if (_busy || _running) return;
        await InstallAsync();
    }

    /// <summary>
    /// Any failure while writing is swallowed, so a log that cannot be saved never interrupts the
    /// install flow.
    /// </summary>
    private void SaveInstallLog(Effort effort)
    {
        // Write the whole install transcript next to the port, so the commands
        // that were run can be read back after the console has gone.
        try
        {
            var dir = PathService.LogsDir(_settings, effort.Id);
            Directory.CreateDirectory(dir);
            // The file name carries local time down to the second, so two saves within the same
            // second write to the same file.
            var path = Path.Combine(dir, $"install-{DateTime.Now:yyyyMMdd-HHmmss}.log");
            File.WriteAllText(path, _log.ToString());
        }
        catch { }
    }

    /// <summary>
    /// Toolchain.HasCargo decides which package to request. The build-tools package receives its
    /// own installer switches through winget's --override.
    /// </summary>
    private void InstallToolchain_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // One button installs the missing toolchain through winget: the C build
        // tools when Rust is already there, otherwise Rust itself.
        var command = Toolchain.HasCargo
            ? "install --id Microsoft.VisualStudio.2022.BuildTools -e --accept-package-agreements --accept-source-agreements --override \"--quiet --wait --norestart --add Microsoft.VisualStudio.Workload.VCTools --includeRecommended\""
            : "install --id Rustlang.Rustup -e --accept-package-agreements --accept-source-agreements";

        try
        {
            // The "runas" verb asks Windows to run winget elevated, and it works only together
            // with UseShellExecute. If the user declines the prompt, Process.Start throws, and the
            // catch below shows the command to run by hand.
            Process.Start(new ProcessStartInfo("winget", command) { UseShellExecute = true, Verb = "runas" });
            AppendLog("Started the installer. Approve the Windows prompt, then press Retry install.");
            StatusText.Text = "Installer started — approve the Windows prompt, then press Retry install.";
            AppendLog("Command: winget " + command);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not start the installer: " + ex.Message;
            AppendLog("Fix manually: winget " + command);
        }
    }

    /// <summary>
    /// The port, recipe and state are captured before the await, so switching to another port
    /// mid-repair cannot mix their data.
    /// </summary>
    private async void Repair_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_effort == null || _recipe == null) return;
        if (_busy || _running) { StatusText.Text = "Stop the port first, then repair it."; return; }

        var effort = _effort;
        var recipe = _recipe;
        var state = PortStore.LoadState(_settings, effort.Id);
        _busy = true; UpdateActions();
        StatusText.Text = "Repairing " + effort.Name + "…";

        try
        {
            // Log lines may arrive from the repair's worker code, so each one is posted to the UI
            // thread.
            Action<string> log = line => Dispatcher.BeginInvoke(() => AppendLog(line));
            var result = await PortTools.RepairAsync(_settings, effort.Id, recipe, state, log);
            // For example, 3 linked and 0 copied reports "re-linked 3 and copied 0 missing
            // file(s).", while 0 and 0 reports that every file is already in place.
            var summary = result.Linked + result.Copied == 0
                ? "every game file for this port is already in place."
                : $"re-linked {result.Linked} and copied {result.Copied} missing file(s).";
            StatusText.Text = "Repair: " + summary;
            AppendLog("Repair: " + summary);
            // The view is refreshed only if the repaired port is still the one selected.
            if (_effort?.Id == effort.Id) { _state = state; _row?.Update(state, effort); LoadPortSizes(); }
        }
        catch (Exception ex)
        {
            DebugLog.Write("error", "repair: " + ex);
            StatusText.Text = "Repair failed: " + ex.Message;
            AppendLog("Repair failed: " + ex.Message);
        }
        finally { _busy = false; UpdateActions(); }
    }

    /// <summary>
    /// After the user confirms, deletes the port's whole workspace folder and resets its row and
    /// cached state to a fresh, empty PortState.
    /// </summary>
    private void Uninstall_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_effort == null) return;
        if (_busy || _running) { StatusText.Text = "Stop the port first, then uninstall it."; return; }

        var answer = MessageBox.Show(this,
            "Remove " + _effort.Name + " from this PC?\n\nThis deletes its workspace (the port's files, its downloaded release and its saves) but never your GTA VI folder.",
            "ViceLauncher", MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (answer != MessageBoxResult.OK) return;

        try
        {
            var dir = PathService.PortDir(_settings, _effort.Id);
            if (Directory.Exists(dir)) FsUtil.DeleteTree(dir);
            _state = new PortState();
            _row?.Update(_state, _effort);
            _row?.SetUnknown();
            // The cached size is dropped before sizes are reloaded, so the list does not keep
            // showing the old size.
            _portSizes.Remove(_effort.Id);
            LoadPortSizes();
            // The install log is cleared and hidden along with the port's files.
            _log.Clear();
            _logVisible = false;
            // Success is judged by whether the folder still exists. Files that are in use can
            // survive DeleteTree, and that case gets the "partly removed" message.
            var removed = !Directory.Exists(dir);
            DebugLog.Write("app", "uninstall " + _effort.Id + " · " + dir + " removed=" + removed);
            StatusText.Text = removed
                ? _effort.Name + " uninstalled — its folder, links and downloads are gone."
                : _effort.Name + " is partly removed — some files in " + dir + " were in use.";
            BuildDetail();
            RefreshVisible();
        }
        catch (Exception ex)
        {
            DebugLog.Write("error", "uninstall: " + ex);
            MessageBox.Show(this, "Could not remove it: " + ex.Message, "ViceLauncher", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Fetches the port's readme, rescans it for flags, and saves them as the flag cache. After the
    /// await, the work is dropped if the user has switched to another port or recipe.
    /// </summary>
    private async Task RescanFlagsAsync()
    {
        var effort = _effort;
        var recipe = _recipe;
        if (effort == null || recipe == null) return;
        try
        {
            var readme = await FlagScanner.FetchReadmeAsync(recipe);
            if (!ReferenceEquals(_effort, effort) || !ReferenceEquals(_recipe, recipe)) return;
            if (string.IsNullOrWhiteSpace(readme))
            {
                // With no readme, the recipe's own flags are cached, but only when no cache exists
                // yet, so an earlier scan is never overwritten with less.
                if (!PortStore.FlagCacheExists(_settings, effort.Id))
                    PortStore.SaveFlagCache(_settings, effort.Id, recipe.Flags);
                return;
            }
            var updated = FlagScanner.Scan(recipe, readme);
            _flags.Clear(); _flags.AddRange(updated);
            foreach (var f in _flags)
            {
                var was = _options.TryGetValue(f.Key, out var kept);
                // A saved option wins over the flag's default. For example, a flag with default
                // "1" and saved "0" shows unchecked; with nothing saved it shows checked.
                f.IsChecked = was ? kept == "1" : string.Equals(f.Default, "1", StringComparison.Ordinal);
                // A non-boolean flag with an empty value starts from its default.
                if (f.Kind != FlagKind.Bool && string.IsNullOrWhiteSpace(f.Value)) f.Value = f.Default;
            }
            PortStore.SaveFlagCache(_settings, effort.Id, _flags);
            // The option rows are rebuilt only if the options panel exists.
            if (_optionsHost != null)
            {
                _optionsHost.Children.Clear();
                foreach (var f in _flags) _optionsHost.Children.Add(FlagRow(f, effort));
            }
        }
        catch { }
    }

    private void StopCurrentProcess()
    {
        // Cancel first so the waiting code can stop; kill the whole tree
        // directly too, in case nothing is polling.
        try { _runCts?.Cancel(); } catch { }
        try { _currentProcess?.Kill(entireProcessTree: true); } catch { }
    }

    /// <summary>
    /// The launch's own output is cut from the shared log, starting at the length it had before the
    /// command line was appended. For example, a log of 1200 characters that grows to 1500 yields a
    /// 300-character output that begins with the "&gt; exe" line. _runCts must be set before
    /// calling.
    /// </summary>
    private async Task<LaunchAttempt> RunOnceAsync(string exe, string work, string args, Dictionary<string, string> env)
    {
        var mark = _log.Length;
        var started = DateTime.UtcNow;
        string? window = null;
        AppendLog("> " + exe + (args.Length > 0 ? " " + args : ""));
        var code = await Task.Run(() => Runner.RunAsync(exe, work, args, env,
            line => Dispatcher.BeginInvoke(() => { AppendLog(line); _console?.Append(line); }),
            _runCts!.Token,
            process =>
            {
                // Stores the process so StopCurrentProcess can kill it, and starts the window
                // watcher without awaiting it.
                _currentProcess = process;
                _ = WatchWindowAsync(process, title => window = title);
            },
            _recipe?.Run.Stdin));
        var output = _log.Length > mark ? _log.ToString(mark, _log.Length - mark) : "";
        // The window title is filled in by the watcher's callback. It stays null if no window
        // appeared before the run ended.
        return new LaunchAttempt(code, DateTime.UtcNow - started, window, output);
    }

    /// <summary>
    /// Polls once a second, up to 300 times. It stops when the process exits, when a window title
    /// appears, or when the title can no longer be read.
    /// </summary>
    private async Task WatchWindowAsync(System.Diagnostics.Process process, Action<string> onWindow)
    {
        bool warnedAboutInput = false;
        for (var i = 0; i < 300; i++)
        {
            await Task.Delay(1000);
            if (process.HasExited) return;
            string? title;
            try { title = process.MainWindowTitle; }
            catch { break; }
            if (!string.IsNullOrWhiteSpace(title))
            {
                onWindow(title);
                await Dispatcher.InvokeAsync(() => { AppendLog("Game window: " + title); SetLaunchStatus("Running · " + title); });
                return;
            }
            // After about 30 polls with no window, it checks once whether the last 600 characters
            // of output look like a prompt waiting for input.
            if (!warnedAboutInput && i >= 30)
            {
                warnedAboutInput = true;
                // Read on the UI thread, which is the one appending to the log.
                var tail = await Dispatcher.InvokeAsync(() => _log.Length > 600 ? _log.ToString(_log.Length - 600, 600) : _log.ToString());
                // Matches prompts such as "[y/N]", "(y/n)", "press any key" or "continue?",
                // ignoring case.
                if (Regex.IsMatch(tail, @"\[[Yy]/[Nn]\]|\([yYnN]/[yYnN]\)|press any key|continue\?", RegexOptions.IgnoreCase))
                    await Dispatcher.InvokeAsync(() =>
                    {
                        AppendLog("This build is asking a question. The launcher already closed its input, so it is using the default answer.");
                        AppendLog("If it stays here, add a \"stdin\" answer to the recipe for this port.");
                        AppendLog("Log: " + System.IO.Path.Combine(PathService.LogsDir(_settings, _effort?.Id ?? "port"), "latest launch file in this folder"));
                    });
            }
        }
    }

    /// <summary>
    /// Picks the port's program from every .exe under its folder. Files under the linked game
    /// folder and names containing an installer or crash-tool word are skipped, then the highest
    /// ScoreExecutable wins and file size breaks ties. Returns null when the folder is missing or
    /// nothing is left.
    /// </summary>
    private string? FindPortExecutable(Effort effort)
    {
        var dir = PathService.PortDir(_settings, effort.Id);
        if (!Directory.Exists(dir)) return null;
        string[] noise = { "unins", "vcredist", "vc_redist", "unitycrash", "crashreport", "dxsetup", "dotnet" };
        // The game's own files linked under game/ are never the port's program.
        var game = PathService.GameDir(_settings, effort.Id) + System.IO.Path.DirectorySeparatorChar;
        return Directory.EnumerateFiles(dir, "*.exe", SearchOption.AllDirectories)
            .Where(f => !f.StartsWith(game, StringComparison.OrdinalIgnoreCase))
            .Where(f => !noise.Any(n => System.IO.Path.GetFileName(f).Contains(n, StringComparison.OrdinalIgnoreCase)))
            .Select(f => new FileInfo(f))
            .OrderByDescending(f => ScoreExecutable(f.Name))
            .ThenByDescending(f => f.Length)
            .FirstOrDefault()?.FullName;
    }

    /// <summary>
    /// Applies only when the output looks like a usage or unknown-command error and the game's
    /// executable can be found. It then prefers an engine executable in the app folder whose name
    /// lacks "desktop", and otherwise reuses the current executable. Either way the arguments are
    /// run "&lt;game&gt;" --execute.
    /// </summary>
    private (string Exe, string Args)? FindEngineFallback(Effort effort, string log, string currentExe)
    {
        if (!log.Contains("unrecognized subcommand", StringComparison.OrdinalIgnoreCase) &&
            !log.Contains("Usage:", StringComparison.OrdinalIgnoreCase) &&
            !log.Contains("unknown command", StringComparison.OrdinalIgnoreCase)) return null;
        var game = ViceLauncher.Services.InstallEngine.FindGameExe(PathService.GameDir(_settings, effort.Id));
        if (game == null) return null;
        var appDir = PathService.AppDir(_settings, effort.Id);
        if (System.IO.Directory.Exists(appDir))
        {
            var engine = System.IO.Directory.EnumerateFiles(appDir, "*engine*.exe", System.IO.SearchOption.AllDirectories)
                .FirstOrDefault(f => !System.IO.Path.GetFileName(f).Contains("desktop", StringComparison.OrdinalIgnoreCase));
            if (engine != null) return (engine, "run \"" + game + "\" --execute");
        }
        return (currentExe, "run \"" + game + "\" --execute");
    }

    /// <summary>
    /// Each check is independent, so one failure text can add several "Fix:" lines to the log.
    /// </summary>
    private void ExplainFailure(string text)
    {
        if (text.Contains("VCRUNTIME140", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("MSVCP140", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("0xc000007b", StringComparison.OrdinalIgnoreCase))
            AppendLog("Fix: install the Microsoft Visual C++ x64 redistributable, then launch again: https://aka.ms/vs/17/release/vc_redist.x64.exe");
        if (text.Contains("not on PATH", StringComparison.OrdinalIgnoreCase) ||
            (text.Contains("cargo", StringComparison.OrdinalIgnoreCase) && text.Contains("not found", StringComparison.OrdinalIgnoreCase)))
            AppendLog("Fix: install Rust from rustup.rs with the MSVC toolchain, then press Retry install.");
        if (text.Contains("no such file", StringComparison.OrdinalIgnoreCase) && text.Contains("game_scarlett_master", StringComparison.OrdinalIgnoreCase))
            AppendLog("Fix: the folder in Settings does not hold the game executable. Point it at the folder that does.");
        if (text.Contains("storage", StringComparison.OrdinalIgnoreCase) && text.Contains("denied", StringComparison.OrdinalIgnoreCase))
            AppendLog("Fix: a port could not write its cache. Check that " + ViceLauncher.Services.PathService.LocalRoot + " is writable.");
    }

    /// <summary>
    /// The runtime offer comes before the report, so the user can act on it first.
    /// </summary>
    private void ShowPortFailure(Effort effort, LaunchAttempt attempt, FailureInfo failure)
    {
        if (failure.NeedsVcRuntime) OfferVcRuntime(effort);

        // The exit code is reinterpreted as unsigned for the hex form. For example, -1073741515 is
        // shown as 0xC0000135.
        var code = (uint)attempt.ExitCode;
        var note = FailureHistory.Note(attempt.ExitCode, attempt.Output);

        var report =
            $"Launch failed for {effort.Name} ({effort.Repo}).\n" +
            $"Exit code {attempt.ExitCode} (0x{code:X8}) — {failure.Reason}.\n" +
            $"Ran for {attempt.Elapsed.TotalSeconds:0} seconds.\n\n" +
            failure.Explanation + "\n\n" + failure.Advice + "\n\n" +
            (note == null ? "" : note + "\n\n") +
            "Last output, colour codes removed:\n" +
            FailureClassifier.Tail(attempt.Output, 20) + "\n";

        try
        {
            // With no repository set, the window gets neither a link to the port's repository page
            // nor a crash-report link. The save callback writes the report text through
            // SaveFailureDiagnostics.
            var window = new ErrorReportWindow(
                "Launch failed for " + effort.Name,
                report,
                failure.Explanation + " " + failure.Advice,
                false,
                string.IsNullOrWhiteSpace(effort.Repo) ? null : "https://github.com/" + effort.Repo,
                failure.Kind == FailureKind.Port
                    ? "This is the port, not the launcher"
                    : "A dependency is missing, not a launcher bug",
                text => SaveFailureDiagnostics(effort, text),
                string.IsNullOrWhiteSpace(effort.Repo) ? null : ErrorReporter.PortCrashUrl(effort, attempt.ExitCode, attempt.Output, _settings, _rig))
            { Owner = this };
            window.ShowDialog();
        }
        catch (Exception ex)
        {
            // If the report window cannot be shown, the short reason still reaches the status
            // line.
            StatusText.Text = failure.Reason + ".";
            AppendLog("Could not show the failure details: " + ex.Message);
        }
    }

    /// <summary>
    /// Yes starts an elevated runtime install, and Cancel does nothing. No copies the runtime files
    /// into the port's own folder, which needs no permission.
    /// </summary>
    private void OfferVcRuntime(Effort effort)
    {
        var answer = System.Windows.MessageBox.Show(this,
            "This port needs the Microsoft Visual C++ x64 runtime.\n\n" +
            "Yes — install it now. Windows will ask for administrator permission.\n" +
            "No — copy the runtime beside the port instead. No permission needed.\n" +
            "Cancel — do nothing.",
            "Visual C++ runtime needed", System.Windows.MessageBoxButton.YesNoCancel, System.Windows.MessageBoxImage.Question);

        if (answer == System.Windows.MessageBoxResult.Cancel) return;

        if (answer == System.Windows.MessageBoxResult.Yes)
        {
            InstallVcRuntimeAsync();
            return;
        }

        var folder = VcRuntime.TargetFolder(_settings, effort.Id, PortStore.LoadState(_settings, effort.Id));
        // A null folder means TargetFolder found nowhere to copy to, usually because the port is
        // not installed.
        if (folder == null)
        {
            var wanted = PathService.PortDir(_settings, effort.Id);
            System.Windows.MessageBox.Show(this,
                "The port's folder was not found, so the runtime could not be copied.\n\nLooked for " + wanted + ".\nIf the port is not installed yet, install it first.",
                "ViceLauncher", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // DeployLocal returns the names of the files it copied. An empty list means nothing could
        // be copied, and the message suggests installing instead.
        var copied = VcRuntime.DeployLocal(folder);
        AppendLog(copied.Count > 0
            ? "Visual C++ runtime copied into " + folder + ": " + string.Join(", ", copied)
            : "No runtime files were available to copy.");
        System.Windows.MessageBox.Show(this,
            copied.Count > 0
                ? $"Copied {copied.Count} runtime file(s) into:\n{folder}\n\nLaunch it again."
                : "The launcher has no runtime files to copy here, so it has to be installed instead.",
            "ViceLauncher", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }

    /// <summary>
    /// InstallAsync reports whether the installer launched, together with a message to show. The
    /// message box uses a warning icon when it did not launch.
    /// </summary>
    private async Task InstallVcRuntimeAsync()
    {
        try
        {
            var (launched, message) = await ViceLauncher.Services.VcRuntime.InstallAsync(
                line => Dispatcher.BeginInvoke(() => AppendLog(line)));
            System.Windows.MessageBox.Show(this, message, "ViceLauncher",
                System.Windows.MessageBoxButton.OK,
                launched ? System.Windows.MessageBoxImage.Information : System.Windows.MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(this, "Could not install the runtime: " + ex.Message,
                "ViceLauncher", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }
}
