using System.Collections.Generic;

namespace ViceLauncher.Model;

/// <summary>
/// Everything RSE remembers about the user.
/// </summary>
public sealed class Settings
{
    public string? GameFolder { get; set; }          // where base/res come from
    public string? WorkspaceRoot { get; set; }       // where the ports live
    public string Theme { get; set; } = "dark";      // dark | light
    public string? SelectedPort { get; set; }        // the game the player picked, not just the top row
    public List<string> KnownPorts { get; set; } = new(); // recipe ids the user has already seen
    public bool NotifyNewPorts { get; set; } = true;
    public bool AutoUpdateApp { get; set; } = false;  // apply new versions on launch (opt-in, off by default)
    public bool AutoUpdatePorts { get; set; } = false; // re-pull a port when its remote moves
    public bool MinimiseOnLaunch { get; set; }        // fold back once the port is running
    public bool SeenHardlinkNotice { get; set; } = false;
    public string? OutputFolder { get; set; }          // Save As: where finished captures are kept
    public bool SharedSaves { get; set; } = false;       // opt-in: one saves folder for every port
    public string? GpuAdapter { get; set; }             // the adapter the player picked, or null for the system default
    public double TableHeight { get; set; }              // the porting table's height, kept between sessions

    /// <summary>
    /// Minutes between update checks, 60 by default.
    /// </summary>
    public int CheckIntervalMinutes { get; set; } = 60;
    public bool CheckOnStart { get; set; } = true;
    public bool ShowConsole { get; set; } = true;     // the console panel, open or folded away
    public string LogLevel { get; set; } = "normal"; // quiet | normal | debug

    // Where RSE reads each port from.
    public string? BoardUrl { get; set; }
    public bool SourceBuildWatch { get; set; } = true;
    public bool SourcePortWatch { get; set; } = true;
    public bool HailsSources { get; set; } = true;

    public bool StarAsked { get; set; } = false;        // the first-open star box has been shown
    /// <summary>
    /// Three states: null means the question has not been asked yet, and true or false is the
    /// answer.
    /// </summary>
    public bool? ShareData { get; set; } = null;        // null until someone has been asked
    public string? ShareAskedVersion { get; set; } = null; // the version the question was last posed in
    public string? InstallId { get; set; } = null;
    public Dictionary<string, string> RepoOverrides { get; set; } = new();
    public string LastCheckUtc { get; set; } = "";
}
