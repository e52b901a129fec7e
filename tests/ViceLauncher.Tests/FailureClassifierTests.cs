/*
 * Pins how FailureClassifier.Classify maps a port's exit code and captured output to a kind,
 * reason, explanation, advice and whether to offer an issue report, and how ClassifyInstall names
 * install errors. Known codes and the port's own log lines count as the port's fault and offer no
 * report. A missing-DLL code is an environment problem. Only input that matches nothing gives
 * Unknown with OfferIssue set. Most expectations are substring checks, so the text around the
 * asserted words can change.
 */
using ViceLauncher.Services;

namespace ViceLauncher.Tests;

public class FailureClassifierTests
{
    [Fact]
    public void BreakCodesAndStatusesAreThePortsAndOfferNoReport()
    {
        // unchecked is needed because 0x80000003 is larger than int.MaxValue; the cast keeps the
        // same 32 bits as a negative int.
        var breakpoint = FailureClassifier.Classify(unchecked((int)0x80000003), "");
        Assert.Equal(FailureKind.Port, breakpoint.Kind);
        Assert.False(breakpoint.OfferIssue);

        // A crash-reporter line in the log does not change the verdict for this code.
        var reporter = FailureClassifier.Classify(unchecked((int)0x80000003),
            "INFO title: BacktraceBreakpad:c:\\code\\xbox\\breakpad\\src\\src\\common\\windows\\http_upload.cc:488");
        Assert.Equal(FailureKind.Port, reporter.Kind);
        Assert.False(reporter.OfferIssue);

        // -1073741819 is 0xC0000005 as a signed int, the form an exit code arrives in.
        Assert.Equal(FailureKind.Port, FailureClassifier.Classify(-1073741819, "").Kind);
        // A code with no case of its own, paired with unrecognised text, still counts as the
        // port's and offers no report.
        var unlisted = FailureClassifier.Classify(unchecked((int)0xC0000001), "something broke");
        Assert.Equal(FailureKind.Port, unlisted.Kind);
        Assert.False(unlisted.OfferIssue);
        // A small positive exit code with an .rpf message is also the port's.
        Assert.Equal(FailureKind.Port, FailureClassifier.Classify(3, "could not open shaders.rpf").Kind);
    }

    [Fact]
    public void AMissingDllIsTheVcRuntimeAndAnEnvironmentProblem()
    {
        // NeedsVcRuntime is a flag separate from Kind, and both are asserted.
        var missing = FailureClassifier.Classify(unchecked((int)0xC0000135), "");
        Assert.True(missing.NeedsVcRuntime);
        Assert.Equal(FailureKind.Environment, missing.Kind);
        Assert.False(missing.OfferIssue);
    }

    [Fact]
    public void ThePortsOwnWordsNameTheCause()
    {
        // The port's message about missing archives points the user to Repair install.
        var archives = FailureClassifier.Classify(1, "Error: 2 of the game's archives are not beside C:\\p\\game: levels.rpf; shaders.rpf. The title stops without them.");
        Assert.Equal(FailureKind.Port, archives.Kind);
        Assert.Contains("archives", archives.Reason);
        Assert.Contains("Repair install", archives.Advice);

        // 7154020 bytes is about 6.8 megabytes of 1,048,576 bytes each, so the expected "6 MB" is
        // the whole part of that figure.
        var heap = FailureClassifier.Classify(unchecked((int)0xC0000409), "memory allocation of 7154020 bytes failed\nnote: run with `RUST_BACKTRACE=1`");
        Assert.Equal(FailureKind.Port, heap.Kind);
        Assert.Contains("memory", heap.Reason);
        Assert.Contains("6 MB", heap.Explanation);

        // An exit code of 0 does not hide a panic line in the output.
        var panic = FailureClassifier.Classify(0, "thread 'main' panicked at src/main.rs:1:1");
        Assert.Equal(FailureKind.Port, panic.Kind);
        Assert.Contains("panicked", panic.Reason);
    }

    [Fact]
    public void ACrashSiteNamesTheModuleAndQuotesTheDumpOrWerLog()
    {
        // The log mixes a blocked upload, a stack whose frame #0 is the image module, a dump path
        // and a reporter line. The reason names the top frame's module, and the explanation quotes
        // the dump's file name and says "not its cause".
        var log = "INFO victory_hle::modules::net: HTTP connection blocked destination=submit.backtrace.io:443\n" +
            "  #0  victory-image-b99f876b74d4a77f.dll+0x247af2d\n" +
            "  #1  victory-image-b99f876b74d4a77f.dll+0x2479430\n" +
            "  #8  KERNEL32.DLL+0x2dda7\n" +
            "title file opened path=\"C:\\Users\\player\\AppData\\Local\\victory\\data\\7952987A\\temp\\\\324579f6-6cc6.dmp\"\n" +
            "title: BacktraceBreakpad:c:\\code\\xbox\\breakpad\\src\\src\\common\\windows\\http_upload.cc:48";
        var crash = FailureClassifier.Classify(unchecked((int)0x80000003), log);
        Assert.Equal(FailureKind.Port, crash.Kind);
        Assert.Contains("victory-image-b99f876b74d4a77f.dll", crash.Reason);
        Assert.Contains("324579f6-6cc6.dmp", crash.Explanation);
        Assert.Contains("not its cause", crash.Explanation);
        Assert.False(crash.OfferIssue);

        // With no stack frames, the dump path alone still gives a reason that mentions the dump.
        var dumpOnly = FailureClassifier.Classify(-1073741819, "crash handler wrote \"D:\\x\\abc.dmp\"");
        Assert.Contains("dump", dumpOnly.Reason);

        // Here the module name has an extra suffix, and the log names a WER crash log instead of a
        // dump. The advice points at that crash log and never mentions a laptop.
        var wer = FailureClassifier.Classify(29,
            "  #12 victory-image-b99f876b74d4a77f-p2f9ea84c.dll+0x4ec11ed\n" +
            "  #17 KERNEL32.DLL+0x11719\n" +
            "INFO title: WER - Saving t:\\victory-20261129-223735-212.crash.log - 2701 bytes");
        Assert.Contains("victory-image-", wer.Reason);
        Assert.Contains("victory-20261129-223735-212.crash.log", wer.Explanation);
        Assert.Contains("that crash log", wer.Advice);
        Assert.DoesNotContain("laptop", wer.Advice, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void AnUnrecognisedStopOrInstallErrorOffersAReport()
    {
        // Nothing in the code or output is recognised, so Kind is Unknown; this is the only case
        // where OfferIssue is true.
        var odd = FailureClassifier.Classify(0x10000, "");
        Assert.Equal(FailureKind.Unknown, odd.Kind);
        Assert.True(odd.OfferIssue);

        var install = FailureClassifier.ClassifyInstall("something nobody has seen");
        Assert.Equal(FailureKind.Unknown, install.Kind);
        Assert.True(install.OfferIssue);
    }

    [Fact]
    public void InstallMessagesAreNamedInOrder()
    {
        // Each install message must land on its own reason: a 403 is named as a limit, a 404 as
        // gone, and a denied path is an environment problem.
        Assert.Contains("checksum", FailureClassifier.ClassifyInstall("SHA-256 did not match for port.zip").Reason);
        Assert.Contains("limit", FailureClassifier.ClassifyInstall("GitHub answered 403").Reason);
        Assert.Contains("secure connection", FailureClassifier.ClassifyInstall("The SSL connection could not be established").Reason);
        Assert.Contains("gone", FailureClassifier.ClassifyInstall("Response status code does not indicate success: 404").Reason);
        Assert.Contains("build tool", FailureClassifier.ClassifyInstall("git could not be installed automatically").Reason);
        Assert.Equal(FailureKind.Environment, FailureClassifier.ClassifyInstall("Access to the path is denied").Kind);
    }
}
