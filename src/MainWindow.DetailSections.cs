/*
 * Builds the detail pane for the selected port and runs that port's install-or-launch flow. The
 * Build methods create WPF controls in code and store some of them in fields (_bar, _phaseText,
 * _securityText, _logBox, _copyLog, _optionsHost), so other methods can update those controls
 * later. Flag checkboxes and value boxes write their changes into _options and save them through
 * PortStore each time they change. The primary button goes through Primary_Click and
 * PrimaryInstallOrLaunch, which choose between opening a web page, stopping the running process,
 * launching, or calling InstallAsync. InstallAsync copies the current selection into locals, runs
 * InstallEngine on the thread pool, and afterwards updates the detail view only if that same port
 * is still selected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ViceLauncher.Model;
using ViceLauncher.Services;
using Forms = System.Windows.Forms;

namespace ViceLauncher;

public partial class MainWindow : Window
{
    // ------------------------------------------------------------ build
    private UIElement BuildNotice(string title, string detail)
    {
        // Warning triangle, drawn in code.
        var triangle = new Grid { Width = 18, Height = 17, Margin = new Thickness(0, 1, 12, 0), VerticalAlignment = VerticalAlignment.Top };
        // The triangle is a path scaled into the 18×17 grid, with a bold "!" laid over its lower
        // part in the window colour, so the mark reads as cut out of the warning fill.
        triangle.Children.Add(new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M9,0 L18,17 L0,17 Z"),
            Fill = Brush("WarnBrush"),
            Stretch = Stretch.Uniform
        });
        triangle.Children.Add(new TextBlock
        {
            Text = "!", FontSize = 11.5, FontWeight = FontWeights.Bold,
            Foreground = Brush("WindowBrush"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 2)
        });

        // The title and the wrapped detail line stack vertically, and that stack becomes the
        // DockPanel's last child.
        var text = new StackPanel();
        text.Children.Add(new TextBlock
        {
            Text = title, FontSize = 12.5, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        text.Children.Add(new TextBlock
        {
            Text = detail, Style = (Style)FindResource("Meta"), FontSize = 11.5,
            Margin = new Thickness(0, 2, 0, 0)
        });

        // The triangle is docked left, and the text stack, as last child, fills the remaining
        // width under the DockPanel's default LastChildFill.
        var row = new DockPanel();
        DockPanel.SetDock(triangle, Dock.Left);
        row.Children.Add(triangle);
        row.Children.Add(text);

        return new Border
        {
            Background = Brush("PanelBrush"),
            BorderBrush = Brush("WarnBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(14, 11, 14, 11),
            Margin = new Thickness(0, 0, 0, 14),
            MaxWidth = 720,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = row
        };
    }

    private UIElement BuildProgress()
    {
        // The bar starts collapsed and is kept in _bar, together with _phaseText, so progress
        // updates can show it and set its text later. Each call replaces both fields with new
        // controls.
        _bar = new ProgressBar
        {
            Style = (Style)FindResource("Bar"),
            Height = 6, Visibility = Visibility.Collapsed
        };
        _phaseText = new TextBlock
        {
            Style = (Style)FindResource("Meta"),
            Margin = new Thickness(0, 6, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        // The fixed 720 width matches the MaxWidth of the notice border, so the bar and the notice
        // line up on the left.
        var panel = new StackPanel { Width = 720, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 10) };
        panel.Children.Add(_bar);
        panel.Children.Add(_phaseText);
        return panel;
    }

    private UIElement BuildSideCard()
    {
        var panel = new StackPanel();

        // The folder is read once, so the card shows the value at build time and needs a rebuild
        // to reflect a later Settings change.
        var folder = _settings.GameFolder;

        panel.Children.Add(FieldLabel("GAME FOLDER"));
        panel.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(folder) ? "not set — open Settings and pick it" : folder,
            Style = (Style)FindResource("Mono"), FontSize = 10.5,
            Foreground = Brush(string.IsNullOrWhiteSpace(folder) ? "WarnBrush" : "MutedBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 2)
        });
        // The size line appears only after a scan has judged the folder to be a game install.
        // Bytes are divided by 1024 three times and rounded to whole GB, so 85,899,345,920 bytes
        // shows as "80 GB".
        if (_scan != null && _scan.LooksLikeGame)
        {
            panel.Children.Add(new TextBlock
            {
                Text = $"{_scan.FileCount} files · {_scan.TotalBytes / 1024d / 1024 / 1024:0} GB",
                Style = (Style)FindResource("Meta"), FontSize = 10.5
            });
        }

        panel.Children.Add(SideDivider());
        panel.Children.Add(FieldLabel("UPDATES"));
        panel.Children.Add(new TextBlock
        {
            Text = UpdateText(),
            Style = (Style)FindResource("Meta"), FontSize = 11.5,
        });

        panel.Children.Add(SideDivider());
        panel.Children.Add(FieldLabel("STATE"));
        panel.Children.Add(new TextBlock
        {
            Text = StateText(),
            Style = (Style)FindResource("Meta"), FontSize = 11.5,
        });

        panel.Children.Add(SideDivider());
        panel.Children.Add(FieldLabel("MALWARE CHECK"));

        // _securityText keeps the newly built block, so a later scan can replace this default
        // text.
        _securityText = new TextBlock
        {
            Text = "Not checked yet. Windows Defender scans the port's own programs.",
            Style = (Style)FindResource("Meta"), FontSize = 11.5
        };
        panel.Children.Add(_securityText);

        var rescan = new Button
        {
            Style = (Style)FindResource("Ghost"), Content = "Scan now",
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 6, 0, 0)
        };
        // The handler reads _state and _effort when the button is clicked, not when the card was
        // built. If no port is selected, the click does nothing.
        rescan.Click += (_, _) => { if (_effort != null) ScanInstalledFiles(_state, _effort); };
        panel.Children.Add(rescan);

        return new Border
        {
            Background = Brush("PanelBrush"), BorderBrush = Brush("LineBrush"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4), Padding = new Thickness(14, 12, 14, 12),
            VerticalAlignment = VerticalAlignment.Top,
            Child = panel
        };
    }

    private Border SideDivider()
        => new()
        {
            Height = 1, Margin = new Thickness(0, 12, 0, 10), Background = Brush("LineBrush")
        };

    private string UpdateText()
    {
        // Without a list row there is nothing to report, so a fixed message is returned.
        if (_row == null) return "No update information yet.";
        // For a Current row with VersionDetail "v1.2", the text is "v1.2 · checked just now".
        // States outside the three named ones fall through to the default case, which shows
        // VersionDetail, or "Not checked yet." when it is blank.
        return _row.UpdateStatus switch
        {
            PortRow.UpdateState.Checking => "Checking this port's repository…",
            PortRow.UpdateState.Current => string.IsNullOrWhiteSpace(_row.VersionDetail)
                ? "Up to date · checked just now"
                : $"{_row.VersionDetail} · checked just now",
            PortRow.UpdateState.Available => "A newer build is available above.",
            _ => string.IsNullOrWhiteSpace(_row.VersionDetail)
                ? "Not checked yet."
                : _row.VersionDetail
        };
    }

    private string StateText()
    {
        // Only these six phase strings get friendly text. Any other phase, for example the
        // "Fetching" value InstallAsync saves, is shown exactly as stored.
        var text = _state.Phase switch
        {
            "NotInstalled" => "Not installed",
            "Ready" => "Ready to launch",
            "Running" => "Running",
            "Stopped" => "Stopped",
            "Failed" => "Last install failed",
            "Cancelled" => "Install cancelled",
            _ => _state.Phase
        };
        // InstalledAt is converted to UTC before it goes to Ago. InstalledRef goes on its own line
        // in the shortened form that UpdateChecker.Short returns.
        if (_state.InstalledAt != null)
            text += $" · installed {Ago(_state.InstalledAt.Value.ToUniversalTime())}";
        if (!string.IsNullOrWhiteSpace(_state.InstalledRef))
            text += Environment.NewLine + UpdateChecker.Short(_state.InstalledRef);
        return text;
    }

    private UIElement BuildLog()
    {
        // The box is read-only, does not wrap, and scrolls both ways, so long log lines stay
        // whole. Its visibility comes from _logVisible at build time, and InstallAsync switches
        // that flag on after a failure or cancellation.
        var box = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap,
            FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 11,
            Height = 168, MaxWidth = 1080,
            Margin = new Thickness(0, 14, 0, 0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Visibility = _logVisible ? Visibility.Visible : Visibility.Collapsed,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // The box is kept in _logBox so appended log lines can be written into it after the pane
        // has been built.
        _logBox = box;
        return _logBox;
    }

    private UIElement BuildAbout(Effort e)
    {
        var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(new TextBlock
        {
            Text = "ABOUT THIS BUILD",
            Style = (Style)FindResource("H2")
        });
        panel.Children.Add(new TextBlock
        {
            Text = e.Summary,
            TextWrapping = TextWrapping.Wrap, FontSize = 12.5, LineHeight = 19,
            HorizontalAlignment = HorizontalAlignment.Left
        });
        return panel;
    }

    /// <summary>
    /// Compact two-column pros/cons. Null when the port has neither.
    /// </summary>
    private UIElement? BuildProsCons(Effort e)
    {
        // A null Highlights or Blockers list is treated as empty, so the check below covers both
        // null and zero-length lists.
        var works = e.Highlights ?? Array.Empty<string>();
        var limits = e.Blockers ?? Array.Empty<string>();
        if (works.Length == 0 && limits.Length == 0) return null;

        var grid = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 18, 0, 0)
        };
        // The layout has two equal star columns with a fixed 28-pixel gutter between them.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        if (works.Length > 0)
            grid.Children.Add(BuildList("WORKS", works, Brush("TextBrush")));
        if (limits.Length > 0)
        {
            var limitsPanel = BuildList("LIMITS", limits, Brush("TextBrush"));
            // When there are no highlights, LIMITS moves to column 0 so no empty column is left on
            // the left. WORKS stays in the default column 0.
            Grid.SetColumn(limitsPanel, works.Length > 0 ? 2 : 0);
            grid.Children.Add(limitsPanel);
        }
        return grid;
    }

    private UIElement BuildList(string header, string[] lines, Brush foreground)
    {
        var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch };
        panel.Children.Add(new TextBlock { Text = header, Style = (Style)FindResource("H2") });
        // At most four lines are drawn. With six lines, four rows appear, followed by "+2 more".
        foreach (var line in lines.Take(4))
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.Children.Add(new TextBlock
            {
                Text = "–",
                Foreground = foreground == Brush("MutedBrush") ? Brush("MutedBrush") : Brush("AccentBrush"),
                FontSize = 12
            });
            var item = new TextBlock
            {
                Text = line, TextWrapping = TextWrapping.Wrap, FontSize = 12, LineHeight = 18,
                Foreground = foreground
            };
            // The text goes in the star column next to the 12-pixel dash column, so wrapped lines
            // stay indented under the first one.
            Grid.SetColumn(item, 1);
            row.Children.Add(item);
            panel.Children.Add(row);
        }
        if (lines.Length > 4)
            panel.Children.Add(new TextBlock
            {
                Text = "+" + (lines.Length - 4) + " more",
                Style = (Style)FindResource("Meta"),
                Margin = new Thickness(12, 0, 0, 0)
            });
        return panel;
    }

    private TextBlock FieldLabel(string text) => new()
    {
        Text = text, FontSize = 10.5, FontWeight = FontWeights.SemiBold,
        Foreground = Brush("MutedBrush"), Margin = new Thickness(0, 0, 0, 4)
    };

    private void BuildOptionsBlock()
    {
        // LastChildFill is false, so the docked Copy log button stays at the right edge and is not
        // stretched across the header.
        var header = new DockPanel { LastChildFill = false };
        header.Children.Add(new TextBlock
        {
            Text = "OPTIONS · APPLIED AT LAUNCH",
            Style = (Style)FindResource("H2"),
            Margin = new Thickness(0)
        });
        // The enabled state reflects the log at build time. The click handler checks for an empty
        // log again, because the log can change after the button was built.
        var copy = new Button
        {
            Style = (Style)FindResource("Ghost"), Content = "Copy log",
            HorizontalAlignment = HorizontalAlignment.Right,
            IsEnabled = _log.Length > 0
        };
        copy.Click += (_, _) =>
        {
            if (_log.Length == 0) return;
            // Errors from the clipboard are swallowed, so a clipboard held by another program
            // leaves the log uncopied instead of throwing from the click handler.
            try { Clipboard.SetText(_log.ToString()); } catch { }
        };
        _copyLog = copy;
        DockPanel.SetDock(copy, Dock.Right);
        header.Children.Add(copy);
        // This method adds the header and the options host straight to DetailPanel instead of
        // returning an element, so it has to be called in the order the sections should appear.
        DetailPanel.Children.Add(header);

        _optionsHost = new StackPanel { Margin = new Thickness(0, 4, 0, 0), MaxWidth = 900, HorizontalAlignment = HorizontalAlignment.Left };
        DetailPanel.Children.Add(_optionsHost);

        if (_flags.Count == 0)
        {
            _optionsHost.Children.Add(Muted("No documented flags found for this build."));
            return;
        }

        // The non-null assertion on _effort assumes that flags exist only while a port is
        // selected.
        foreach (var flag in _flags)
            _optionsHost.Children.Add(FlagRow(flag, _effort!));
    }

    private UIElement FlagRow(FlagOption flag, Effort effort)
    {
        var pair = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };

        var line = new DockPanel { LastChildFill = true };
        // IsChecked is set here, before any handler is attached, so building a row does not
        // trigger a save.
        var check = new CheckBox
        {
            Style = (Style)FindResource("Check"), IsChecked = flag.IsChecked,
            Content = new TextBlock { Text = flag.Label, FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 12 },
            Margin = new Thickness(0)
        };
        if (!string.IsNullOrWhiteSpace(flag.Desc)) check.ToolTip = flag.Desc;
        // Checking or unchecking stores "1" or "0" under the flag's key through SaveFlag.
        check.Checked += (_, _) => SaveFlag(flag, effort, true);
        check.Unchecked += (_, _) => SaveFlag(flag, effort, false);
        DockPanel.SetDock(check, Dock.Left);
        line.Children.Add(check);

        // Only non-Plain flags get a value box. Its text is saved under the flag key plus
        // ":value", and the whole options map is written again on every keystroke.
        if (flag.Kind != FlagKind.Plain)
        {
            var valueBox = new TextBox
            {
                Text = flag.Value ?? "", Width = 150,
                HorizontalAlignment = HorizontalAlignment.Right,
                IsEnabled = flag.IsChecked
            };
            valueBox.TextChanged += (_, _) =>
            {
                flag.Value = valueBox.Text;
                _options[flag.Key + ":value"] = valueBox.Text;
                PortStore.SaveOptions(_settings, effort.Id, _options);
            };
            // The box is enabled only while its checkbox is ticked, following the same Checked and
            // Unchecked events that save the flag.
            check.Checked += (_, _) => valueBox.IsEnabled = true;
            check.Unchecked += (_, _) => valueBox.IsEnabled = false;
            DockPanel.SetDock(valueBox, Dock.Right);
            line.Children.Add(valueBox);
        }

        pair.Children.Add(line);

        if (!string.IsNullOrWhiteSpace(flag.Desc))
            pair.Children.Add(new TextBlock
            {
                Text = flag.Desc, Style = (Style)FindResource("Meta"), FontSize = 11.5,
                Margin = new Thickness(24, 3, 0, 0), MaxWidth = 620,
                HorizontalAlignment = HorizontalAlignment.Left
            });

        return pair;
    }

    private void SaveFlag(FlagOption flag, Effort effort, bool on)
    {
        // The in-memory flag is updated as well as _options, so rows built later from the same
        // FlagOption show the new state.
        flag.IsChecked = on;
        _options[flag.Key] = on ? "1" : "0";
        PortStore.SaveOptions(_settings, effort.Id, _options);
    }

    // ----------------------------------------------------- install pipeline
    private async void Primary_Click(object sender, RoutedEventArgs e)
    {
        // The property pattern also fails when _state is null, so this redirect check runs only
        // for a selected, not-ready port.
        if (_effort != null && _state is { IsReady: false })
        {
            // Not shippable → point to the proper source (manual ports).
            if (_recipe == null || string.Equals(_recipe.Source.Type, "manual", StringComparison.OrdinalIgnoreCase)
                || !RecipeStore.HasRecipe(_effort.Id))
            {
                // Manual ports, and ports without a recipe, open the recipe's homepage or, when
                // there is none, the port's repository page on GitHub built from Repo. Nothing is
                // installed.
                var url = _recipe == null || string.IsNullOrWhiteSpace(_recipe.Homepage)
                    ? "https://github.com/" + _effort!.Repo
                    : _recipe.Homepage;
                OpenPath(url);
                return;
            }
        }
        await PrimaryInstallOrLaunch();
    }

    private async Task PrimaryInstallOrLaunch()
    {
        if (_effort == null || _recipe == null) return;
        // The check order matters: a running game is stopped first, so the same button acts as
        // Stop, and a busy install ignores the click.
        if (_running)
        {
            StopCurrentProcess();
            return;
        }
        if (_busy) return;
        if (_state.IsReady || _state.CanLaunch)
        {
            // If the install previously failed, retry the install first.
            if (_state.Phase is not ("Failed" or "Cancelled" or "NotInstalled"))
            {
                await LaunchAsync();
                return;
            }
        }
        await InstallAsync();
    }

    /// <summary>
    /// The install pipeline for the selected port.
    /// </summary>
    private async Task InstallAsync()
    {
        if (_busy) return;
        // Selection fields are copied into locals because the user can pick another port during
        // the await. The ReferenceEquals checks below use these copies to decide whether the
        // visible pane belongs to this install.
        var effort = _effort;
        var recipe = _recipe;
        var row = _row;
        if (effort == null || recipe == null) return;

        if (string.IsNullOrWhiteSpace(_settings.GameFolder) || !Directory.Exists(_settings.GameFolder))
        {
            StatusText.Text = "Set your GTA VI folder in Settings first.";
            return;
        }

        // State is loaded fresh from the store and saved as "Fetching" before any work starts, so
        // the stored phase shows the install has begun.
        var state = PortStore.LoadState(_settings, effort.Id);
        state.Phase = "Fetching";
        PortStore.SaveState(_settings, effort.Id, state);

        _busy = true;
        _installingId = effort.Id;
        // The token source lives in a field so other code can cancel it while this install runs.
        // The finally block disposes it and clears the field.
        _installCts = new CancellationTokenSource();
        _log.Clear();
        _logVisible = false;
        AppendLog("Installing " + effort.Name + " from " + effort.Repo);
        UpdateActions();

        var engine = new InstallEngine(_settings, effort, recipe);
        // Progress<T> is created on the UI thread, so its callback runs there. The row is always
        // updated, while the detail progress bar changes only if this port is still selected.
        var progress = new Progress<InstallProgress>(p =>
        {
            row?.SetPhase(p.Phase.ToString());
            ShowRowProgress(effort.Id, p);
            if (ReferenceEquals(_effort, effort)) UpdateProgress(p);
        });
        // The engine runs on a thread-pool thread, so log lines are passed back to the UI through
        // the Dispatcher before they are appended.
        Action<string> log = line => Dispatcher.BeginInvoke(() => AppendLog(line));

        try
        {
            // The returned state replaces the local one and is saved, so the stored state is
            // whatever the engine produced.
            var result = await Task.Run(() => engine.InstallAsync(state, progress, log, _installCts.Token));
            state = result;
            PortStore.SaveState(_settings, effort.Id, state);
            row?.Update(state, effort);
            if (ReferenceEquals(_effort, effort))
            {
                _state = state;
                RescanFlagsAsync();
                UpdateProgress(new InstallProgress(Phase.Installed, 100, "Installed · " + Ago((state.InstalledAt ?? DateTime.UtcNow))));
                StatusText.Text = effort.Name + " is installed.";
                if (_uninstall != null) _uninstall.Visibility = Visibility.Visible;
                row?.SetUnknown();
                CheckPortUpdatesAsync();
                ScanInstalledFiles(state, effort);
            }
            else
            {
                StatusText.Text = effort.Name + " finished installing.";
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation saves phase "Cancelled" and shows the log. Because of the phase check
            // in PrimaryInstallOrLaunch, the next primary click installs again instead of
            // launching.
            state.Phase = "Cancelled";
            state.LastError = "Cancelled.";
            PortStore.SaveState(_settings, effort.Id, state);
            row?.Update(state, effort);
            _logVisible = true;
            AppendLog("Cancelled.");
            if (ReferenceEquals(_effort, effort))
            {
                _state = state;
                UpdateProgress(new InstallProgress(Phase.Cancelled, null, "Cancelled."));
            }
        }
        catch (Exception ex)
        {
            state.Phase = "Failed";
            state.LastError = ex.Message;
            PortStore.SaveState(_settings, effort.Id, state);
            row?.Update(state, effort);
            _logVisible = true;
            AppendLog("FAILED: " + ex.Message);
            if (ReferenceEquals(_effort, effort))
            {
                _state = state;
                UpdateProgress(new InstallProgress(Phase.Failed, null, ex.Message));
                StatusText.Text = "Install failed: " + ex.Message;
                // The classifier decides from the error message alone whether to offer an issue
                // report or to show the install-failure explanation.
                var info = FailureClassifier.ClassifyInstall(ex.Message);
                if (info.OfferIssue)
                    OfferIssue("Install failed", effort, ex.Message);
                else
                    ShowInstallFailure(effort, ex.Message, info);
            }
        }
        finally
        {
            // Cleanup runs on success, cancellation and failure alike. It clears the busy flag,
            // the row progress and the token source, writes the install log, and drops this port's
            // cached size so LoadPortSizes reads it again.
            _busy = false;
            ShowRowProgress(effort.Id, null);
            _installingId = null;
            _installCts?.Dispose();
            _installCts = null;
            SaveInstallLog(effort);
            _portSizes.Remove(effort.Id);
            LoadPortSizes();
            if (ReferenceEquals(_effort, effort)) UpdateActions();
            RefreshVisible();
        }
    }
}
