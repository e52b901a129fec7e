using System.IO;

namespace ViceLauncher.Services
{
    public static class FsUtil
    {
        /// <summary>
        /// Removes a file or a folder tree, read-only files included.
        /// </summary>
        /// <remarks>
        /// .NET refuses to delete a read-only file, so the flag is cleared first. Failures
        /// while clearing it are ignored on purpose - the delete that follows is the one
        /// that matters, and a file that is genuinely locked still fails visibly.
        /// </remarks>
        public static void DeleteTree(string path)
        {
            // A path that is neither a directory nor a file is left alone without error.
            if (Directory.Exists(path))
            {
                ClearReadOnly(path);
                Directory.Delete(path, recursive: true);
            }
            else if (File.Exists(path))
            {
                // Normal replaces every attribute, not only ReadOnly. Unlike the tree branch, a
                // failure here throws.
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
        }

        static void ClearReadOnly(string root)
        {
            try
            {
                // This walks every subfolder. An error part-way stops the clearing and leaves the
                // remaining files to the delete.
                foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        // Only the ReadOnly bit is cleared; hidden, system and other attributes
                        // stay as they were.
                        var attr = File.GetAttributes(file);
                        if ((attr & FileAttributes.ReadOnly) != 0)
                            File.SetAttributes(file, attr & ~FileAttributes.ReadOnly);
                    }
                    catch
                    {
                        // Best-effort: a file that cannot be inspected is taken by
                        // Directory.Delete below, which is what knows what actually fails.
                    }
                }
            }
            catch
            {
                // Enumeration failing means the delete would fail too, and says why.
            }
        }
    }
}
