using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ViceLauncher.Services
{
    /// <summary>
    /// Remembers how recent failures ended, so the next one can say "seen before" instead
    /// of starting from nothing. Kept small on purpose - a week of outcomes - because
    /// it is a local aide, not an analytics feature.
    /// </summary>
    public static class FailureHistory
    {
        /// <summary>
        /// This lock serialises the read, prune and write cycle between threads of this process.
        /// </summary>
        static readonly object Gate = new();

        static string FilePath => Path.Combine(PathService.LocalRoot, "failures.json");

        /// <summary>Returns a line of context when this failure matches one seen recently, then records it.</summary>
        public static string? Note(int exitCode, string output)
        {
            string signature = Signature(exitCode, output);

            lock (Gate)
            {
                var entries = Read();
                // The previous match is looked up before this failure is added, so a failure never
                // matches itself.
                var previous = entries.Where(e => e.Signature == signature)
                                      .OrderByDescending(e => e.At).FirstOrDefault();

                // Pruning keeps the file to the last seven days.
                entries.RemoveAll(e => (DateTime.UtcNow - e.At).TotalDays > 7);
                entries.Add(new Entry { Signature = signature, At = DateTime.UtcNow });

                // A failed write is ignored. The note is still returned, but this failure will not
                // be found next time.
                try
                {
                    PathService.EnsureLocal();
                    File.WriteAllText(FilePath, JsonSerializer.Serialize(entries));
                }
                catch { }

                if (previous is null) return null;
                double minutes = (DateTime.UtcNow - previous.At).TotalMinutes;
                // Under 90 minutes the note counts whole minutes, at least 1: 20 seconds reads "1
                // minutes ago", and 45.7 minutes reads "45 minutes ago".
                return minutes < 90
                    ? "The same failure happened " + Math.Max(1, (int)minutes) + " minutes ago."
                    : previous.At.ToLocalTime().Date == DateTime.Today
                        ? "The same failure happened earlier today."
                        : "The same failure happened on " + previous.At.ToLocalTime().ToString("dddd d MMMM") + ".";
            }
        }

        // Exit code plus the last non-empty line, so two different crashes in the same
        // game do not read as one.
        static string Signature(int code, string output)
        {
            string line = FailureClassifier.Strip(output ?? "")
                .Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).LastOrDefault() ?? "";
            // The line is cut to 80 characters. A signature looks like "-1073741819|Segfault in
            // render" and uses the signed code, not hex.
            if (line.Length > 80) line = line[..80];
            return code + "|" + line;
        }

        static List<Entry> Read()
        {
            try
            {
                // A missing or unreadable file, or JSON that fails to parse, starts an empty list,
                // and the next write replaces it.
                if (File.Exists(FilePath))
                    return JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(FilePath)) ?? new List<Entry>();
            }
            catch { }
            return new List<Entry>();
        }

        sealed class Entry
        {
            public string Signature { get; set; } = "";
            public DateTime At { get; set; }
        }
    }
}
