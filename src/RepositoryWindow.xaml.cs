using System.Windows;

namespace ViceLauncher;

/// <summary>
/// Asks for the repository one port installs from. A blank answer means the shipped link.
/// </summary>
public partial class RepositoryWindow : Window
{
    /// <summary>The link as typed, trimmed; set only when OK is pressed.</summary>
    public string? Answer { get; private set; }

    public RepositoryWindow(string portName, string currentRepo)
    {
        InitializeComponent();
        SourceInitialized += (_, _) => WindowChrome.Apply(this);
        Title = portName + " · repository";
        HeadText.Text = "Where " + portName + " is installed from";
        RepoBox.Text = currentRepo;
        Loaded += (_, _) => { RepoBox.Focus(); RepoBox.SelectAll(); };
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        Answer = RepoBox.Text.Trim();
        DialogResult = true;
    }
}
