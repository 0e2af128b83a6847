using System.Text;
using System.Text.RegularExpressions;

namespace MediaManager.Core;

/// <summary>
/// CLIP's text tokenizer — byte-level BPE with the CLIP vocabulary — in C#.
/// </summary>
public sealed partial class ClipTokenizer
{
    private const int StartToken = 49406;
    private const int EndToken = 49407;
    private const int MaxTokens = 77;

    private readonly Dictionary<string, int> _vocab;
    private readonly Dictionary<(string, string), int> _ranks = [];
    private readonly Dictionary<int, char> _byteToChar = [];
    private readonly Dictionary<string, string> _cache = [];

    /// <summary>Reads vocab.json and merges.txt, as shipped with the CLIP model.</summary>
    public ClipTokenizer(string vocabJsonPath, string mergesPath)
    {
        _vocab = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(vocabJsonPath))!;
        int rank = 0;
        foreach (string line in File.ReadLines(mergesPath).Skip(1)) // line 0 is the #version header
        {
            string[] parts = line.Split(' ');
            if (parts.Length == 2) _ranks[(parts[0], parts[1])] = rank++;
        }
        // The byte<->unicode table: printable latin-1 ranges stand for
        // themselves, the rest map to 256+n — every byte is a distinct
        // visible character, which is what lets BPE run on UTF-8.
        HashSet<int> printable = [.. Enumerable.Range(33, 94), .. Enumerable.Range(161, 12), .. Enumerable.Range(174, 82)];
        int extra = 0;
        for (int b = 0; b < 256; b++)
            _byteToChar[b] = (char)(printable.Contains(b) ? b : 256 + extra++);
    }

    /// <summary>
    /// Text -> token ids framed by the start and end tokens, at most 77 in
    /// all; anything past the text encoder's context is truncated.
    /// </summary>
    public long[] Encode(string text)
    {
        List<long> ids = [StartToken];
        string cleaned = Regex.Replace(text.Trim().ToLowerInvariant(), @"\s+", " ");
        foreach (Match m in WordPattern().Matches(cleaned))
        {
            string mapped = new([.. Encoding.UTF8.GetBytes(m.Value).Select(b => _byteToChar[b])]);
            foreach (string piece in Bpe(mapped).Split(' '))
                if (_vocab.TryGetValue(piece, out int id)) ids.Add(id);
            if (ids.Count >= MaxTokens - 1) break; // 76 + end token = 77
        }
        if (ids.Count > MaxTokens - 1) ids.RemoveRange(MaxTokens - 1, ids.Count - (MaxTokens - 1));
        ids.Add(EndToken);
        return [.. ids];
    }

    // The word-splitting pattern from CLIP's tokenizer.
    [GeneratedRegex(@"<\|startoftext\|>|<\|endoftext\|>|'s|'t|'re|'ve|'m|'ll|'d|[\p{L}]+|[\p{N}]|[^\s\p{L}\p{N}]+", RegexOptions.IgnoreCase)]
    private static partial Regex WordPattern();

    // The standard greedy merge loop, memoized per word: the lowest-ranked
    // adjacent pair merges first until none remain.
    private string Bpe(string word)
    {
        if (_cache.TryGetValue(word, out string? cached)) return cached;
        List<string> parts = [.. word.Select(c => c.ToString())];
        parts[^1] += "</w>"; // the word boundary mark the vocab strings expect
        while (parts.Count > 1)
        {
            int best = int.MaxValue, at = -1;
            for (int i = 0; i < parts.Count - 1; i++)
                if (_ranks.TryGetValue((parts[i], parts[i + 1]), out int r) && r < best) { best = r; at = i; }
            if (at < 0) break;
            parts[at] += parts[at + 1];
            parts.RemoveAt(at + 1);
        }
        return _cache[word] = string.Join(' ', parts);
    }
}
