/*
 * Sorts a file into a category by its extension, falling back to a base category derived from its
 * media kind. Per-category extension sets are inverted once, at type initialization, into a lookup
 * from extension to category. Classify checks that lookup first, and BaseKind maps categories back
 * to media kinds.
 */
namespace MediaManager.Core;

/// <summary>
/// Specialized category registry: Spreadsheet, Presentation, Archive,
/// Application, Code and Book partition what generic media kinds used to call
/// OTHER/DOCUMENT.
/// </summary>
internal static class FileCategories
{
    /// <summary>
    /// Prefixes each space-separated token with a dot, so "xls xlsx" yields ".xls" and ".xlsx",
    /// matched case-insensitively.
    /// </summary>
    private static HashSet<string> Extensions(string values)
        => new(values.Split(' ', StringSplitOptions.None).Select(value => "." + value),
               StringComparer.OrdinalIgnoreCase);

    // Code extensions are sourced from the media capability registry.
    private static readonly Dictionary<FileCategory, IReadOnlySet<string>> Specialized = new()
    {
        [FileCategory.Spreadsheet] = Extensions("xls xlsx xlsm xlsb csv tsv ods numbers"),
        [FileCategory.Presentation] = Extensions("ppt pptx pptm pps ppsx odp key"),
        [FileCategory.Archive] = Extensions("zip rar 7z tar gz tgz bz2 tbz2 xz txz zst cab"),
        [FileCategory.Application] = Extensions("exe msi msix msixbundle appx appxbundle msp apk dmg pkg"),
        [FileCategory.Code] = MediaCapabilities.CodeExtensions,
        [FileCategory.Book] = Extensions("epub mobi azw azw3 fb2 cbz cbr")
    };

    /// <summary>
    /// ToDictionary throws on a duplicate key, so an extension listed under two categories,
    /// including the code set, makes type initialization fail.
    /// </summary>
    private static readonly Dictionary<string, FileCategory> ByExtension =
        Specialized.SelectMany(pair => pair.Value.Select(ext => (ext, pair.Key)))
                   .ToDictionary(pair => pair.ext, pair => pair.Key, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The extension must carry its leading dot: ".XLSX" gives Spreadsheet whatever the kind, while
    /// an unlisted ".png" with kind Image gives Image.
    /// </summary>
    public static FileCategory Classify(MediaKind kind, string extension)
        => ByExtension.TryGetValue(extension, out var category) ? category : kind switch
        {
            MediaKind.Image => FileCategory.Image, MediaKind.Video => FileCategory.Video,
            MediaKind.Audio => FileCategory.Audio, MediaKind.Document => FileCategory.Document, _ => FileCategory.Other
        };

    /// <summary>
    /// Returns false for base categories such as Image, which have no extension set.
    /// </summary>
    public static bool TryGetExtensions(FileCategory category, out IReadOnlySet<string> extensions)
        => Specialized.TryGetValue(category, out extensions!);

    /// <summary>
    /// Yields dotted extensions from every specialized category.
    /// </summary>
    public static IEnumerable<string> SpecializedExtensions => ByExtension.Keys;

    /// <summary>Maps the base categories back to their media kind;
    /// specialized categories map to Other.</summary>
    public static MediaKind BaseKind(FileCategory category) => category switch
    {
        FileCategory.Image => MediaKind.Image, FileCategory.Video => MediaKind.Video,
        FileCategory.Audio => MediaKind.Audio, FileCategory.Document => MediaKind.Document,
        _ => MediaKind.Other
    };
}
