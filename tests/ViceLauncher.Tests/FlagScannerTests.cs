/*
 * Pins FlagScanner. FromReadme pulls flags, their descriptions and their kinds out of readme text.
 * Scan merges a recipe's declared flags with the readme's. Merge drops flags whose key is blank.
 */
using ViceLauncher.Model;
using ViceLauncher.Services;

namespace ViceLauncher.Tests;

public class FlagScannerTests
{
    [Fact]
    public void AReadmeGivesItsFlagsWithTheirWordsAndSkipsBuildFlags()
    {
        // Only lines that start with a flag count, so "--later" inside a sentence and the flags in
        // the build command are skipped. Keys keep the order they first appear in.
        var found = FlagScanner.FromReadme(
            "Usage:\n" +
            "--rt                 enable ray tracing\n" +
            "--no-rt              disable ray tracing on NVIDIA\n" +
            "--fsr-quality        tested upscaler profile\n" +
            "--console <profile>  series-x or another profile\n" +
            "Run with --later in a sentence\n" +
            "--later              starts later\n" +
            "Build with `cargo build --release --features diagnostics`.");
        var keys = found.Select(f => f.Key).ToList();
        Assert.Equal(new[] { "--rt", "--no-rt", "--fsr-quality", "--console", "--later" }, keys);
        Assert.Equal("starts later", found.Single(f => f.Key == "--later").Desc);
        // A placeholder after the flag, such as "<profile>", makes it a Value flag; a bare flag is
        // a Switch.
        Assert.Equal(FlagKind.Value, found.Single(f => f.Key == "--console").Kind);
        Assert.Equal(FlagKind.Switch, found.Single(f => f.Key == "--rt").Kind);
        Assert.Contains("ray tracing", found.Single(f => f.Key == "--rt").Desc);
    }

    [Fact]
    public void ABadgeInADescriptionLeavesNoText()
    {
        // Markdown image badges vanish, and links keep their text but lose their target.
        var found = FlagScanner.FromReadme("- `--hdr` ![beta](https://img.example/b.svg) turns on [HDR](https://x.example) output");
        Assert.Equal("turns on HDR output", found.Single().Desc);
    }

    [Fact]
    public void TheRecipesOwnFlagsWinOverTheReadme()
    {
        var recipe = new Recipe { Flags = { new FlagOption { Key = "--rt", Desc = "from the recipe" } } };
        // Keys match ignoring case: the readme's "--RT" gives way to the recipe's "--rt", and
        // recipe flags come first.
        var merged = FlagScanner.Scan(recipe, "--RT  from the readme\n--fast  go fast");
        Assert.Equal(new[] { "--rt", "--fast" }, merged.Select(f => f.Key));
        Assert.Equal("from the recipe", merged[0].Desc);
        // A key that is only whitespace is dropped, leaving one flag.
        Assert.Single(FlagScanner.Merge(new[] { new FlagOption { Key = " " }, new FlagOption { Key = "-a" } }));
    }
}
