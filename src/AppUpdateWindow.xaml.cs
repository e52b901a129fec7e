/*
 * Presents an available launcher release with its notes and download size. On Install it downloads
 * the archive with live progress, applies it and restarts, and sets Updated so the caller knows
 * the install went through.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using ViceLauncher.Services;

namespace ViceLauncher;

public partial class AppUpdateWindow : Window
{
    private readonly AppRelease _release;
    public bool Updated { get; private set; }

    public AppUpdateWindow(AppRelease release)
    {
        InitializeComponent();
        SourceInitialized += (_, _) => WindowChrome.Apply(this);
        _release = release;
        TitleText.Text = $"ViceLauncher {release.Tag} is available";
        VersionText.Text = $"You have {AppUpdater.Current.ToString(3)} · {(release.Name.Length > 0 ? release.Name : release.Tag)}";
        NotesBox.Text = string.IsNullOrWhiteSpace(release.Notes) ? "No release notes were published." : release.Notes;
        // Size is in bytes, so 5,242,880 / 1024 / 1024 shows as "5.0 MB"; a size of 0 shows only
        // the asset name.
        StatusText.Text = release.Size > 0 ? $"{release.AssetName} · {release.Size / 1024.0 / 1024.0:0.0} MB" : release.AssetName;
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        // Both buttons stay disabled during the download so it cannot start twice or be abandoned;
        // the catch block enables them again.
        InstallButton.IsEnabled = false;
        LaterButton.IsEnabled = false;
        Bar.Visibility = Visibility.Visible;
        try
        {
            // This Progress is created on the UI thread, so its callback runs there and may touch
            // the controls; p is shown as a percentage.
            var progress = new Progress<double>(p =>
            {
                Bar.Value = p;
                StatusText.Text = $"Downloading · {p:0}%";
            });
            var archive = await AppUpdater.DownloadAsync(_release, progress, CancellationToken.None);
            StatusText.Text = "Installing and restarting…";
            AppUpdater.ApplyAndRestart(archive);
            // Updated is set only when ApplyAndRestart returns without throwing.
            Updated = true;
            Close();
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Update failed: {ex.Message}";
            Bar.Visibility = Visibility.Collapsed;
            InstallButton.IsEnabled = true;
            LaterButton.IsEnabled = true;
        }
    }

    private void Later_Click(object sender, RoutedEventArgs e) => Close();
}
