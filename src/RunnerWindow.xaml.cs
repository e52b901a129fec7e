/*
 * Edits one RunnerEntry through a dialog. The constructor copies the entry, or a new entry's
 * defaults, into the form's boxes. Save_Click checks the id and name, writes the boxes back onto
 * that same object, copies the link fields into its Recipe, and passes it to RunnerCatalog.Save.
 * The dialog calls the caller's callback and closes only after the save returns; a refusal or a
 * thrown error leaves the window open with the reason in StatusText. An edited entry is changed in
 * place, so the caller's object already holds the new values even when Save throws.
 */
using System.Windows;
using ViceLauncher.Model;
using ViceLauncher.Services;

namespace ViceLauncher;

/// <summary>
/// Adds a runner of the user's own, or edits one, and saves it through RunnerCatalog.
/// </summary>
public partial class RunnerWindow : Window
{
    /// <summary>
    /// Called only after RunnerCatalog.Save returns without throwing.
    /// </summary>
    private readonly Action _onSaved;
    /// <summary>
    /// Null when adding; otherwise the entry being edited, which Save_Click writes into directly
    /// instead of copying.
    /// </summary>
    private readonly RunnerEntry? _entry;
    /// <summary>
    /// Ids the caller already lists; compared ignoring case, and only when adding.
    /// </summary>
    private readonly List<string> _existingIds;

    public RunnerWindow(Action onSaved, RunnerEntry? entry, List<string> existingIds, Settings settings)
    {
        InitializeComponent();
        // SourceInitialized is raised once the window has its native handle, which is when
        // WindowChrome.Apply runs.
        SourceInitialized += (_, _) => WindowChrome.Apply(this);
        _onSaved = onSaved;
        _entry = entry;
        _existingIds = existingIds;

        // These are suggestions only: Save reads each box's Text, so the saved value is whatever
        // the box shows.
        SourceBox.ItemsSource = new[] { "git", "release", "archive", "exe", "manual" };
        PlatformBox.ItemsSource = new[] { "windows", "linux" };

        // A new entry starts from RunnerEntry's own defaults.
        var e = entry ?? new RunnerEntry();
        Title = entry == null ? "Add runner" : e.Name + " · runner";
        HeadText.Text = entry == null ? "Add a runner" : "Edit " + e.Name;
        IdBox.Text = e.Id;
        // The id names the port's folder, so an existing entry keeps it.
        if (entry != null)
        {
            IdBox.IsReadOnly = true;
            IdHint.Text = "The name of the port's folder; it cannot be changed.";
        }
        NameBox.Text = e.Name;
        // A non-empty recipe value wins, and the entry's own field only fills a blank: Recipe.Repo
        // "" with Repo "x" shows "x".
        RepoBox.Text = e.Recipe.Repo.Length > 0 ? e.Recipe.Repo : e.Repo;
        BranchBox.Text = e.Recipe.Branch.Length > 0 ? e.Recipe.Branch : e.Branch;
        SourceBox.Text = e.Recipe.Source.Type;
        ExeBox.Text = e.Recipe.Run.Exe;
        ArgsBox.Text = e.Recipe.Run.Args;
        ApproachBox.Text = e.Approach;
        // Gpu is shown as one comma-separated line, which Save splits back on commas.
        GpuBox.Text = string.Join(", ", e.Gpu);
        PlatformBox.Text = e.Platform;
        NotesBox.Text = e.Notes;
        // Focus goes to the first field that can be changed: the id when adding, and the name when
        // editing because the id is read-only then.
        Loaded += (_, _) => (entry == null ? IdBox : NameBox).Focus();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Checks run in this order: id present, id usable as a folder name, id unused, name present.
    /// The first failure shows its message, focuses its field and returns before anything is
    /// written.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var id = IdBox.Text.Trim();
        var name = NameBox.Text.Trim();
        if (id.Length == 0) { Refuse("Give the runner an id.", IdBox); return; }
        if (!TrackerClient.IsSafeId(id)) { Refuse("The id names a folder, so it cannot hold \\ / : * ? \" < > | or be . or ..", IdBox); return; }
        // Only a new entry can collide: an edited one keeps its own id.
        if (_entry == null && (_existingIds.Contains(id, StringComparer.OrdinalIgnoreCase) || RunnerCatalog.Has(id)))
        {
            Refuse("A port with the id " + id + " is already listed. Pick another.", IdBox);
            return;
        }
        if (name.Length == 0) { Refuse("Give the runner a name.", NameBox); return; }

        // When editing, this is the passed entry itself; when adding, a new entry with
        // RunnerEntry's defaults.
        var entry = _entry ?? new RunnerEntry();
        var repo = RepoBox.Text.Trim();
        var branch = BranchBox.Text.Trim();
        entry.Id = id;
        entry.Name = name;
        entry.Repo = repo;
        // A blank branch or approach keeps the entry's current value, but Platform and Notes are
        // overwritten even when empty.
        if (branch.Length > 0) entry.Branch = branch;
        var approach = ApproachBox.Text.Trim();
        if (approach.Length > 0) entry.Approach = approach;
        // RemoveEmptyEntries with TrimEntries turns " a, ,b " into ["a","b"]; a blank box gives an
        // empty array.
        entry.Gpu = GpuBox.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        entry.Platform = PlatformBox.Text.Trim();
        entry.Notes = NotesBox.Text.Trim();
        // The install reads the recipe, the list its Repo first, so both carry the same link.
        entry.Recipe.Id = id;
        entry.Recipe.Repo = repo;
        // This copies entry.Branch, not the box, so a blank box copies the branch the entry kept
        // into the recipe.
        entry.Recipe.Branch = entry.Branch;
        var source = SourceBox.Text.Trim();
        // A blank source keeps the recipe's current type; any other value is stored in lower case.
        if (source.Length > 0) entry.Recipe.Source.Type = source.ToLowerInvariant();
        entry.Recipe.Run.Exe = ExeBox.Text.Trim();
        entry.Recipe.Run.Args = ArgsBox.Text.Trim();

        try
        {
            RunnerCatalog.Save(entry);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not save the runner: " + ex.Message;
            return;
        }
        // The callback runs first; setting DialogResult then closes the dialog.
        _onSaved();
        DialogResult = true;
    }

    private void Refuse(string message, UIElement field)
    {
        StatusText.Text = message;
        field.Focus();
    }
}
