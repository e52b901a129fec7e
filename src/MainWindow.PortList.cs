/*
 * Runs the port list and the detail pane of the main window: sort header arrows, background disk
 * sizes for installed ports, new-port detection and notices, merging remotely listed ports, and
 * the strip that reports a running check. Selecting a row calls LoadPort, which loads the saved
 * state and recipe, applies any repository override, refreshes executable paths and flag options,
 * then rebuilds the pane with BuildDetail. BuildDetail drops every cached control reference before
 * recreating them, so the update helpers work on the new port's controls. Background work (size
 * sums, live board counts) posts results back through the Dispatcher. Shared state sits in fields
 * such as _settings, _effort, _recipe, _state, _row and _restoring.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ViceLauncher.Model;
using ViceLauncher.Services;

namespace ViceLauncher;

public partial class MainWindow : Window
{
    // -------- Sorting

    void UpdateSortHeads()
    {
        // The arrow shows the direction, ▾ when descending and ▴ otherwise, and only the header
        // matching _sortKey gets it; with key "speed" descending, SPEED reads "SPEED ▾" and the
        // others show bare labels.
        string a = _sortDesc ? " ▾" : " ▴";
        FitHead.Content       = "FIT"       + (_sortKey == "fit"       ? a : "");
        SpeedHead.Content     = "SPEED"     + (_sortKey == "speed"     ? a : "");
        GraphicsHead.Content  = "GRAPHICS"  + (_sortKey == "graphics"  ? a : "");
        ProgressHead.Content  = "PROGRESS"  + (_sortKey == "progress"  ? a : "");
    }

    // -------- Checking the board

    void LoadPortSizes()
    {
        // The loop runs over a ToList copy of _rows.
        foreach (var row in _rows.ToList())
        {
            string id = row.Effort.Id;
            // A port with no install folder gets -1 instead of a byte count and is not measured.
            if (!PortStore.PortExists(_settings, id)) { row.SetSize(-1); continue; }
            // A size already in _portSizes is reused, so a measured port's folders are not walked
            // again.
            if (_portSizes.TryGetValue(id, out long s)) { row.SetSize(s); continue; }
            var dir = PathService.PortDir(_settings, id);
            _ = Task.Run(() =>
            {
                // Runs on the thread pool and counts only the app, archive and logs subfolders;
                // other content of the port folder is not summed.
                long bytes = DirSize(Path.Combine(dir, "app"))
                           + DirSize(Path.Combine(dir, "archive"))
                           + DirSize(Path.Combine(dir, "logs"));
                // The cache write and the row update are posted to the UI thread with BeginInvoke
                // rather than made from the worker.
                Dispatcher.BeginInvoke(() => { _portSizes[id] = bytes; row.SetSize(bytes); });
            });
        }
    }

    /// <summary>
    /// Sums file lengths recursively. A missing folder gives 0, a file whose length cannot be read
    /// is skipped, and a failure partway through enumeration keeps the total reached so far.
    /// </summary>
    static long DirSize(string dir)
    {
        long total = 0;
        try
        {
            foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                try { total += new FileInfo(f).Length; } catch { }
        }
        catch { /* vanished mid walk, or never existed */ }
        return total;
    }

    /// <summary>
    /// Return the ports that are not in the known set yet and add them to it.
    /// When the known set is empty, it is seeded with every listed port and
    /// nothing is reported as new.
    /// </summary>
    List<Effort> DetectNewPorts(List<Effort> ports)
    {
        var ids = ports.Select(e => e.Id).ToList();
        var known = _settings.KnownPorts;
        if (known.Count == 0)
        {
            // This ids list becomes the stored known set itself, so later calls extend this same
            // list.
            _settings.KnownPorts = ids;
            return new List<Effort>();
        }

        // fresh is computed before the known set is extended, so it holds ports missing from the
        // set as it stood on entry; an id listed twice in ports appears twice here but is added to
        // the set once below.
        var fresh = ports.Where(e => !known.Contains(e.Id)).ToList();
        foreach (var id in ids)
            if (!known.Contains(id)) known.Add(id);
        return fresh;
    }

    void NotifyNewPorts(List<Effort> fresh)
    {
        if (!_settings.NotifyNewPorts) return;
        // Only ports with fit 70 or more qualify, best first, at most three; fits 95, 82, 71 and
        // 70 notify about the first three, while a batch whose best fit is 69 shows nothing.
        var good = fresh.Where(e => e.Fit >= 70)
            .OrderByDescending(e => e.Fit).Take(3).ToList();
        if (good.Count == 0) return;

        // One port gives the singular title; three give a title that starts with "3 new".
        string title = good.Count == 1 ? "New GTA VI port" : $"{good.Count} new GTA VI ports";
        // Each body line carries the name, fit out of 100, frames per second with no decimals, and
        // the GPUs joined by slashes, or "any GPU" when the list is empty.
        string body = string.Join("\n", good.Select(e =>
            $"{e.Name} — fit {e.Fit}/100, {e.Fps:0} fps " +
            $"({(e.Gpu.Length > 0 ? string.Join("/", e.Gpu) : "any GPU")})"));
        try
        {
            // The notifier is created on first use and reused afterwards; any exception from
            // creating it or showing the notice is swallowed, so a failed notice does not reach
            // the caller.
            _notifier ??= new Notifier();
            _notifier.Notify(title, body);
        }
        catch { }
    }

    void ShowCheck(bool checking, string? label = null)
    {
        // While checking, the bar spins without a known end and the label defaults to "Checking…".
        if (checking)
        {
            CheckBar.Visibility = Visibility.Visible;
            CheckBar.IsIndeterminate = true;
            CheckText.Text = label ?? "Checking…";
            CheckText.Foreground = Brush("TextBrush");
            return;
        }
        // The bar is collapsed before UpdateCheckText runs, because that method leaves the text
        // alone while the bar is visible.
        CheckBar.Visibility = Visibility.Collapsed;
        CheckBar.IsIndeterminate = false;
        UpdateCheckText();
    }

    /// <summary>A determinate bar for a job that knows how far along it is.</summary>
    void ShowCheckProgress(string label, double percent)
    {
        CheckBar.Visibility = Visibility.Visible;
        CheckBar.IsIndeterminate = false;
        CheckBar.Minimum = 0;
        CheckBar.Maximum = 100;
        // Out-of-range input is clamped, so 130 shows a full bar and -5 an empty one.
        CheckBar.Value = Math.Clamp(percent, 0, 100);
        CheckText.Text = label;
        CheckText.Foreground = Brush("TextBrush");
        // The label is mirrored into the window's status line as well.
        StatusText.Text = label;
    }

    // -------- The board

    async Task MergeHailsAsync(List<Effort> candidates, bool force)
    {
        ShowCheckProgress("Reading portboard.example…", 4);
        var hails = await HailsClient.LoadAsync(force, CancellationToken.None);
        // With no remote ports the candidate list is left as it was, and only a non-blank error is
        // logged; the offline note at the end is not reached in this case.
        if (hails.Ports.Count == 0)
        {
            if (!string.IsNullOrWhiteSpace(hails.Error)) AppendLog("portboard.example: " + hails.Error);
            return;
        }

        // Case-insensitive sets of the repository keys and ids already present, used to skip
        // remote entries that duplicate a listed port.
        var haveRepo = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var haveId = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var e in candidates)
        {
            var key = HailsClient.RepoKey(e.Repo);
            // Empty keys are not recorded, so ports without a usable repository key can match only
            // by id.
            if (key.Length > 0) haveRepo.Add(key);
            haveId.Add(e.Id);
        }

        int added = 0;

        for (int i = 0; i < hails.Ports.Count; i++)
        {
            var port = hails.Ports[i];
            var key = HailsClient.RepoKey(port.Repo);
            // A remote port is added only when neither its non-empty repository key nor its id is
            // already present; recording both at once also drops later duplicates within the
            // remote list itself.
            if (!(key.Length > 0 && haveRepo.Contains(key)) && !haveId.Contains(port.Id))
            {
                if (key.Length > 0) haveRepo.Add(key);
                haveId.Add(port.Id);

                candidates.Add(port);
                added++;
            }

            // Progress runs from 6 toward 94 percent across the remote list; with 10 ports, after
            // the third it shows 6 + 88 × 3 / 10 = 32.4.
            ShowCheckProgress($"portboard.example: {i + 1} of {hails.Ports.Count} ranked", 6 + 88.0 * (i + 1) / hails.Ports.Count);
        }

        AppendLog($"portboard.example: {added} added, {hails.Ports.Count - added} already listed here");
        // Ports came back but the fetch was offline, so the entries merged above come from the
        // last kept copy, and the reason is logged.
        if (hails.Offline)
            AppendLog("portboard.example: keeping the last copy (" + hails.Error + ")");
    }

    /// <summary>
    /// Show when the board was last checked, unless a check is still running.
    /// </summary>
    void UpdateCheckText()
    {
        // While a check is running the bar and its label own CheckText, so the time is not written
        // over them.
        if (CheckBar.Visibility == Visibility.Visible) return;
        // RoundtripKind keeps the kind written in the stored string, so a value ending in Z parses
        // as UTC; a blank or unparseable value reads as never checked.
        if (string.IsNullOrWhiteSpace(_settings.LastCheckUtc)
            || !DateTime.TryParse(_settings.LastCheckUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out var last))
        {
            CheckText.Text = "not checked yet";
            CheckText.Foreground = Brush("MutedBrush");
            return;
        }
        CheckText.Text = "checked " + Ago(last);
        CheckText.Foreground = Brush("MutedBrush");
    }

    async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // Both buttons stay disabled while the forced reload runs, so neither a second refresh nor
        // a settings change can start during it.
        RefreshButton.IsEnabled = false;
        SettingsButton.IsEnabled = false;
        await LoadPortsAsync(true, true);
        RefreshButton.IsEnabled = true;
        SettingsButton.IsEnabled = true;
    }

    void PortList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes raised while restoring the saved selection are ignored here.
        if (_restoring) return;
        // Deselection, or an item that is not a PortRow, does nothing.
        if (PortList.SelectedItem is not PortRow row) return;
        LoadPort(row);
    }

    void LoadPort(PortRow row)
    {
        try
        {
            // The new row and effort are set first so everything below, and BuildDetail, work on
            // the newly selected port.
            _row = row;
            _effort = row.Effort;

            // Restoring from settings is not someone clicking a port, so it
            // does not overwrite which port is being remembered.
            if (!_restoring)
            {
                _settings.SelectedPort = _effort.Id;
                PortStore.SaveSettings(_settings);
            }

            _recipeError = null;
            _state = PortStore.LoadState(_settings, _effort.Id);
            try
            {
                _recipe = RecipeStore.Load(_effort.Id);
            }
            catch (Exception ex)
            {
                // A broken recipe costs that port, not the window.
                _recipe = null;
                // The message is shown by BuildDetail in place of the pane, since _recipe is null.
                _recipeError = "This port's recipe could not be read, so the launcher cannot install it: " + ex.Message;
                DebugLog.Write("app", "recipe " + _effort.Id + " unreadable: " + ex.Message);
            }

            DebugLog.Write("app", $"selected {_effort.Id} · phase={_state.Phase} ready={_state.IsReady} canLaunch={_state.CanLaunch}");

            // A recipe with no repository takes the one from the listing.
            if (_recipe is not null && string.IsNullOrWhiteSpace(_recipe.Repo))
                _recipe.Repo = _effort.Repo;
            // A non-blank override from RepoOverrides replaces the repository on both the recipe
            // and the listed effort, so the header also shows it; Homepage is filled from WebUrl
            // only when empty.
            if (_settings.RepoOverrides.TryGetValue(_effort.Id, out var alt) && !string.IsNullOrWhiteSpace(alt))
            {
                if (_recipe is not null)
                {
                    _recipe.Repo = alt;
                    if (string.IsNullOrWhiteSpace(_recipe.Homepage)) _recipe.Homepage = _recipe.WebUrl;
                }
                _effort.Repo = alt;
            }

            // Executable paths and flags depend on the recipe, so a port without one skips both.
            if (_recipe is not null)
            {
                RefreshStatePaths(_effort, _recipe, _state);
                LoadFlags();
            }

            BuildDetail();
        }
        catch (Exception ex)
        {
            // Any failure while loading leaves _recipe null with a message naming the row, so the
            // pane shows that text instead of controls.
            _recipe = null;
            _recipeError = "Could not open " + row.Name + ": " + ex.Message;
            StatusText.Text = _recipeError;
        }
        BuildDetail();
    }

    /// <summary>
    /// Point the saved state at the recipe's executable and working folder
    /// when that executable exists, and save the state only if they changed.
    /// </summary>
    void RefreshStatePaths(Effort effort, Recipe recipe, PortState state)
    {
        string? exe = InstallEngine.ResolvePath(_settings, effort.Id, recipe.Run.Exe);
        // Nothing changes unless the recipe's executable resolves to an existing file.
        if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe)) return;
        // When the recipe's working folder does not resolve, the folder already saved in the state
        // is kept.
        string? work = InstallEngine.ResolvePath(_settings, effort.Id, recipe.Run.WorkingDir) ?? state.WorkDir;

        // Comparison ignores letter case, so a path that differs only in case is assigned but does
        // not trigger a save.
        bool changed = !string.Equals(state.Exe, exe, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(state.WorkDir, work, StringComparison.OrdinalIgnoreCase);
        state.Exe = exe;
        state.WorkDir = work;

        if (changed) PortStore.SaveState(_settings, effort.Id, state);
    }

    void LoadFlags()
    {
        if (_effort is null || _recipe is null) return;

        // The flag list is rebuilt from scratch for each port.
        _flags.Clear();

        // Flags found earlier in this port's own folder.
        var scanned = PortStore.LoadFlagCache(_settings, _effort.Id);

        // Flags from the recipe are merged with flags cached from an earlier scan of the port's
        // folder.
        _flags.AddRange(FlagScanner.Merge(_recipe.Flags, scanned));

        _options = PortStore.LoadOptions(_settings, _effort.Id);

        foreach (var f in _flags)
        {
            bool on;
            string? value;
            // A saved option for the flag key wins, and only the exact string "1" means on; with
            // nothing saved, the flag is on only when its default is exactly "1".
            if (_options.TryGetValue(f.Key, out var s))
            {
                on = s == "1";
            }
            else
            {
                on = string.Equals(f.Default, "1", StringComparison.Ordinal);
            }

            // The text value is stored under the key with ":value" appended; key "fov" reads
            // "fov:value", falling back to the flag's default.
            if (_options.TryGetValue(f.Key + ":value", out var v))
            {
                value = v;
            }
            else
            {
                value = f.Default;
            }

            f.IsChecked = on;
            // Toggle flags carry no value, only the checked state.
            f.Value = f.Kind == FlagKind.Toggle ? null : value;
        }

        // An installed port that has never been scanned gets a background rescan of its flags.
        if (_state.IsReady && !PortStore.FlagCacheExists(_settings, _effort.Id))
            RescanFlagsAsync();
    }

    // -------- The detail pane

    void BuildDetail()
    {
        // Every cached control reference is cleared before the panel is rebuilt, so nothing below
        // points at a control from the previous port.
        DetailPanel.Children.Clear();
        _bar = null;
        _phaseText = null;
        _primary = null;
        _cancel = null;
        _uninstall = null;
        _logBox = null;
        _logToggle = null;
        _live = null;
        _copyLog = null;
        _optionsHost = null;

        // With no port selected, the pane shows the list note, or a prompt when there is none.
        if (_effort is null)
        {
            DetailPanel.Children.Add(Muted(_listNote ?? "Choose a port above."));
            return;
        }
        if (_recipe is null)
        {
            DetailPanel.Children.Add(Muted(_recipeError ?? "No install recipe for this port in this build."));
            return;
        }

        var effort = _effort;
        DetailPanel.Children.Add(BuildHeader(effort));
        if (effort.RepoGone)
            DetailPanel.Children.Add(BuildNukedNotice(effort));
        // The Linux-only notice appears only when the app is running on Windows.
        if (string.Equals(effort.Platform, "linux", StringComparison.OrdinalIgnoreCase) && OperatingSystem.IsWindows())
            DetailPanel.Children.Add(BuildLinuxOnlyNotice());
        // A remotely listed port gets its own notice; any other port without a bundled recipe gets
        // the unsupported notice instead.
        if (effort.FromHails)
            DetailPanel.Children.Add(BuildHailsNotice());
        else if (!RecipeStore.HasRecipe(effort.Id))
            DetailPanel.Children.Add(BuildUnsupportedNotice());

        DetailPanel.Children.Add(BuildActions());
        DetailPanel.Children.Add(BuildProgress());
        DetailPanel.Children.Add(BuildStatusBand(effort));
        if (_row is not null && _row.NeedsUpdate)
            DetailPanel.Children.Add(BuildUpdateBox());
        DetailPanel.Children.Add(BuildBody(effort));
        DetailPanel.Children.Add(new Border { Style = (Style)FindResource("Divider") });
        BuildOptionsBlock();

        if (!string.IsNullOrWhiteSpace(_recipe.Notes))
        {
            DetailPanel.Children.Add(new TextBlock
            {
                Text = _recipe.Notes, Style = (Style)FindResource("Meta"), MaxWidth = 720,
                Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Left
            });
        }

        DetailPanel.Children.Add(BuildLog());
        // Filling in the actions, progress and log comes after every control exists, since these
        // helpers work through the fields set during the build.
        UpdateActions();
        UpdateProgress(null);
        RefreshLogBox();
        DetailScroll.ScrollToTop();
    }

    UIElement BuildBody(Effort e)
    {
        var grid = new Grid
        {
            MaxWidth = 1080, HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 2, 0, 0)
        };
        // Three columns: a flexible main column, a 32 pixel gutter and a 300 pixel side card.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });

        var main = new StackPanel();
        main.Children.Add(BuildAbout(e));
        var prosCons = BuildProsCons(e);
        if (prosCons is not null) main.Children.Add(prosCons);
        grid.Children.Add(main);

        var side = BuildSideCard();
        Grid.SetColumn(side, 2);
        grid.Children.Add(side);
        return grid;
    }

    UIElement BuildHeader(Effort e)
    {
        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };

        var top = new Grid();
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.Children.Add(new TextBlock { Text = e.Name, Style = (Style)FindResource("H1"), FontSize = 24 });

        var rank = new TextBlock
        {
            Text = _row?.Rank ?? e.Rank.ToString("00"),
            Style = (Style)FindResource("Mono"),
            Foreground = Brush("MutedBrush"),
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 4)
        };
        Grid.SetColumn(rank, 1);
        top.Children.Add(rank);
        header.Children.Add(top);

        // Meta order is GPUs, approach when set, stars when above zero, then the repository.
        var meta = new List<string> { e.Gpu.Length > 0 ? string.Join("/", e.Gpu) : "any GPU" };
        if (!string.IsNullOrWhiteSpace(e.Approach)) meta.Add(e.Approach);
        if (e.Stars > 0) meta.Add($"{e.Stars} ★");
        meta.Add(e.Repo);
        header.Children.Add(new TextBlock
        {
            Text = string.Join("   ·   ", meta), Style = (Style)FindResource("Meta"),
            Margin = new Thickness(0, 7, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 900, HorizontalAlignment = HorizontalAlignment.Left
        });

        // Placeholder text that LoadLiveAsync replaces once the counts arrive; the load is started
        // without awaiting it.
        _live = new TextBlock
        {
            Text = "reading the board…", Style = (Style)FindResource("Meta"),
            Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Left
        };
        header.Children.Add(_live);
        _ = LoadLiveAsync(e.Id);
        return header;
    }

    async Task LoadLiveAsync(string portId)
    {
        var counts = await BoardClient.CountsAsync(_settings, portId, CancellationToken.None);
        // Nothing is written once the window has been unloaded.
        if (!IsLoaded) return;

        Dispatcher.Invoke(() =>
        {
            // Counts are dropped if the pane has been rebuilt without a live line or another port
            // is now selected, so a slow reply cannot label the wrong port.
            if (_live is null || _effort?.Id != portId) return;
            if (counts is null)
            {
                _live.Text = "the board could not be reached";
                return;
            }

            // Zero, one and many players get their own wording; 4 gives "4 people in this port".
            var parts = new List<string>
            {
                counts.Playing switch
                {
                    0 => "nobody in this port right now",
                    1 => "1 person in this port",
                    _ => $"{counts.Playing} people in this port"
                }
            };
            // The review part needs both a positive count and a verdict; 2 reviews at 3.5 read "2
            // reviews · 3.5/5".
            if (counts.Reviews > 0 && counts.Verdict is double verdict)
                parts.Add($"{counts.Reviews} review{(counts.Reviews == 1 ? "" : "s")} · {verdict:0.0}/5");
            else
                parts.Add("no reviews yet");

            _live.Text = string.Join("   ·   ", parts);
        });
    }

    void ApplySources()
    {
        // The flag is lowered while the checkboxes are set, so Source_Changed ignores the change
        // events those assignments raise.
        _sourcesReady = false;
        SourceBuildWatch.IsChecked = _settings.SourceBuildWatch;
        SourcePortWatch.IsChecked  = _settings.SourcePortWatch;
        SourceHails.IsChecked      = _settings.HailsSources;
        _sourcesReady = true;
    }

    void Source_Changed(object sender, RoutedEventArgs e)
    {
        // Changes made by ApplySources are ignored; only real toggles are saved and trigger a
        // reload.
        if (!_sourcesReady) return;
        _settings.SourceBuildWatch = SourceBuildWatch.IsChecked == true;
        _settings.SourcePortWatch  = SourcePortWatch.IsChecked  == true;
        _settings.HailsSources     = SourceHails.IsChecked      == true;
        PortStore.SaveSettings(_settings);
        LoadPortsAsync(true, false);
    }

    UIElement BuildLinuxOnlyNotice()
    {
        var border = new Border
        {
            BorderBrush = Brush("LineBrush"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5), Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 0, 0, 12)
        };
        border.Child = new TextBlock
        {
            Text = "NATIVE LINUX — this build runs on Linux only. It is listed here so you can see it, but it cannot be installed or launched from Windows.",
            TextWrapping = TextWrapping.Wrap, FontSize = 12
        };
        return border;
    }

    /// <summary>
    /// Warns that the port's repository is gone, and says whether an existing
    /// install still launches.
    /// </summary>
    UIElement BuildNukedNotice(Effort effort)
    {
        // The wording depends on whether an install folder exists for the port, since an existing
        // install still launches without the repository.
        bool installed = PortStore.PortExists(_settings, effort.Id);
        string text = installed
            ? "☣ NUKED — the repository is gone. Your install is untouched and still launches. You can change the repository link in Tools, or wait for an update."
            : "☣ NUKED — the repository is gone, so this build cannot be downloaded. You can change the repository link in Tools, or wait for an update.";
        var border = new Border
        {
            BorderBrush = Brush("DangerBrush"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5), Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 0, 0, 12)
        };
        border.Child = new TextBlock
        {
            Text = text, TextWrapping = TextWrapping.Wrap,
            Foreground = Brush("DangerBrush"), FontSize = 12
        };
        return border;
    }
}
