namespace ViceLauncher.Services;

/// <summary>
/// The step an install is on. Ready, Failed and Cancelled end an install; Installed is the
/// window's own word for a finished one.
/// </summary>
public enum Phase { Preparing, Linking, Fetching, Unpacking, Building, Ready, Installed, Failed, Cancelled }
