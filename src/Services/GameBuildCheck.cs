/*
 * Turns a GameFolderScan into one message for each missing part: config, executable, then .rpf
 * archives. The messages are yielded lazily in that order, and an empty result means all three are
 * present.
 */
using ViceLauncher.Model;

namespace ViceLauncher.Services;

/// <summary>What a scan shows missing from a game install.</summary>
public static class GameBuildCheck
{
    public static IEnumerable<string> Check(GameFolderScan scan)
    {
        if (!scan.HasConfig) yield return "MicrosoftGame.config is missing, so this is not a complete Xbox install.";
        if (scan.Exe == null) yield return "The game executable is missing.";
        if (scan.RpfCount == 0) yield return "The game's .rpf archives are missing.";
    }
}
