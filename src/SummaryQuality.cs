using System.Text.RegularExpressions;

namespace MediaManager.Core;

/// <summary>
/// Checks a local model's summary before it is saved. A small local model can fall
/// into a decoding loop and repeat the same sentence many times; re-reading or
/// exporting that loop is worse than staying on the previous summary.
/// </summary>
public static class SummaryQuality
{
    /// <summary>Returns the summary when it is usable, or throws when it is repetitive.</summary>
    public static string Check(string? output)
    {
        if (string.IsNullOrWhiteSpace(output))
            throw new InvalidDataException("The local model returned an empty summary.");

        var lines = output.Replace("\r\n", "\n").Split('\n');
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var repeatedLines = 0;
        var distinct = new List<string>();
        foreach (var line in lines)
        {
            var key = Normalize(line);
            if (key.Length >= 24 && !seen.Add(key))
            {
                repeatedLines++;
                continue;
            }
            distinct.Add(line.TrimEnd());
        }

        var sentences = new HashSet<string>(StringComparer.Ordinal);
        var repeatedSentences = 0;
        foreach (var sentence in Regex.Split(output, @"(?<=[.!?])\s+", RegexOptions.None,
                     TimeSpan.FromSeconds(1)))
        {
            var key = Normalize(sentence);
            if (key.Length >= 32 && !sentences.Add(key))
                repeatedSentences++;
        }

        if (repeatedLines >= 3 || repeatedSentences >= 3)
        {
            throw new InvalidDataException(
                "The local model repeated itself instead of producing a reliable summary. Try again or choose another installed local model. No summary was saved.");
        }

        return string.Join("\n", distinct).Trim();
    }

    private static string Normalize(string text) =>
        new string(text.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
}
