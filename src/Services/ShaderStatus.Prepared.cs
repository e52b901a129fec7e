using ViceLauncher.Model;

namespace ViceLauncher.Services;

public static partial class ShaderStatus
{
    /// <summary>The port's shader preparation has finished at least once.</summary>
    public static bool Prepared(PortState state) => state.ShadersPreparedAt.HasValue;
}
