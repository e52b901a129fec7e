using System.Text.Json;
using ViceLauncher.Model;

namespace ViceLauncher.Services;

/// <summary>
/// Up, down or flat against an earlier day. The cache keeps each port's Percent as last seen on
/// the latest day (Today) and as last seen on the day before that one (Before); a new day moves
/// Today into Before, so every load that day compares against the same numbers.
/// </summary>
public static class DailyTrend
{
    static string CachePath => Path.Combine(PathService.LocalRoot, "cache", "trend.json");

    sealed class Book
    {
        public string Day { get; set; } = "";
        public Dictionary<string, double> Before { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, double> Today { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sets Trend to 1, -1 or 0 on every port; a port not seen on an earlier day is flat. Changes
    /// under a tenth of a point are flat.
    /// </summary>
    public static void Apply(List<Effort> ports)
    {
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        var book = Read();
        if (book.Day != today)
        {
            // The last day seen becomes the day compared against. An empty Today (a first run)
            // keeps the older numbers.
            if (book.Today.Count > 0) book.Before = book.Today;
            book.Today = new(StringComparer.OrdinalIgnoreCase);
            book.Day = today;
        }

        foreach (var p in ports)
        {
            p.Trend = book.Before.TryGetValue(p.Id, out var was) && Math.Abs(p.Percent - was) >= 0.1
                ? Math.Sign(p.Percent - was) : 0;
            book.Today[p.Id] = p.Percent;
        }

        // A failed write only costs the trend next time.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
            File.WriteAllText(CachePath, JsonSerializer.Serialize(book));
        }
        catch { }
    }

    static Book Read()
    {
        try
        {
            if (!File.Exists(CachePath)) return new Book();
            var b = JsonSerializer.Deserialize<Book>(File.ReadAllText(CachePath)) ?? new Book();
            // Ids compare without case, as they do everywhere else.
            b.Before = new(b.Before ?? new(), StringComparer.OrdinalIgnoreCase);
            b.Today = new(b.Today ?? new(), StringComparer.OrdinalIgnoreCase);
            return b;
        }
        catch { return new Book(); }
    }
}
