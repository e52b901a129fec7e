namespace ViceLauncher.Services;

// Builds the prefilled issue URL for one suggestion: the body is clipped,
// the title prefix is never doubled, and version and OS are appended.
public static class Suggestions
{
    public const string Repo = "DaldeRex/ViceLauncher";
    public const string Label = "enhancement";
    public const string TitlePrefix = "[Suggestion] ";
    public const int BodyLimit = 4000;

    public static string Url(string title, string body, string version, string os)
    {
        var b = (body ?? "").Trim();
        // The body is clipped to 4000 characters plus "..." before the footer is added, so the
        // version line always survives.
        if (b.Length > BodyLimit) b = b[..BodyLimit].TrimEnd() + "...";
        var meta = "\n\n---\nViceLauncher " + version + " on " + os;

        var t = (title ?? "").Trim();
        // A typed prefix is removed first, in any case, so "[suggestion] Foo" becomes
        // "[Suggestion] Foo" and not a doubled prefix.
        if (t.StartsWith(TitlePrefix, StringComparison.OrdinalIgnoreCase)) t = t[TitlePrefix.Length..].TrimStart();

        return "https://github.com/" + Repo + "/issues/new?labels=" + Label
             + "&title=" + Uri.EscapeDataString(TitlePrefix + t)
             + "&body=" + Uri.EscapeDataString(b + meta);
    }
}
