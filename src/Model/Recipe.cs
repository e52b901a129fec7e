using System;
using System.Collections.Generic;

namespace ViceLauncher.Model;

/// <summary>
/// How one port is fetched, installed and started. Read from Recipes/&lt;id&gt;.json
/// or from a runner entry.
/// </summary>
public sealed class Recipe
{
    public string Id { get; set; } = "";
    public string Repo { get; set; } = "";       // owner/name on GitHub, or a full URL
    public string Branch { get; set; } = "main";
    public string Homepage { get; set; } = "";
    public string Clone { get; set; } = "";      // a clone address other than the repo's own
    public SourceSpec Source { get; set; } = new();
    public PrepSpec Prep { get; set; } = new();
    public List<RecipeFile> Files { get; set; } = new();   // written into the port folder
    public List<RunSpec> Build { get; set; } = new();      // run, in order, after the source arrives
    public RunSpec Run { get; set; } = new();
    public ShaderPrepSpec ShaderPrep { get; set; } = new();
    public List<FlagOption> Flags { get; set; } = new();
    public List<LaunchPreset> Presets { get; set; } = new();
    public List<RecipeLink> Links { get; set; } = new();
    public string Notes { get; set; } = "";
    public string Saves { get; set; } = "";      // the save folder, relative to the port folder
    public string GpuEnv { get; set; } = "";     // the variable that picks the adapter, when the port has one
    public List<string> Writable { get; set; } = new(); // globs of game files that are copied, not linked
    public int Vram { get; set; }                // GiB the port is tuned to, 0 when it is not
    public string BuildWatch { get; set; } = ""; // the name Build Watch lists it under

    /// <summary>A full address rather than owner/name on GitHub.</summary>
    public bool IsUrl => Repo.Contains("://", StringComparison.Ordinal);

    public string WebUrl => IsUrl
        ? Trimmed
        : "https://github.com/" + Trimmed;

    public string CloneUrl => !string.IsNullOrWhiteSpace(Clone) ? Clone.Trim() : WebUrl + ".git";

    public string ReadmeUrl => IsUrl
        ? $"{WebUrl}/raw/branch/{Branch}/README.md"
        : $"https://raw.githubusercontent.com/{Trimmed}/{Branch}/README.md";

    /// <summary>The repo without a trailing slash or ".git".</summary>
    private string Trimmed
    {
        get
        {
            var r = Repo.Trim().TrimEnd('/');
            return r.EndsWith(".git", StringComparison.OrdinalIgnoreCase) ? r[..^4] : r;
        }
    }
}
