namespace MediaManager.Core;

/// <summary>Files that are never part of the library as media: AppleDouble droppings, OS junk,
/// and AAE sidecars.</summary>
public static class JunkFiles
{
    public const string SidecarExtension = ".aae";

    /// <summary>SQL predicate: <c>WHERE ... AND NOT (…)</c>. Keep in sync with IsJunk.</summary>
    public const string Sql = "(substr(name,1,2)='._' OR name='.DS_Store' OR name='Thumbs.db' COLLATE NOCASE OR name='desktop.ini' COLLATE NOCASE OR name LIKE '%.aae' COLLATE NOCASE)";

    public static bool IsSidecar(string name) =>
        name.EndsWith(SidecarExtension, StringComparison.OrdinalIgnoreCase);

    public static bool IsJunk(string name) =>
        name.StartsWith("._", StringComparison.Ordinal)
        || name == ".DS_Store"
        || IsSidecar(name)
        || name.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase)
        || name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase);

    /// <summary>AAE sidecar sitting next to a media file, or null.</summary>
    public static string? SidecarFor(string mediaPath)
    {
        var dir = Path.GetDirectoryName(mediaPath);
        if (dir is null) return null;
        var stem = Path.GetFileNameWithoutExtension(mediaPath);
        var lower = Path.Combine(dir, stem + SidecarExtension);
        if (File.Exists(lower)) return lower;
        // Also accept the upper-case spelling of the extension.
        var upper = Path.Combine(dir, stem + SidecarExtension.ToUpperInvariant());
        return File.Exists(upper) ? upper : null;
    }

    /// <summary>Whether an image or video with the same name stem sits beside this sidecar.</summary>
    public static bool HasOwner(string sidecarPath)
    {
        var dir = Path.GetDirectoryName(sidecarPath);
        if (dir is null) return false;
        var stem = Path.GetFileNameWithoutExtension(sidecarPath);
        try
        {
            foreach (var companion in Directory.EnumerateFiles(dir, stem + ".*"))
            {
                var kind = MediaClassifier.Classify(Path.GetExtension(companion));
                if (kind is MediaKind.Image or MediaKind.Video) return true;
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return false;
    }
}
