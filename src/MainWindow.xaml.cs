/*
 * Builds and maintains the main window's port list. LoadPortsAsync gathers candidates from Build
 * Watch, PortWatch, the runner catalog, Hails and locally installed retired ports. It deduplicates
 * them, scores them against the detected rig, ranks them and rebuilds the observable _rows
 * collection. ApplySort then reorders _rows in place, and RefreshVisible copies the rows that pass
 * the search and filter into _visible, which is what the list control shows. The constructor wires
 * the timers, and the Loaded handler runs the startup sequence: detect the rig, refresh the runner
 * catalog, load ports, then scan the game folder. _restoring is raised around every bulk rewrite
 * of the collections or the selection.
 */
using System.Linq;

namespace ViceLauncher;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Loaded once, when the window is constructed. LoadPortsAsync writes LastCheckUtc back into it
    /// and saves it after every successful load.
    /// </summary>
    private readonly Model.Settings _settings = Services.PortStore.LoadSettings();
    /// <summary>
    /// Every listed port, in the current sort order. It is rebuilt by LoadPortsAsync and reordered
    /// only through Move calls in ApplySort.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<PortRow> _rows = new();
    /// <summary>
    /// The subset of _rows that passes MatchesFilter. It is the ItemsSource of PortList, so it
    /// decides what the user sees.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<PortRow> _visible = new();
    /// <summary>
    /// Set just after InitializeComponent. RefreshVisible does nothing while this is false.
    /// </summary>
    private bool _uiReady;
    /// <summary>
    /// MatchesFilter recognises "installed", "update" and "untested". Any other value shows every
    /// row.
    /// </summary>
    private string _filter = "all";
    private readonly System.Text.StringBuilder _log = new();
    private readonly System.Collections.Generic.List<Model.FlagOption> _flags = new();
    /// <summary>
    /// The one-hour interval is only the initial value. ApplyCheckTimer replaces it from the
    /// settings before starting the timer.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _checkTimer = new() { Interval = System.TimeSpan.FromHours(1) };
    private readonly System.Windows.Threading.DispatcherTimer _clockTimer = new() { Interval = System.TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Used as a one-shot debounce. Each tick stops the timer before RefreshLogBox runs, so a burst
    /// of log writes inside 120 ms yields a single refresh.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _logTimer = new() { Interval = System.TimeSpan.FromMilliseconds(120) };
    private Model.GameFolderScan? _scan;
    private Model.Rig _rig = Model.Rig.Unknown;
    private System.Collections.Generic.Dictionary<string, string> _options = new();
    private Services.Notifier? _notifier;
    private Services.AppRelease? _appRelease;
    private Model.Effort? _effort;
    private PortRow? _row;
    private Model.Recipe? _recipe;
    private Model.PortState _state = new();
    private System.Threading.CancellationTokenSource? _installCts;
    private System.Threading.CancellationTokenSource? _runCts;
    private bool _busy, _running, _restoring;
    private string? _installingId;
    private Services.InstallProgress? _installProgress;
    private bool _installActive;
    private Model.Effort? _launchOwner;
    private System.Diagnostics.Process? _currentProcess;
    private bool _portsChecking;
    private int _portsChecked, _portsOutdated, _portsUnknown;
    private bool _appChecked, _appOutdated;
    private string? _listNote;
    private string? _recipeError;
    private bool _autoUpdating;
    private ConsoleWindow? _console;
    private System.Windows.Controls.ProgressBar? _bar;
    private System.Windows.Controls.TextBlock? _phaseText;
    private System.Windows.Threading.DispatcherTimer? _shaderTimer;
    private System.DateTime _shaderStart;
    private string? _shaderLine;
    private bool _shaderPrepRunning;
    private System.Threading.CancellationTokenSource? _shaderCts;
    private System.Windows.Controls.Button? _primary, _cancel, _uninstall;
    private System.Windows.Controls.TextBox? _logBox;
    private System.Windows.Controls.TextBlock? _live;
    private bool _sourcesReady;
    private System.Windows.Controls.Button? _logToggle, _copyLog;
    private bool _logVisible;
    private System.Windows.Controls.StackPanel? _optionsHost;
    private System.Windows.Controls.TextBlock? _securityText;
    /// <summary>
    /// Sort key and direction used by ApplySort. The defaults are fit, descending.
    /// </summary>
    private string _sortKey = "fit";
    private bool _sortDesc = true;
    /// <summary>
    /// Keys here are compared ordinally, so they are case-sensitive, unlike the case-insensitive id
    /// comparisons used elsewhere in this class.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, long> _portSizes = new(System.StringComparer.Ordinal);

    public MainWindow()
    {
        InitializeComponent();
        // The list is bound to the filtered copy, not to _rows, so filtering never changes the
        // order held in _rows.
        PortList.ItemsSource = _visible;
        _uiReady = true;
        UpdateSortHeads();
        // Only "light", in any letter case, picks the light theme. Null, empty or any other value
        // gives the dark theme.
        if (System.String.Equals(_settings.Theme, "light", System.StringComparison.OrdinalIgnoreCase)) ApplyTheme(false); else ApplyTheme(true);
        ApplySources();
        SourceInitialized += (_, _) => ApplyWindowTheme();
        _logTimer.Tick += (_, _) => { _logTimer.Stop(); RefreshLogBox(); };
        _checkTimer.Tick += async (_, _) => await LoadPortsAsync(force: true, notify: true);
        _clockTimer.Tick += (_, _) => UpdateCheckText();
        Closing += (_, _) => { OnClosingCleanup(); _notifier?.Dispose(); };
        Loaded += async (_, _) =>
        {
            // Detection runs off the UI thread, and _rig is assigned inside the lambda. Until this
            // await finishes, _rig is still Model.Rig.Unknown.
            await System.Threading.Tasks.Task.Run(() => _rig = Services.SystemInfo.Detect(_settings.GpuAdapter));
            Services.DebugLog.Write("system", $"{_rig.GpuName} · {_rig.VramGb} GB VRAM · {_rig.Cpu} · {_rig.RamGb} GB RAM · {_rig.Os}");
            // The token source cancels after three seconds, which bounds how long startup waits on
            // the runner catalog refresh.
            using (var cts = new System.Threading.CancellationTokenSource(System.TimeSpan.FromSeconds(3)))
                await Services.RunnerCatalog.RefreshAsync(cts.Token);
            ApplyCheckTimer();
            _clockTimer.Start();
            TrackerText.Text = "";
            // The first load contacts the tracker with force only when CheckOnStart is set.
            await LoadPortsAsync(force: _settings.CheckOnStart, notify: true);
            if (!string.IsNullOrWhiteSpace(_settings.GameFolder))
            {
                var folder = _settings.GameFolder;
                // The folder path is copied into a local before Task.Run, so the scan uses the
                // value read here. The detail view is rebuilt only if no install or run is in
                // progress.
                _scan = await System.Threading.Tasks.Task.Run(() => Services.SystemInfo.Scan(folder));
                if (!_busy && !_running) BuildDetail();
            }
        };
    }

    private void ApplyCheckTimer()
    {
        _checkTimer.Stop();
        // Zero or a negative interval leaves automatic checking off. A positive value below 5 is
        // raised to 5; for example, 2 gives 5 minutes and 30 stays 30.
        if (_settings.CheckIntervalMinutes <= 0) return;
        _checkTimer.Interval = System.TimeSpan.FromMinutes(System.Math.Max(5, _settings.CheckIntervalMinutes));
        _checkTimer.Start();
    }

    private async System.Threading.Tasks.Task LoadPortsAsync(bool force = false, bool notify = false)
    {
        // The placeholder note is shown only on a cold start, when no port is selected and the
        // list is empty.
        if (_effort == null && _rows.Count == 0)
        {
            _listNote = force ? "Checking the tracker…" : "Loading ports…";
            BuildDetail();
        }
        ShowCheck(true, force ? "Checking the tracker…" : "Loading…");
        try
        {
            var candidates = new System.Collections.Generic.List<Model.Effort>();
            var usedIds = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            var usedRepos = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            // Deduplicates candidates: the first source to add an id or a repo wins, so source
            // order sets priority. The id is reserved before the repo test, so an entry rejected
            // for a repeated repo still blocks its id. Repos are trimmed and lose trailing
            // slashes, so "x/y/" and "x/y" collide. An empty repo skips the repo test.
            void Add(Model.Effort e)
            {
                var repo = (e.Repo ?? "").Trim().TrimEnd('/');
                if (!usedIds.Add(e.Id)) return;
                if (repo.Length > 0 && !usedRepos.Add(repo)) return;
                candidates.Add(e);
            }

            Services.BuildWatchResult? buildWatch = null;
            if (_settings.SourceBuildWatch)
            {
                buildWatch = await Services.BuildWatchClient.LoadAsync(force);
                foreach (var e in buildWatch.Ports)
                {
                    // Build Watch entries whose id is in the runner catalog are skipped here and
                    // come in later through the catalog loop.
                    if (Services.RunnerCatalog.Has(e.Id)) continue;
                    // A repo that matches a known recipe renames the entry in place to that
                    // recipe's id.
                    var matchId = Services.RecipeStore.IdForRepo(e.Repo);
                    if (matchId != null)
                    {
                        e.Id = matchId;
                        Add(e);
                        continue;
                    }
                    var ids = Services.RecipeStore.IdsForBuildWatch(e.Name);
                    // With no recipe ids, the entry is kept under its own id only when it names a
                    // repo. With no ids and a blank repo, it is dropped.
                    if (ids.Count == 0 && !string.IsNullOrWhiteSpace(e.Repo)) Add(e);
                    // One copy is made per recipe id. With two or more ids, each name gains the
                    // id's suffix tag, and an "AMD" or "NVIDIA" tag narrows Gpu to that vendor
                    // alone.
                    foreach (var id in ids)
                    {
                        var tag = Suffix(id);
                        var labelled = new Model.Effort
                        {
                            Id = id,
                            Name = ids.Count > 1 ? $"{e.Name} ({tag})" : e.Name,
                            Repo = e.Repo,
                            Summary = e.Summary,
                            Approach = e.Approach,
                            Gpu = tag switch { "AMD" => new[] { "AMD" }, "NVIDIA" => new[] { "NVIDIA" }, _ => e.Gpu },
                            FromBuildWatch = e.FromBuildWatch,
                            Verified = e.Verified,
                            ManualScore = e.ManualScore,
                            Percent = e.Percent,
                            Fps = e.Fps,
                            Story = e.Story,
                            Render = e.Render,
                            Stability = e.Stability,
                            Highlights = e.Highlights,
                            Blockers = e.Blockers,
                        };
                        Add(labelled);
                    }
                }
            }
            Services.TrackerResult? result = null;
            if (_settings.SourcePortWatch)
            {
                result = await Services.TrackerClient.LoadAsync(force);
                // PortWatch entries are kept only if they report a positive fps, are installed
                // locally, or have a runner catalog entry.
                foreach (var e in result.Top.Where(e => e.Fps > 0 || Services.PortStore.PortExists(_settings, e.Id) || Services.RunnerCatalog.Has(e.Id)))
                    Add(e);
            }
            // Runner catalog ports are added only when no source already supplied their id. A
            // runner with positive Fps is marked as loading, booting, reaching the menu and the
            // world and playable; otherwise all five are 0.
            foreach (var runner in Services.RunnerCatalog.All())
                if (!candidates.Any(e => string.Equals(e.Id, runner.Id, System.StringComparison.OrdinalIgnoreCase)))
                {
                    var runnerPort = new Model.Effort
                    {
                        Id = runner.Id, Name = runner.Name, Repo = runner.Recipe.Repo.Length > 0 ? runner.Recipe.Repo : runner.Repo,
                        Approach = runner.Approach, Gpu = runner.Gpu, Summary = runner.Notes,
                        Platform = runner.Platform, LinuxFit = runner.LinuxFit, Verified = runner.Verified,
                        Fps = runner.Fps, Render = runner.Render, Story = runner.Story, Stability = runner.Stability,
                        Loads = runner.Fps > 0 ? 1 : 0, Boots = runner.Fps > 0 ? 1 : 0,
                        Menu = runner.Fps > 0 ? 1 : 0, World = runner.Fps > 0 ? 1 : 0,
                        Playable = runner.Fps > 0 ? 1 : 0,
                    };
                    // A runner's own Percent wins when it is positive; otherwise Score.Percent
                    // derives it from the port just built.
                    runnerPort.Percent = runner.Percent > 0 ? runner.Percent : Services.Score.Percent(runnerPort);
                    Add(runnerPort);
                }
            if (_settings.HailsSources)
                await MergeHailsAsync(candidates, force);
            // Locally installed retired ports that no source listed are appended directly,
            // bypassing Add, and are flagged Retired.
            foreach (var retired in RetiredPorts.Where(r => Services.PortStore.PortExists(_settings, r.Id)))
            {
                if (!candidates.Any(e => string.Equals(e.Id, retired.Id, System.StringComparison.OrdinalIgnoreCase)))
                    candidates.Add(new Model.Effort { Id = retired.Id, Name = retired.Name, Retired = true });
            }
            var board = await Services.BoardClient.BoardAsync(_settings);
            // Board reviews are copied by case-insensitive id, and DailyTrend runs only when a
            // board was returned.
            if (board is not null)
            {
                var byId = board.Ports.ToDictionary(p => p.Id, p => p, System.StringComparer.OrdinalIgnoreCase);
                foreach (var candidate in candidates)
                    if (byId.TryGetValue(candidate.Id, out var boardInfo))
                        candidate.BoardReviews = boardInfo.Reviews;
                Services.DailyTrend.Apply(candidates);
            }
            await Services.StarCounts.ApplyAsync(candidates);
            foreach (var e in candidates)
            {
                // Fit is computed for every candidate against the detected rig after its tuned
                // VRAM figure is attached.
                e.Vram = Services.RecipeStore.TunedVram(e.Id);
                e.Fit = Services.Score.Fit(e, _rig);
            }
            // Hails entries replace the computed fit with their rounded Percent, so 72.4 gives a
            // fit of 72.
            foreach (var e in candidates.Where(e => e.FromHails)) e.Fit = (int)System.Math.Round(e.Percent);
            // Off Windows, Linux-platform ports get a fit floor of LinuxFit, or 92 when that is
            // not positive. A fit of 60 becomes 92, while 95 stays 95.
            if (!System.OperatingSystem.IsWindows())
                foreach (var e in candidates.Where(e => System.String.Equals(e.Platform, "linux", System.StringComparison.OrdinalIgnoreCase)))
                    e.Fit = System.Math.Max(e.Fit, e.LinuxFit > 0 ? e.LinuxFit : 92);
            // Fork overrides replace Repo only after deduplication and scoring, so the repo check
            // in Add saw the original repo.
            foreach (var c in candidates)
                if (_settings.RepoOverrides.TryGetValue(c.Id, out var forkRepo) && !string.IsNullOrWhiteSpace(forkRepo))
                    c.Repo = forkRepo;
            // The initial rank orders by fit, then by Percent. ApplySort later renumbers by
            // whichever key is active.
            var sorted = candidates.OrderByDescending(e => e.Fit).ThenByDescending(e => e.Percent).ToList();
            for (var i = 0; i < sorted.Count; i++) sorted[i].Rank = i + 1;
            // The current or saved selection is captured before _rows is cleared, so it can be
            // restored afterwards.
            var selectedId = _effort?.Id ?? _settings.SelectedPort;
            _restoring = true;
            try
            {
                _rows.Clear();
                for (var i = 0; i < sorted.Count; i++)
                {
                    // The third argument is true only for the top-ranked row, and only when its
                    // fit is above zero.
                    var row = new PortRow(sorted[i], Services.PortStore.LoadState(_settings, sorted[i].Id), i == 0 && sorted[i].Fit > 0);
                    // Fresh rows would lose the live state, so running and install progress are
                    // re-applied. A null install percent shows as indeterminate at 0.
                    row.SetRunning(_launchOwner is not null && System.String.Equals(_launchOwner.Id, sorted[i].Id, System.StringComparison.OrdinalIgnoreCase));
                    if (_installActive && System.String.Equals(_installingId, sorted[i].Id, System.StringComparison.OrdinalIgnoreCase))
                        row.SetInstallProgress(true, _installProgress?.Percent ?? 0, _installProgress?.Percent == null, _installProgress?.Detail ?? "");
                    _rows.Add(row);
                }
            }
            finally { _restoring = false; }
            ApplySort();
            LoadPortSizes();
            // Only ports whose recipe has no homepage, no clone URL and no url-type source go to
            // the repo check. Any failure loading a recipe skips that port.
            var repoCheckList = new System.Collections.Generic.List<Model.Effort>();
            foreach (var e in sorted)
                try
                {
                    var rec = Services.RecipeStore.Load(e.Id);
                    if (!string.IsNullOrWhiteSpace(rec.Homepage) || !string.IsNullOrWhiteSpace(rec.Clone)
                        || System.String.Equals(rec.Source.Type, "url", System.StringComparison.OrdinalIgnoreCase)) continue;
                    repoCheckList.Add(e);
                }
                catch { }
            // Ports with one of those alternative sources have RepoGone cleared.
            foreach (var e in sorted)
                try
                {
                    var rec = Services.RecipeStore.Load(e.Id);
                    if (!string.IsNullOrWhiteSpace(rec.Homepage) || !string.IsNullOrWhiteSpace(rec.Clone)
                        || System.String.Equals(rec.Source.Type, "url", System.StringComparison.OrdinalIgnoreCase)) e.RepoGone = false;
                }
                catch { }
            // The check is not awaited. Each reported port is checked against its recipe again
            // before its row is marked, and the detail view is rebuilt only if that port is the
            // selected one.
            Services.RepoCheck.CheckAsync(repoCheckList, effort =>
            {
                try
                {
                    var rec = Services.RecipeStore.Load(effort.Id);
                    if (!string.IsNullOrWhiteSpace(rec.Homepage) || !string.IsNullOrWhiteSpace(rec.Clone)
                        || System.String.Equals(rec.Source.Type, "url", System.StringComparison.OrdinalIgnoreCase)) return;
                }
                catch { return; }
                _rows.FirstOrDefault(r => System.String.Equals(r.Effort.Id, effort.Id, System.StringComparison.OrdinalIgnoreCase))?.SetRepoGone();
                if (System.String.Equals(_effort?.Id, effort.Id, System.StringComparison.Ordinal)) BuildDetail();
            });
            PortCountText.Text = $"{candidates.Count} ports";
            // The fetch time prefers PortWatch, then Build Watch, then the current UTC time.
            var fetched = result?.FetchedAt ?? buildWatch?.Updated ?? System.DateTime.UtcNow;
            _listNote = null;
            Services.DebugLog.Write("sources",
                (result?.Offline ?? false ? "offline" : "online")
                + $" · build watch {buildWatch?.Ports.Count ?? 0}"
                + $" · portwatch {result?.Top.Count ?? 0}"
                + $" · {candidates.Count} listed"
                + (string.IsNullOrWhiteSpace(result?.Error ?? buildWatch?.Error) ? "" : " · " + (result?.Error ?? buildWatch?.Error)));
            // Stored in the round-trip "o" format. The settings are saved only after
            // DetectNewPorts has run.
            _settings.LastCheckUtc = fetched.ToString("o");
            var fresh = DetectNewPorts(candidates);
            Services.PortStore.SaveSettings(_settings);
            // There are three states: PortWatch off, offline (showing either the built-in list or
            // the age of the cached data), or checked, with its age.
            TrackerText.Text = result is null ? "build watch only"
                : result.Offline ? (result.BuiltIn ? "offline · built-in list" : "offline · last data " + Ago(fetched))
                : "checked " + Ago(fetched);
            TrackerText.ToolTip = result is null ? "PortWatch is switched off; Build Watch is the source."
                : result.Offline ? $"Could not reach portwatch-vi.xyz: {result.Error}" + (result.BuiltIn ? " — the ports below shipped with this version and may be older." : "") : null;
            StatusText.Text = result != null && result.Top.Count == 0 && !System.String.IsNullOrWhiteSpace(result.Error)
                ? "Could not read the tracker: " + result.Error
                : result != null && result.BuiltIn
                    ? $"Could not reach the tracker; showing the {candidates.Count} ports that ship with this version."
                    : $"{candidates.Count} public ports · best for your rig: {sorted.FirstOrDefault()?.Name ?? "none"}";
            // Selection is restored by exact id, skipping retired ports, and falls back to the
            // first row. LoadPort runs only when the row's Effort object differs from the current
            // one.
            var toSelect = _rows.FirstOrDefault(r => r.Effort.Id == selectedId && !r.Effort.Retired) ?? _rows.FirstOrDefault();
            if (toSelect is not null)
            {
                PortList.SelectedItem = toSelect;
                if (!ReferenceEquals(_effort, toSelect.Effort)) LoadPort(toSelect);
            }
            else
            {
                _effort = null;
                _recipe = null;
                BuildDetail();
            }
            await CheckPortUpdatesAsync();
            await CheckAppUpdateAsync();
            // Sorts a second time once the update checks have finished.
            ApplySort();
            if (notify) NotifyNewPorts(fresh);
        }
        catch (System.Exception ex)
        {
            // Any failure lands here. The detail view is rebuilt only when no port is selected, so
            // an open port's detail stays as it was.
            StatusText.Text = "Tracker failed: " + ex.Message;
            _listNote = "Nothing to list — the tracker could not be read. Press Refresh.";
            if (_effort == null) BuildDetail();
        }
        finally { ShowCheck(false); }
    }

    private void Sort_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The button's Tag is the sort key. Clicking the active key flips the direction, and a new
        // key starts descending.
        if (sender is not System.Windows.Controls.Button { Tag: string key }) return;
        if (_sortKey == key) _sortDesc = !_sortDesc; else { _sortKey = key; _sortDesc = true; }
        ApplySort();
        Services.DebugLog.Write("app", $"sorted ports by {_sortKey}{(_sortDesc ? " desc" : " asc")}");
    }

    private void ApplySort()
    {
        var selected = PortList.SelectedItem as PortRow;
        // Unknown keys, including "fit", compare by Fit.
        System.Comparison<PortRow> compare = _sortKey switch
        {
            "speed" => (a, b) => a.Effort.Fps.CompareTo(b.Effort.Fps),
            "graphics" => (a, b) => a.Effort.Render.CompareTo(b.Effort.Render),
            "progress" => (a, b) => a.Effort.Percent.CompareTo(b.Effort.Percent),
            "reviews" => (a, b) => a.Effort.BoardReviews.CompareTo(b.Effort.BoardReviews),
            _ => (a, b) => a.Effort.Fit.CompareTo(b.Effort.Fit),
        };
        // The sort runs on a copy because List.Sort is not stable, so rows with equal keys may
        // swap. _rows is then rearranged with Move calls rather than rebuilt.
        var ordered = _rows.ToList();
        ordered.Sort((a, b) => _sortDesc ? compare(b, a) : compare(a, b));
        _restoring = true;
        try
        {
            // Positions before i are already final, so each IndexOf finds the item at i or later.
            // For example, [C,A,B] sorted to [A,B,C] takes two moves.
            for (var i = 0; i < ordered.Count; i++)
            {
                var index = _rows.IndexOf(ordered[i]);
                if (index != i) _rows.Move(index, i);
                // Rank follows the displayed order under the current key, not the fit order
                // assigned in LoadPortsAsync.
                ordered[i].SetRank(i + 1);
            }
        }
        finally { _restoring = false; }
        // The selection is put back after the moves. The port is reloaded only if its Effort
        // differs from the current one.
        if (selected != null) { PortList.SelectedItem = selected; if (!ReferenceEquals(_effort, selected.Effort)) LoadPort(selected); }
        UpdateSortHeads();
        RefreshVisible();
    }

    private bool MatchesFilter(PortRow row)
    {
        // SearchBox may still be null during InitializeComponent, so a missing box counts as an
        // empty query. An empty query matches every row.
        var q = SearchBox?.Text?.Trim() ?? "";
        // The query matches name, repo or id as a case-insensitive substring.
        if (q.Length > 0 && !row.Name.Contains(q, System.StringComparison.OrdinalIgnoreCase)
            && !(row.Effort.Repo ?? "").Contains(q, System.StringComparison.OrdinalIgnoreCase)
            && !row.Effort.Id.Contains(q, System.StringComparison.OrdinalIgnoreCase)) return false;
        return _filter switch
        {
            "installed" => row.IsInstalled,
            "update" => row.NeedsUpdate,
            "untested" => row.Effort.FromHails,
            _ => true,
        };
    }

    private void RefreshVisible()
    {
        if (!_uiReady) return;
        var shown = _rows.Where(MatchesFilter).ToList();
        var selected = PortList.SelectedItem as PortRow;
        _restoring = true;
        try
        {
            _visible.Clear();
            foreach (var r in shown) _visible.Add(r);
        }
        finally { _restoring = false; }
        // The earlier selection is kept only if that row is still shown.
        if (selected != null && shown.Contains(selected)) PortList.SelectedItem = selected;
        // Shows "3 of 12" when filtering hides rows, and stays empty when every row is shown.
        FilterNote.Text = shown.Count == _rows.Count ? "" : $"{shown.Count} of {_rows.Count}";
    }

    private void Search_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // The hint is visible only while the search box is completely empty.
        SearchHint.Visibility = System.String.IsNullOrEmpty(SearchBox.Text) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        RefreshVisible();
    }

    private void Filter_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // A sender without a string Tag resets the filter to "all".
        _filter = (sender as System.Windows.FrameworkElement)?.Tag as string ?? "all";
        RefreshVisible();
    }
}
