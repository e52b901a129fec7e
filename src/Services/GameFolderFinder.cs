namespace ViceLauncher.Services;

/// <summary>Looks for the game on the PC's fixed drives.</summary>
public static class GameFolderFinder
{
    static readonly string[] SkipFolders = { "Windows", "$Recycle.Bin", "System Volume Information" };

    /// <summary>
    /// The folder that holds the game executable, searching each fixed drive from the top down
    /// so a shallow install is found first; null when there is none. Throws
    /// OperationCanceledException when the token ends the search.
    /// </summary>
    public static string? Find(CancellationToken ct, IProgress<string>? progress)
    {
        var options = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        foreach (var drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
        {
            progress?.Report(drive.Name);
            var queue = new Queue<string>();
            queue.Enqueue(drive.RootDirectory.FullName);
            while (queue.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                var dir = queue.Dequeue();
                if (InstallEngine.GameExeNames.Any(n => File.Exists(Path.Combine(dir, n)))) return dir;
                try
                {
                    foreach (var sub in Directory.EnumerateDirectories(dir, "*", options))
                        if (!SkipFolders.Contains(Path.GetFileName(sub), StringComparer.OrdinalIgnoreCase))
                            queue.Enqueue(sub);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        return null;
    }
}
