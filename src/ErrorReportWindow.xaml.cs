/*
 * Shows an error or notice with its details and offers actions on them: copying, saving
 * diagnostics, searching existing issues, filing an issue or opening an external page. The
 * constructor decides which buttons appear. The diagnostics and port-report buttons appear only
 * when their callback or link is given. With offerIssue false the window becomes a plain details
 * dialog, and its issue button, if a link is supplied, opens that link instead. Each action
 * catches its own exceptions and reports the outcome in the status line instead of closing the
 * window.
 */
using System.Windows;
using ViceLauncher.Services;

namespace ViceLauncher;

public partial class ErrorReportWindow : Window
{
    readonly string _title;
    readonly string _body;
    readonly string? _externalUrl;
    readonly string? _portReportUrl;
    readonly Func<string, string>? _saveDiagnostics;

    public ErrorReportWindow(string title, string body, string subtitle,
        bool offerIssue = true, string? externalUrl = null,
        string header = "Something went wrong", Func<string, string>? saveDiagnostics = null,
        string? portReportUrl = null)
    {
        InitializeComponent();
        SourceInitialized += (_, _) => WindowChrome.Apply(this);
        _title = title;
        _body = body;
        // The external link is kept only when issue filing is off; with offerIssue true it is
        // dropped, so Issue_Click files an issue instead.
        _externalUrl = offerIssue ? null : externalUrl;
        _portReportUrl = portReportUrl;
        _saveDiagnostics = saveDiagnostics;
        if (saveDiagnostics == null) DiagnosticsButton.Visibility = Visibility.Collapsed;
        if (portReportUrl == null) PortReportButton.Visibility = Visibility.Collapsed;
        HeaderText.Text = header;
        SubtitleText.Text = subtitle;
        DetailsBox.Text = body;

        if (!offerIssue)
        {
            Title = header;
            DetailsLabel.Text = "DETAILS";
            ExportNote.Visibility = Visibility.Collapsed;
            SearchButton.Visibility = Visibility.Collapsed;
            // A blank or whitespace-only link hides the issue button entirely.
            if (string.IsNullOrWhiteSpace(externalUrl)) IssueButton.Visibility = Visibility.Collapsed;
            else IssueButton.Content = "Open port page";
        }
    }

    void Issue_Click(object sender, RoutedEventArgs e)
    {
        // A non-null link means notice mode, so the button opens that page and never files an
        // issue.
        if (_externalUrl is not null)
        {
            try
            {
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo { FileName = _externalUrl, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                StatusText.Text = "Could not open the browser: " + ex.Message;
            }
            return;
        }
        try
        {
            ErrorReporter.OpenIssue(_title, _body);
            StatusText.Text = "Opened in your browser. Review it, then submit.";
            // The button is disabled after a successful open so the same report is not filed
            // twice; after a failure it stays enabled for a retry.
            IssueButton.IsEnabled = false;
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not open the browser: " + ex.Message;
        }
    }

    void PortReport_Click(object sender, RoutedEventArgs e)
    {
        if (_portReportUrl is null) return;
        try
        {
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo { FileName = _portReportUrl, UseShellExecute = true });
            StatusText.Text = "Opened the port-crash form with the exit code and log filled in.";
            // Disabled after a successful open, as with the issue button; a failure leaves it
            // usable.
            PortReportButton.IsEnabled = false;
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not open the browser: " + ex.Message;
        }
    }

    void Search_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Takes the first non-blank line of the details, trimmed, as the search text, and
            // falls back to the title when every line is blank. The text is cut to 80 characters,
            // prefixed with "is:issue" and URL-escaped.
            var firstLine = _body.Split('\n').FirstOrDefault(l => l.Trim().Length > 0)?.Trim() ?? _title;
            if (firstLine.Length > 80) firstLine = firstLine[..80];
            var query = "is:issue " + firstLine;
            var url = "https://github.com/DaldeRex/ViceLauncher/issues?q=" + Uri.EscapeDataString(query);
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true });
            StatusText.Text = "Opened the issue search — check the list before filing a new one.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not open the browser: " + ex.Message;
        }
    }

    void Diagnostics_Click(object sender, RoutedEventArgs e)
    {
        if (_saveDiagnostics is null) return;
        try
        {
            // The callback receives the details and returns the path it wrote to; a blank return
            // is reported as a failure.
            var path = _saveDiagnostics(_body);
            StatusText.Text = string.IsNullOrWhiteSpace(path)
                ? "Could not write the diagnostics file."
                : "Saved to " + path;
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not save diagnostics: " + ex.Message;
        }
    }

    void Copy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Any clipboard exception is shown in the status line rather than escaping the
            // handler.
            Clipboard.SetText(_body);
            StatusText.Text = "Details copied.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not copy: " + ex.Message;
        }
    }

    void Close_Click(object sender, RoutedEventArgs e) => Close();
}
