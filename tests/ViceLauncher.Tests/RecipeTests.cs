/*
 * Shows how Recipe derives its clone, web and readme URLs. A full URL is kept, gets .git appended
 * only once, and has its readme under /raw/branch/<branch>/. An owner/name pair is expanded to
 * GitHub and its raw content host.
 */
using ViceLauncher.Model;

namespace ViceLauncher.Tests;

public class RecipeTests
{
    [Fact]
    public void AFullUrlIsUsedAsItIsAndOwnerNameMeansGitHub()
    {
        var mirror = new Recipe { Repo = "https://git.example.test/owner/port", Branch = "a-publier" };
        Assert.Equal("https://git.example.test/owner/port.git", mirror.CloneUrl);
        Assert.Equal("https://git.example.test/owner/port", mirror.WebUrl);
        Assert.Equal("https://git.example.test/owner/port/raw/branch/a-publier/README.md", mirror.ReadmeUrl);
        Assert.True(mirror.IsUrl);
        // A repo that already ends in .git keeps a single suffix.
        Assert.EndsWith("/port.git", new Recipe { Repo = "https://git.example.test/owner/port.git" }.CloneUrl);
        Assert.DoesNotContain(".git.git", new Recipe { Repo = "https://git.example.test/owner/port.git" }.CloneUrl);

        var github = new Recipe { Repo = "owner/port", Branch = "main" };
        Assert.False(github.IsUrl);
        Assert.Equal("https://github.com/owner/port.git", github.CloneUrl);
        Assert.Equal("https://github.com/owner/port", github.WebUrl);
        Assert.Equal("https://raw.githubusercontent.com/owner/port/main/README.md", github.ReadmeUrl);
    }
}
