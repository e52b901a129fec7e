using System.Net;
using System.Text.Json;
using ViceLauncher.Services;

namespace ViceLauncher.Tests;

public class ReviewTests
{
    /// <summary>
    /// What the review window sends: the request reaches /api/review with its parts, and each of
    /// the board's answers (taken, already reviewed today, refused, unreachable) comes back as a
    /// message with Ok true only for the first.
    /// </summary>
    [Fact]
    public async Task AReviewIsPostedAndEachAnswerOfTheBoardIsToldApart()
    {
        int port;
        using (var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var answers = new Queue<(int Status, string Body)>(new[]
        {
            (200, "{\"next_allowed\":1893456000}"),
            (409, "{\"next_allowed\":1893456000}"),
            (422, "{\"error\":\"unknown port\"}"),
        });
        var posted = new List<(string Path, JsonElement Body)>();
        var server = Task.Run(async () =>
        {
            while (answers.Count > 0)
            {
                var ctx = await listener.GetContextAsync();
                using var reader = new StreamReader(ctx.Request.InputStream);
                posted.Add((ctx.Request.Url!.AbsolutePath, JsonDocument.Parse(await reader.ReadToEndAsync()).RootElement.Clone()));
                var (status, body) = answers.Dequeue();
                ctx.Response.StatusCode = status;
                var bytes = System.Text.Encoding.UTF8.GetBytes(body);
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        });

        var settings = TestEnv.Settings();
        settings.BoardUrl = $"http://127.0.0.1:{port}/";
        var request = new BoardClient.ReviewRequest("victory-nvidia", "Victory", "NVIDIA", 4, "world", 58,
            "1920x1080", new[] { "stutter", "audio" }, "abc1234");

        var taken = await BoardClient.ReviewAsync(settings, request);
        Assert.True(taken.Ok, taken.Message);
        Assert.NotNull(taken.NextAllowed);
        var (path, sent) = posted[0];
        Assert.Equal("/api/review", path);
        Assert.Equal("victory-nvidia", sent.GetProperty("port").GetString());
        Assert.Equal(4, sent.GetProperty("verdict").GetInt32());
        Assert.Equal("world", sent.GetProperty("reached").GetString());
        Assert.Equal(58, sent.GetProperty("fps").GetInt32());
        Assert.Equal("1920x1080", sent.GetProperty("resolution").GetString());
        Assert.Equal("stutter,audio", sent.GetProperty("issues").GetString());
        Assert.Equal("abc1234", sent.GetProperty("build").GetString());
        Assert.False(string.IsNullOrWhiteSpace(sent.GetProperty("install").GetString()));

        var again = await BoardClient.ReviewAsync(settings, request with { Fps = null });
        Assert.False(again.Ok);
        Assert.Contains("already reviewed today", again.Message);
        Assert.Equal(JsonValueKind.Null, posted[1].Body.GetProperty("fps").ValueKind);

        var refused = await BoardClient.ReviewAsync(settings, request);
        Assert.False(refused.Ok);
        Assert.Equal("unknown port", refused.Message);

        await server;
        listener.Stop();
        var offline = await BoardClient.ReviewAsync(settings, request);
        Assert.False(offline.Ok);
        Assert.Contains("nothing was sent", offline.Message);
    }
}
