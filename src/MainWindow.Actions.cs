/*
 * Builds the action controls and status panels of the selected port's detail view, and runs the
 * two long tasks started from them: installing every missing port in turn and preparing shaders.
 * The button row, shader note, status band, update box and notices are rebuilt from the current
 * fields (_effort, _recipe, _state, _settings, _row), so their visibility and text reflect those
 * fields only at build time. Shader preparation pairs ShaderPrepStart and ShaderPrepStop around
 * PortTools.PrepareShadersAsync. A one-second timer redraws elapsed time and the latest log line,
 * which the log callback stores in _shaderLine. _busy and _running keep both long tasks from
 * starting while another operation is active.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using System.Linq;
using ViceLauncher.Model;
using ViceLauncher.Services;

namespace ViceLauncher;

public partial class MainWindow : Window
{
    // Primary button + Cancel + the button set for the selected port.
    private UIElement BuildActions()
    {
        // The bottom margin sits on the row only while it is returned alone; if a shader note is
        // added, the margin moves to the wrapping column below.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };

        _primary = new Button { Style = (Style)FindResource("Primary"), MinWidth = 138, Padding = new Thickness(24, 10, 24, 10), FontSize = 13.5 };
        _primary.Click += Primary_Click;
        row.Children.Add(_primary);

        _cancel = new Button { Style = (Style)FindResource("Secondary"), Content = "Cancel", Margin = new Thickness(8, 0, 0, 0), Visibility = Visibility.Collapsed };
        // The null check lets Cancel do nothing when no install token source is active, rather
        // than throw.
        _cancel.Click += (_, _) => _installCts?.Cancel();
        row.Children.Add(_cancel);
        TextBlock shaderNote = null;
        // The shader button needs a recipe and a ready port, plus either recipe shader prep or a
        // non-blank command from PortTools.ShaderCommand.
        if (_recipe != null && _state.IsReady
            && (_recipe.ShaderPrep.IsConfigured || !string.IsNullOrWhiteSpace(PortTools.ShaderCommand(_settings, _effort.Id, _recipe).exe)))
        {
            // The label depends on ShaderStatus.Prepared at build time; the detail has to be
            // rebuilt for it to change, which PrepareShadersAsync does after a successful run.
            var prep = new Button
            {
                Style = (Style)FindResource("Secondary"),
                Content = ShaderStatus.Prepared(_state) ? "Prepare shaders again" : "Prepare shaders",
                Margin = new Thickness(8, 0, 0, 0)
            };
            // While a run is active the same button cancels it, because PrepareShadersAsync
            // cancels and returns when _shaderCts is already set.
            prep.Click += async (_, _) => await PrepareShadersAsync(prep);
            row.Children.Add(prep);
            // The note is created only alongside the shader button, and its presence decides below
            // whether the row is wrapped in a column.
            shaderNote = ShaderNote();
        }

        var folder = new Button { Style = (Style)FindResource("Secondary"), Content = "Open folder", Margin = new Thickness(8, 0, 0, 0) };
        folder.Click += (_, _) => OpenPath(PathService.PortDir(_settings, _effort.Id));
        row.Children.Add(folder);

        // Uninstall and Repair appear only when the port's folder exists, checked once while the
        // row is built.
        _uninstall = new Button { Style = (Style)FindResource("Ghost"), Content = "Uninstall", Margin = new Thickness(8, 0, 0, 0),
            Visibility = PortStore.PortExists(_settings, _effort.Id) ? Visibility.Visible : Visibility.Collapsed };
        _uninstall.Click += Uninstall_Click;
        row.Children.Add(_uninstall);

        var repair = new Button { Style = (Style)FindResource("Ghost"), Content = "Repair", ToolTip = "Re-link game files this port's folder is missing, from your game folder.", Margin = new Thickness(4, 0, 0, 0),
            Visibility = PortStore.PortExists(_settings, _effort.Id) ? Visibility.Visible : Visibility.Collapsed };
        repair.Click += Repair_Click;
        row.Children.Add(repair);

        var repo = new Button { Style = (Style)FindResource("Ghost"), Content = "Repository", Margin = new Thickness(4, 0, 0, 0) };
        repo.Click += (_, _) =>
        {
            // Falls back to a GitHub address built from the effort's Repo when the recipe has no
            // homepage or no recipe is loaded.
            OpenPath(string.IsNullOrWhiteSpace(_recipe?.Homepage) ? "https://github.com/" + _effort?.Repo : _recipe.Homepage);
        };
        row.Children.Add(repo);

        // A review is public, so it is only offered once the player has opted in to sharing,
        // and only for a port that is actually on this machine.
        if (_settings.ShareData == true && PortStore.PortExists(_settings, _effort.Id))
        {
            var review = new Button { Style = (Style)FindResource("Ghost"), Content = "Review", ToolTip = "Post a public review of this port: a verdict, and the machine it ran on.", Margin = new Thickness(4, 0, 0, 0) };
            review.Click += (_, _) => OpenReview();
            row.Children.Add(review);
        }

        // Starts disabled; AppendLog and RefreshLogBox enable it once the log has text.
        _logToggle = new Button { Style = (Style)FindResource("Ghost"), Content = "Log", Margin = new Thickness(4, 0, 0, 0), IsEnabled = false };
        _logToggle.Click += (_, _) => { _logVisible = !_logVisible; RefreshLogBox(); };
        row.Children.Add(_logToggle);

        var portTools = new Button { Style = (Style)FindResource("Secondary"), Content = "Tools", Margin = new Thickness(4, 0, 0, 0) };
        portTools.Click += (_, _) => OpenPortTools();
        row.Children.Add(portTools);

        // A port from a runner file can be read back and edited; built-in runners cannot.
        if (RunnerCatalog.IsUserEntry(_effort.Id))
        {
            var editRunner = new Button { Style = (Style)FindResource("Ghost"), Content = "Edit runner", Margin = new Thickness(4, 0, 0, 0) };
            editRunner.Click += (_, _) =>
            {
                // The entry is looked up again on click, so an entry removed since the row was
                // built makes the click do nothing.
                var entry = RunnerCatalog.Find(_effort.Id);
                if (entry == null) return;
                new RunnerWindow(() => { }, entry,
                        _rows.Select(r => r.Effort.Id).ToList(), _settings)
                { Owner = this }.ShowDialog();
                // Reloads the port list after the dialog closes, whether or not anything was
                // saved, so edits to the runner show up in the list.
                LoadPortsAsync();
            };
            row.Children.Add(editRunner);
        }

        // Without a shader note, the plain row is returned with its own bottom margin.
        if (shaderNote == null)
            return row;

        // Keep the status text directly below the buttons.
        row.Margin = new Thickness(0);
        var column = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(0, 0, 0, 14) };
        column.Children.Add(row);
        column.Children.Add(shaderNote);
        return column;
    }

    private TextBlock ShaderNote()
    {
        var note = new TextBlock
        {
            Style = (Style)FindResource("Meta"),
            FontSize = 11.5,
            Margin = new Thickness(0, 8, 0, 0)
        };

        // Unprepared shaders get the explanatory text in the default Meta colour; only the
        // prepared cases below set a warning or success brush.
        if (!ShaderStatus.Prepared(_state))
        {
            note.Text = "Shaders are not prepared for this build. The first launch compiles them as it plays; Prepare shaders does it in one go.";
            return note;
        }

        // Value is read only after Prepared returned true, which this code treats as a guarantee
        // that ShadersPreparedAt has a value.
        var when = _state.ShadersPreparedAt.Value;
        // Stale means the prepared build differs from the installed one. The note names both
        // builds, shortened to 20 characters, with fallback wording when either ref is missing.
        if (ShaderStatus.Stale(_state))
        {
            note.Foreground = Brush("WarnBrush");
            note.Text = "Shaders were prepared " + Ago(when) + " for "
                + Shorten(_state.ShadersPreparedFor ?? "another build", 20) + ", but "
                + Shorten(_state.InstalledRef ?? "another build", 20) + " is installed now, so they are out of date: prepare them again.";
        }
        else
        {
            note.Foreground = Brush("SuccessBrush");
            note.Text = "Shaders prepared " + Ago(when) + " for " + Shorten(_state.InstalledRef ?? "this build", 20) + ".";
        }
        return note;
    }

    /// <summary>
    /// Install every port not yet installed, one after another, reusing the same install path as
    /// the per-port button.
    /// </summary>
    private async void InstallAll_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is queued while another install or a launched game is active.
        if (_busy || _running) return;
        // The queue is a snapshot taken once. Ports added or installed after this point are not
        // reconsidered.
        // Ports that the primary button sends to their page (no readable recipe, or a manual
        // source) are left out.
        var queue = _rows.Where(r => !ViceLauncher.Services.PortStore.PortExists(_settings, r.Effort.Id) && Installable(r.Effort.Id)).ToList();
        if (queue.Count == 0)
        {
            StatusText.Text = "Every port in the list is installed.";
            return;
        }
        // Only an explicit OK starts the queue; closing the dialog or pressing Cancel leaves
        // everything as it was.
        if (MessageBox.Show(this, $"Install {queue.Count} port(s) one after another?\n\nEach one downloads or builds in turn; you can stop the queue by installing nothing else.",
            "ViceLauncher", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;
        foreach (var row in queue)
        {
            // Stops the remaining queue as soon as a game is running, checked before each port.
            if (_running) break;
            // InstallAsync takes no arguments, so the port to install is passed only through the
            // list selection. The 200 ms pause lets that selection take effect before the install
            // starts.
            PortList.SelectedItem = row;
            await Task.Delay(200);
            await InstallAsync();
        }
        // Shown whether the queue ran to the end or broke off early.
        StatusText.Text = "Install queue finished.";
    }

    private static bool Installable(string id)
    {
        try
        {
            // A port qualifies only if a recipe exists and its source type is not "manual",
            // compared case-insensitively, so "Manual" is excluded too.
            return ViceLauncher.Services.RecipeStore.HasRecipe(id)
                && !string.Equals(ViceLauncher.Services.RecipeStore.Load(id).Source.Type, "manual", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private void ShaderPrepStart()
    {
        _shaderPrepRunning = true;
        _shaderStart = DateTime.UtcNow;
        // Clears the previous run's last line so the first tick shows only the elapsed time.
        _shaderLine = null;
        if (_bar != null)
        {
            _bar.Value = 0;
            // Indeterminate because the warm-up reports log lines but no fraction complete.
            _bar.IsIndeterminate = true;
            _bar.Visibility = Visibility.Visible;
        }
        if (_phaseText != null)
        {
            _phaseText.Foreground = Brush("MutedBrush");
            // A visible baseline from the first second, before the timer ticks.
            _phaseText.Text = "Warming shaders · 0:00";
            _phaseText.Visibility = Visibility.Visible;
        }
        // Stops any timer left from an earlier run before replacing it, so two timers never tick
        // together.
        _shaderTimer?.Stop();
        _shaderTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _shaderTimer.Tick += (_, _) => ShaderTick();
        _shaderTimer.Start();
    }

    /// <summary>
    /// Called once a second by the timer; returns early if preparation has stopped or the phase
    /// text was never built.
    /// </summary>
    private void ShaderTick()
    {
        if (!_shaderPrepRunning || _phaseText == null) return;
        var elapsed = DateTime.UtcNow - _shaderStart;
        // Minutes come from TotalMinutes and seconds from Seconds, padded to two digits: 125
        // seconds elapsed gives "2:05", and 3725 seconds gives "62:05", since hours are folded
        // into minutes.
        var text = $"Warming shaders · {(int)elapsed.TotalMinutes}:{elapsed.Seconds:00}";
        if (!string.IsNullOrWhiteSpace(_shaderLine))
        {
            var tail = _shaderLine.Trim();
            // Cuts the latest log line to its first 90 characters so one long line cannot overflow
            // the phase text.
            if (tail.Length > 90) tail = tail[..90];
            text += " · " + tail;
        }
        _phaseText.Text = text;
    }

    private void ShaderPrepStop()
    {
        _shaderPrepRunning = false;
        _shaderTimer?.Stop();
        _shaderTimer = null;
        // UpdateProgress(null) hands the progress bar and phase text back to the normal progress
        // display.
        UpdateProgress(null);
    }

    private async Task PrepareShadersAsync(Button button)
    {
        // A second call while a run is active only requests cancellation; the first call's finally
        // block does the cleanup.
        if (_shaderCts != null)
        {
            _shaderCts.Cancel();
            return;
        }
        // The port and recipe are captured so that the run, and the later check, refer to the port
        // that started it even if the selection changes meanwhile.
        var effort = _effort;
        var recipe = _recipe;
        if (effort == null || recipe == null || _busy || _running) return;

        _shaderCts = new CancellationTokenSource();
        button.Content = "Stop shaders";
        StatusText.Text = "Preparing shaders...";
        ShaderPrepStart();
        try
        {
            Action<string> log = line =>
            {
                // The latest line is stored directly for ShaderTick to pick up, while appending it
                // to the log is queued onto the dispatcher.
                _shaderLine = line;
                Dispatcher.BeginInvoke(() => AppendLog(line));
            };
            var exit = await PortTools.PrepareShadersAsync(_settings, effort.Id, recipe, log, _shaderCts.Token);
            AppendLog($"Shader warm-up exited with {exit}.");
            StatusText.Text = exit == 0
                ? "Shader warm-up finished."
                : $"Shader warm-up exited with {exit}.";
            // Reloads state and rebuilds the detail only on success and only if the same port is
            // still selected, so another port's view is not overwritten.
            if (exit == 0 && ReferenceEquals(_effort, effort))
            {
                _state = PortStore.LoadState(_settings, effort.Id);
                BuildDetail();
            }
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "Shader warm-up stopped.";
            AppendLog("Shader warm-up stopped.");
        }
        catch (Exception e)
        {
            StatusText.Text = "Shader warm-up failed: " + e.Message;
            AppendLog("Shader warm-up failed: " + e.Message);
        }
        finally
        {
            // Disposing and clearing the token source in finally lets the next click start a new
            // run instead of cancelling a finished one.
            _shaderCts?.Dispose();
            _shaderCts = null;
            button.Content = "Prepare shaders";
            ShaderPrepStop();
        }
    }

    private void AddRunner_Click(object sender, RoutedEventArgs e)
    {
        // The dialog is modal, and the list is reloaded after it closes. The existing ids are
        // passed in, and a null entry marks a new runner.
        new RunnerWindow(() => { }, null, _rows.Select(r => r.Effort.Id).ToList(), _settings) { Owner = this }
            .ShowDialog();
        LoadPortsAsync();
    }

    private void OpenPortTools()
    {
        // Tools needs a loaded recipe, so ports without one do nothing here.
        if (_effort == null || _recipe == null) return;
        try
        {
            new PortToolsWindow(_settings, _effort, _recipe, _scan, _state,
                    line => Dispatcher.BeginInvoke(() => AppendLog(line)), _busy || _running)
            { Owner = this }.ShowDialog();
        }
        catch (Exception e)
        {
            // The full exception goes to the debug log, while the status bar and visible log show
            // only its message.
            DebugLog.Write("error", "tools window: " + e);
            StatusText.Text = "Could not open Tools: " + e.Message;
            AppendLog("Could not open Tools: " + e.Message);
        }
        // Rebuilds the detail after the dialog closes, including after a failure to open it, so
        // any state the tools changed is shown.
        BuildDetail();
    }

    // ---- Status band -------------------------------------------------------------------------
    /// <summary>
    /// Fit and performance side by side along one hairline, so "will it run well?" is one glance.
    /// <c>e</c> is the catalog entry.
    /// </summary>
    /// <remarks>
    /// Four cells - fit, progress, speed, graphics. A port whose frame rate was never
    /// measured shows a dash, never a zero.
    /// </remarks>
    private UIElement BuildStatusBand(Effort e)
    {
        // A frame rate of zero or less marks the port as having no playable build. Fit, speed and
        // graphics then show a dash and the muted colour, while progress is always shown in full.
        var playable = e.Fps > 0;
        var grid = new Grid { MaxWidth = 1080, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        for (var i = 0; i < 4; i++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        grid.Children.Add(BandCell("FIT FOR THIS PC",
            playable ? e.Fit.ToString() : "–", playable ? Score.FitLabel(e.Fit) : "no playable build", playable, first: true));

        var bar = new ProgressBar { Style = (Style)FindResource("Bar"), Height = 4, Minimum = 0, Maximum = 100,
            Value = e.Percent, Margin = new Thickness(0, 6, 0, 4), Width = 200, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        // BarFill.Reveal is applied to the progress bar before the bar is placed in its cell.
        BarFill.Reveal(bar);
        // The "0.#" format keeps at most one decimal: 37.5 shows "37.5%", and 40 shows "40%".
        var prog = BandCell("PROGRESS", $"{e.Percent:0.#}%", "to a finished port", true, false, bar);
        Grid.SetColumn(prog, 1);
        grid.Children.Add(prog);

        // Frame rate is rounded to a whole number: 59.6 shows "60 fps".
        var speed = BandCell("SPEED", playable ? $"{e.Fps:0} fps" : "–",
            playable ? "on the test rig" : "no playable build", playable, false);
        Grid.SetColumn(speed, 2);
        grid.Children.Add(speed);

        var graphics = BandCell("GRAPHICS",
            playable && e.Render > 0 ? $"{e.Render * 100:0}%" : "–", playable ? Score.RenderLabel(e.Render) : "no playable build", playable, false);
        Grid.SetColumn(graphics, 3);
        grid.Children.Add(graphics);

        var band = new StackPanel();
        band.Children.Add(grid);
        band.Children.Add(new TextBlock
        {
            Text = Score.FitReason(e, _rig, e.Fit),
            Style = (Style)FindResource("Meta"), FontSize = 11.5,
            Margin = new Thickness(0, 10, 0, 0), MaxWidth = 720,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left
        });

        return new Border
        {
            BorderBrush = Brush("LineBrush"),
            BorderThickness = new Thickness(0, 1, 0, 1),
            Padding = new Thickness(0, 14, 0, 14),
            Margin = new Thickness(0, 0, 0, 16),
            Child = band
        };
    }

    /// <summary>One equal column of the band. Columns after the first carry a left hairline.</summary>
    private Border BandCell(string label, string value, string sub, bool strong, bool first, UIElement extra = null)
    {
        var stack = new StackPanel();
        stack.Children.Add(FieldLabel(label));
        stack.Children.Add(new TextBlock
        {
            Text = value, FontSize = 26, FontWeight = FontWeights.SemiBold,
            Foreground = Brush(strong ? "TextBrush" : "MutedBrush"), LineHeight = 30
        });
        // The optional extra element sits between the big value and the sub-label; only the
        // progress cell passes one.
        if (extra != null) stack.Children.Add(extra);
        stack.Children.Add(new TextBlock
        {
            Text = sub, Style = (Style)FindResource("Meta"), FontSize = 11,
            Margin = new Thickness(0, 2, 0, 0)
        });
        return new Border
        {
            BorderBrush = Brush("LineBrush"),
            BorderThickness = new Thickness(first ? 0 : 1, 0, 0, 0),
            Padding = new Thickness(first ? 0 : 18, 0, 18, 0),
            Child = stack
        };
    }

    /// <summary>
    /// The notice shown above the buttons when an update is available. Distinct from the "Not installed"
    /// banner: the port works today, the web has something newer, and the player may be unaware of it.
    /// </summary>
    private UIElement BuildUpdateBox()
    {
        var box = new Border
        {
            Background = Brush("PanelBrush"),
            BorderBrush = Brush("WarnBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(0, 0, 0, 16),
            MaxWidth = 900,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left
        };
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = "An update is available", FontSize = 13, FontWeight = FontWeights.SemiBold });
        stack.Children.Add(new TextBlock
        {
            // A port installed without a recorded ref is shown as an older release.
            Text = "installed "
                   + (string.IsNullOrWhiteSpace(_state.InstalledRef) ? "an older release"
                      : UpdateChecker.Short(_state.InstalledRef))
                   + " · latest " + UpdateChecker.Short(_row?.LatestRef),
            Style = (Style)FindResource("Meta"), FontSize = 11.5, Margin = new Thickness(0, 3, 0, 10)
        });

        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        var open = new Button { Style = (Style)FindResource("Secondary"), Content = "Open release", Margin = new Thickness(0, 0, 8, 0) };
        // Opens the release page recorded on the row, or the repository's GitHub address when
        // there is none.
        open.Click += (_, _) => OpenPath(_row?.UpdateUrl ?? "https://github.com/" + _effort?.Repo);
        actions.Children.Add(open);

        var now = new Button { Style = (Style)FindResource("Primary"), Content = "Update now", Padding = new Thickness(18, 7, 18, 7) };
        now.Click += UpdateNow_Click;
        actions.Children.Add(now);
        stack.Children.Add(actions);

        box.Child = stack;
        return box;
    }

    private UIElement BuildUnsupportedNotice()
    {
        // A thin wrapper that fixes the title and text passed to BuildNotice.
        return BuildNotice(
            "This port has not been officially supported by this Launcher",
            "Expect issues and wait for an update.");
    }

    /// <summary>Shown for a port listed by the ranking site that has no recipe in this launcher.</summary>
    private UIElement BuildHailsNotice()
    {
        // The body starts with the effort's own summary, followed by fixed text about where the
        // ranking comes from and how to try the port as a runner.
        return BuildNotice(
            "Listed by ranks.example — not tested to work",
            _effort?.Summary + " Its ranking comes from players' reports on that site. "
            + "This launcher has no recipe for it yet, so add it as a runner if you want to try it.");
    }
}
