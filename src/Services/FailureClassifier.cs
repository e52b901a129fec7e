/*
 * Turns a port's exit code and captured output, or an install error message, into a FailureInfo: a
 * kind (port, environment or unknown), a short reason, an explanation and advice. Classify first
 * strips terminal escapes with Strip. It then tries an ordered chain of phrase rules, then a parse
 * of the crash site, then a switch on the exit code read as unsigned, and hands anything left over
 * to Fallback, which sorts by code range. ClassifyInstall runs its own ordered chain of substring
 * tests on a message. Every rule returns at once, so the first match wins and an earlier rule
 * shadows any later one that would also fit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ViceLauncher.Services
{
    /// <summary>
    /// Work out why a port stopped, in plain words, from its exit code and its own output.
    ///
    /// A NTSTATUS exit code tells a player nothing, and the useful answer is never the
    /// code: it is whose fault it is and what to try next.
    ///
    /// The output is read before the code, because a line the port printed is a fact and
    /// a code is an inference.
    /// </summary>
    public static class FailureClassifier
    {
        /// <summary>
        /// Matches terminal control sequences: ESC, '[', any digits, semicolons or '?', then one
        /// letter. For example ESC[1;31m and ESC[?25l are both removed whole. Compiled once and
        /// shared by every call, which is safe because a Regex instance can be used from several
        /// threads.
        /// </summary>
        static readonly Regex Ansi = new Regex(@"\x1B\[[0-9;?]*[A-Za-z]", RegexOptions.Compiled);

        /// <summary>Console colours are escape codes in the captured text; nobody wants to read them.</summary>
        public static string Strip(string text)
            => Ansi.Replace(text, "");

        /// <summary>
        /// Checks are tried in source order and the first one that matches returns. Phrase rules
        /// come before code rules, so a known line in the output decides the answer even when the
        /// exit code would say something else. Only the shader, Application Control, DMCA and
        /// missing-archive rules ignore the exit code; the others need a nonzero code. A zero code
        /// with no matching phrase goes through the switch unmatched and ends in Fallback.
        /// </summary>
        public static FailureInfo Classify(int exitCode, string output)
        {
            // The unchecked cast reinterprets the signed exit code as its NTSTATUS bit pattern.
            // For example, -1073741819 becomes 0xC0000005 and -1 becomes 0xFFFFFFFF, so the hex
            // case labels below can match.
            uint code = unchecked((uint)exitCode);
            // Escapes are stripped before any search, so a coloured "ESC[31mpanicked at" still
            // contains "panicked at".
            string text = Strip(output);

            // --- What the port says about itself, before any exit code is interpreted.
            if (text.Contains("cannot run the translated shaders", StringComparison.OrdinalIgnoreCase))
                return Environment(
                    "this Direct3D 12 cannot run the translated shaders",
                    "The port needs Shader Model 6.6 with directly indexed descriptor heaps. Windows 10's own " +
                    "Direct3D 12 does not provide it (Windows 11 does, or Windows 10 with the Agility SDK beside " +
                    "the executable). Under Proton it depends on the vkd3d-proton build the Proton version carries.",
                    "On Windows, use Windows 11 or keep the port's D3D12\\D3D12Core.dll beside its exe. On Linux, " +
                    "try Proton Experimental or a newer Proton; Whiplash also asks for a high-end AMD card and " +
                    "64 GB of RAM, and an integrated GPU is below it.");

            // Smart App Control / WDAC: cargo dies running its own build script, and the
            // exit code is a cascade, not a cause.
            if (text.Contains("os error 4551", StringComparison.OrdinalIgnoreCase)
                || text.Contains("Application Control policy has blocked", StringComparison.OrdinalIgnoreCase))
                return Environment(
                    "Windows blocked the build scripts the port uses",
                    "Windows Application Control refused to run the small programs cargo builds for its " +
                    "dependencies (\"An Application Control policy has blocked this file\", os error 4551). " +
                    "This is Windows Smart App Control, or a WDAC policy from work or school, and it is not a " +
                    "problem with the port. The same block happens for any Rust project built here.",
                    "On a personal PC, turn off Smart App Control: Windows Security > App & browser control > " +
                    "Smart App Control > Off, then press Retry install. Windows cannot turn it back on without " +
                    "resetting the PC, so this is a deliberate choice. On a managed PC the WDAC policy is set " +
                    "by IT; a source build will not work until it is changed.");

            // Matches either the exact GitHub phrase, or both words "DMCA" and "takedown" anywhere
            // in the output, even on different lines.
            if (text.Contains("Repository unavailable due to DMCA", StringComparison.OrdinalIgnoreCase)
                || (text.Contains("DMCA", StringComparison.OrdinalIgnoreCase)
                    && text.Contains("takedown", StringComparison.OrdinalIgnoreCase)))
                return Environment(
                    "GitHub took this port's repository down (DMCA)",
                    "GitHub answered the clone with a 403 and a takedown notice: the repository no longer exists for anyone. " +
                    "Nothing on this PC is at fault, and retrying the same address cannot work.",
                    "Update ViceLauncher: a newer build may carry a mirror for this port. Otherwise open Tools and use " +
                    "Change repository link to point it at a copy, or wait for the port to be updated.");

            // Needs a nonzero code and both halves of the allocator's message. Because it comes
            // before the panic rule, an allocation failure that also prints the backtrace hint
            // gets this memory explanation.
            if (code != 0 && text.Contains("memory allocation of", StringComparison.OrdinalIgnoreCase)
                && text.Contains("bytes failed", StringComparison.OrdinalIgnoreCase))
            {
                // The pattern is case-sensitive while the two Contains checks above are not. When
                // it finds no match, the size below falls back to "a block".
                var m = Regex.Match(text, @"memory allocation of (\d+) bytes failed");
                // Integer division to whole mebibytes. For example, 3221225472 bytes gives
                // 3221225472 / 1024 / 1024 = 3072, shown as "3072 MB". 1500000 bytes gives 1464,
                // then 1, shown as "1 MB". Anything under 1 MiB shows as "0 MB".
                string size = m.Success ? (long.Parse(m.Groups[1].Value) / 1024 / 1024) + " MB" : "a block";
                return Port(
                    "the port ran out of memory",
                    $"The port's allocator asked for {size} and Windows had no commit left to give it, so the runtime aborted. These ports map tens of gigabytes of " +
                    "title memory, and on a machine whose graphics share the system RAM, or one with little free commit, a small request is what fails first. The " +
                    "game was already running for a while, so this is pressure building up, not a startup problem.",
                    "Close browsers, overlays and other games, keep the Windows page file system-managed (and large), and lower the in-game resolution and settings. " +
                    "On 16 GB or an integrated GPU, another port with a smaller memory footprint is the realistic answer.");
            }
            // Either marker counts as a panic. Checked after the memory rule and before the status
            // switch, so a panic that ends as 0xC0000409 is reported here and never reaches that
            // case.
            if (code != 0 && (text.Contains("panicked at", StringComparison.OrdinalIgnoreCase)
                    || text.Contains("RUST_BACKTRACE=1", StringComparison.OrdinalIgnoreCase)))
                return Port(
                    "the port panicked and aborted",
                    "The port's own Rust code hit a panic — an unexpected value, a failed check, or memory it could not allocate — and aborted the process. Windows records an abort as 0xC0000409 (\"fail fast\"), which is why the exit code looks like a security error. It is a bug in the port.",
                    "Try a newer build of the port. The line just above the RUST_BACKTRACE note names the panic, and that port's own issue tracker is the right place to send it.");

            // This rule is not gated on the exit code, so the port's own archive check is reported
            // however the process ended.
            if (text.Contains("of the game's archives are not beside", StringComparison.OrdinalIgnoreCase))
            {
                // The list of names runs from the colon after "not beside" to the line end.
                string files = text;
                // The search starts from the first "not beside", so the colon found next belongs
                // to this message and not to an earlier line.
                int at = files.IndexOf("not beside", StringComparison.OrdinalIgnoreCase);
                // If "not beside" were missing, files would keep the whole stripped output. The
                // outer Contains makes it present in practice.
                if (at >= 0)
                {
                    // The colon is searched across the rest of the text, so if this line has none,
                    // the first colon on a later line is used.
                    int colon = files.IndexOf(':', at);
                    // Keeps only what follows the colon up to the end of its line. For example,
                    // "…not beside the exe: a.rpf, b.rpf\nnext" gives "a.rpf, b.rpf".
                    if (colon >= 0) files = files[(colon + 1)..].Split('\n')[0].Trim();
                }
                // An empty list after trimming is worded as "some of them", so the sentence still
                // reads.
                return Port(
                    "the port cannot find the game's archives in its folder",
                    "Before starting, the port checks that the game's archives sit beside the title exe and stopped because " + (files.Length > 0 ? files : "some of them") + " are missing. The launcher links your game folder into the port when it installs, so this means the game folder did not have them then, or the port's folder is out of date. Antivirus often quarantines parts of a repack, which looks exactly like this.",
                    "Check your game folder for those files (Windows Security > Protection history shows quarantined items), then use Tools > Check game files > Repair install so they are linked in. If they are missing from the game folder too, re-extract them from your download.");
            }

            // A crash site the output names: the faulting module, a minidump or a WER crash log.
            if (code != 0)
            {
                // Captures the module name from a "name.dll+0xOFFSET" frame. For example,
                // "foo.dll+0x1a2b" yields "foo.dll". Only the first such frame in the output is
                // used.
                var module = Regex.Match(text, @"([\w.\-]+\.dll)\+0x[0-9a-fA-F]+");
                // Captures a path in double quotes that ends in .dmp. The quotes keep paths with
                // spaces in one piece.
                var dump = Regex.Match(text, @"""([^""\r\n]+\.dmp)""");
                // Captures the report file named after "WER - Saving", with any spacing around the
                // dash. The name must contain no whitespace and end in .crash.log.
                var crashLog = Regex.Match(text, @"WER\s*-\s*Saving\s+(\S+\.crash\.log)");
                // An empty dll means no module was named. Later tests use Length > 0 rather than
                // the match result, so the system-library filter below can clear it.
                string dll = module.Success ? module.Groups[1].Value : "";
                // A fault inside a system library does not say which code of the port caused it.
                if (dll.StartsWith("kernel32", StringComparison.OrdinalIgnoreCase)
                    || dll.StartsWith("ntdll", StringComparison.OrdinalIgnoreCase)
                    || dll.StartsWith("kernelbase", StringComparison.OrdinalIgnoreCase)
                    || dll.StartsWith("ucrtbase", StringComparison.OrdinalIgnoreCase))
                    dll = "";
                // With the module cleared, a system-library fault still takes this branch if a
                // dump or crash log was named. Otherwise it falls through to the crash-reporter
                // check and then the status switch.
                if (dll.Length > 0 || dump.Success || crashLog.Success)
                {
                    // Doubled backslashes are collapsed, so an escaped "C:\\dumps\\x.dmp" in the
                    // output is shown as C:\dumps\x.dmp.
                    string dumpPath = dump.Success ? dump.Groups[1].Value.Replace(@"\\", @"\") : "";
                    string logPath = crashLog.Success ? crashLog.Groups[1].Value : "";
                    // Names the module when one survived the filter. Otherwise it says only that a
                    // report was written, since a dump or log is then the only evidence.
                    string where = dll.Length > 0 ? "The port faulted inside " + dll : "The port faulted and its handler wrote a crash report";
                    string dumpNote = dumpPath.Length > 0 ? " Its crash handler saved a minidump at " + dumpPath + "; that file carries the faulting thread." : "";
                    string logNote = logPath.Length > 0 ? " It also wrote a crash log at " + logPath + "." : "";
                    // Lists only the files actually found. With both found, the advice reads
                    // "Attach that .dmp and that crash log to…". With neither, the attach sentence
                    // is left out.
                    var attach = new List<string>();
                    if (dumpPath.Length > 0) attach.Add("that .dmp");
                    if (logPath.Length > 0) attach.Add("that crash log");
                    // The title prefers the module, then the dump, then the generic report. Status
                    // formats the code, so 0xC0000005 prints as hex.
                    return Port(
                        dll.Length > 0 ? "the port crashed inside " + dll
                            : dumpPath.Length > 0 ? "the port crashed and wrote a dump" : "the port crashed and wrote a report",
                        where + $", then the process ended with {Status(code)}.{dumpNote}{logNote} The Backtrace upload " +
                        "in the log is that same handler trying to send the report and failing; a blocked upload is a consequence of the crash, not its cause, and nothing the launcher does runs inside that code.",
                        (attach.Count > 0 ? "Attach " + string.Join(" and ", attach) + " to the port's own issue tracker. " : "") +
                        "Try a newer build of the port first. Lowering the resolution and the settings that lean on video memory is worth a try on a card with little of it.");
                }
            }

            // Catches output where a crash reporter ran but no module, dump or log path could be
            // parsed above. Needs a nonzero code, like the crash-site rule.
            if (code != 0 && (text.Contains("BacktraceBreakpad", StringComparison.OrdinalIgnoreCase)
                    || text.Contains("Crashpad", StringComparison.OrdinalIgnoreCase)
                    || text.Contains("Breakpad", StringComparison.OrdinalIgnoreCase)
                    || text.Contains("minidump written", StringComparison.OrdinalIgnoreCase)))
                return Port(
                    "the port crashed inside its own runtime",
                    "The port's own crash reporter (Backtrace/Breakpad, built into the runtime) wrote its report, then Windows ended the process with an exception status. The crash is inside the port.",
                    "Look for the crash report in the port's folder, try a newer build, and send it to that port's own tracker.");

            // A debug break or single step ends the process with a status of its own.
            if (code == 0x80000003 || code == 0x80000004)
                return Port(
                    "the game hit a debug break and stopped",
                    "The port called a debug break - an assertion, a guard in its own code, or its crash handler deciding it could not continue. Windows reports that as 0x80000003. Nothing outside the port asked for it.",
                    "Try a newer build of the port. The line just before the break in the log names what failed; the port's own tracker is the right place for it.");

            // Reached when no phrase rule matched, or when the code is zero (then no case
            // matches). Cases only cover exact NTSTATUS values read as unsigned; any code not
            // listed continues to the Wine-Mono check and then Fallback.
            switch (code)
            {
                // Every case returns immediately, so there is no fall-through between labels.
                case 0xC0000005:
                    return Port(
                        "the game crashed with an access violation",
                        "The port read or wrote memory it does not own. This happens inside the game: a missing shader, a renderer path, or running out of video memory. The launcher only starts the process and reads its output, so it cannot prevent or catch this.",
                        "Look for a newer build of the port, and try a different port if it happens again.");
                case 0xC000001D:
                    return Port(
                        "the game used a CPU instruction this PC cannot run",
                        "The port was built for a newer instruction set than this processor provides.",
                        "Use another build of the port; nothing on the launcher side can change this.");
                case 0xC0000094:
                    return Port(
                        "the game divided by zero",
                        "A calculation inside the port failed. That is a bug in the port.",
                        "Try a newer build of the port.");
                case 0xC00000FD:
                    return Port(
                        "the game ran out of stack",
                        "The port recursed until Windows stopped it. That is a bug in the port.",
                        "Try a newer build of the port.");
                case 0xC0000096:
                    return Port(
                        "the game tried an instruction Windows does not allow here",
                        "The port executed a privileged instruction, which a normal user process cannot do.",
                        "Try a newer build of the port.");
                case 0xC0000602:
                    return Port(
                        "the game failed fast",
                        "The port's runtime decided it could not continue and asked Windows to end it immediately.",
                        "Try a newer build of the port; its log has the line that stopped it.");
                // A plain out-of-memory status is put on the environment. The allocator message
                // handled earlier is put on the port instead, because the output showed the port's
                // own allocation failing.
                case 0xC0000017:
                    return Environment(
                        "the PC ran out of memory",
                        "Windows could not give the port any more memory. Close what is running and try again.",
                        "Close other games and browsers, check the page file is system-managed, then launch again.");
                case 0xC0000139:
                    return Environment(
                        "a DLL the port needs is the wrong version",
                        "A library the port loads was found but does not export what the port expects, usually a mismatched Visual C++ runtime or an old copy beside the exe.",
                        "Install the Visual C++ x64 redistributable and remove stray DLLs from the port folder.");
                case 0xC0000374:
                    return Port(
                        "the game corrupted its own heap",
                        "The port damaged its memory bookkeeping and Windows terminated it.",
                        "Try a newer build of the port; this is not something the launcher causes.");
                // Only reached when the output had no panic or backtrace line, because those are
                // claimed earlier with a more specific reason.
                case 0xC0000409:
                    return Port(
                        "the game aborted itself",
                        "Windows stopped the port with a fail-fast abort — the same exit code a Rust panic produces. Something inside the port decided it could not continue.",
                        "Try a newer build of the port; its log has the line that stopped it.");
                case 0xC000041D:
                    return Port(
                        "the game threw an exception in a callback and was stopped",
                        "The port reported a fatal error to Windows itself.",
                        "Try a newer build of the port.");
                case 0xC000007B:
                    return Port(
                        "the game binary has the wrong architecture",
                        "The port is a 32-bit or otherwise incompatible binary for this system.",
                        "Use another build of the port.");
                case 0xC0000135:
                    // The with expression yields a FailureInfo whose NeedsVcRuntime is true. Only
                    // this case and 0xC0000142 set it; 0xC0000139 mentions the redistributable in
                    // its advice but leaves the flag unset.
                    return Environment(
                        "a DLL the port needs is missing",
                        "Windows could not find a library the port links against, usually the Microsoft Visual C++ x64 runtime.",
                        "Install the Visual C++ x64 redistributable from aka.ms/vs/17/release/vc_redist.x64.exe, then launch again.")
                        with { NeedsVcRuntime = true };
                case 0xC0000142:
                    return Environment(
                        "a DLL failed to start",
                        "A library the port loads could not initialise.",
                        "Install the Visual C++ x64 redistributable and reboot if it repeats.")
                        with { NeedsVcRuntime = true };
                case 0xC0000006:
                    return Environment(
                        "a file could not be read from disk",
                        "Windows hit an I/O error while the game was reading its files.",
                        "Check the drive for errors and verify the game folder.");
                // This is exit code -1 after the unsigned cast at the top, so a port returning -1
                // lands here rather than in Fallback.
                case 0xFFFFFFFF:
                    return Environment(
                        "the port stopped with -1",
                        "The port reported a failure of its own.",
                        "Check the port's log in its folder for the first error line.");
            }

            // A Wine-Mono accessibility warning at the end of the log is not the cause.
            if (text.Contains("Xalia", StringComparison.OrdinalIgnoreCase)
                && text.Contains("Win32 exception ignored", StringComparison.OrdinalIgnoreCase))
                return Environment(
                    "the port stopped, and its log ends in a harmless Wine-Mono warning",
                    "The last lines are Xalia, the accessibility layer inside Wine-Mono, saying it ignored a Win32 " +
                    "exception. It is noise: Xalia logs it whenever a window it watches closes. The run stopped for a " +
                    "reason earlier in the log.",
                    "Scroll up in the log to the first error or the last line before the Xalia warning; that is the " +
                    "cause. If nothing else looks wrong, run the port again with the log open.");

            // Nothing specific matched. Fallback still looks for a panic line, which also catches
            // panics that exit with code zero.
            return Fallback(exitCode, text);
        }

        /// <summary>
        /// The same classifier for a failed install, where the input is a message rather
        /// than an exit code. Checked in order, so the most specific answer wins.
        /// </summary>
        public static FailureInfo ClassifyInstall(string message)
        {
            // A null message becomes empty. It then matches no rule and ends in the Unknown
            // result.
            string text = Strip(message ?? "");

            // Any "403" in the message counts as the rate limit, and this rule runs first. So a
            // forbidden response is always worded as the hourly limit here.
            if (text.Contains("rate limit", StringComparison.OrdinalIgnoreCase)
                || text.Contains("403", StringComparison.Ordinal))
                return Environment(
                    "GitHub's hourly limit was reached",
                    "GitHub allows a limited number of requests per hour from one connection. The install stopped before anything was placed.",
                    "Wait until the limit resets — usually within an hour — then press Retry install.");

            // These four words are broad: any message mentioning a certificate or TLS is read as
            // an interrupted secure connection, ahead of the checksum and space rules.
            if (text.Contains("SSL", StringComparison.OrdinalIgnoreCase)
                || text.Contains("TLS", StringComparison.OrdinalIgnoreCase)
                || text.Contains("handshake", StringComparison.OrdinalIgnoreCase)
                || text.Contains("certificate", StringComparison.OrdinalIgnoreCase))
                return Environment(
                    "the secure connection to GitHub was interrupted",
                    "Something between this PC and GitHub ended or rewrote the TLS handshake: an antivirus that inspects HTTPS, a corporate proxy, or a VPN.",
                    "Allow github.com in that tool, or turn off HTTPS scanning for it, then press Retry install.");

            // Checked before the archive-damage rule, so a checksum failure is reported as a
            // mismatch and not as a damaged archive.
            if (text.Contains("checksum", StringComparison.OrdinalIgnoreCase)
                || text.Contains("SHA-256", StringComparison.OrdinalIgnoreCase)
                || text.Contains("did not match", StringComparison.OrdinalIgnoreCase))
                return Environment(
                    "the download did not match its published checksum",
                    "The file arrived but was not the file GitHub published for it, so it was deleted before anything was unpacked. A proxy or a cache that rewrites downloads does this.",
                    "Press Retry install. If it happens twice, allow github.com in your antivirus or proxy first.");

            // The specific space phrases, including the Windows disk-full HRESULT text, are taken
            // here. Bare "disk" or "space" only reach the generic write rule at the end.
            if (text.Contains("no space", StringComparison.OrdinalIgnoreCase)
                || text.Contains("not enough space", StringComparison.OrdinalIgnoreCase)
                || text.Contains("0x80070070", StringComparison.OrdinalIgnoreCase)
                || text.Contains("disk full", StringComparison.OrdinalIgnoreCase))
                return Environment(
                    "the drive ran out of space",
                    "A source build needs about 15 GB free before it links, and the ports folder has less.",
                    "Free space on the drive that holds the ports folder, or move the ports folder in Settings.");

            // Either "too long", or both "path" and "length" anywhere in the message, selects the
            // long-path answer.
            if (text.Contains("too long", StringComparison.OrdinalIgnoreCase)
                || (text.Contains("path", StringComparison.OrdinalIgnoreCase)
                    && text.Contains("length", StringComparison.OrdinalIgnoreCase)))
                return Environment(
                    "a file path is too long for this folder",
                    "The port's folder nested deeper than Windows can address. Long paths are enabled in the launcher's own manifest, but a port that copies its own tree can still exceed the limit.",
                    "Move the ports folder closer to the drive root (for example D:\\Ports) and press Retry install.");

            // "CRC" is matched case-sensitively so that lower-case words containing those letters
            // do not trigger it.
            if (text.Contains("corrupt", StringComparison.OrdinalIgnoreCase)
                || text.Contains("CRC", StringComparison.Ordinal)
                || text.Contains("unexpected end of archive", StringComparison.OrdinalIgnoreCase))
                return Environment(
                    "the downloaded archive was damaged",
                    "The archive unpacked only partly, so the install stopped before placing it.",
                    "Press Retry install; the launcher deletes the bad archive first.");

            // "404" is matched as plain digits anywhere, so it also fires on any other number that
            // contains them.
            if (text.Contains("404", StringComparison.Ordinal)
                || text.Contains("taken down", StringComparison.OrdinalIgnoreCase)
                || text.Contains("no downloadable files", StringComparison.OrdinalIgnoreCase))
                return Port(
                    "the project or its release is gone",
                    "The repository or its latest release no longer exists. Projects in this scene are removed regularly.",
                    "Look for another build of the same project, or another port on the board.");

            // Placed after the more specific connection causes above, so only messages not already
            // matched arrive as a generic network failure.
            if (text.Contains("network", StringComparison.OrdinalIgnoreCase)
                || text.Contains("timed out", StringComparison.OrdinalIgnoreCase)
                || text.Contains("connection", StringComparison.OrdinalIgnoreCase)
                || text.Contains("name or service", StringComparison.OrdinalIgnoreCase)
                || text.Contains("no such host", StringComparison.OrdinalIgnoreCase))
                return Environment(
                    "the download could not reach GitHub",
                    "The connection failed or was blocked before any file arrived.",
                    "Check the network, a proxy or a firewall, then press Retry install.");

            // Needs "automatically" together with "git" or "rust", matched case-insensitively.
            if (text.Contains("automatically", StringComparison.OrdinalIgnoreCase) &&
                (text.Contains("git", StringComparison.OrdinalIgnoreCase)
                 || text.Contains("rust", StringComparison.OrdinalIgnoreCase)))
                return Environment(
                    "a build tool could not be installed",
                    "The launcher installs git and Rust itself, and that step failed.",
                    "Install the named tool once by hand, then press Retry install.");

            // The last catch-all before Unknown. "disk" and "space" here pick up what the specific
            // space rule above did not.
            if (text.Contains("denied", StringComparison.OrdinalIgnoreCase)
                || text.Contains("disk", StringComparison.OrdinalIgnoreCase)
                || text.Contains("space", StringComparison.OrdinalIgnoreCase))
                return Environment(
                    "a file or folder could not be written",
                    "The drive refused a write: permissions, free space or a file in use.",
                    "Check free space and that the ports folder is writable, then retry.");

            // Built directly because no helper produces the Unknown kind.
            return new FailureInfo(
                FailureKind.Unknown,
                "the install failed unexpectedly",
                "The launcher does not recognise this error, so a report with the log may be the fastest way to find out.",
                "A prefilled report is ready.");
        }

        /// <summary>
        /// Reached only from Classify after every other rule failed. It sorts what is left by
        /// exit-code range after one more panic check.
        /// </summary>
        static FailureInfo Fallback(int exitCode, string text)
        {
            // A panic is the port's own bug whatever the exit code says.
            if (text.Contains("panicked at", StringComparison.OrdinalIgnoreCase))
                return Port(
                    "the port panicked",
                    "The port's own code hit a panic and stopped itself. Panics are bugs in the port.",
                    "Try a newer build of the port.");

            // Same unsigned reinterpretation as in Classify, repeated because only the signed
            // value is passed in.
            uint code = unchecked((uint)exitCode);
            // Always eight uppercase hex digits, so -1 would read 0xFFFFFFFF and 65536 reads
            // 0x00010000.
            string hex = $"0x{code:X8}";

            // A small code is one the port chose itself, not a Windows status.
            if (code > 0 && code <= 0xFFFF)
                return Port(
                    $"the game stopped itself with code {code}",
                    "The process ended on its own with a normal exit code; the launcher did not stop it. " +
                    "Ports use this for missing files, bad settings or an unhandled error.",
                    "Open the port's log in its folder and read the first error, then try another build.");

            // High-bit codes that the switch did not name, such as 0xC0000001, are read as a
            // Windows exception status and blamed on the port.
            if (code >= 0x80000000)
                return Port(
                    $"the game was stopped by Windows ({hex})",
                    "Windows ended the game process with an exception status. The launcher only starts the process and reads its output, so the fault is inside the port or a library it loads.",
                    "Read the first error line in the port's log, then try a newer build of the port.");

            // Only code 0, or a code from 0x10000 to 0x7FFFFFFF, gets here. For these the signed
            // and unsigned values agree; for example, 65536 gives "exit code 65536 (0x00010000)".
            return new FailureInfo(
                FailureKind.Unknown,
                $"exit code {exitCode} ({hex})",
                "The launcher does not recognise this exit code, so it may be its own fault.",
                "A report with the log below is the fastest way to find out.");
        }

        /// <summary>
        /// Zero and values of 256 or more print as hex; 1 to 255 print in decimal. For example,
        /// 0xC0000005 prints as "0xC0000005" and 3 prints as "code 3". The only caller runs with a
        /// nonzero code.
        /// </summary>
        static string Status(uint code)
            => code >= 256 || code == 0 ? $"0x{code:X8}" : $"code {code}";

        /// <summary>
        /// Shorthand that fixes the kind as Port, so each rule states only its three texts.
        /// </summary>
        static FailureInfo Port(string reason, string explanation, string advice)
            => new(FailureKind.Port, reason, explanation, advice);
        /// <summary>
        /// Shorthand that fixes the kind as Environment. Inside this class the simple name
        /// Environment binds to this method.
        /// </summary>
        static FailureInfo Environment(string reason, string explanation, string advice)
            => new(FailureKind.Environment, reason, explanation, advice);

        /// <summary>The last useful lines, for a report. Control characters out, nothing else.</summary>
        public static string Tail(string output, int lines = 20)
            => string.Join("\n", Strip(output).Split('\n').Select(l => l.TrimEnd()).Where(l => l.Trim().Length > 0).TakeLast(lines));
    }
}
