namespace ViceLauncher.Services;

/// <summary>What linking a game folder into a port did: files linked, copied, and already in place.</summary>
public sealed class LinkResult
{
    public int Linked { get; set; }
    public int Copied { get; set; }
    public int Skipped { get; set; }
}

/// <summary>What a virus scan of one file found.</summary>
public enum ScanResult { Clean, Infected, Failed }
