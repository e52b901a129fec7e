/*
 * Presents the launcher's settings and writes each change back the moment it is made, so the
 * window has no Save or Cancel step. The constructor copies the current settings into the controls
 * first and only then sets _ready, and every handler returns early until that flag is set. Each
 * handler updates the shared Settings object, saves it with PortStore.SaveSettings, and calls back
 * into the owner through ThemeChanged, GpuChanged, CheckNow or the two folder delegates. Picking a
 * game folder starts a background scan, and a token field makes sure only the newest scan's result
 * is shown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ViceLauncher.Model;
using ViceLauncher.Services;

namespace ViceLauncher;

/// <summary>Theme, folders, update checks, hardware and a little upkeep — the app's whole
/// settings surface in one place.</summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Shared with the owner and changed in place, so edits made here are visible to it without
    /// being copied back.
    /// </summary>
    private readonly Settings _settings;
    private readonly Action<string> _setGameFolder;
    private readonly Action<string> _setPortsFolder;
    /// <summary>
    /// Detected hardware for the selected adapter; it is replaced whenever the graphics card choice
    /// changes.
    /// </summary>
    private Rig _rig;
    private GameFolderScan? _scan;
    /// <summary>
    /// Folder the latest scan was started for; a finishing scan uses it to tell whether it is still
    /// the current one.
    /// </summary>
    private string? _scanFolder;
    /// <summary>
    /// Stays false while the constructor fills the controls, because setting IsChecked or
    /// SelectedIndex there can raise the change handlers and would save values that did not change.
    /// </summary>
    private bool _ready;

    /// <summary>Fired once the theme choice has been saved, with whether it's now dark.</summary>
    public Action<bool>? ThemeChanged { get; set; }

    /// <summary>Wired by the window: runs the catalogue check on demand.</summary>
    public Func<Task>? CheckNow { get; set; }

    /// <summary>Fired when the chosen graphics card changes.</summary>
    public Action? GpuChanged { get; set; }

    /// <summary>
    /// Takes the live settings and rig, an optional earlier game-folder scan, and callbacks that
    /// apply a new game or ports folder for the owner.
    /// </summary>
    public SettingsWindow(Settings settings, Rig rig, GameFolderScan? scan,
                          Action<string> setGameFolder, Action<string> setPortsFolder)
    {
        InitializeComponent();
        // Deferred to SourceInitialized so it runs once the native window handle exists.
        SourceInitialized += (_, _) => WindowChrome.Apply(this);
        _settings = settings;
        _rig = rig;
        _scan = scan;
        _setGameFolder = setGameFolder;
        _setPortsFolder = setPortsFolder;

        // Only "light", in any letter case, selects light; null or any other value falls back to
        // dark.
        if (string.Equals(settings.Theme, "light", StringComparison.OrdinalIgnoreCase))
            LightRadio.IsChecked = true; else DarkRadio.IsChecked = true;

        BuildIntervals();
        StartCheck.IsChecked = settings.CheckOnStart;
        // ShareData is nullable, and null shows as unchecked.
        ShareCheck.IsChecked = settings.ShareData == true;
        MinimiseCheck.IsChecked = settings.MinimiseOnLaunch;
        ConsoleCheck.IsChecked = settings.ShowConsole;
        NotifyCheck.IsChecked = settings.NotifyNewPorts;
        HailsCheck.IsChecked = settings.HailsSources;
        AutoPorts.IsChecked = settings.AutoUpdatePorts;
        AutoApp.IsChecked = settings.AutoUpdateApp;

        RefreshFolders();
        FillGpuPick();
        FillHardware();
        VersionText.Text = $"ViceLauncher {AppUpdater.Current.ToString(3)} · {AppContext.BaseDirectory}";
        UpdateLastCheck();
        // Must stay the last step so the control setup above causes no saves.
        _ready = true;
    }

    /// <summary>When the catalogue was last checked, for whenever this window is reopened.</summary>
    private DateTime? LastCheckUtc()
        => DateTime.TryParse(_settings.LastCheckUtc,
               System.Globalization.CultureInfo.InvariantCulture,
               System.Globalization.DateTimeStyles.RoundtripKind, out var t)
            ? t.ToUniversalTime() : null;

    /// <summary>An entry in the graphics-card picker — the adapter's name and VRAM, or Automatic.</summary>
    private sealed record GpuItem(string Label, string Value)
    {
        /// <summary>
        /// The ComboBox shows this label, because it displays items through ToString.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>Lists the graphics cards this PC has and selects the one in use. Picking one here
    /// makes the choice explicit.</summary>
    private void FillGpuPick()
    {
        GpuPick.Items.Clear();
        GpuPick.Items.Add(new GpuItem("Automatic · the best card here", ""));
        foreach (var a in SystemInfo.Adapters())
            GpuPick.Items.Add(new GpuItem(
                $"{a.Name} · {a.VramGb} GB{(a.Discrete ? "" : " · integrated")}", a.Name));

        var saved = _settings.GpuAdapter ?? "";
        // Starts at index 0, Automatic, so a saved adapter that is missing from this PC falls back
        // to it. If two adapters share a name, the later one wins.
        var match = 0;
        for (var i = 0; i < GpuPick.Items.Count; i++)
            if (GpuPick.Items[i] is GpuItem g && string.Equals(g.Value, saved,
                    StringComparison.OrdinalIgnoreCase)) match = i;
        // This selection happens while _ready is false, so Gpu_Changed ignores it.
        GpuPick.SelectedIndex = match;
    }

    private void Gpu_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready || GpuPick.SelectedItem is not GpuItem item) return;
        // Automatic's empty value is saved as null, which means no explicit choice.
        _settings.GpuAdapter = string.IsNullOrWhiteSpace(item.Value) ? null : item.Value;
        PortStore.SaveSettings(_settings);
        // Detects the rig again for the chosen adapter so the hardware rows reflect that card.
        _rig = SystemInfo.Detect(_settings.GpuAdapter);
        FillHardware();
        GpuChanged?.Invoke();
    }

    /// <summary>Fills the window's name/value rows from <see cref="HardwareCheck.Run"/>.</summary>
    private void FillHardware()
    {
        HwPanel.Children.Clear();
        // Each result line becomes one row: a label in a fixed 92-pixel column and a wrapping
        // value in the remaining width.
        foreach (var line in HardwareCheck.Run(_settings, _rig, PathService.Workspace(_settings)))
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 3) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(92) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var l = new TextBlock { Text = line.Label, FontSize = 10.5, FontWeight = FontWeights.SemiBold,
                                    VerticalAlignment = VerticalAlignment.Center };
            l.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            row.Children.Add(l);
            var v = new TextBlock { Text = line.Value, FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
                                    VerticalAlignment = VerticalAlignment.Center };
            // Resource references rather than fixed brushes let the rows recolour when the theme
            // switches. Warning lines use WarnBrush.
            v.SetResourceReference(TextBlock.ForegroundProperty, line.Warn ? "WarnBrush" : "TextBrush");
            Grid.SetColumn(v, 1);
            row.Children.Add(v);
            HwPanel.Children.Add(row);
        }
    }

    /// <summary>
    /// Builds one segment radio button per check interval, all in one group so only one can be
    /// checked at a time.
    /// </summary>
    private void BuildIntervals()
    {
        // (label, minutes); 0 means never.
        var options = new[]
        {
            ("Never", 0), ("15 min", 15), ("30 min", 30), ("1 h", 60), ("3 h", 180), ("6 h", 360)
        };
        // Each loop pass captures its own minutes value, so each button's handler saves its own
        // interval. For example, checking "3 h" stores 180.
        foreach (var (label, minutes) in options)
        {
            var rb = new RadioButton
            {
                Style = (Style)FindResource("Segment"), Content = label, GroupName = "interval",
                Tag = minutes, Padding = new Thickness(10, 5, 10, 5),
                IsChecked = _settings.CheckIntervalMinutes == minutes
            };
            rb.Checked += (_, _) =>
            {
                if (!_ready) return;
                _settings.CheckIntervalMinutes = minutes;
                PortStore.SaveSettings(_settings);
            };
            IntervalPanel.Children.Add(rb);
        }
    }

    /// <summary>
    /// Redraws every folder line from the current settings. The scan line is blank with no scan,
    /// otherwise it shows the summary or says no game files were found.
    /// </summary>
    private void RefreshFolders()
    {
        GameFolderText.Text = string.IsNullOrWhiteSpace(_settings.GameFolder)
            ? "not set" : _settings.GameFolder;
        PortsFolderText.Text = PathService.Workspace(_settings);
        OutputFolderText.Text = PortTools.OutputRoot(_settings);
        LogsText.Text = DebugLog.Folder;
        ScanText.Text = _scan is null ? "" : _scan.LooksLikeGame
            ? $"found {_scan.Summary}" : "no game files found in that folder";
    }

    /// <summary>"never checked" until one runs, after which the relative time since.</summary>
    private void UpdateLastCheck()
    {
        var last = LastCheckUtc();
        // A LastCheckUtc value that is missing or cannot be parsed shows as "never checked".
        LastCheckText.Text = last is { } t ? "last checked " + MainWindow.Ago(t) : "never checked";
    }

    private void SetupCheck_Click(object sender, RoutedEventArgs e)
    {
        // Runs the setup check on demand and shows the summary and detail in a modal report owned
        // by this window.
        var (summary, detail) = SetupCheck.Describe(SetupCheck.Run(_settings));
        new ErrorReportWindow("Setup check", detail,
            "What an install needs on this PC, checked just now.", false, null, summary)
        { Owner = this }.ShowDialog();
    }

    private void Hails_Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        _settings.HailsSources = HailsCheck.IsChecked == true;
        PortStore.SaveSettings(_settings);
    }

    private void Theme_Checked(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        var dark = DarkRadio.IsChecked == true;
        _settings.Theme = dark ? "dark" : "light";
        PortStore.SaveSettings(_settings);
        ThemeChanged?.Invoke(dark);
    }

    private async void ChangeFolder_Click(object sender, RoutedEventArgs e)
    {
        var folder = PickFolder("Select the folder that holds your GTA VI install. It is only ever read.", _settings.GameFolder);
        if (folder is null) return;
        // The owner applies the folder change first, and then the scan state is reset for the new
        // folder.
        _setGameFolder(folder);
        _scan = null;
        _scanFolder = folder;
        ScanText.Text = "Counting game files…";
        // The count runs off the UI thread, and the await brings the code back to the UI thread
        // afterwards.
        var scan = await Task.Run(() => SystemInfo.Scan(folder));
        // A folder picked since then has its own scan, and only that one may describe it.
        if (_scanFolder != folder) return;
        // Example: the user picks A, then picks B before A's scan ends. _scanFolder is then B, so
        // A's result is discarded at the check above and only B's result is stored here.
        _scan = scan;
        RefreshFolders();
    }

    private void ChangePorts_Click(object sender, RoutedEventArgs e)
    {
        var folder = PickFolder("Select the folder where ports should install.",
            PathService.Workspace(_settings));
        if (folder is null) return;
        _setPortsFolder(folder);
        RefreshFolders();
    }

    private void ChangeOutput_Click(object sender, RoutedEventArgs e)
    {
        var folder = PickFolder("Select where reports, save exports and shared saves should go.",
            PortTools.OutputRoot(_settings));
        if (folder is null) return;
        // Read before OutputFolder changes, because OutputRoot derives the path from the settings.
        var previous = PortTools.OutputRoot(_settings);
        // Shared saves live under this folder, so any files already there move with it.
        if (!string.Equals(previous, folder, StringComparison.OrdinalIgnoreCase))
            PortTools.MigrateSharedSaves(previous, folder);
        // Saved only after the migration, so the stored folder changes only once the files have
        // been moved.
        _settings.OutputFolder = folder;
        PortStore.SaveSettings(_settings);
        RefreshFolders();
    }

    private void OpenOutput_Click(object sender, RoutedEventArgs e)
    {
        // Creates the folder first so the shell has something to open. Any failure is ignored and
        // the click does nothing.
        try
        {
            var root = PortTools.OutputRoot(_settings);
            Directory.CreateDirectory(root);
            Process.Start(new ProcessStartInfo(root) { UseShellExecute = true });
        }
        catch { }
    }

    private void OpenPorts_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var p = PathService.Workspace(_settings);
            Directory.CreateDirectory(p);
            Process.Start(new ProcessStartInfo(p) { UseShellExecute = true });
        }
        catch { }
    }

    private void OpenLogs_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Directory.CreateDirectory(DebugLog.Folder);
            Process.Start(new ProcessStartInfo(DebugLog.Folder) { UseShellExecute = true });
        }
        catch { }
    }

    private void StartCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        _settings.CheckOnStart = StartCheck.IsChecked == true;
        PortStore.SaveSettings(_settings);
    }

    private void ShareCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        _settings.ShareData = ShareCheck.IsChecked == true;
        // An install ID is requested only when sharing is turned on, but Start is called in both
        // cases, with the updated flag in the settings.
        if (_settings.ShareData == true) BoardClient.InstallId(_settings);
        BoardClient.Start(_settings);
        PortStore.SaveSettings(_settings);
    }

    private void AutoPorts_Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        _settings.AutoUpdatePorts = AutoPorts.IsChecked == true;
        PortStore.SaveSettings(_settings);
    }

    private void AutoApp_Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        _settings.AutoUpdateApp = AutoApp.IsChecked == true;
        PortStore.SaveSettings(_settings);
    }

    private void Minimise_Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        _settings.MinimiseOnLaunch = MinimiseCheck.IsChecked == true;
        PortStore.SaveSettings(_settings);
    }

    private void Console_Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        _settings.ShowConsole = ConsoleCheck.IsChecked == true;
        PortStore.SaveSettings(_settings);
    }

    private void Notify_Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        _settings.NotifyNewPorts = NotifyCheck.IsChecked == true;
        PortStore.SaveSettings(_settings);
    }

    private async void CheckNow_Click(object sender, RoutedEventArgs e)
    {
        // Without a callback from the owner, the button does nothing.
        if (CheckNow is null) return;
        CheckNowButton.IsEnabled = false;
        CheckNowButton.Content = "Checking…";
        // The last-check label refreshes only if the check completes. The finally block re-enables
        // the button even when the check throws.
        try { await CheckNow(); UpdateLastCheck(); }
        finally { CheckNowButton.Content = "Check now"; CheckNowButton.IsEnabled = true; }
    }

    private static string? PickFolder(string description, string? current)
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = description,
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true
        };
        // Preselects the current folder only if it still exists on disk.
        if (!string.IsNullOrWhiteSpace(current) && Directory.Exists(current)) dialog.SelectedPath = current;
        // Returns null when the dialog is cancelled or comes back with an empty path, and callers
        // treat null as no change.
        return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath)
            ? dialog.SelectedPath : null;
    }

    /// <summary>
    /// Closing needs no saving, because every change was saved as it was made.
    /// </summary>
    private void Done_Click(object sender, RoutedEventArgs e) => Close();
}
