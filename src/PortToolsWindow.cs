/*
 * Shows a window of extra tools for one port: editing launch presets (environment variables and
 * arguments), exporting and importing saves, opening support links, changing the repository link,
 * running a shader warm-up program with pause, stop and low-memory auto-pause, and repairing or
 * checking the install. The constructor fills every control from the Settings, the recipe and the
 * per-port prefs loaded through PortTools, and disables the editing controls when the window is
 * locked. Changes live in the _prefs and _settings objects and reach disk through
 * PortTools.SavePrefs and PortStore.SaveSettings, from several buttons and again in OnClosing. The
 * _loading flag silences Preset_Changed while the preset list is rebound, and the _prep fields
 * hold the state of at most one warm-up run at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ViceLauncher.Model;
using ViceLauncher.Services;

namespace ViceLauncher;

/// <summary>
/// The tools for one port that its page in the main window does not have.
/// </summary>
public partial class PortToolsWindow : Window
{
    /// <summary>
    /// Saving under this name writes the plain _prefs.Env and _prefs.Args instead of a named
    /// preset, and FindPreset returns null for it.
    /// </summary>
    private const string DefaultPreset = "Default";

    private readonly Settings _settings;
    private readonly Effort _effort;
    private readonly Recipe _recipe;
    private readonly GameFolderScan _scan;
    /// <summary>
    /// Its Snapshot count feeds the check text, and its IsReady flag decides whether the warm-up
    /// button can be enabled.
    /// </summary>
    private readonly PortState _state;
    private readonly Action<string> _log;
    private readonly PortPrefs _prefs;
    /// <summary>
    /// When true, the constructor disables the editing controls and the async handlers return
    /// early. The finally blocks re-enable their buttons only while this is false, and it never
    /// changes after construction.
    /// </summary>
    private readonly bool _locked;

    /// <summary>
    /// Default comes first, then recipe presets, then pref presets, with names deduplicated
    /// case-insensitively. A List raises no change notifications, so after every edit PresetBox is
    /// rebound by setting ItemsSource to null and back.
    /// </summary>
    private readonly List<string> _presetNames = new();
    /// <summary>
    /// True while code sets PresetBox items or selection, so Preset_Changed does not reload the
    /// boxes halfway through.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Non-null exactly while a warm-up runs. Prepare_Click and UpdateShaderState both treat it as
    /// the "running" flag.
    /// </summary>
    private CancellationTokenSource? _prepCts;
    private DateTime _prepStart;
    /// <summary>
    /// Stays null until the warm-up process is reported through the dispatcher callback, so
    /// Pause_Click and GuardMemory do nothing before then.
    /// </summary>
    private Process? _prepProcess;
    private bool _prepPaused;
    /// <summary>
    /// Set only when GuardMemory paused the run. The guard resumes only pauses it made itself, and
    /// a manual pause or resume clears this flag.
    /// </summary>
    private bool _pausedByMemory;
    /// <summary>
    /// Ticks on the UI thread once a second, and only between the start and end of a warm-up.
    /// </summary>
    private readonly DispatcherTimer _memTimer = new() { Interval = TimeSpan.FromSeconds(1) };

    public PortToolsWindow(Settings settings, Effort effort, Recipe recipe, GameFolderScan scan,
        PortState state, Action<string> log, bool locked = false)
    {
        InitializeComponent();
        // Applied on SourceInitialized because the native window handle exists only from that
        // point on.
        SourceInitialized += (_, _) => WindowChrome.Apply(this);
        _memTimer.Tick += (_, _) => GuardMemory();
        _settings = settings;
        _effort = effort;
        _recipe = recipe;
        _scan = scan;
        _state = state;
        _log = log;
        _locked = locked;
        _prefs = PortTools.LoadPrefs(settings, effort.Id);

        Title = effort.Name + " · tools";
        TitleText.Text = effort.Name + " · tools";

        SharedSaves.IsChecked = settings.SharedSaves;

        LogBox.ItemsSource = new[] { "Normal", "Debug", "Trace" };
        // Maps the stored lowercase level to its label. Any other stored value shows as Normal.
        LogBox.SelectedItem = settings.LogLevel switch { "debug" => "Debug", "trace" => "Trace", _ => "Normal" };

        // Setting ItemsSource and SelectedItem raises Preset_Changed, so it is muted here and
        // LoadPresetIntoBox is called once afterwards.
        _loading = true;
        _presetNames.Add(DefaultPreset);
        // Recipe presets are listed before pref presets. A pref preset that shares a recipe
        // preset's name therefore adds no second entry, although FindPreset still returns the pref
        // copy.
        foreach (LaunchPreset preset in recipe.Presets.Concat(_prefs.Presets))
            if (!_presetNames.Contains(preset.Name, StringComparer.OrdinalIgnoreCase))
                _presetNames.Add(preset.Name);
        PresetBox.ItemsSource = _presetNames;
        // Restores the active preset. An empty ActivePreset, or one naming no listed preset,
        // selects Default.
        PresetBox.SelectedItem = _presetNames.FirstOrDefault(n =>
                                     n.Equals(_prefs.ActivePreset, StringComparison.OrdinalIgnoreCase))
                                 ?? DefaultPreset;
        _loading = false;

        LoadPresetIntoBox();

        SavesPath.Text = PortTools.SaveDir(settings, effort.Id, recipe);

        (string shaderExe, string shaderArgs) = PortTools.ShaderCommand(settings, effort.Id, recipe);
        ShaderExeBox.Text = shaderExe;
        ShaderArgsBox.Text = shaderArgs;
        UpdateShaderState();

        CheckText.Text = state.Snapshot.Count > 0
            ? $"The install records {state.Snapshot.Count} game files."
            : "This port has no recorded install snapshot.";

        BuildLinks();

        // Controls outside this list stay enabled, such as the link buttons from BuildLinks.
        // ShaderButton is kept off by UpdateShaderState instead.
        if (locked)
        {
            StatusText.Text = "Stop the port before changing presets, saves or shaders.";
            foreach (Control control in new Control[]
                     {
                         PresetBox, PresetNameBox, EnvBox, PresetArgsBox, SharedSaves, LogBox, ShaderExeBox,
                         ShaderArgsBox, SavePresetBtn, DeletePresetBtn, ExportBtn, ImportZipBtn,
                         ImportFolderBtn, SaveShaderBtn, RepairBtn, PauseButton, StopButton
                     })
                control.IsEnabled = false;
        }
    }

    // ------------------------------------------------------------ presets --

    private void LoadPresetIntoBox()
    {
        // Default, or a name FindPreset cannot resolve, shows the plain prefs env. Arguments come
        // from the preset, else from _prefs.Args only for Default, else stay empty. For example,
        // selecting a preset defined only by the recipe shows the recipe's env and args.
        string name = SelectedPreset();
        LaunchPreset? preset = FindPreset(name);
        EnvBox.Text = preset == null ? FormatEnv(_prefs.Env) : FormatEnv(preset.Env);
        PresetArgsBox.Text = preset?.Args ?? (name == DefaultPreset ? _prefs.Args : "");
    }

    private LaunchPreset? FindPreset(string name)
    {
        // Returning null here tells callers to use the plain prefs env and args.
        if (string.IsNullOrWhiteSpace(name) || name.Equals(DefaultPreset, StringComparison.OrdinalIgnoreCase))
            return null;
        // Prefs are searched before the recipe, so a user's saved copy of a shipped preset takes
        // precedence over it.
        return _prefs.Presets.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
               ?? _recipe.Presets.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    private void Preset_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        LoadPresetIntoBox();
    }

    private void SavePreset_Click(object sender, RoutedEventArgs e)
    {
        // A typed name creates or overwrites that preset. With the name box empty, the selected
        // preset is overwritten. For example, typing "Low" while Default is selected creates "Low"
        // from the current env and args boxes.
        string typed = (PresetNameBox.Text ?? "").Trim();
        string name = typed.Length > 0 ? typed : SelectedPreset();
        var preset = new LaunchPreset
        {
            Name = name,
            Env = ParseEnv(EnvBox.Text),
            Args = PresetArgsBox.Text.Trim()
        };

        // Clearing ActivePreset marks Default as active. The list and selection are left as they
        // are.
        if (name.Equals(DefaultPreset, StringComparison.OrdinalIgnoreCase))
        {
            _prefs.Env = preset.Env;
            _prefs.Args = preset.Args;
            _prefs.ActivePreset = "";
        }
        else
        {
            // An existing preset is replaced at its index, which keeps its place in the list. A
            // new one is appended.
            int at = _prefs.Presets.FindIndex(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (at >= 0) _prefs.Presets[at] = preset;
            else _prefs.Presets.Add(preset);
            _prefs.ActivePreset = name;
            if (!_presetNames.Contains(name, StringComparer.OrdinalIgnoreCase)) _presetNames.Add(name);

            _loading = true;
            PresetBox.ItemsSource = null;
            PresetBox.ItemsSource = _presetNames;
            // Selects the list's own entry, so typing "vulkan" when "Vulkan" is listed selects the
            // existing "Vulkan" item.
            PresetBox.SelectedItem = _presetNames.First(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
            _loading = false;
            PresetNameBox.Text = "";
        }

        PortTools.SavePrefs(_settings, _effort.Id, _prefs);
        StatusText.Text = "Preset saved.";
    }

    /// <summary>
    /// Removes the preset only from the prefs. A recipe preset of the same name leaves the list
    /// only until the window is next opened, when the constructor adds recipe presets again.
    /// </summary>
    private void DeletePreset_Click(object sender, RoutedEventArgs e)
    {
        string name = SelectedPreset();
        _prefs.Presets.RemoveAll(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (string.Equals(_prefs.ActivePreset, name, StringComparison.OrdinalIgnoreCase))
            _prefs.ActivePreset = "";
        PortTools.SavePrefs(_settings, _effort.Id, _prefs);

        _loading = true;
        // Default is never removed from the list, so it can always be selected next.
        _presetNames.RemoveAll(n => n.Equals(name, StringComparison.OrdinalIgnoreCase) &&
                                    !n.Equals(DefaultPreset, StringComparison.OrdinalIgnoreCase));
        PresetBox.ItemsSource = null;
        PresetBox.ItemsSource = _presetNames;
        PresetBox.SelectedItem = DefaultPreset;
        _loading = false;
        // Reloads the boxes so they show Default's env and args.
        LoadPresetIntoBox();
        StatusText.Text = "Preset removed.";
    }

    // -------------------------------------------------------------- saves --

    private async void ExportSaves_Click(object sender, RoutedEventArgs e)
    {
        if (_locked) return;
        ExportBtn.IsEnabled = false;
        StatusText.Text = "Exporting saves…";
        try
        {
            // The export runs on a worker thread. The await resumes on the UI thread, so the
            // status text can be set directly.
            string path = await Task.Run(() =>
                PortTools.ExportSaves(_settings, _effort.Id, _recipe));
            StatusText.Text = "Saved to " + path;
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
        finally
        {
            // Re-enabled whether the export succeeded or failed.
            ExportBtn.IsEnabled = !_locked;
        }
    }

    private void ImportZip_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new System.Windows.Forms.OpenFileDialog
        {
            Title = "Choose a save archive",
            Filter = "Zip archive (*.zip)|*.zip|All files (*.*)|*.*"
        };
        // The WinForms dialog returns DialogResult.OK only when a file was chosen. A cancel leaves
        // everything unchanged.
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        Import(dialog.FileName);
    }

    private void ImportFolder_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Choose the save folder to import"
        };
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        Import(dialog.SelectedPath);
    }

    /// <summary>
    /// Both import buttons feed this method with either a zip path or a folder path. Exceptions
    /// stay inside the try and are reported in the status text rather than escaping the async void.
    /// </summary>
    private async void Import(string source)
    {
        if (_locked) return;
        ImportZipBtn.IsEnabled = false;
        ImportFolderBtn.IsEnabled = false;
        StatusText.Text = "Importing saves…";
        try
        {
            string backup = await Task.Run(() =>
                PortTools.ImportSaves(_settings, _effort.Id, _recipe, source, _log));
            // A non-empty return is treated as the path of the previous saves, and only its file
            // name is shown.
            StatusText.Text = backup.Length > 0
                ? "Imported. Previous saves: " + Path.GetFileName(backup)
                : "Imported.";
            SavesPath.Text = PortTools.SaveDir(_settings, _effort.Id, _recipe);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Import failed: " + ex.Message;
        }
        finally
        {
            ImportZipBtn.IsEnabled = !_locked;
            ImportFolderBtn.IsEnabled = !_locked;
        }
    }

    // -------------------------------------------------------- support files

    private void BuildLinks()
    {
        // Links with a blank URL are dropped. With none left, the panel and divider visibility are
        // not touched.
        List<RecipeLink> links = _recipe.Links.Where(l => !string.IsNullOrWhiteSpace(l.Url)).ToList();
        if (links.Count == 0) return;
        foreach (RecipeLink link in links)
        {
            var button = new Button
            {
                Content = string.IsNullOrWhiteSpace(link.Label) ? link.Url : link.Label,
                Style = (Style)FindResource("Secondary"),
                Tag = link.Url,
                Margin = new Thickness(0, 0, 8, 0)
            };
            button.Click += (_, _) =>
            {
                try
                {
                    // UseShellExecute hands the URL to the system's default handler. Failures only
                    // show in the status text.
                    Process.Start(new ProcessStartInfo((string)button.Tag) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    StatusText.Text = "Could not open the page: " + ex.Message;
                }
            };
            LinksRow.Children.Add(button);
        }
        LinksNote.Text = links.Count == 1
            ? "Opens the page for a file this port asks for but does not ship."
            : "Pages for the files this port asks for but does not ship.";
        LinksPanel.Visibility = Visibility.Visible;
        LinksDivider.Visibility = Visibility.Visible;
    }

    private void ChangeRepo_Click(object sender, RoutedEventArgs e)
    {
        // The dialog starts with this port's override if one exists, otherwise the recipe's
        // repository.
        string current = _settings.RepoOverrides.TryGetValue(_effort.Id, out string? custom)
            ? custom
            : _recipe.Repo;
        var window = new RepositoryWindow(_effort.Name, current) { Owner = this };
        if (window.ShowDialog() != true) return;

        string value = (window.Answer ?? "").Trim();
        // An empty answer removes the override, which returns the port to the recipe's shipped
        // repository.
        if (value.Length == 0) _settings.RepoOverrides.Remove(_effort.Id);
        else _settings.RepoOverrides[_effort.Id] = value;
        PortStore.SaveSettings(_settings);

        // Updates the in-memory recipe too, so later actions in this session use the new value.
        // Reverting reloads the repository from RecipeStore.
        if (value.Length > 0)
        {
            _recipe.Repo = value;
            if (string.IsNullOrWhiteSpace(_recipe.Homepage))
                _recipe.Homepage = _recipe.WebUrl;
        }
        else _recipe.Repo = RecipeStore.Load(_effort.Id).Repo;
        StatusText.Text = value.Length == 0
            ? "Using the shipped repository link."
            : "Repository link changed; the next install clones it.";
    }

    private void OpenSaves_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string dir = PortTools.SaveDir(_settings, _effort.Id, _recipe);
            // Created first, so the folder opens even before any save exists.
            Directory.CreateDirectory(dir);
            Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    // -------------------------------------------------------------- shaders --

    private async void Prepare_Click(object sender, RoutedEventArgs e)
    {
        // Ignores a second click while a run is active, and does nothing at all when locked.
        if (_prepCts != null || _locked) return;
        _prepCts = new CancellationTokenSource();
        _prepPaused = false;
        _pausedByMemory = false;
        PauseButton.Content = "Pause";
        PauseButton.Visibility = Visibility.Visible;
        ShaderButton.IsEnabled = false;
        StopButton.Visibility = Visibility.Visible;
        _prepStart = DateTime.UtcNow;
        StatusText.Text = "Preparing shaders · 0:00";

        _memTimer.Start();
        try
        {
            // The process callback is marshalled through Dispatcher.BeginInvoke, so _prepProcess
            // is written on the UI thread where the timer and buttons read it.
            int code = await PortTools.PrepareShadersAsync(_settings, _effort.Id, _recipe, _log,
                _prepCts.Token, p => Dispatcher.BeginInvoke(new Action(() => _prepProcess = p)));
            // Exit code 0 counts as success. Any other code is shown as a number.
            StatusText.Text = code == 0
                ? "Shader warm-up finished."
                : "Shader warm-up exited with " + code + ".";
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "Shader warm-up cancelled.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not prepare shaders: " + ex.Message;
        }
        finally
        {
            // Resets all run state. _prepCts must be null before UpdateShaderState runs, or
            // ShaderButton would stay disabled.
            _prepCts.Dispose();
            _prepCts = null;
            _memTimer.Stop();
            _prepProcess = null;
            _prepPaused = false;
            PauseButton.Visibility = Visibility.Collapsed;
            StopButton.Visibility = Visibility.Collapsed;
            UpdateShaderState();
        }
    }

    /// <summary>
    /// Only signals the token. The run ends through the OperationCanceledException branch of
    /// Prepare_Click.
    /// </summary>
    private void Stop_Click(object sender, RoutedEventArgs e) => _prepCts?.Cancel();

    /// <summary>
    /// If Suspend or Resume reports failure, the state and button label are left unchanged. A
    /// manual pause or resume clears _pausedByMemory, so the memory guard will not undo a user's
    /// choice.
    /// </summary>
    private void Pause_Click(object sender, RoutedEventArgs e)
    {
        if (_prepProcess is not { } process) return;
        if (_prepPaused)
        {
            if (!ProcessSuspender.Resume(process)) return;
            _prepPaused = false;
            _pausedByMemory = false;
            PauseButton.Content = "Pause";
            StatusText.Text = "Resumed.";
        }
        else
        {
            if (!ProcessSuspender.Suspend(process)) return;
            _prepPaused = true;
            _pausedByMemory = false;
            PauseButton.Content = "Resume";
            StatusText.Text = "Paused.";
        }
    }

    private void GuardMemory()
    {
        if (_prepProcess == null) return;
        bool alive;
        // HasExited can throw for an inaccessible process, and that case is treated as exited.
        try { alive = !_prepProcess.HasExited; }
        catch { alive = false; }
        if (!alive)
        {
            // The timer stops once the process is gone. Prepare_Click stops it as well in its
            // finally block.
            _memTimer.Stop();
            return;
        }

        if (!_prepPaused)
        {
            // Elapsed time is measured from the start, so paused time is included. For example,
            // 125 seconds shows as "2:05".
            TimeSpan elapsed = DateTime.UtcNow - _prepStart;
            StatusText.Text = $"Preparing shaders · {(int)elapsed.TotalMinutes}:{elapsed.Seconds:00}";
        }

        double free = SystemInfo.FreeRamGb();
        // A negative reading means free memory could not be read, so the tick does nothing more.
        if (free < 0) return;
        // Pauses below 1.0 GB free but resumes only above 1.2 GB. For example, 1.1 GB after a
        // memory pause keeps the run paused, which stops it flipping between states on every tick.
        if (free < 1.0 && !_prepPaused)
        {
            if (!ProcessSuspender.Suspend(_prepProcess)) return;
            _prepPaused = true;
            _pausedByMemory = true;
            PauseButton.Content = "Resume";
            StatusText.Text = "Paused: under 1 GB of free memory.";
        }
        else if (free > 1.2 && _prepPaused && _pausedByMemory)
        {
            if (!ProcessSuspender.Resume(_prepProcess)) return;
            _prepPaused = false;
            _pausedByMemory = false;
            PauseButton.Content = "Pause";
            StatusText.Text = "Resumed with memory free again.";
        }
    }

    private void SaveShader_Click(object sender, RoutedEventArgs e)
    {
        _prefs.ShaderExe = ShaderExeBox.Text.Trim();
        _prefs.ShaderArgs = ShaderArgsBox.Text.Trim();
        PortTools.SavePrefs(_settings, _effort.Id, _prefs);
        UpdateShaderState();
        StatusText.Text = "Warm-up command saved.";
    }

    private void UpdateShaderState()
    {
        // Reads the text box, not the saved prefs, so an unsaved command is enough to enable the
        // button.
        bool hasCommand = !string.IsNullOrWhiteSpace(ShaderExeBox.Text);
        bool installed = _state.IsReady;
        // The button needs all four conditions: not locked, a command present, the port installed,
        // and no run in progress.
        ShaderButton.IsEnabled = !_locked && hasCommand && installed && _prepCts == null;
        ShaderText.Text = !installed
            ? "Install the port first; the warm-up program sits inside its own folder."
            : hasCommand
                ? "Runs the warm-up command once, so the first play does not spend its " +
                  "opening minutes compiling shaders."
                : "No warm-up command is known for this port. If it documents one, often a " +
                  "--precache style flag, put the program and its arguments here.";
    }

    // --------------------------------------------------------------- repair --

    private async void Repair_Click(object sender, RoutedEventArgs e)
    {
        // The repair gets CancellationToken.None, so neither Stop nor closing the window
        // interrupts it.
        if (_locked) return;
        RepairBtn.IsEnabled = false;
        StatusText.Text = "Repairing…";
        try
        {
            LinkResult result = await PortTools.RepairAsync(_settings, _effort.Id, _recipe, _state,
                _log, CancellationToken.None);
            // Reports the three counts from the LinkResult in the check area rather than the
            // status line.
            CheckText.Text = $"Repair finished: {result.Linked} missing file(s) linked, " +
                             $"{result.Copied} copied, {result.Skipped} skipped.";
            StatusText.Text = "Repair finished.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Repair failed: " + ex.Message;
        }
        finally
        {
            RepairBtn.IsEnabled = !_locked;
        }
    }

    private async void Check_Click(object sender, RoutedEventArgs e)
    {
        CheckText.Text = "Checking…";
        // Rescans the game folder when it exists. Otherwise the scan passed to the constructor is
        // used, which may be null.
        string folder = _settings.GameFolder;
        GameFolderScan? fresh = _scan;
        if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
            fresh = await Task.Run(() => SystemInfo.Scan(folder));

        List<string> problems = Checksums.CheckGameFolder(_settings, _state, fresh);
        // The build check runs only when a scan is available. The folder check runs either way.
        if (fresh != null) problems.AddRange(GameBuildCheck.Check(fresh));

        CheckText.Text = problems.Count == 0
            ? "No problems found: the game folder is where the install expects it, and it matches " +
              "a known build."
            : string.Join("\n", problems.Select(p => "• " + p));
    }

    private void OpenReports_Click(object sender, RoutedEventArgs e)
    {
        Open(Path.Combine(PortTools.OutputRoot(_settings), "reports"));
    }

    private void OpenExports_Click(object sender, RoutedEventArgs e)
    {
        Open(Path.Combine(PortTools.OutputRoot(_settings), "saves"));
    }

    /// <summary>
    /// Creates the folder first so it can be opened. Any failure is silently ignored.
    /// </summary>
    private static void Open(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
            Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true });
        }
        catch
        {
            // Best effort.
        }
    }

    // ---------------------------------------------------------------- close --

    private void Done_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Signals a running warm-up to cancel, but the window does not wait for it to finish.
        _prepCts?.Cancel();

        // Preset contents are written when the window closes, so editing one and
        // closing the window is enough; SavePreset_Click is for creating a new one.
        string name = SelectedPreset();
        LaunchPreset? preset = FindPreset(name);
        var env = ParseEnv(EnvBox.Text);
        string args = PresetArgsBox.Text.Trim();
        // Default, or a name matching no preset, writes into the plain prefs env and args.
        if (preset == null)
        {
            _prefs.Env = env;
            _prefs.Args = args;
            _prefs.ActivePreset = "";
        }
        else
        {
            // A recipe preset that has no pref copy yet gains one here, holding the edited env and
            // args.
            int at = _prefs.Presets.FindIndex(p => p.Name.Equals(preset.Name, StringComparison.OrdinalIgnoreCase));
            if (at >= 0)
            {
                // Updates Env and Args on the stored object rather than replacing it.
                _prefs.Presets[at].Env = env;
                _prefs.Presets[at].Args = args;
            }
            else
            {
                _prefs.Presets.Add(new LaunchPreset { Name = preset.Name, Env = env, Args = args });
            }
            _prefs.ActivePreset = preset.Name;
        }
        PortTools.SavePrefs(_settings, _effort.Id, _prefs);

        // Settings are saved on close as well, so the shared-saves and log-level choices take
        // effect without a separate button.
        _settings.SharedSaves = SharedSaves.IsChecked == true;
        _settings.LogLevel = LogBox.SelectedItem switch
        {
            "Debug" => "debug",
            "Trace" => "trace",
            _ => "normal"
        };
        PortStore.SaveSettings(_settings);

        base.OnClosing(e);
    }

    // --------------------------------------------------------------- helpers --

    private string SelectedPreset() => PresetBox.SelectedItem as string ?? DefaultPreset;

    /// <summary>
    /// Writes one KEY=value line per entry, sorted by key ignoring case. For example, {b:1, A:2}
    /// becomes "A=2" then "b=1".
    /// </summary>
    private static string FormatEnv(Dictionary<string, string> env) =>
        string.Join(Environment.NewLine,
            env.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase).Select(p => p.Key + "=" + p.Value));

    private static Dictionary<string, string> ParseEnv(string text)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Splitting on '\n' and trimming also strips the '\r' of Windows line endings.
        foreach (string line in text.Split('\n'))
        {
            string trimmed = line.Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith("#", StringComparison.Ordinal)) continue;
            int equals = trimmed.IndexOf('=');
            // Lines without '=', or starting with '=', are skipped as having no key.
            if (equals <= 0) continue;
            // Splits at the first '=', so "OPTS=a=b" gives key OPTS and value "a=b". Keys ignore
            // case, and a repeated key keeps its last value.
            result[trimmed[..equals].Trim()] = trimmed[(equals + 1)..].Trim();
        }
        return result;
    }
}
