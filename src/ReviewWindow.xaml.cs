using System.Windows;
using System.Windows.Controls;
using ViceLauncher.Model;
using ViceLauncher.Services;

namespace ViceLauncher;

/// <summary>
/// A public review of one port: a verdict, how far it got, fps, resolution and the problems
/// seen, sent to the board with the machine it ran on.
/// </summary>
public partial class ReviewWindow : Window
{
    private readonly Settings _settings;
    private readonly Effort _effort;
    private readonly string? _installedRef;

    public ReviewWindow(Settings settings, Effort effort, string? installedRef)
    {
        InitializeComponent();
        SourceInitialized += (_, _) => WindowChrome.Apply(this);
        _settings = settings;
        _effort = effort;
        _installedRef = installedRef;
        Title = effort.Name + " · review";
        HeadText.Text = "Review " + effort.Name;
        SubText.Text = "Posted publicly on the board with this PC's CPU, RAM and GPU. Nothing else about you is sent."
                       + (string.IsNullOrWhiteSpace(installedRef) ? "" : " Build " + UpdateChecker.Short(installedRef) + ".");
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        var verdict = VerdictPanel.Children.OfType<RadioButton>().FirstOrDefault(r => r.IsChecked == true);
        if (verdict == null) { StatusText.Text = "Pick a verdict from 1 to 5 first."; return; }

        // Blank fps means not known; anything else must be a whole number.
        int? fps = null;
        var fpsText = FpsBox.Text.Trim();
        if (fpsText.Length > 0)
        {
            if (!int.TryParse(fpsText, out var f) || f < 0)
            {
                StatusText.Text = "Frames per second is a whole number, or blank when you don't know.";
                FpsBox.Focus();
                return;
            }
            fps = f;
        }

        var request = new BoardClient.ReviewRequest(
            _effort.Id, _effort.Name, string.Join("/", _effort.Gpu),
            int.Parse((string)verdict.Tag),
            (string)((ComboBoxItem)ReachedBox.SelectedItem).Tag,
            fps,
            ResolutionBox.Text.Trim(),
            IssuesPanel.Children.OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => (string)c.Tag).ToArray(),
            _installedRef ?? "");

        SendButton.IsEnabled = false;
        StatusText.Text = "Sending…";
        try
        {
            var answer = await BoardClient.ReviewAsync(_settings, request);
            StatusText.Text = answer.Message;
            if (answer.Ok)
            {
                // A moment to read the answer before the window goes.
                await Task.Delay(1500);
                // The user may have closed it meanwhile, and Close on a closed window throws.
                if (IsVisible) Close();
                return;
            }
        }
        catch (Exception ex)
        {
            // The rig detection and install id run outside ReviewAsync's own catch.
            StatusText.Text = "Could not send the review: " + ex.Message;
        }
        SendButton.IsEnabled = true;
    }
}
