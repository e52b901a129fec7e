using System;
using System.Collections.Generic;

namespace ViceLauncher.Model;

/// <summary>A file's identity by size and modification time.</summary>
public sealed class FileStamp
{
    public string Rel { get; set; } = "";
    /// <summary>
    /// A file with the same size and time counts as the same one. Contents are not compared.
    /// </summary>
    public long Size { get; set; }
    public long Mtime { get; set; } // FileTimeUtc, ticks
}

/// <summary>Persisted per port so RSE remembers what it installed.</summary>
public sealed class PortState
{
    /// <summary>
    /// Compared as exact strings, and IsReady only recognises "Ready", "Running" and "Stopped".
    /// </summary>
    public string Phase { get; set; } = "NotInstalled"; // NotInstalled | Cloning | Installing | Ready | Running | Stopped | Error
    public string RefKind { get; set; } = "";
    /// <summary>
    /// For a release recipe this holds the tag. Otherwise it holds the commit hash, matched by
    /// prefix so a short hash also works.
    /// </summary>
    public string? InstalledRef { get; set; }
    public string? GameRoot { get; set; }
    public string? Exe { get; set; }
    public string? WorkDir { get; set; }
    public List<FileStamp> Snapshot { get; set; } = new(); // identity of the files the game needs
    public string? LastError { get; set; }
    /// <summary>
    /// When InstalledRef is empty, the release check treats a missing time as an update being
    /// available.
    /// </summary>
    public DateTime? InstalledAt { get; set; }             // when the build was pulled, for checks with no ref

    // Recorded when the port's own shader preparation finished.
    public string? ShadersPreparedFor { get; set; }
    public DateTime? ShadersPreparedAt { get; set; }

    public bool IsReady => Phase is "Ready" or "Running" or "Stopped";
    /// <summary>
    /// Touches the disk on every read. It needs an installed phase plus an Exe that exists now.
    /// </summary>
    public bool CanLaunch => IsReady && !string.IsNullOrEmpty(Exe) && System.IO.File.Exists(Exe!);
}

public enum FlagKind
{
    Note, Bool, Choice, Value, Env,
    // One no-value kind goes by all of these names: a switch that is passed alone when ticked.
    Switch = Bool, Toggle = Bool, Plain = Bool
}

/// <summary>One option from a recipe.</summary>
public sealed class FlagOption
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    public string Desc { get; set; } = "";
    public string Section { get; set; } = "Options";
    public FlagKind Kind { get; set; }
    public string? Default { get; set; }
    public bool IsChecked { get; set; }   // Bool: starts enabled
    public string? Value { get; set; }    // Choice: null means "leave it out"
}

public sealed class RecipeFile
{
    public string Path { get; set; } = "";    // relative to the port folder
    public string Text { get; set; } = "";
}

public sealed class RecipeLink
{
    public string Label { get; set; } = "";
    public string Url { get; set; } = "";
}

/// <summary>
/// Where a recipe's source comes from. "archive" is a project-published zip,
/// "exe" is a binary dropped straight into the game folder, "none" publishes
/// no source at all. The URL is pinned per recipe along with its sha256.
/// </summary>
public sealed class SourceSpec
{
    /// <summary>
    /// Matched case-sensitively, so only lowercase "release" sends the update check to the releases
    /// API.
    /// </summary>
    public string Type { get; set; } = "git";   // git | archive | release | exe | none
    public string Asset { get; set; } = "*";    // glob, for a release
    public string Dest { get; set; } = "app";
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
}

/// <summary>A file a game will not run without, and where it comes from.</summary>
public sealed class PrepFile
{
    public string Path { get; set; } = "";    // relative to the game folder, what RSE writes
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
}

/// <summary>
/// A one-off step that runs between the source arriving and the build.
/// </summary>
public sealed class PrepSpec
{
    public string Type { get; set; } = "none";
    public string Args { get; set; } = "";
    public List<PrepFile> Files { get; set; } = new();
}

/// <summary>
/// A port's own shader preparation, as its instructions publish it.
/// <c>Env</c> names an environment variable the step needs; a recipe names
/// the variable, never the path.
/// </summary>
public sealed class ShaderPrepSpec
{
    public string Label { get; set; } = "Prepare shaders";
    public string Exe { get; set; } = "";
    public string Args { get; set; } = "";
    public string Env { get; set; } = "";
    /// <summary>
    /// Only Exe decides this; Args and Env may stay empty.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(Exe);
}

/// <summary>
/// An alternative way of starting a port, defined by the game's own
/// instructions: extra environment variables, other arguments, or both.
/// </summary>
public sealed class LaunchPreset
{
    public string Name { get; set; } = "";
    public Dictionary<string, string> Env { get; set; } = new();
    public string Args { get; set; } = "";
}

/// <summary>
/// A command that must run and exit before the real one, with any lines
/// it expects typed on its standard input.
/// </summary>
public sealed class RunSpec
{
    public string Exe { get; set; } = "";     // relative to the port folder
    public string Args { get; set; } = "";
    public string WorkingDir { get; set; } = ""; // "" is the port folder
    public string Stdin { get; set; } = "";      // lines to type, e.g. "Y\nY" for a confirmation
}
