/*
 * Shows a notice whose accept button stays disabled during a seven-second countdown, driven by a
 * one-second dispatcher timer that decrements the remaining count and refreshes the button text.
 * Once the count reaches zero the timer stops and the button unlocks. The closing override cancels
 * every close until the accept handler sets the flag, so the button is the only way out.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace ViceLauncher;

public partial class NoticeWindow : Window
{
    // Forced countdown so nobody can miss the message
    private const int Seconds = 7;
    private readonly DispatcherTimer _timer = new()
    {
        Interval = TimeSpan.FromSeconds(1),
    };
    private int _left = Seconds;
    private bool _accepted;

    public NoticeWindow()
    {
        InitializeComponent();
        SourceInitialized += (_, _) => WindowChrome.Apply(this);
        // Fills the button and countdown text right away, before the first tick a second later.
        UpdateCountdown();

        _timer.Tick += (_, _) =>
        {
            _left--;
            UpdateCountdown();
        };
        _timer.Start();
        Loaded += (_, _) => AcceptButton.Focus();
    }

    private void UpdateCountdown()
    {
        if (_left > 0)
        {
            AcceptButton.IsEnabled = false;
            AcceptButton.Content = $"I understand ({_left})";
            CountdownText.Text = "Read the note above; the button unlocks in a moment.";
        }
        else
        {
            // The count hits zero on the seventh tick, and stopping here keeps later ticks from
            // pushing it negative.
            _timer.Stop();
            AcceptButton.IsEnabled = true;
            AcceptButton.Content = "I understand";
            CountdownText.Text = "This is shown once.";
        }
    }

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        // Ignores a click that arrives while the button is still locked.
        if (!AcceptButton.IsEnabled) return;
        _accepted = true;
        Close();
    }

    // Block X / Alt+F4 until they accept
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (!_accepted)
            e.Cancel = true;
        base.OnClosing(e);
    }
}
