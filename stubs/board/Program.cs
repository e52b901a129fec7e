// Runs the board stand-in (see BoardServer.cs) on its own: dotnet run --project stubs/board -- --port 5077
namespace BoardStub;

public static class Program
{
    public static void Main(string[] args)
    {
        var at = Array.IndexOf(args, "--port");
        var port = at >= 0 && at + 1 < args.Length && int.TryParse(args[at + 1], out var p) ? p : 5077;
        using var board = new BoardServer(port);
        Console.WriteLine($"Board stand-in on {board.Url}; set the launcher's BoardUrl to it. Ctrl+C stops it.");
        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
    }
}
