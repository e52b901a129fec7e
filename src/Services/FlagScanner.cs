using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ViceLauncher.Model;

namespace ViceLauncher.Services
{
    /// <summary>
    /// Finds the options a port actually supports, so the Tools window can offer real
    /// choices instead of making someone guess from a README.
    ///
    /// This is an aide, so failure has to be invisible: remote fetch may time out, a README
    /// may describe flags that no longer exist, and a port needs no flags at all. None of
    /// those are errors.
    /// </summary>
    public static class FlagScanner
    {
        /// <summary>Cargo/build tooling that appears around flags and must not become one.</summary>
        static readonly HashSet<string> Ignored = new(StringComparer.OrdinalIgnoreCase)
        {
            "--release", "--locked", "--features", "--workspace", "--bins", "--all",
            "--profile", "--manifest-path", "--target", "--jobs", "--verbose", "--quiet",
            "--version", "--help", "--no-default-features", "--color", "--offline", "--frozen"
        };

        /// <summary>
        /// A flag is two dashes then a letter, not preceded by a word character or a dash. "--map"
        /// matches, while "a--map", "---map" and "--1" do not.
        /// </summary>
        static readonly Regex FlagRx = new(@"(?<![\w-])--[A-Za-z][A-Za-z0-9_-]*", RegexOptions.Compiled);
        /// <summary>
        /// Any line containing one of these is skipped whole. The spaces in "cargo " and " boot "
        /// keep them from matching inside longer words.
        /// </summary>
        static readonly string[] DevTooling = { "python", "cargo ", "npm ", "scripts/", "build_native",
                                                ".venv", "target\\release", "inspect ", " boot ", "pip " };

        /// <summary>Every flag written in a README, with the words that explain it.</summary>
        public static List<FlagOption> FromReadme(string text)
        {
            var result = new List<FlagOption>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || DevTooling.Any(w => line.Contains(w, StringComparison.OrdinalIgnoreCase)))
                    continue;

                foreach (Match m in FlagRx.Matches(line))
                {
                    string key = m.Value;
                    if (Ignored.Contains(key) || seen.Contains(key)) continue;
                    // At most 16 flags are kept. The break leaves only this line's loop, and every
                    // later match breaks again at once.
                    if (result.Count >= 16) break;

                    // A flag mentioned in passing deep in a sentence is generic docs.
                    var before = line[..m.Index];
                    // Only markdown prefixes may come before the flag: "- `--fullscreen`
                    // starts..." passes, "Run with --fullscreen" does not.
                    if (!Regex.IsMatch(before, @"^[\s\|\-\*`#>\(\[]*$")) continue;
                    // Marked seen only once it is kept, so a mention in passing leaves room for the
                    // flag's own entry further on.
                    seen.Add(key);

                    var after = line[(m.Index + m.Length)..];
                    result.Add(new FlagOption
                    {
                        Key = key,
                        Label = key,
                        Desc = Clean(after),
                        Kind = TakesValue(after) ? FlagKind.Value : FlagKind.Switch,
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// The first set that names a key wins, so a manifest flag beats a README line
        /// with the same key.
        /// </summary>
        public static List<FlagOption> Merge(params IEnumerable<FlagOption>[] sets)
        {
            var result = new List<FlagOption>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var set in sets)
                foreach (var f in set)
                {
                    // Keys compare ignoring case, so "--Map" after "--map" is dropped. Blank keys
                    // never enter the result.
                    if (string.IsNullOrWhiteSpace(f.Key) || !seen.Add(f.Key)) continue;
                    result.Add(f);
                }
            return result;
        }

        /// <summary>Fetch the port's README so its own documented flags can be found.</summary>
        public static async Task<string?> FetchReadmeAsync(Recipe recipe, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(recipe.Repo)) return null;

            string url = recipe.ReadmeUrl;
            // Any failure, including the 15-second timeout and cancellation, returns null instead
            // of throwing.
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                http.DefaultRequestHeaders.UserAgent.ParseAdd("ViceLauncher/1.5");
                string text = await http.GetStringAsync(url, ct);
                // The README is capped at 200,000 characters before scanning.
                return text.Length > 200_000 ? text[..200_000] : text;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// All flags for a recipe: the manifest's own first, then the README's when one
        /// was fetched.
        /// </summary>
        public static List<FlagOption> Scan(Recipe recipe, string? readmeText)
        {
            // Manifest flags go first so that Merge keeps them over README lines with the same
            // key.
            var sets = new List<IEnumerable<FlagOption>> { recipe.Flags };
            if (!string.IsNullOrWhiteSpace(readmeText))
                sets.Add(FromReadme(readmeText));
            return Merge(sets.ToArray());
        }

        static bool TakesValue(string after)
        {
            var t = after.TrimStart();
            if (t.StartsWith("<") || t.StartsWith("(")) return true;               // --map <PATH>
            // A value needs whitespace, then an upper-case word of three or more letters or
            // underscores. " FILE" and " LOG_DIR" take a value; " ID" and " 60" do not.
            return Regex.IsMatch(after, @"^\s+[A-Z][A-Z_]{2,}");                   // --map PATH
        }

        static string Clean(string line)
        {
            // Badges go first, or the link rule would leave their "!alt" behind.
            var s = Regex.Replace(line, @"!\[[^\]]*\]\([^)]*\)", "");                  // badges
            // Link text survives and the address is dropped.
            s = Regex.Replace(s, @"\[([^\]]*)\]\([^)]*\)", "$1");                      // [text](url) -> text
            // Pipes become spaces so table cells read as separate words.
            s = s.Replace("**", "").Replace("__", "").Replace("`", "").Replace("|", " ");
            s = Regex.Replace(s, @"^[\-\*\d\.\)>\s]+", "");                          // list markers
            s = Regex.Replace(s, @"\s+", " ").Trim();
            return Truncate(s, 130);
        }

        /// <summary>
        /// The result never exceeds max: the first max-1 characters, trailing spaces trimmed, plus
        /// one ellipsis. max must be at least 1.
        /// </summary>
        static string Truncate(string s, int max)
            => s.Length <= max ? s : s[..(max - 1)].TrimEnd() + "…";
    }
}
