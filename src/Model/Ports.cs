using System;
using System.Linq;

namespace ViceLauncher.Model;

/// <summary>
/// What is known about one decompilation port: how well it runs, how far
/// it gets into the game, and where it ranks.
/// </summary>
public sealed class Effort
{
    public double Fps { get; set; }                  // 0 when there is no playable build
    public double Story { get; set; }                // 0..1 through the game
    public double Render { get; set; }               // 0..1 of the scene right

    public double Stability { get; set; }

    public bool FromHails { get; set; }              // playability came from people
    public bool FromBuildWatch { get; set; }         // …or from the build probe

    public bool Verified { get; set; }
    public bool Retired { get; set; }                // the work has been judged lost
    public int LinuxFit { get; set; }                // -5..5, native..hostile
    public bool RepoGone { get; set; }               // the tracked source is gone
    public int BoardReviews { get; set; }
    public int Trend { get; set; }                   // -1 down · 0 flat · 1 up

    // How far a port gets into the game.
    public double Loads {get; set; }                 // past the logos
    public double Boots { get; set; }                // into the game
    public double Menu { get; set; }                 // the title menu reached
    public double World { get; set; }                // the world loaded
    public double Playable { get; set; }     // the score the page and the rank use

    public GroundworkInfo? Groundwork { get; set; }

    public double? ManualScore { get; set; }

    public bool Nuked { get; set; }
    public int Stars { get; set; }
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";           // the game
    public string Repo { get; set; } = "";           // owner/name on GitHub
    public string Approach { get; set; } = "";       // matched / decompilation / reimplementation
    public string Target { get; set; } = "";         // Win32 / Win64
    public string Summary { get; set; } = "";
    public string[] Gpu { get; set; } = Array.Empty<string>();
    public string[] Highlights { get; set; } = Array.Empty<string>();

    public string[] Blockers { get; set; } = Array.Empty<string>();
    public string[] BasedOn { get; set; } = Array.Empty<string>();  // what it was measured against
    public string Platform { get; set; } = "";       // where it is measured: windows / linux
    public string ProofUrl { get; set; } = "";       // the evidence behind the numbers
    public double Percent { get; set; }
    public int Vram { get; set; }                    // reported GiB needed
    public int Fit { get; set; }
    public bool Missing { get; set; }                // in the recipe, absent from live data

    /// <summary>
    /// Where it stands in the effort list.
    /// </summary>
    public int Rank { get; set; }

    /// <summary>
    /// With no GPUs, Fps 0 and Percent 42.0 this gives "any GPU · not running · 42%". Fps 59.6
    /// shows as "60 fps".
    /// </summary>
    public string Meta => (Gpu.Length > 0 ? string.Join("/", Gpu) : "any GPU") +
                          " · " + (Fps > 0 ? $"{Fps:0} fps" : "not running") +
                          $" · {Percent:0.#}%";

    public string StatusLine
    {
        get
        {
            // Fps is tested first, so Story is never described for a port with no playable build.
            if (Fps <= 0) return "No playable build yet";
            // Story of exactly 0.5 already counts as playing into the story. Anything above 0 but
            // below 0.5 is the opening.
            var through = Story >= 0.5 ? "plays into the story" :
                          Story > 0 ? "reaches the opening" : "no story progress";
            return $"Runs at about {Fps:0} fps, {through}";
        }
    }
}

/// <summary>
/// Progress figures for the groundwork a port stands on.
/// </summary>
public sealed class GroundworkInfo
{
    public double Loader { get; set; }
    public double Shaders { get; set; }
    public double Graphics { get; set; }
    public double Proven { get; set; }
}
