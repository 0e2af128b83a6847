namespace MediaManager.Core;

/// <summary>
/// Recognises images made by AI image generators from what those tools leave behind: the names
/// they give their exports and the name they stamp where a camera would be.
/// </summary>
public static class AiGeneratedClassifier
{
    /// <summary>Bound in order as <c>$ai0</c>, <c>$ai1</c>, … by callers of <see cref="SqlPredicate"/>.</summary>
    public static readonly string[] Markers =
    [
        "DALL·E", "DALL-E", "Midjourney", "Stable Diffusion", "Firefly", "ChatGPT Image",
        "Gemini_Generated_Image", "ComfyUI", "NovelAI",
    ];

    /// <summary>
    /// SQL predicate, in parentheses: an image whose name or camera contains a marker.
    /// <paramref name="prefix"/> goes before each column name, such as "f." for a table named f.
    /// </summary>
    public static string SqlPredicate(string prefix)
        => $"({prefix}kind=1 AND (" + string.Join(" OR ", Markers.Select((_, i) =>
            $"{prefix}name LIKE $ai{i} OR {prefix}camera LIKE $ai{i}")) + "))";
}
