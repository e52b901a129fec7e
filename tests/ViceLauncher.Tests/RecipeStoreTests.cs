/*
 * Covers RecipeStore lookups over the recipes shipped in the Recipes folder and its generic
 * fallback for unknown ids. It also checks how RunnerCatalog user entries override a shipped
 * recipe. The last test writes a runner file under the per-user folder, refreshes the catalog, and
 * removes the entry in a finally block so later loads see the shipped recipe again.
 */
using ViceLauncher.Model;
using ViceLauncher.Services;

namespace ViceLauncher.Tests;

/// <summary>Shipped recipes, the generic fallback and the runner catalog in front of them.</summary>
public class RecipeStoreTests
{
    /// <summary>
    /// Ids of recipes expected beside the test binaries; the loop below also checks every json file
    /// found there.
    /// </summary>
    static readonly string[] Shipped = { "kelvaroq", "victory-nvidia", "dexnom", "vitoriabr", "victory-gta6" };

    [Fact]
    public void EveryShippedRecipeLoadsUnderItsOwnId()
    {
        foreach (var id in Shipped)
        {
            var r = RecipeStore.Load(id);
            Assert.Equal(id, r.Id);
            Assert.NotEmpty(r.Repo);
            Assert.NotEmpty(r.Run.Exe);
            Assert.True(RecipeStore.HasRecipe(id));
        }
        // Each file's name must equal the id it loads under.
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Recipes"), "*.json"))
            Assert.Equal(Path.GetFileNameWithoutExtension(file), RecipeStore.Load(Path.GetFileNameWithoutExtension(file)).Id);

        // victory-nvidia's pass-through option stays out of argv until it is ticked.
        var victory = RecipeStore.Load("victory-nvidia");
        // The recipe's own flags are unticked by default, so only the template reaches argv.
        var plain = Runner.BuildArgs(victory, victory.Flags, @"C:\g", @"C:\g\game.exe");
        Assert.Equal(@"run ""C:\g\game.exe"" --execute", plain);
        // Ticking every flag with the value 0 brings the option in, with its value filled into the
        // key.
        var ticked = victory.Flags.Select(f => new FlagOption { Key = f.Key, Kind = f.Kind, IsChecked = true, Value = "0" });
        Assert.Contains("--set VICTORY_BVH_BUILDER=0", Runner.BuildArgs(victory, ticked, @"C:\g", @"C:\g\game.exe"));
    }

    [Fact]
    public void LookupsAndTheGenericFallback()
    {
        // An unknown id yields a generic manual recipe under that same id, with log files
        // writable, yet HasRecipe stays false.
        var generic = RecipeStore.Load("no-such-port");
        Assert.Equal("no-such-port", generic.Id);
        Assert.Equal("manual", generic.Source.Type);
        Assert.Contains("*.log", generic.Writable);
        Assert.False(RecipeStore.HasRecipe("no-such-port"));

        // The repo lookup trims spaces and ignores case.
        Assert.Equal("victory-nvidia", RecipeStore.IdForRepo(" OtherDev/VIctory-NVIDIA "));
        Assert.Null(RecipeStore.IdForRepo("nobody/nothing"));
        // Both victory recipes match the name with its trailing space. Order makes the check
        // independent of the order they are returned in.
        Assert.Equal(new[] { "victory-gta6", "victory-nvidia" }, RecipeStore.IdsForBuildWatch("victory ").Order());
        Assert.Empty(RecipeStore.IdsForBuildWatch("Unknown Build"));
        Assert.Equal(0, RecipeStore.TunedVram("victory-nvidia"));
    }

    [Fact]
    public async Task AUserRunnerTakesPrecedenceUntilRemoved()
    {
        TestEnv.Init();
        RunnerCatalog.Load();
        // Load reads the catalog from the fresh per-user folder, which has no user dexnom yet.
        Assert.False(RunnerCatalog.Has("dexnom"));
        try
        {
            // A runner file as a user leaves it in the per-user runners folder, read at refresh.
            Directory.CreateDirectory(Path.Combine(PathService.LocalRoot, "runners"));
            File.WriteAllText(Path.Combine(PathService.LocalRoot, "runners", "dexnom.json"),
                """{"name":"My Dexnom","repo":"someone/dexnom-fork","branch":"dev","recipe":{"run":{"exe":"app/mine.exe"}}}""");
            await RunnerCatalog.RefreshAsync(CancellationToken.None);
            // The lookup ignores the case of the id.
            Assert.True(RunnerCatalog.IsUserEntry("DEXNOM"));
            var r = RecipeStore.Load("dexnom");
            // The file's name gives the id, and its repo, branch and run exe replace the shipped
            // values.
            Assert.Equal(("dexnom", "someone/dexnom-fork", "dev", "app/mine.exe"), (r.Id, r.Repo, r.Branch, r.Run.Exe));
            Assert.Equal(0, RecipeStore.TunedVram("dexnom"));
            // A caller changing its copy leaves the catalog as it was.
            r.Repo = "changed/elsewhere";
            Assert.Equal("someone/dexnom-fork", RecipeStore.Load("dexnom").Repo);

            // Saved back, as the runner window does, and read at once.
            var entry = RunnerCatalog.Find("dexnom")!;
            entry.Recipe.Vram = 6;
            RunnerCatalog.Save(entry);
            Assert.Equal(6, RecipeStore.TunedVram("dexnom"));
            Assert.Equal("My Dexnom", RunnerCatalog.All().Single(e => e.Id == "dexnom").Name);
            // An id containing a path step is refused with an ArgumentException.
            Assert.Throws<ArgumentException>(() => RunnerCatalog.Save(new RunnerEntry { Id = "../x" }));
        }
        finally { RunnerCatalog.Remove("dexnom"); }
        Assert.False(RunnerCatalog.IsUserEntry("dexnom"));
        Assert.Null(RunnerCatalog.Find("dexnom"));
        // After removal, the shipped repo is served again.
        Assert.Equal("dexnom/dexnom", RecipeStore.Load("dexnom").Repo);
    }
}
