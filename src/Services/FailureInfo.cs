namespace ViceLauncher.Services;

/// <summary>Whose fault a stop was: the port's, the PC's, or not known.</summary>
public enum FailureKind { Unknown, Port, Environment, ReporterSide }

/// <summary>Why a port stopped or an install failed, in plain words, and what to try next.</summary>
public sealed record FailureInfo(FailureKind Kind, string Reason, string Explanation, string Advice)
{
    /// <summary>The Visual C++ runtime is missing and can be put beside the port.</summary>
    public bool NeedsVcRuntime { get; init; }

    /// <summary>A report to the launcher is worth offering only when nobody can name the cause.</summary>
    public bool OfferIssue => Kind == FailureKind.Unknown;
}
