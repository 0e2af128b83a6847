namespace MediaManager.Core;

/// <summary>
/// Where files live and how new locations are chosen.
/// </summary>
public static class LibraryPaths
{
    public const string BinFolderName = ".recycle";
    public const string PendingPhoneFilePrefix = ".quarovo-phone-";

    /// <summary>
    /// Everything a library operation must leave out of its plan: partial copies, the recycle
    /// bin at any depth, and pending phone files.
    /// </summary>
    public static bool IsInternalPath(string path) =>
        path.EndsWith(".quarovo-part", StringComparison.OrdinalIgnoreCase)
        || path.Contains(".quarovo-part" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
        || path.Contains(Path.DirectorySeparatorChar + BinFolderName + Path.DirectorySeparatorChar,
                         StringComparison.OrdinalIgnoreCase)
        || Path.GetFileName(path).StartsWith(PendingPhoneFilePrefix, StringComparison.OrdinalIgnoreCase);

    public static string KindFolder(MediaKind kind) => kind switch
    {
        MediaKind.Image => "Photos",
        MediaKind.Video => "Videos",
        MediaKind.Audio => "Audio",
        MediaKind.Document => "Documents",
        _ => "Other",
    };

    /// <summary>
    /// The folder a file belongs in: its kind folder, the root itself for a flat layout, or
    /// otherwise a year folder under its kind folder.
    /// </summary>
    public static string TargetDirectory(string root, MediaFile file, Layout layout) => layout switch
    {
        Layout.ByKind => Path.Combine(root, KindFolder(file.Kind)),
        Layout.Flat => root,
        _ => Path.Combine(root, KindFolder(file.Kind),
                          file.OriginDateUtc.Year.ToString("D4")),
    };

    /// <summary>
    /// A name nothing else is using — not on disk, not at another library location in the
    /// catalog, and not among the paths this plan has already been handed.
    /// </summary>
    /// <remarks>
    /// <paramref name="alsoTaken"/> lets a caller reserve paths that are not on disk yet, such as
    /// those already handed out by the same plan.
    /// </remarks>
    public static string UniquePath(string dir, string fileName, Catalog catalog, Func<string, bool>? alsoTaken = null)
    {
        var path = Path.Combine(dir, fileName);
        if (!Taken(path, catalog, alsoTaken)) return path;
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName);
        for (var n = 2; ; n++)
        {
            path = Path.Combine(dir, $"{stem} ({n}){ext}");
            if (!Taken(path, catalog, alsoTaken)) return path;
        }
    }

    private static bool Taken(string path, Catalog catalog, Func<string, bool>? alsoTaken = null) =>
        (alsoTaken is not null && alsoTaken(path)) || File.Exists(path) || Directory.Exists(path)
            || catalog.GetByPath(path) is not null;

    /// <summary>Whether <paramref name="path"/> is inside the directory <paramref name="root"/>.</summary>
    public static bool IsUnder(string path, string root)
    {
        var normalized = root.TrimEnd('\\', '/')
                         + Path.DirectorySeparatorChar;
        return path.StartsWith(normalized, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether two paths name the same location, compared case-insensitively and ignoring a
    /// trailing separator.
    /// </summary>
    public static bool SamePath(string? a, string? b) =>
        string.Equals(a?.TrimEnd('\\', '/'),
                      b?.TrimEnd('\\', '/'),
                      StringComparison.OrdinalIgnoreCase);
}
