using System.Net;
using BoardStub;
using ViceLauncher.Services;

namespace ViceLauncher.Tests;

/// <summary>The board client against the board stand-in (stubs/board) on a loopback port.</summary>
public class BoardTests
{
    [Fact]
    public async Task HeartbeatsFillTheBoardAndReviewsAreHeldToOneADay()
    {
        using var board = BoardServer.OnFreePort();
        var s = TestEnv.Settings();
        s.BoardUrl = board.Url + "/";
        s.ShareData = true;
        s.InstallId = "install-" + Guid.NewGuid().ToString("N")[..6];
        var review = new BoardClient.ReviewRequest("vice-port", "Vice Port", "RTX", 4, "world", 30, "1920x1080", ["stutter", "audio"], "abc123");

        // No heartbeat has named the port yet: refused, in the board's own words.
        var early = await BoardClient.ReviewAsync(s, review);
        Assert.False(early.Ok);
        Assert.Contains("No heartbeat has named this port", early.Message);
        Assert.Null(await BoardClient.CountsAsync(s, "vice-port"));

        // The running port rides on the first beat, a few seconds after Start.
        BoardClient.SetPlaying("vice-port", "Vice Port", "NVIDIA");
        BoardClient.Start(s);
        BoardSnapshot? snap = null;
        for (var i = 0; i < 100 && snap?.Playing != 1; i++)
        {
            await Task.Delay(100);
            snap = await BoardClient.BoardAsync(s);
        }
        Assert.NotNull(snap);
        Assert.Equal((1, 1, 1, 0), (snap.Online, snap.Playing, snap.Installs, snap.Reviews));
        Assert.Null(snap.MeanVerdict);
        var port = Assert.Single(snap.Ports);
        Assert.Equal(("vice-port", "Vice Port", "NVIDIA", 1, 1), (port.Id, port.Name, port.Gpu, port.Playing, port.Online));
        Assert.Equal(new BoardClient.PortCounts(1, 1, 0, null), await BoardClient.CountsAsync(s, "vice-port"));

        var sent = await BoardClient.ReviewAsync(s, review);
        Assert.True(sent.Ok, sent.Message);
        Assert.True(sent.NextAllowed > DateTime.UtcNow.AddHours(23));
        var again = await BoardClient.ReviewAsync(s, review with { Verdict = 1 });
        Assert.False(again.Ok);
        Assert.Equal(sent.NextAllowed, again.NextAllowed);
        Assert.StartsWith("This port was already reviewed today. The next one opens", again.Message);

        snap = await BoardClient.BoardAsync(s);
        Assert.Equal((1, 4.0), (snap!.Reviews, snap.MeanVerdict));
        Assert.Equal(new BoardClient.PortCounts(1, 1, 1, 4.0), await BoardClient.CountsAsync(s, "vice-port"));

        // A board that cannot be reached gives no snapshot, and a review says nothing was sent.
        board.Dispose();
        Assert.Null(await BoardClient.BoardAsync(s));
        var offline = await BoardClient.ReviewAsync(s, review);
        Assert.False(offline.Ok);
        Assert.Contains("nothing was sent", offline.Message);

        // A board that takes the review but names no next time: the review still counts as sent.
        using var taking = new HttpListener();
        taking.Prefixes.Add(board.Url + "/");
        taking.Start();
        _ = Task.Run(async () =>
        {
            var ctx = await taking.GetContextAsync();
            ctx.Response.OutputStream.Write("{\"next_allowed\":null}"u8);
            ctx.Response.Close();
        });
        var taken = await BoardClient.ReviewAsync(s, review);
        Assert.True(taken.Ok, taken.Message);
        Assert.Null(taken.NextAllowed);
    }
}
