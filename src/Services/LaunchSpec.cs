using ViceLauncher.Model;

namespace ViceLauncher.Services;

/// <summary>The executable, working directory, arguments and environment of one run.</summary>
public sealed record LaunchSpec(string Exe, string WorkDir, string Args, Dictionary<string, string> Env);
