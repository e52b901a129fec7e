using System.Windows;
using System.Windows.Controls.Primitives;
using ViceLauncher.Model;
using ViceLauncher.Services;

namespace ViceLauncher;

public partial class MainWindow
{
    /// <summary>
    /// Runs on a pool thread just before the port starts. With shared saves switched on, the
    /// shared saves are copied into the port's save folder.
    /// </summary>
    void PrepareLaunch(Effort effort, Recipe recipe, Action<string> log)
        => PortTools.PullSharedSaves(_settings, effort.Id, recipe, log);

    /// <summary>
    /// Runs on a pool thread once the port has ended or been stopped. With shared saves switched
    /// on, the port's saves are copied back to the shared folder.
    /// </summary>
    void FinishLaunch(Effort effort, Recipe recipe, Action<string> log)
        => PortTools.PushSharedSaves(_settings, effort.Id, recipe, log);

    /// <summary>The port table opens at the height it was last dragged to.</summary>
    void Layout_Loaded(object sender, RoutedEventArgs e)
    {
        if (_settings.TableHeight > 0) TableRow.Height = new GridLength(_settings.TableHeight);
    }

    void TableSplitter_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        _settings.TableHeight = TableRow.ActualHeight;
        PortStore.SaveSettings(_settings);
    }
}
