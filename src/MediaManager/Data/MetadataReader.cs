using MetadataExtractor;
using MetadataExtractor.Formats.Exif;

namespace MediaManager.Core;

/// <summary>
/// Reads descriptive metadata without a user's involvement: the EXIF capture
/// time of photos (when the photo was taken).
/// </summary>
public static class MetadataReader
{
    /// <summary>
    /// DateTimeOriginal from EXIF, when the camera recorded one. Many photos
    /// carry none (screenshots, edited copies) — callers fall back to filesystem
    /// dates.
    /// </summary>
    public static DateTime? ReadCaptured(string path)
    {
        try
        {
            var directories = ImageMetadataReader.ReadMetadata(path).OfType<ExifSubIfdDirectory>();
            var exif = directories.FirstOrDefault();
            if (exif != null &&
                exif.TryGetDateTime(ExifDirectoryBase.TagDateTimeOriginal, out var original) &&
                original.Year >= 1900 && original <= DateTime.UtcNow.AddDays(1))
            {
                // Camera/EXIF time is naive; it is what the photo was taken,
                // regardless of where the viewer is.
                return DateTime.SpecifyKind(original, DateTimeKind.Utc);
            }
        }
        catch (Exception)
        {
            // Not an image, no EXIF sub-IFD, or an unreadable container — no capture date.
        }

        return null;
    }

    /// <summary>
    /// Fills in a missing EXIF capture date for an image and returns the
    /// up-to-date record. A capture date that is already recorded is left alone.
    /// </summary>
    public static MediaFile EnsureCaptured(Catalog catalog, MediaFile file)
    {
        if (file.Kind != MediaKind.Image || file.CapturedUtc.HasValue)
        {
            return file;
        }

        var captured = ReadCaptured(file.Path);
        if (captured is null)
        {
            return file;
        }

        catalog.SetCaptured(file.Id, captured.Value);
        return file with { CapturedUtc = captured };
    }
}
