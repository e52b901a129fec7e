/*
 * Collects a suggestion title and description, then opens a prefilled page in the default browser,
 * built by Suggestions.Url from the text, the app version and the OS version. Nothing is submitted
 * from the app itself.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using ViceLauncher.Services;

namespace ViceLauncher;

public partial class SuggestionWindow : Window
{
    public SuggestionWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => TitleBox.Focus();
    }

    /// <summary>
    /// The version is trimmed to three parts, with a fixed fallback when the assembly has none.
    /// </summary>
    private static string Version => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.2.0";

    private static string Os => Environment.OSVersion.VersionString;

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    private void Send_Click(object sender, RoutedEventArgs e)
    {
        var title = TitleBox.Text.Trim();
        var body = BodyBox.Text.Trim();
        // Title is checked before body, so only one message shows at a time and focus moves to the
        // first empty box.
        if (title.Length == 0) { StatusText.Text = "Give it a title first."; TitleBox.Focus(); return; }
        if (body.Length == 0) { StatusText.Text = "Add a sentence or two about what it should do."; BodyBox.Focus(); return; }

        try
        {
            Process.Start(new ProcessStartInfo(Suggestions.Url(title, body, Version, Os)) { UseShellExecute = true });
            StatusText.Text = "Opened in your browser with the suggestion tag. Edit it there, then press Submit.";
            // After a successful open the button stays disabled, so repeated clicks cannot open
            // more pages.
            SendButton.IsEnabled = false;
        }
        catch (Exception ex)
        {
            // On failure the button stays enabled, so the user can retry.
            StatusText.Text = "Could not open the browser: " + ex.Message;
        }
    }
}
