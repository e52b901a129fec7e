using ViceLauncher.Model;

namespace ViceLauncher.Services;

// Prepared shaders count as stale when they were built for a different ref than the installed one.
public static partial class ShaderStatus
{
    /// <summary>
    /// Missing refs compare as empty strings, and case is ignored.
    /// </summary>
    public static bool Stale(PortState state)
        => Prepared(state)
           && !string.Equals(state.ShadersPreparedFor ?? "", state.InstalledRef ?? "", StringComparison.OrdinalIgnoreCase);
}
