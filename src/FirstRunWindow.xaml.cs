/*
 * A three-step wizard (welcome, game folder, ports workspace) collects two folders and writes them
 * into the Settings it was given. Typing a game path restarts a 450 ms debounce timer, and its
 * tick runs a background scan. The counter _scanSeq is bumped by every scan and every step change,
 * so only the newest scan may update the UI. The ports step is checked on each edit: it must have
 * the same drive root as the game and must not sit inside it. Finish creates the workspace, passes
 * a safety gate, saves, shows a setup check and closes with DialogResult true.
 */
using System.Windows;
using System.Windows.Controls;
using ViceLauncher.Model;
using ViceLauncher.Services;

namespace ViceLauncher;

// First run. Exactly two folders change hands here and their meaning
// differs: the game folder is only READ (the installer links files out
// of it), the workspace is WRITTEN to (one folder per install). Scans
// run off the UI thread.
public partial class FirstRunWindow : Window
{
    /// <summary>
    /// Owned by the caller and mutated only in Finish; the constructor reads its GameFolder to
    /// prefill step 1.
    /// </summary>
    private readonly Settings _settings;
    /// <summary>
    /// Current step, 0 to 2; it picks the visible panel and decides what Next does.
    /// </summary>
    private int _step;
    /// <summary>
    /// Generation counter: a scan takes ++_scanSeq before awaiting and drops its result if the
    /// value moved on meanwhile.
    /// </summary>
    private int _scanSeq;
    private string _gameFolder = "";
    private string _portsFolder = "";
    /// <summary>
    /// Last default workspace put into the ports box; while _portsFolder still equals it, the user
    /// has not chosen their own, so step 2 recomputes it for a possibly changed game folder.
    /// </summary>
    private string _suggestedPorts = "";

    // Debounces typing: scanning once per keystroke on a large tree
    // would queue dozens of scans; this runs the one that matches the
    // text that was left standing.
    private readonly System.Windows.Threading.DispatcherTimer _scanTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(450),
    };

    public FirstRunWindow(Settings settings)
    {
        InitializeComponent();
        SourceInitialized += (_, _) => WindowChrome.Apply(this);
        _settings = settings;

        _gameFolder = settings.GameFolder ?? "";
        // Set before the TextChanged handler below is attached, so this prefill neither starts the
        // debounce timer nor gets trimmed.
        GamePathBox.Text = _gameFolder;
        _scanTimer.Tick += (_, _) =>
        {
            // Stopping first makes the timer fire once per pause in typing rather than every 450
            // ms.
            _scanTimer.Stop();
            _ = RefreshGameStateAsync();
        };
        GamePathBox.TextChanged += (_, _) =>
        {
            _gameFolder = GamePathBox.Text.Trim();
            // Stop then Start restarts the full interval, so the scan waits until keystrokes
            // pause.
            _scanTimer.Stop();
            _scanTimer.Start();
        };
        PortsPathBox.TextChanged += (_, _) =>
        {
            _portsFolder = PortsPathBox.Text.Trim();
            // The ports check is only string comparisons with no disk access, so it runs on every
            // keystroke without a debounce.
            RefreshPortsState();
        };

        ShowStep(0);
    }

    private void ShowStep(int step)
    {
        _step = step;
        // A game-folder scan still running is dropped, so its result cannot set Next on another
        // step; step 1 scans again below.
        _scanSeq++;
        WelcomePanel.Visibility = step == 0 ? Visibility.Visible : Visibility.Collapsed;
        GamePanel.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
        PortsPanel.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;

        StepText.Text = $"STEP {step + 1} OF 3";
        BackButton.IsEnabled = step > 0;
        NextButton.Content = step == 2 ? "Finish" : "Continue";
        StatusText.Text = "";

        StepTitle.Text = step switch
        {
            0 => "Two folders and you're set",
            1 => "Where is GTA VI?",
            _ => "Where should ports install?",
        };
        StepSub.Text = step switch
        {
            0 => "ViceLauncher installs the port projects you pick and starts them. "
                 + "It never touches your game files.",
            1 => "Choose the folder that holds your own GTA VI install.",
            _ => "Each port gets its own folder here, with your game files linked in.",
        };

        // Only step 0 enables Next outright; on step 1 the scan decides and on step 2
        // RefreshPortsState does.
        if (step == 0)
            NextButton.IsEnabled = true;
        if (step == 1)
        {
            // Not awaited; the scan sets Next itself when it completes.
            _ = RefreshGameStateAsync();
        }
        if (step == 2)
        {
            // Suggest the default workspace for the chosen game folder, unless the user picked
            // or typed another one.
            if (string.IsNullOrWhiteSpace(_portsFolder) || _portsFolder == _suggestedPorts)
            {
                // Example: game folder changed from C:\A to D:\B between visits, box still holding
                // the old suggestion, so it is replaced with the default for D:\B.
                _portsFolder = _suggestedPorts = SuggestPortsFolder();
                PortsPathBox.Text = _portsFolder;
            }
            RefreshPortsState();
        }
    }

    // ----- Game folder ---------------------------------------------------

    private async void GameFind_Click(object sender, RoutedEventArgs e)
    {
        GameFind.IsEnabled = false;
        ShowScanStatus("Looking for the game on your drives…");
        try
        {
            // The search runs on a pool thread with a token that cancels after 45 seconds.
            var token = new CancellationTokenSource(TimeSpan.FromSeconds(45)).Token;
            var found = await Task.Run(() => GameFolderFinder.Find(token, null));

            if (found == null)
            {
                ShowScanStatus("Could not find it automatically. Use Browse… to point at the folder.");
                return;
            }
            _gameFolder = found;
            GamePathBox.Text = found;
            // Assigning GamePathBox.Text fired TextChanged and started the timer; stopping it
            // leaves the direct scan as the only one.
            _scanTimer.Stop();
            _ = RefreshGameStateAsync();
        }
        catch (OperationCanceledException)
        {
            ShowScanStatus("The search took too long. Use Browse… to point at the folder.");
        }
        catch (Exception ex)
        {
            ShowScanStatus("Could not search: " + ex.Message);
        }
        finally
        {
            // Runs on every exit, including the not-found return and both catches.
            GameFind.IsEnabled = true;
        }
    }

    private void ShowScanStatus(string text)
    {
        GameScan.Text = text;
        GameScan.Foreground = Brush("MutedBrush");
    }

    private void GameBrowse_Click(object sender, RoutedEventArgs e)
    {
        var picked = PickFolder("Select the folder that holds your GTA VI install. It is only ever read.", _gameFolder);
        if (picked == null)
        {
            return;
        }
        _gameFolder = picked;
        GamePathBox.Text = picked;
        // Same as in the search handler: cancel the timer the text assignment just started and
        // scan at once.
        _scanTimer.Stop();
        _ = RefreshGameStateAsync();
    }

    private void PortsBrowse_Click(object sender, RoutedEventArgs e)
    {
        var picked = PickFolder("Select the folder where ports should install.", _portsFolder);
        if (picked == null)
        {
            return;
        }
        _portsFolder = picked;
        PortsPathBox.Text = picked;
        RefreshPortsState();
    }

    private async Task RefreshGameStateAsync()
    {
        // A debounce or search that ends on another step leaves Next alone; step 1 scans again.
        if (_step != 1) return;
        var folder = _gameFolder;
        // Claimed before any early return or await, so even an empty or missing folder invalidates
        // older scans still running.
        var seq = ++_scanSeq;

        if (string.IsNullOrWhiteSpace(folder))
        {
            ShowScanStatus("Pick the folder that holds GTA VI to continue.");
            NextButton.IsEnabled = false;
            return;
        }
        // Directory.Exists also returns false for malformed paths or folders the process cannot
        // access.
        if (!System.IO.Directory.Exists(folder))
        {
            GameScan.Text = "That folder does not exist.";
            GameScan.Foreground = Brush("DangerBrush");
            NextButton.IsEnabled = false;
            return;
        }

        ShowScanStatus("Counting game files…");

        var scan = await Task.Run(() => SystemInfo.Scan(folder));

        // The user kept typing while this ran — keep only the newest.
        if (seq != _scanSeq)
        {
            return;
        }

        if (scan.LooksLikeGame)
        {
            ShowScanStatus("Found " + scan.Summary);
        }
        else
        {
            GameScan.Text = "No GTA VI files found here. You can continue, but installs will fail until this is right.";
            GameScan.Foreground = Brush("WarnBrush");
        }
        // Missing game files only warn; Next is blocked only by an empty or nonexistent folder.
        NextButton.IsEnabled = true;
    }

    private void RefreshPortsState()
    {
        var folder = _portsFolder;
        // Example: game folder D:\Games\X gives root D:\, shown as D: in the hint.
        PortsHint.Text = string.IsNullOrWhiteSpace(_gameFolder)
            ? "Ports install here, on the same drive as the game so files can be linked instead of copied."
            : "Ports install here. It has to be on " +
              System.IO.Path.GetPathRoot(_gameFolder)?.TrimEnd('\\') +
              " so the game files can be linked instead of copied.";

        if (string.IsNullOrWhiteSpace(folder))
        {
            PortsScan.Text = "";
            NextButton.IsEnabled = false;
            return;
        }

        // Hardlinks cannot cross drives. Catch it here instead of an
        // install failing later.
        var gameDrive = System.IO.Path.GetPathRoot(_gameFolder);
        // Example: game on D:\Games and ports on E:\Ports give roots D:\ and E:\, which differ
        // even ignoring case.
        var portsDrive = System.IO.Path.GetPathRoot(folder);
        if (!string.Equals(gameDrive, portsDrive, StringComparison.OrdinalIgnoreCase))
        {
            PortsScan.Text = "This folder is on another drive. Pick one on the game's drive — hardlinks cannot cross drives.";
            PortsScan.Foreground = Brush("DangerBrush");
            NextButton.IsEnabled = false;
            return;
        }
        // The appended backslash keeps a sibling such as C:\Games\X2 from counting as inside
        // C:\Games\X, while C:\Games\X\Ports does.
        if (!string.IsNullOrWhiteSpace(_gameFolder)
            && folder.TrimEnd('\\').StartsWith(_gameFolder.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
        {
            PortsScan.Text = "This folder is inside your game folder. Choose a folder beside it instead.";
            PortsScan.Foreground = Brush("DangerBrush");
            NextButton.IsEnabled = false;
            return;
        }

        PortsScan.Text = "Ready. Ports will be installed in subfolders here.";
        PortsScan.Foreground = Brush("MutedBrush");
        NextButton.IsEnabled = true;
    }

    // ----- Navigation ----------------------------------------------------

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        if (_step < 2)
        {
            // Rechecked because the folder may have changed or vanished since a scan enabled Next;
            // the click then does nothing.
            if (_step == 1 && !System.IO.Directory.Exists(_gameFolder))
            {
                return;
            }
            ShowStep(_step + 1);
            return;
        }
        // Step 2 has no further panel, so Next acts as Finish.
        Finish();
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        if (_step > 0)
        {
            ShowStep(_step - 1);
        }
    }

    private void Finish()
    {
        try
        {
            // Done before touching settings, so a failure here reaches the outer catch with the
            // Settings object unchanged.
            System.IO.Directory.CreateDirectory(_portsFolder);

            _settings.GameFolder = _gameFolder;
            var suggested = SuggestPortsFolder();
            // A workspace equal to the default, ignoring trailing backslashes and case, is stored
            // as null; any other path is stored as typed.
            _settings.WorkspaceRoot = string.Equals(
                _portsFolder.TrimEnd('\\'),
                suggested.TrimEnd('\\'),
                StringComparison.OrdinalIgnoreCase)
                ? null
                : _portsFolder;

            // One last gate before we claim folders for installs.
            if (!PathService.IsWorkspaceSafe(_settings, out var reason))
            {
                // Settings were already modified in memory here but are not saved, and the wizard
                // stays open.
                StatusText.Text = reason;
                return;
            }

            PortStore.SaveSettings(_settings);

            // Run the setup check with the folders just picked and show
            // the result.
            try
            {
                // Settings are already saved, so a failing check is only logged and the wizard
                // still completes.
                var (summary, details) = SetupCheck.Describe(SetupCheck.Run(_settings));
                new ErrorReportWindow("Setup check", details,
                    "Checked just now, using the folders you picked.",
                    false, null, summary, null, null)
                    { Owner = this }.ShowDialog();
            }
            catch (Exception ex)
            {
                DebugLog.Write("error", "first-run setup check: " + ex);
            }

            // Tells the ShowDialog caller that setup finished and was saved.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // Covers directory creation, the safety gate and the save; the message stays on the
            // current step.
            StatusText.Text = "Could not save: " + ex.Message;
        }
    }

    // ----- Helpers ---------------------------------------------------------

    private string SuggestPortsFolder()
    {
        if (string.IsNullOrWhiteSpace(_gameFolder))
        {
            return "";
        }
        // A throwaway Settings holding only the game folder keeps any stored workspace from
        // affecting the suggestion.
        return PathService.Workspace(new Settings { GameFolder = _gameFolder });
    }

    private static string? PickFolder(string description, string current)
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = description,
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true,
        };
        // Only an existing folder is preselected; otherwise the dialog opens at its own default.
        if (!string.IsNullOrWhiteSpace(current) && System.IO.Directory.Exists(current))
        {
            dialog.SelectedPath = current;
        }
        // Cancel or an empty selection yields null, and callers then leave their state unchanged.
        return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK
               && !string.IsNullOrWhiteSpace(dialog.SelectedPath)
            ? dialog.SelectedPath
            : null;
    }

    private static System.Windows.Media.SolidColorBrush Brush(string key)
    {
        // FindResource throws when the key is missing, and the cast requires each named resource
        // to be a SolidColorBrush.
        return (System.Windows.Media.SolidColorBrush)Application.Current.FindResource(key);
    }
}
