/*
 * Pins Hardlinker's glob rules and its link-or-copy step. Link hardlinks each source file into the
 * workspace, except files matching a writable glob, which get a real copy. Snapshot records the
 * source files, and Verify lists those that have changed or gone since.
 */
using ViceLauncher.Services;

namespace ViceLauncher.Tests;

public class HardlinkerTests
{
    [Fact]
    public void GlobsIgnoreCaseAndSlashKindAndStarStaysInOneName()
    {
        Assert.True(Hardlinker.GlobMatch("Saves/slot1.zip", "Saves/**"));
        Assert.True(Hardlinker.GlobMatch(@"saves\deep\slot1.zip", "Saves/**"));
        Assert.True(Hardlinker.GlobMatch("victory.log", "*.log"));
        Assert.True(Hardlinker.GlobMatch("VICTORY.LOG", "*.log"));
        Assert.False(Hardlinker.GlobMatch("levels.rpf", "*.log"));
        Assert.False(Hardlinker.GlobMatch("logs/victory.log", "*.log"));
        Assert.True(Hardlinker.GlobMatch("logs/victory.log", "**/*.log"));
        Assert.True(Hardlinker.GlobMatch("victory.log", "**/*.log"));
    }

    [Fact]
    public void LinksCopiesWritableFilesAndSeesAWriteThroughALink()
    {
        var src = TestEnv.Temp("game");
        var ws = TestEnv.Temp("work");
        File.WriteAllText(Path.Combine(src, "big.rpf"), new string('x', 4096));
        File.WriteAllText(Path.Combine(src, "note.txt"), "hello");
        File.WriteAllText(Path.Combine(src, "victory.log"), "log");

        // Only victory.log matches "*.log", so it is copied and the other two are linked: (2, 1).
        var result = Hardlinker.Link(src, ws, new[] { "*.log" }, null, default);
        Assert.Equal((2, 1), (result.Linked, result.Copied));

        // Appending to the copy leaves the source untouched.
        File.AppendAllText(Path.Combine(ws, "victory.log"), " more");
        Assert.Equal("log", File.ReadAllText(Path.Combine(src, "victory.log")));

        var stamps = Hardlinker.Snapshot(src);
        Assert.Equal(3, stamps.Count);
        Assert.Empty(Hardlinker.Verify(src, stamps));

        // big.rpf is a link, so writing through the workspace path changes the source file, and
        // Verify reports it.
        File.AppendAllText(Path.Combine(ws, "big.rpf"), "!");
        Assert.Equal(new[] { "big.rpf" }, Hardlinker.Verify(src, stamps));

        // Linking again leaves what is in place alone; a file gone from the source is reported.
        var again = Hardlinker.Link(src, ws, new[] { "*.log" }, null, default);
        // All three workspace files already exist, so each one is counted as skipped.
        Assert.Equal((0, 0, 3), (again.Linked, again.Copied, again.Skipped));
        File.Delete(Path.Combine(src, "note.txt"));
        Assert.Equal(new[] { "big.rpf", "note.txt" }, Hardlinker.Verify(src, stamps).Order());
    }
}
