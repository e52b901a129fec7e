using ViceLauncher.Model;

namespace ViceLauncher.Services;

public static class StarAsk
{
    // Enough time to have tried the launcher.
    public static readonly TimeSpan Enough = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Once asked, never due again. Exactly ten minutes already counts.
    /// </summary>
    public static bool Due(TimeSpan ran, bool asked) => !asked && ran >= Enough;

    public const string Url = "https://github.com/DaldeRex/ViceLauncher";
}
