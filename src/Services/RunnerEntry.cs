/*
 * Plain settable data describing one built-in runner; every property starts non-null, and
 * RecipeStore's repo map reads each catalog entry's Id and its Recipe.Repo.
 */
using ViceLauncher.Model;

namespace ViceLauncher.Services;

/// <summary>
/// A built-in runner entry: its scores, upstream project and recipe.
/// </summary>
public sealed class RunnerEntry
{
    public bool Verified { get; set; }
    public int LinuxFit { get; set; }
    public double Fps { get; set; }
    public double Render { get; set; }
    public double Story { get; set; }
    public double Stability { get; set; }
    public double Percent { get; set; }
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// RecipeStore's repo map keys on Recipe.Repo, not on this property.
    /// </summary>
    public string Repo { get; set; } = "";
    public string Branch { get; set; } = "main";
    public string Approach { get; set; } = "Custom runner";
    public string[] Gpu { get; set; } = Array.Empty<string>();
    public string Notes { get; set; } = "";
    public string Platform { get; set; } = "";
    /// <summary>
    /// Starts as an empty Recipe rather than null.
    /// </summary>
    public Recipe Recipe { get; set; } = new Recipe();
}
