/*
 * A two-step consent dialog for anonymous hardware and port reports. Step one offers share, no and
 * later. A first "no" only moves to step two, which restates what is published and links to the
 * privacy page. Only a second "no" records a refusal, and Back returns to step one. The caller
 * reads Share after ShowDialog: true, false, or null for "later" or for a window closed without a
 * button, since null is the default.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Documents;
using ViceLauncher.Model;
using ViceLauncher.Services;

namespace ViceLauncher;

public partial class ConsentWindow : Window
{
    private readonly Settings _settings;
    /// <summary>
    /// Tells No_Click whether this "no" is the first one (go to step two) or the final refusal.
    /// </summary>
    private bool _secondStep;

    /// <summary>true = share, false = no, null = “later”.</summary>
    public bool? Share { get; private set; }

    public ConsentWindow(Settings settings)
    {
        InitializeComponent();
        _settings = settings;
        SourceInitialized += (_, _) => WindowChrome.Apply(this);
        ShowStepOne();
        Loaded += (_, _) => YesButton.Focus();
    }

    private void ShowStepOne()
    {
        Head.Text = "Help make the ports' progress public?";
        Body.Text = "ViceLauncher can send a small report now and then: the CPU, RAM and GPU of this PC, on Linux the name of your distribution, which port you have open, and how well it ran. It appears on the board with everyone else's, so people can see which ports are worth trying." + Environment.NewLine + Environment.NewLine
            + "Never sent: your name or account, your game folder, your saves, your logs. Your IP address is never recorded — the board keeps no access log.";
        // Cleared here so that after Back, the next "no" again leads to step two instead of
        // refusing.
        _secondStep = false;
        Fine.Visibility = Visibility.Collapsed;
        LaterButton.Visibility = Visibility.Visible;
        BackButton.Visibility = Visibility.Collapsed;
        NoButton.Content = "No thanks";
        YesButton.Content = "Share anonymously";
    }

    private void ShowStepTwo()
    {
        _secondStep = true;
        Head.Text = "All of it is public";
        Body.Text = "Every field the launcher would send is published on the board, and you can read the whole list — with an example — before you decide." + Environment.NewLine + Environment.NewLine
            + "Nothing in it is tied to your name, your account, or a machine beyond its CPU, RAM and GPU. There is no way to trace a report back to a person.";
        // The inlines are cleared first, so repeated trips through step two do not add duplicate
        // text and links.
        Fine.Inlines.Clear();
        Fine.Inlines.Add(new Run("Every field, before you answer: "));
        var link = new Hyperlink(new Run("the privacy page")) { Foreground = (System.Windows.Media.Brush)FindResource("AccentBrush") };
        // Opens the privacy page with the default shell handler.
        link.Click += (_, _) => Open("https://docs.example/ViceLauncher/privacy.html");
        Fine.Inlines.Add(link);
        Fine.Visibility = Visibility.Visible;
        LaterButton.Visibility = Visibility.Collapsed;
        BackButton.Visibility = Visibility.Visible;
        NoButton.Content = "No, don't ask again";
        YesButton.Content = "Change my mind";
    }

    private static void Open(string url)
    {
        // A failure to launch the browser is ignored so the dialog stays usable.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }

    private void No_Click(object sender, RoutedEventArgs e)
    {
        // First "no" only switches the text; the dialog stays open with no answer recorded.
        if (!_secondStep) { ShowStepTwo(); return; }
        Share = false;
        Close();
    }

    private void Yes_Click(object sender, RoutedEventArgs e)
    {
        // Works from either step; on step two this button reads "Change my mind".
        Share = true;
        Close();
    }

    private void Back_Click(object sender, RoutedEventArgs e) => ShowStepOne();

    private void Later_Click(object sender, RoutedEventArgs e)
    {
        // Explicitly null, which App treats as "ask again when the version changes".
        Share = null;
        Close();
    }
}
