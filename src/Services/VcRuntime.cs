using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using ViceLauncher.Model;

namespace ViceLauncher.Services;

/// <summary>
/// The Visual C++ runtime some ports are built against. RSE ships the four
/// files themselves, so a port that needs them can run without the
/// developer installing anything. The runtime is Microsoft's and is
/// redistributable on its own terms: the installer is fetched live and its
/// signature is checked before anything runs it.
/// </summary>
public static class VcRuntime
{
    public static readonly string[] Files =
    {
        "vcruntime140.dll", "vcruntime140_1.dll", "msvcp140.dll", "concrt140.dll"
    };

    private const string Download = "https://aka.ms/vs/17/release/vc_redist.x64.exe";

    /// <summary>
    /// Present when the runtime's main DLLs are in System32. A port in its
    /// own folder does not need this — its folder is searched before System32.
    /// </summary>
    public static bool Installed =>
        File.Exists(Path.Combine(Environment.SystemDirectory, "vcruntime140.dll")) &&
        File.Exists(Path.Combine(Environment.SystemDirectory, "msvcp140.dll"));

    /// <summary>
    /// Where the four DLLs RSE ships are sitting. A RSE build carries them
    /// next to the executable; a dotnet run does not, and then there is
    /// nothing to copy.
    /// </summary>
    private static string Bundled => Path.Combine(AppContext.BaseDirectory, "Redist");

    /// <summary>
    /// The folder a port should run from: the one its executable is in,
    /// else its working folder, else its game folder, else its port folder.
    /// Windows resolves a DLL from the process folder first, so this is
    /// where the copies go.
    /// </summary>
    public static string? TargetFolder(Settings settings, string portId, PortState state)
    {
        // Candidates are listed in order of preference. The first that exists on disk wins, and
        // null comes back when none do.
        var dirs = new List<string>();
        if (!string.IsNullOrWhiteSpace(state.Exe))
        {
            var exe = state.Exe!;
            if (File.Exists(exe))
                dirs.Add(Path.GetDirectoryName(exe)!);
            else dirs.Add(Path.GetDirectoryName(exe)!);
        }
        if (!string.IsNullOrWhiteSpace(state.WorkDir)) dirs.Add(state.WorkDir!);
        dirs.Add(PathService.GameDir(settings, portId));
        dirs.Add(PathService.PortDir(settings, portId));
        return dirs.FirstOrDefault(d =>
            !string.IsNullOrWhiteSpace(d) && Directory.Exists(d));
    }

    /// <summary>true when RSE has the four DLLs to put there.</summary>
    public static bool CanDeployLocal => Files.All(f => File.Exists(Path.Combine(Bundled, f)));

    /// <summary>
    /// Copies the bundled runtime next to the executable. This is the
    /// supported route for a port — it leaves the developer's machine
    /// alone. Returns the names it wrote.
    /// </summary>
    public static List<string> DeployLocal(string exeDirectory)
    {
        // Only names actually copied are returned. A file missing from the bundle is skipped
        // quietly and a failed copy is logged and skipped, so the list can be partial or empty.
        var written = new List<string>();
        foreach (var f in Files)
        {
            var src = Path.Combine(Bundled, f);
            var dst = Path.Combine(exeDirectory, f);
            if (!File.Exists(src)) continue;
            try
            {
                // An existing copy in the folder is replaced.
                File.Copy(src, dst, overwrite: true);
                written.Add(f);
            }
            catch (Exception ex) { DebugLog.Write("error", "vc runtime copy " + f + ": " + ex.Message); }
        }
        return written;
    }

    /// <summary>
    /// Downloads the redistributable and runs it silently elevated. Nothing
    /// runs until Microsoft's signature on the file checks out.
    /// </summary>
    public static async Task<(bool ok, string message)> InstallAsync(Action<string> log,
        CancellationToken ct = default)
    {
        // The temp file has a fixed name. A leftover from an earlier run is overwritten, and the
        // finally block removes it whatever the outcome.
        var path = Path.Combine(Path.GetTempPath(), "vc_redist.x64.exe");
        try
        {
            log("Downloading the Visual C++ x64 redistributable from Microsoft…");
            // The three-minute limit covers the whole download, not each read.
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
            var data = await http.GetByteArrayAsync(Download, ct);
            await File.WriteAllBytesAsync(path, data, ct);

            if (!IsSignedByMicrosoft(path))
            {
                File.Delete(path);
                return (false, "The download was not signed by Microsoft, so it was deleted and not run.");
            }

            log("Starting the installer. Windows will ask for permission…");
            // Verb runas needs UseShellExecute and brings up the elevation prompt. Refusing it
            // throws Win32Exception, which is reported as no permission.
            var psi = new ProcessStartInfo(path)
            {
                UseShellExecute = true,
                Verb = "runas",
                Arguments = "/install /quiet /norestart"
            };
            using var proc = Process.Start(psi);
            if (proc is null) return (false, "The installer did not start.");
            await proc.WaitForExitAsync(ct);

            // The DLLs being present counts as success whatever the exit code. 3010 is the Windows
            // Installer code for success with a restart required.
            if (Installed) return (true, "The Visual C++ runtime is installed.");
            return proc.ExitCode == 3010
                ? (true, "Installed. Windows wants a restart before the port can use it.")
                : (false, $"The installer stopped with code {proc.ExitCode}.");
        }
        catch (Win32Exception) { return (false, "No permission was given, so nothing was installed."); }
        catch (Exception ex)
        {
            DebugLog.Write("error", "vc runtime install: " + ex.Message);
            return (false, ex.Message);
        }
        finally
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }

    /// <summary>
    /// Returns false for an unsigned file or any error. To pass, Windows must find the file's
    /// signature valid for its content, the chain must build and the subject must contain Microsoft.
    /// </summary>
    public static bool IsSignedByMicrosoft(string path)
    {
        try
        {
            if (!SignatureMatchesFile(path)) return false;
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            using var chain = new X509Chain();
            // Revocation is not queried, and an expired certificate does not stop the chain from
            // building.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;
            if (!chain.Build(cert)) return false;
            return (cert.Subject ?? "").Contains("Microsoft", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    // WinVerifyTrust checks the Authenticode signature against the file's own bytes, which the
    // embedded certificate alone does not. No UI, no revocation query, as above.
    static bool SignatureMatchesFile(string path)
    {
        var name = Marshal.StringToHGlobalUni(path);
        var file = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(new WinTrustFileInfo { Size = Marshal.SizeOf<WinTrustFileInfo>(), FilePath = name }, file, false);
            var data = new WinTrustData { Size = Marshal.SizeOf<WinTrustData>(), UiChoice = 2, UnionChoice = 1, File = file };
            var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
            return WinVerifyTrust(IntPtr.Zero, ref action, ref data) == 0;
        }
        finally
        {
            Marshal.FreeHGlobal(file);
            Marshal.FreeHGlobal(name);
        }
    }

    [DllImport("wintrust.dll")]
    static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WinTrustData data);

    [StructLayout(LayoutKind.Sequential)]
    struct WinTrustFileInfo { public int Size; public IntPtr FilePath, FileHandle, KnownSubject; }

    [StructLayout(LayoutKind.Sequential)]
    struct WinTrustData
    {
        public int Size;
        public IntPtr PolicyCallbackData, SipClientData;
        public int UiChoice, RevocationChecks, UnionChoice;
        public IntPtr File;
        public int StateAction;
        public IntPtr StateData, UrlReference;
        public int ProvFlags, UiContext;
        public IntPtr SignatureSettings;
    }
}
