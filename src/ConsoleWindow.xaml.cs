/*
 * Shows a launched process's output in a text box, next to CPU, memory, GPU and GPU-memory graphs.
 * Append strips ANSI codes and queues each line, and a 120 ms timer flushes the queue into the box
 * in batches rather than line by line. A separate one-second timer samples the system monitor into
 * the four charts that BuildCards creates and refreshes the elapsed clock. MarkFinished and
 * MarkStopped freeze the clock and disable Stop. Until one of them, CloseWithoutPrompt or a
 * confirmed close has run, closing the window asks for confirmation and then calls the stop
 * callback.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ViceLauncher.Controls;
using ViceLauncher.Services;

namespace ViceLauncher;

public partial class ConsoleWindow : Window
{
    /// <summary>
    /// Matches CSI escape sequences such as colour codes, so "\x1B[31mError" becomes "Error".
    /// </summary>
    static readonly Regex Ansi = new(@"\x1B\[[0-9;?]*[A-Za-z]", RegexOptions.Compiled);
    readonly Action _stop;
    readonly SystemMonitor _monitor;
    readonly DispatcherTimer _metricsTimer;
    readonly DispatcherTimer _flushTimer;
    /// <summary>
    /// Output queued by Append and emptied by Flush, which moves it into ConsoleBox.
    /// </summary>
    readonly StringBuilder _pending = new();
    readonly DateTime _started = DateTime.UtcNow;
    ChartSurface _cpuChart = null!, _ramChart = null!, _gpuChart = null!, _vramChart = null!;
    TextBlock _cpuValue = null!, _ramValue = null!, _gpuValue = null!, _vramValue = null!;
    /// <summary>
    /// Set once the session has ended or a close was confirmed; it stops OnClosing from prompting
    /// and switches the elapsed label from live to finished.
    /// </summary>
    bool _finished;
    bool _graphsVisible = true;
    /// <summary>
    /// End time that freezes the elapsed clock; it stays null while the process is running.
    /// </summary>
    DateTime? _ended;

    public ConsoleWindow(string portName, double vramTotalGb, double ramTotalGb, Action stop)
    {
        InitializeComponent();
        SourceInitialized += (_, _) => WindowChrome.Apply(this);
        _stop = stop;
        PortNameText.Text = portName;
        Title = portName + " · console";
        StatusText.Text = "Starting…";
        // The cards must exist before the metrics timer starts, because Tick writes to their chart
        // and value fields.
        BuildCards();

        _monitor = new SystemMonitor(vramTotalGb);
        _metricsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // ramTotalGb is captured as the fallback total for samples that report no RAM total of
        // their own.
        _metricsTimer.Tick += (_, _) => Tick(ramTotalGb);
        _metricsTimer.Start();
        _flushTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        _flushTimer.Tick += (_, _) => Flush();
        _flushTimer.Start();
        Loaded += (_, _) =>
        {
            StatusText.Text = "Running.";
            UpdateElapsed();
        };
        // Both timers are stopped before the monitor is disposed, so Tick cannot sample a disposed
        // monitor afterwards.
        Closed += (_, _) =>
        {
            _metricsTimer.Stop();
            _flushTimer.Stop();
            _monitor.Dispose();
        };
    }

    public void Append(string line)
    {
        // TrimEnd also removes trailing carriage returns, so the single '\n' appended below is the
        // line's only ending.
        var clean = Ansi.Replace(line, "").TrimEnd();
        DebugLog.Write("console", clean);
        _pending.Append(clean).Append('\n');
        // Flushes early once more than 200,000 characters are queued, rather than waiting for the
        // next timer tick.
        if (_pending.Length > 200_000) Flush();
    }

    public void MarkFinished(int exitCode)
    {
        _finished = true;
        _ended = DateTime.UtcNow;
        StopButton.IsEnabled = false;
        StatusText.Text = exitCode == 0 ? "Process exited." : $"Process exited with code {exitCode}.";
        // Pushes the last queued output out at once instead of waiting for the flush timer.
        Flush();
        UpdateElapsed();
    }

    public void MarkStopped()
    {
        _finished = true;
        _ended = DateTime.UtcNow;
        StopButton.IsEnabled = false;
        StatusText.Text = "Stopped.";
        Flush();
        UpdateElapsed();
    }

    public void CloseWithoutPrompt()
    {
        // Setting the flag first makes OnClosing skip both the confirmation and the stop callback.
        _finished = true;
        Close();
    }

    void Flush()
    {
        if (_pending.Length == 0) return;
        var text = _pending.ToString();
        _pending.Clear();
        // Caps the box in steps: above 60,000 characters only the last 40,000 are kept before
        // appending. For example, 65,000 characters shrink to 40,000, so the trim runs
        // occasionally rather than on every flush.
        if (ConsoleBox.Text.Length > 60_000)
        {
            var all = ConsoleBox.Text;
            ConsoleBox.Text = all[(all.Length - 40_000)..];
        }
        ConsoleBox.AppendText(text);
        if (WindowState != WindowState.Minimized) ConsoleBox.ScrollToEnd();
    }

    void Tick(double ramTotalGb)
    {
        // While the window is minimized no sample is taken, so the charts get no points for that
        // time.
        if (WindowState == WindowState.Minimized) return;
        var metrics = _monitor.Sample();
        // Uses the monitor's own RAM total when it has one and otherwise the value passed to the
        // constructor.
        var ram = metrics.RamTotalGb > 0 ? metrics.RamTotalGb : ramTotalGb;
        _cpuValue.Text = $"{metrics.CpuPercent:0}%";
        _cpuChart.Add(metrics.CpuPercent);
        // For example, 6.0 GB used of 16.0 reads "6.0 / 16.0 GB · 38%". With no known total, only
        // the used amount is shown and the chart gets 0.
        _ramValue.Text = ram > 0 ? $"{metrics.RamUsedGb:0.0} / {ram:0.0} GB · {metrics.RamUsedGb * 100 / ram:0}%" : $"{metrics.RamUsedGb:0.0} GB";
        _ramChart.Add(ram > 0 ? metrics.RamUsedGb * 100 / ram : 0);
        _gpuValue.Text = $"{metrics.GpuPercent:0}%";
        _gpuChart.Add(metrics.GpuPercent);
        // GPU memory has no fallback total, so a zero total shows only the used GB and charts 0.
        var vram = metrics.VramTotalGb > 0 ? metrics.VramTotalGb : 0;
        _vramValue.Text = vram > 0 ? $"{metrics.VramUsedGb:0.0} / {vram:0} GB · {metrics.VramUsedGb * 100 / vram:0}%" : $"{metrics.VramUsedGb:0.0} GB";
        _vramChart.Add(vram > 0 ? metrics.VramUsedGb * 100 / vram : 0);
        UpdateElapsed();
    }

    void UpdateElapsed()
    {
        var span = (_ended ?? DateTime.UtcNow) - _started;
        // Hours come from TotalHours so long runs keep counting past a day; 25 h 3 min 7 s shows
        // as 25:03:07.
        ElapsedText.Text = $"console · {(int)span.TotalHours:00}:{span:mm\\:ss} elapsed" + (_finished ? " · finished" : " · live");
    }

    void BuildCards()
    {
        var panel = new StackPanel();
        _cpuChart = AddCard(panel, "CPU", out _cpuValue, "Chart1");
        _ramChart = AddCard(panel, "MEMORY", out _ramValue, "Chart2");
        _gpuChart = AddCard(panel, "GPU", out _gpuValue, "Chart3");
        _vramChart = AddCard(panel, "GPU MEMORY", out _vramValue, "Chart4");
        GraphsHost.Content = panel;
    }

    /// <summary>
    /// Builds one card: a header grid with the title in the star column, then the value text and a
    /// collapse toggle, followed by a 0–100 chart coloured from the named resource. It returns the
    /// chart and hands back the value text through the out parameter.
    /// </summary>
    ChartSurface AddCard(Panel host, string title, out TextBlock valueText, string color)
    {
        var card = new Border
        {
            BorderBrush = Brush("LineBrush"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(16, 12, 16, 14)
        };
        var stack = new StackPanel();
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(new TextBlock { Text = title, FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = Brush("MutedBrush"), VerticalAlignment = VerticalAlignment.Center });
        valueText = new TextBlock { Text = "–", Style = (Style)FindResource("Mono"), FontSize = 12, Foreground = Brush("TextBrush"), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(valueText, 1);
        header.Children.Add(valueText);
        var chart = new ChartSurface
        {
            Height = 56,
            Max = 100,
            Stroke = ((SolidColorBrush)FindResource(color)).Color,
            Grid = Brush("LineBrush").Color,
            Margin = new Thickness(0, 9, 0, 0)
        };
        var toggle = new Button { Style = (Style)FindResource("Ghost"), Content = "▾", FontSize = 11, Padding = new Thickness(6, 3, 6, 3), Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        toggle.Click += (_, _) =>
        {
            // Only the chart collapses; the header and its live value stay visible.
            chart.Visibility = chart.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            toggle.Content = chart.Visibility == Visibility.Visible ? "▾" : "▸";
        };
        Grid.SetColumn(toggle, 2);
        header.Children.Add(toggle);
        stack.Children.Add(header);
        stack.Children.Add(chart);
        card.Child = stack;
        host.Children.Add(card);
        return chart;
    }

    void Graphs_Click(object sender, RoutedEventArgs e)
    {
        _graphsVisible = !_graphsVisible;
        // Hiding the graphs sets the column width to zero, and showing them restores the fixed
        // width of 330.
        GraphsColumn.Width = _graphsVisible ? new GridLength(330) : new GridLength(0);
        GraphsDivider.Visibility = _graphsVisible ? Visibility.Visible : Visibility.Collapsed;
        GraphsButton.Content = _graphsVisible ? "Hide graphs" : "Show graphs";
    }

    void Stop_Click(object sender, RoutedEventArgs e)
    {
        StatusText.Text = "Stopping…";
        StopButton.IsEnabled = false;
        // The status stays "Stopping…" until the owner calls MarkStopped or MarkFinished.
        _stop();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Only an unfinished session prompts; cancelling the dialog keeps the window open and the
        // process running.
        if (!_finished)
        {
            if (MessageBox.Show(this, "Are you sure you want to exit?\n\nThe game will be closed.", "ViceLauncher", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            {
                e.Cancel = true;
                return;
            }
            // After confirmation the stop callback runs, and the flag is set so any later close
            // does not prompt again.
            _stop();
            _finished = true;
        }
        base.OnClosing(e);
    }

    /// <summary>
    /// Looks up application-level resources; the cast throws if the resource is not a
    /// SolidColorBrush.
    /// </summary>
    static SolidColorBrush Brush(string key) => (SolidColorBrush)Application.Current.FindResource(key);
}
