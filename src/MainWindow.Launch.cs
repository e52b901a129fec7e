/*
 * Launches the selected port and keeps each port's list row current for the UI. LaunchAsync copies
 * the selection into locals and looks for an executable in three places. It builds the arguments
 * and environment, then runs the process, retrying at most once with an engine fallback and once
 * with the game executable after a fast non-zero exit. It then writes a run report and sets the
 * status, and its finally block clears the running state, checks the game folder and saves state.
 * PortRow holds one port's phase, update status, install progress and size, and each setter raises
 * PropertyChanged for the computed properties that read what it changed.
 */
using System.ComponentModel;
using System.Threading;
using System.Windows;
using ViceLauncher.Model;
using ViceLauncher.Services;

namespace ViceLauncher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Starts the selected port, retries with the engine or the game executable when the first
    /// command is rejected, and writes a run report once it ends.
    /// </summary>
    async Task LaunchAsync()
    {
        // The selection is copied into locals so the whole run, including the finally block, works
        // on the port chosen at start even if the user selects another while awaiting; the check
        // at the end compares _effort against this local.
        var effort = _effort;
        var recipe = _recipe;
        var state = _state;
        if (effort is null || recipe is null) return;

        // The recipe's path is tried first, then the path saved in state; a candidate is kept only
        // if it is non-blank and exists on disk.
        var exe = InstallEngine.ResolvePath(_settings, effort.Id, recipe.Run.Exe);
        if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
            exe = state.Exe;
        if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
        {
            // As a last resort the port folder is searched; the auto-fix line is logged only when
            // something is found.
            var found = FindPortExecutable(effort);
            if (found != null)
            {
                exe = found;
                AppendLog("Auto-fix: the recipe path was missing, using " + Path.GetFileName(found) + " from the port folder.");
            }
        }
        if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
        {
            StatusText.Text = "No executable for this port yet. Install it first.";
            return;
        }

        // A null from ResolvePath falls through to the saved working directory, then to the port
        // folder.
        var workDir = InstallEngine.ResolvePath(_settings, effort.Id, recipe.Run.WorkingDir)
            ?? state.WorkDir ?? PathService.PortDir(_settings, effort.Id);

        string args;
        // An exception while building args aborts before _running is set or any process starts, so
        // nothing needs undoing.
        try
        {
            var gameDir = PathService.GameDir(_settings, effort.Id);
            args = Runner.BuildArgs(recipe, _flags, gameDir, InstallEngine.FindGameExe(gameDir));
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            AppendLog("Cannot launch: " + ex.Message);
            return;
        }

        // Flag-derived variables go in first, so a port-specific launch variable with the same key
        // overwrites them.
        var env = Runner.BuildEnv(_flags);
        foreach (var (key, value) in PortTools.LaunchEnv(_settings, effort.Id, recipe))
            env[key] = value;

        // The preset is only logged here; its arguments arrive through LaunchArgs.
        var preset = PortTools.ActivePreset(_settings, recipe, effort.Id);
        if (preset != null)
            AppendLog("Preset: " + preset.Name);
        var extra = PortTools.LaunchArgs(_settings, recipe, effort.Id);
        // A single space separates the base args and the extras (the preset's, or the user's own
        // with no active preset). Empty base args take the extras alone, with no leading space.
        if (extra.Length > 0)
            args = args.Length > 0 ? args + " " + extra : extra;

        // PrepareLaunch and FinishLaunch run on a pool thread, so each log line they emit is
        // passed to the UI thread with a blocking Dispatcher.Invoke before AppendLog touches
        // controls.
        Action<string> marshal = line => Dispatcher.Invoke(() => AppendLog(line));
        _running = true;
        await Task.Run(() => PrepareLaunch(effort, recipe, marshal));

        _launchOwner = effort;
        SetRowRunning(effort.Id, true);
        // A new token source per run; the finally block disposes it and sets it back to null.
        _runCts = new CancellationTokenSource();
        var started = DateTime.UtcNow;
        if (_settings.MinimiseOnLaunch)
            WindowState = WindowState.Minimized;
        if (_settings.ShowConsole)
        {
            // Any previous console is closed without its prompt before a new one replaces it, and
            // StopCurrentProcess is handed to the new one as its stop callback.
            _console?.CloseWithoutPrompt();
            _console = new ConsoleWindow(effort.Name, _rig.VramGb, _rig.RamGb, StopCurrentProcess);
            _console.Show();
        }
        UpdateActions();
        SetLaunchStatus("Starting…");

        LaunchAttempt? attempt = null;
        try
        {
            // A cancellation only sets this flag, so the stop report runs after the inner try but
            // still inside the outer try, whose finally does the cleanup.
            var stopped = false;
            try
            {
                attempt = await RunOnceAsync(exe, workDir, args, env);

                // Only a fast failure counts as a rejected command: exit 1 after 4 s tries the
                // engine fallback, while exit 1 after 40 s is reported as it is.
                if (attempt.ExitCode != 0 && attempt.Elapsed < TimeSpan.FromSeconds(25))
                {
                    // FindEngineFallback looks at the output and the current exe and yields an
                    // engine path with its args, or no value when none applies.
                    var fallback = FindEngineFallback(effort, attempt.Output, exe);
                    if (fallback.HasValue)
                    {
                        var (engineExe, engineArgs) = fallback.Value;
                        AppendLog("Auto-fix: that command was rejected, so this build runs its engine directly. Starting "
                            + Path.GetFileName(engineExe) + " run …");
                        attempt = await RunOnceAsync(engineExe, workDir, engineArgs, env);
                    }
                }

                // This reads the latest attempt, which may be the engine retry; the retry reuses
                // the original exe with a play argument holding the quoted game executable path.
                if (attempt.ExitCode != 0 && attempt.Elapsed < TimeSpan.FromSeconds(25)
                    && attempt.Output.Contains("beside this program", StringComparison.OrdinalIgnoreCase))
                {
                    var gameExe = InstallEngine.FindGameExe(PathService.GameDir(_settings, effort.Id));
                    if (gameExe != null)
                    {
                        AppendLog("Auto-fix: this build needs the game executable as an argument. Retrying with it.");
                        attempt = await RunOnceAsync(exe, workDir, "play \"" + gameExe + "\"", env);
                    }
                }

                // The phase becomes Stopped after a normal end too, and FinishLaunch runs before
                // the report is written.
                state.Phase = "Stopped";
                await Task.Run(() => FinishLaunch(effort, recipe, marshal));

                // A zero exit skips classification, so the report reason becomes "exited
                // normally".
                var failure = attempt.ExitCode == 0 ? null : FailureClassifier.Classify(attempt.ExitCode, attempt.Output);
                // The command recorded in the report is the first exe plus the first args,
                // whichever retry actually ran.
                var report = PortTools.WriteRunReport(_settings, effort.Id, effort.Name, attempt.ExitCode, attempt.Elapsed,
                    exe + (args.Length > 0 ? " " + args : ""), env, failure?.Reason ?? "exited normally",
                    FailureClassifier.Tail(attempt.Output, 300));
                // An empty path from WriteRunReport means nothing is logged.
                if (report.Length > 0)
                    AppendLog("Run report: " + report);

                // A detected game window takes precedence over the exit code when choosing the
                // status.
                if (attempt.Window != null)
                {
                    SetLaunchStatus("Running · " + attempt.Window);
                    StatusText.Text = "Game window: " + attempt.Window;
                }
                else if (attempt.ExitCode == 0)
                {
                    SetLaunchStatus("Closed");
                }
                else if (failure is not null)
                {
                    // Capitalises the first letter for display, e.g. "missing runtime" becomes
                    // "Missing runtime"; a reason of zero or one character is used unchanged.
                    var reason = failure.Reason.Length <= 1
                        ? failure.Reason
                        : char.ToUpperInvariant(failure.Reason[0]) + failure.Reason[1..];
                    // When an issue will be offered the status shows time and code, e.g. "Exited
                    // after 3s (code 1)"; otherwise it shows the readable reason.
                    SetLaunchStatus(failure.OfferIssue
                        ? $"Exited after {attempt.Elapsed.TotalSeconds:0}s (code {attempt.ExitCode})"
                        : reason);
                    ExplainFailure(attempt.Output);
                    if (failure.OfferIssue)
                    {
                        // The last non-blank line of the stripped output becomes the issue
                        // summary, or "no output" when every line is blank.
                        var lastLine = FailureClassifier.Strip(attempt.Output).Split('\n')
                            .Select(l => l.Trim())
                            .LastOrDefault(l => l.Length > 0) ?? "no output";
                        OfferIssue("Launch failed", effort, $"Exit code {attempt.ExitCode}: {lastLine}");
                    }
                    else
                    {
                        ShowPortFailure(effort, attempt, failure);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is the user's stop; the stop report and FinishLaunch run after this
                // try so they share one path.
                stopped = true;
            }
            catch (Win32Exception ex)
            {
                // A Win32Exception at this point means the OS would not start the process; the log
                // is forced visible and the console is marked finished with -1.
                AppendLog("Windows refused to start it: " + ex.Message);
                _logVisible = true;
                RefreshLogBox();
                StatusText.Text = "Windows refused to start " + effort.Name + ": " + ex.Message;
                AppendLog("That is a permission, policy or architecture problem on this PC, not a launcher bug. An antivirus or AppLocker rule can block it; so can running an x86 build on ARM.");
                _console?.MarkFinished(-1);
            }
            catch (Exception ex)
            {
                // Any other failure is logged, explained and offered as an issue, and the console
                // is marked finished with -1.
                AppendLog("Could not start: " + ex.Message);
                _logVisible = true;
                RefreshLogBox();
                StatusText.Text = "Launch failed: " + ex.Message;
                ExplainFailure(ex.Message);
                OfferIssue("Launch failed", effort, ex.Message);
                _console?.MarkFinished(-1);
            }

            if (stopped)
            {
                // A stopped run is reported with exit code -1, a duration measured from the launch
                // start and the tail of the launcher's own log, since attempt may be null here.
                AppendLog("Stopped.");
                state.Phase = "Stopped";
                await Task.Run(() => FinishLaunch(effort, recipe, marshal));
                var report = PortTools.WriteRunReport(_settings, effort.Id, effort.Name, -1, DateTime.UtcNow - started,
                    exe + (args.Length > 0 ? " " + args : ""), env, "stopped by you",
                    FailureClassifier.Tail(LogTail(300), 300));
                if (report.Length > 0)
                    AppendLog("Run report: " + report);
                _console?.MarkStopped();
            }
        }
        finally
        {
            // attempt is null only when the first run never returned; a later retry that threw
            // still leaves the earlier result here.
            if (attempt is not null)
                _console?.MarkFinished(attempt.ExitCode);
            // This cleanup runs on every exit from the try, so the row and the actions do not stay
            // in the running state after an error or a stop.
            _running = false;
            SetRowRunning(effort.Id, false);
            _launchOwner = null;
            _currentProcess = null;
            _runCts?.Dispose();
            _runCts = null;

            // VerifyGameFolder returns the changed game files; when there are any, only the first
            // three names are logged and a new snapshot of GameRoot becomes the baseline for the
            // next check.
            var changed = InstallEngine.VerifyGameFolder(state);
            if (changed.Count > 0)
            {
                AppendLog($"WARNING: {changed.Count} game file(s) changed since the last check: {string.Join(", ", changed.Take(3))}");
                StatusText.Text = $"{changed.Count} game file(s) changed — the port wrote through a link.";
                if (!string.IsNullOrWhiteSpace(state.GameRoot))
                    state.Snapshot = Hardlinker.Snapshot(state.GameRoot);
            }
            // A failed run that never showed a game window forces the log open.
            if (attempt is not null && attempt.Window == null && attempt.ExitCode != 0)
                _logVisible = true;

            SaveLaunchLog(effort);
            PortStore.SaveState(_settings, effort.Id, state);
            // State is always saved, but the visible row, actions and log are refreshed only if
            // the same port is still selected.
            if (ReferenceEquals(_effort, effort))
            {
                _state = state;
                _row?.Update(state, effort);
                UpdateActions();
                RefreshLogBox();
            }
            // Gets the total time since the launch started.
            MaybeAskForStar(DateTime.UtcNow - started);
        }
    }
}

/// <summary>
/// Each computed property reads Effort or a private field at get time, so a setter that changes a
/// field must raise PropertyChanged for every property depending on it, or that binding stays
/// stale.
/// </summary>
public sealed class PortRow : INotifyPropertyChanged
{
    public enum UpdateState { Unknown, Checking, Current, Available }

    /// <summary>
    /// _phase drives IsInstalled and is copied from PortState by the constructor, SetPhase and
    /// Update.
    /// </summary>
    string _phase;
    UpdateState _updateState;
    DateTime? _checkedAt;

    public PortRow(Effort effort, PortState state, bool isBest)
    {
        Effort = effort;
        _phase = state.Phase;
        IsBest = isBest;
        // Padded to two digits, e.g. 7 gives "07"; ranks of 100 or more keep all their digits.
        Rank = effort.Rank.ToString("00");
    }

    public Effort Effort { get; }
    public bool IsBest { get; }
    public UpdateState UpdateStatus => _updateState;
    public DateTime? CheckedAt => _checkedAt;
    public bool NeedsUpdate => _updateState == UpdateState.Available;
    public string? UpdateUrl { get; private set; }
    public string? LatestRef { get; private set; }

    public string VersionText => IsInstalled ? VersionShort : "";
    /// <summary>
    /// Only these three exact, case-sensitive phase strings count as installed; any other phase
    /// does not.
    /// </summary>
    public bool IsInstalled => _phase is "Ready" or "Running" or "Stopped";

    /// <summary>Just the release name, without the per-commit hash lanes. Those belong to tooltips.</summary>
    public string VersionShort
    {
        get
        {
            // Keeps the text before the first " · ", e.g. "v1.2 · abc123" gives "v1.2"; with no
            // separator, or one at index 0, the whole line is returned.
            var cut = VersionLine.IndexOf(" · ", StringComparison.Ordinal);
            return cut > 0 ? VersionLine[..cut] : VersionLine;
        }
    }

    public string Rank { get; private set; }
    public string Name => Effort.Name;

    public bool IsNvidia => Effort.Gpu.Any(g => g.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase));
    public bool IsNativeLinux => string.Equals(Effort.Platform, "linux", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The repository is no longer there — deleted, renamed, or made private.
    /// </summary>
    public bool Nuked => Effort.RepoGone;
    public string NukedTip =>
        "The repository is gone. Change the repository link in Tools, or wait for an update.";

    /// <summary>
    /// Nuked reads Effort.RepoGone directly, so this only raises change events; the flag must
    /// already be set on Effort.
    /// </summary>
    public void SetRepoGone()
    {
        OnPropertyChanged(nameof(Nuked));
        OnPropertyChanged(nameof(NukedTip));
    }

    public bool IsAmd => Effort.Gpu.Any(g =>
        g.Contains("AMD", StringComparison.OrdinalIgnoreCase) ||
        g.Contains("Radeon", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The launcher has no recipe for this port, so it doesn't know how to start it yet.
    /// </summary>
    public bool Unsupported => !RecipeStore.HasRecipe(Effort.Id);

    /// <summary>
    /// Shown as a warning on the row: the port comes from vi.hails.app, or is retired.
    /// </summary>
    public bool Warned => Effort.FromHails || Effort.Retired;

    public string WarnTip =>
        Effort.Retired
            ? "No longer supported. Nothing was removed from your PC — the install is untouched."
            : HailsClient.Warning;

    public string GpuText => Effort.Gpu.Length == 0 ? "any" : string.Join(" / ", Effort.Gpu);

    /// <summary>
    /// The sign of Trend picks the arrow, tooltip and brush, and a zero trend collapses the arrow.
    /// </summary>
    public string TrendText => Effort.Trend > 0 ? "▲" : Effort.Trend < 0 ? "▼" : "";
    public Visibility TrendVisibility => Effort.Trend == 0 ? Visibility.Collapsed : Visibility.Visible;
    public string ReviewsText => Effort.BoardReviews > 0 ? Effort.BoardReviews + " rev" : "";
    public Visibility ReviewsVisibility => Effort.BoardReviews == 0 ? Visibility.Collapsed : Visibility.Visible;
    public string TrendTip => Effort.Trend > 0 ? "Further along than it was yesterday"
        : Effort.Trend < 0 ? "Further behind than it was yesterday" : "";

    /// <summary>
    /// Brushes are looked up in application resources on every read, so these keys must exist or
    /// FindResource throws.
    /// </summary>
    public System.Windows.Media.Brush TrendBrush => Effort.Trend < 0
        ? (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("DangerBrush")
        : (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("SuccessBrush");

    /// <summary>Fit to your PC, or "–" if it can't be worked out.</summary>
    public string FitText => Effort.Fps <= 0 && Effort.Playable < 1 && !Effort.FromHails
        ? "–" : Effort.Fit.ToString();

    public string FpsText => Effort.Fps > 0 ? $"{Effort.Fps:0} fps" : "–";

    /// <summary>Render % — how much of the 25 point milestone ladder this port reaches.</summary>
    public string GraphicsText => Effort.Render <= 0 || (Effort.Fps <= 0 && !Effort.FromHails) ? "–"
        : $"{Effort.Render * 100:0}%";

    public string FitTip => Effort.FromHails
        ? "vi.hails.app's ladder score for this port, not measured on this PC." : "";
    public string SpeedTip => Effort.FromHails
        ? "No frame rate has been reported for this port on vi.hails.app." : "";
    public string GraphicsTip => Effort.FromHails
        ? "Share of vi.hails.app's 25 milestones met, not a graphics test." : "";

    public string PercentText => $"{Effort.Percent:0.#}%";

    /// <summary>Install progress, 0-100. Only meaningful while a download or extract is underway.</summary>
    public double InstallPercent => _installPercent;
    double _installPercent;

    public bool InstallIndeterminate => _installIndeterminate;
    bool _installIndeterminate;

    /// <summary>Short progress line.</summary>
    public string InstallDetail => _installDetail;
    string _installDetail = "";

    public Visibility InstallVisibility =>
        string.IsNullOrEmpty(_installDetail) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Inactive progress blanks the detail, which collapses InstallVisibility; percent and
    /// indeterminate are stored either way.
    /// </summary>
    public void SetInstallProgress(bool active, double percent, bool indeterminate, string detail)
    {
        _installPercent = percent;
        _installIndeterminate = indeterminate;
        _installDetail = active ? detail : "";
        OnPropertyChanged(nameof(InstallPercent));
        OnPropertyChanged(nameof(InstallIndeterminate));
        OnPropertyChanged(nameof(InstallDetail));
        OnPropertyChanged(nameof(InstallVisibility));
    }

    /// <summary>On-disk size of the install, or "–" when there isn't one.</summary>
    public string SizeText { get; private set; } = "–";

    public void SetSize(long bytes)
    {
        // A negative size means no install. 1 GiB and up shows GB with one decimal, 10 MiB and up
        // shows whole MB, and anything less shows KB with a floor of 1, e.g. 5,000,000 bytes gives
        // "4882 KB" and 0 bytes gives "1 KB".
        SizeText = bytes < 0 ? "–"
            : bytes >= 1024L * 1024 * 1024 ? $"{bytes / 1024.0 / 1024 / 1024:0.0} GB"
            : bytes >= 10L * 1024 * 1024 ? $"{bytes / 1024.0 / 1024:0} MB"
            : $"{Math.Max(1, bytes / 1024)} KB";
        OnPropertyChanged(nameof(SizeText));
    }

    public void SetRank(int rank)
    {
        Rank = rank.ToString("00");
        OnPropertyChanged(nameof(Rank));
    }

    public string UpdateLabel => _updateState switch
    {
        UpdateState.Checking => "checking for updates…",
        UpdateState.Current => "up to date",
        UpdateState.Available => "update available",
        _ => "",
    };

    public string VersionLine { get; private set; } = "";

    /// <summary>The hover text for the version line.</summary>
    public string VersionDetail { get; private set; } = "";

    /// <summary>True only while this port's own game runs.</summary>
    public bool IsRunning { get; private set; }

    /// <summary>Measured fps could be 0 for a port with no build to measure.</summary>
    public string Meta => Effort.Fps <= 0 && Effort.Playable < 1
        ? $"no build · {Effort.Percent:0.#}%"
        : $"fit {Effort.Fit} · {Effort.Fps:0} fps · {Effort.Percent:0.#}%";

    /// <summary>
    /// Checking is muted, and Available is warn only when installed; otherwise installed or not
    /// picks success or danger, so an update on an uninstalled port shows danger.
    /// </summary>
    public System.Windows.Media.Brush DotBrush => _updateState switch
    {
        UpdateState.Checking => (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("MutedBrush"),
        UpdateState.Available when IsInstalled => (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("WarnBrush"),
        _ => (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource(IsInstalled ? "SuccessBrush" : "DangerBrush")
    };

    public string DotTip => _updateState switch
    {
        UpdateState.Checking => "Checking for updates",
        UpdateState.Available when IsInstalled => "Update available",
        _ => IsInstalled ? "Installed" : "Not installed",
    };

    /// <summary>
    /// Clears the check time and the version text while a check runs, so VersionShort and
    /// VersionText go empty.
    /// </summary>
    public void SetChecking()
    {
        _updateState = UpdateState.Checking;
        _checkedAt = null;
        VersionLine = "";
        VersionDetail = "";
        OnPropertyChanged(nameof(UpdateStatus));
        OnPropertyChanged(nameof(UpdateLabel));
            OnPropertyChanged(nameof(NeedsUpdate));
        OnPropertyChanged(nameof(VersionLine));
        OnPropertyChanged(nameof(VersionDetail));
        OnPropertyChanged(nameof(VersionShort));
        OnPropertyChanged(nameof(VersionText));
        OnPropertyChanged(nameof(DotBrush));
        OnPropertyChanged(nameof(DotTip));
    }

    /// <summary>
    /// Stamps the check time in UTC and stores the release link, reference and version text.
    /// </summary>
    public void SetUpdate(bool needsUpdate, string? url, string? latest, string versionLine, string versionDetail)
    {
        _updateState = needsUpdate ? UpdateState.Available : UpdateState.Current;
        _checkedAt = DateTime.UtcNow;
        UpdateUrl = url;
        LatestRef = latest;
        VersionLine = versionLine;
        VersionDetail = versionDetail;
        OnPropertyChanged(nameof(UpdateStatus));
        OnPropertyChanged(nameof(UpdateLabel));
            OnPropertyChanged(nameof(NeedsUpdate));
        OnPropertyChanged(nameof(VersionLine));
        OnPropertyChanged(nameof(VersionDetail));
        OnPropertyChanged(nameof(VersionShort));
        OnPropertyChanged(nameof(VersionText));
        OnPropertyChanged(nameof(DotBrush));
        OnPropertyChanged(nameof(DotTip));
    }

    /// <summary>
    /// Stamps the time like SetUpdate, unlike SetChecking, but clears the version text and leaves
    /// UpdateUrl and LatestRef as they were.
    /// </summary>
    public void SetUnknown()
    {
        _updateState = UpdateState.Unknown;
        _checkedAt = DateTime.UtcNow;
        VersionLine = "";
        VersionDetail = "";
        OnPropertyChanged(nameof(UpdateStatus));
        OnPropertyChanged(nameof(UpdateLabel));
            OnPropertyChanged(nameof(NeedsUpdate));
        OnPropertyChanged(nameof(VersionLine));
        OnPropertyChanged(nameof(VersionDetail));
        OnPropertyChanged(nameof(VersionShort));
        OnPropertyChanged(nameof(VersionText));
        OnPropertyChanged(nameof(DotBrush));
        OnPropertyChanged(nameof(DotTip));
    }

    public void SetPhase(string phase)
    {
        _phase = phase;
        OnPropertyChanged(nameof(IsInstalled));
        OnPropertyChanged(nameof(VersionText));
        OnPropertyChanged(nameof(DotBrush));
        OnPropertyChanged(nameof(DotTip));
    }

    /// <summary>
    /// Raises a change only when the value actually differs.
    /// </summary>
    public void SetRunning(bool running)
    {
        if (IsRunning == running) return;
        IsRunning = running;
        OnPropertyChanged(nameof(IsRunning));
    }

    /// <summary>
    /// Only state.Phase is taken, and the notifications match SetPhase; the row keeps the Effort it
    /// was constructed with.
    /// </summary>
    public void Update(PortState state, Effort effort)
    {
        _phase = state.Phase;
        OnPropertyChanged(nameof(IsInstalled));
        OnPropertyChanged(nameof(VersionText));
        OnPropertyChanged(nameof(DotBrush));
        OnPropertyChanged(nameof(DotTip));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
