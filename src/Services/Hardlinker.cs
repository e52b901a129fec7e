using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using ViceLauncher.Model;

namespace ViceLauncher.Services;

/// <summary>
/// Puts the game's files into a port's folder as hard links, so a port gets a full game tree
/// without a second copy on disk. Files a port writes to are copied instead, and a snapshot of
/// the game folder shows afterwards whether anything wrote through a link.
/// </summary>
public static class Hardlinker
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CreateHardLinkW(string newFile, string existingFile, IntPtr security);

    /// <summary>
    /// Whether a relative path matches a glob: case is ignored, / and \ are the same, * stays
    /// inside one name and ** crosses folders.
    /// </summary>
    public static bool GlobMatch(string path, string pattern)
    {
        var p = Regex.Escape(pattern.Replace('\\', '/'))
            .Replace(@"\*\*/", "(.*/)?")
            .Replace(@"\*\*", ".*")
            .Replace(@"\*", "[^/]*")
            .Replace(@"\?", "[^/]");
        return Regex.IsMatch(path.Replace('\\', '/'), "^" + p + "$", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Link every file under <paramref name="sourceRoot"/> into <paramref name="targetRoot"/>.
    /// Files matching a writable glob are copied; a file that cannot be linked (another drive)
    /// is copied too; a file already in place is left alone. <paramref name="progress"/> gets the
    /// percent done.
    /// </summary>
    public static LinkResult Link(string sourceRoot, string targetRoot, IEnumerable<string> writable,
        Action<double>? progress, CancellationToken ct)
    {
        var globs = writable.ToList();
        var files = Directory.EnumerateFiles(sourceRoot, "*", SearchOption.AllDirectories).ToList();
        var result = new LinkResult();
        int done = 0, lastPercent = -1;
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            var rel = Path.GetRelativePath(sourceRoot, file);
            var target = Path.Combine(targetRoot, rel);
            if (File.Exists(target))
                result.Skipped++;
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                if (!globs.Any(g => GlobMatch(rel, g)) && CreateHardLinkW(target, file, IntPtr.Zero))
                    result.Linked++;
                else
                {
                    File.Copy(file, target);
                    result.Copied++;
                }
            }
            // Reported once per whole percent, so a large game folder does not flood the window.
            var percent = ++done * 100 / files.Count;
            if (percent != lastPercent) progress?.Invoke(lastPercent = percent);
        }
        return result;
    }

    /// <summary>The size and write time of every file under the folder.</summary>
    public static List<FileStamp> Snapshot(string root) =>
        Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Select(f => new FileInfo(f))
            .Select(f => new FileStamp { Rel = Path.GetRelativePath(root, f.FullName), Size = f.Length, Mtime = f.LastWriteTimeUtc.Ticks })
            .ToList();

    /// <summary>The relative paths whose size or write time changed since the snapshot, or that are gone.</summary>
    public static List<string> Verify(string root, List<FileStamp> stamps)
    {
        var changed = new List<string>();
        foreach (var stamp in stamps)
        {
            var f = new FileInfo(Path.Combine(root, stamp.Rel));
            if (!f.Exists || f.Length != stamp.Size || f.LastWriteTimeUtc.Ticks != stamp.Mtime)
                changed.Add(stamp.Rel);
        }
        return changed;
    }
}
