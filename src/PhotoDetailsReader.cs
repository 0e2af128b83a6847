using System.Linq;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using ExifDirectory = MetadataExtractor.Formats.Exif.ExifIfd0Directory;
using GpsDirectory = MetadataExtractor.Formats.Exif.GpsDirectory;
using SubIfdDirectory = MetadataExtractor.Formats.Exif.ExifSubIfdDirectory;
using ThumbnailDirectory = MetadataExtractor.Formats.Exif.ExifThumbnailDirectory;

namespace MediaManager.Core;

/// <summary>
/// Reads the details shown for image files from their own embedded metadata.
/// Runs once per image during analysis so catalog queries never touch the files.
/// </summary>
public static class PhotoDetailsReader
{
    public static PhotoDetails Read(string path, string fileName)
    {
        string? make = null, model = null, comment = null;
        var hasTaken = false;
        var rotation = 1;
        int w = 0, h = 0;
        double? lat = null, lon = null;

        try
        {
            foreach (var directory in MetadataExtractor.ImageMetadataReader.ReadMetadata(path))
            {
                switch (directory)
                {
                    case ExifDirectory exif:
                        make ??= exif.GetString(ExifDirectoryBase.TagMake);
                        model ??= exif.GetString(ExifDirectoryBase.TagModel);
                        if (exif.TryGetInt32(ExifDirectoryBase.TagOrientation, out var o)) rotation = o;
                        break;
                    case GpsDirectory gps:
                        var location = gps.GetGeoLocation();
                        if (location is { IsZero: false, Latitude: >= -90 and <= 90, Longitude: >= -180 and <= 180 })
                        {
                            lat = location.Latitude;
                            lon = location.Longitude;
                        }
                        break;
                    case SubIfdDirectory sub:
                        hasTaken |= sub.ContainsTag(ExifDirectoryBase.TagDateTimeOriginal);
                        comment ??= sub.GetDescription(ExifDirectoryBase.TagUserComment);
                        break;
                }

                // The primary image's own dimensions, not those recorded inside a
                // JPEG thumbnail which some readers report from the main directory.
                if (directory is ThumbnailDirectory) continue;
                int dw = 0, dh = 0;
                foreach (var tag in directory.Tags)
                {
                    if (tag.Name is "Image Width" or "Exif Image Width" &&
                        directory.TryGetInt32(tag.Type, out var tw)) dw = tw;
                    else if (tag.Name is "Image Height" or "Exif Image Height" &&
                             directory.TryGetInt32(tag.Type, out var th)) dh = th;
                }
                if (dw > 0 && dh > 0 && (long)dw * dh > (long)w * h) (w, h) = (dw, dh);
            }
        }
        catch (Exception)
        {
            // Unreadable or unmarked images simply carry no details.
        }

        var camera = CleanCamera(make, model);
        // A camera orientation of 5-8 means the sensor's up is the image's side.
        if (rotation is >= 5 and <= 8) (w, h) = (h, w);

        return new PhotoDetails(
            camera,
            IsScreenshot(fileName, camera, comment, hasTaken, w, h),
            lat,
            lon,
            w > 0 && h > 0 ? (double)w / h : 0);
    }

    /// <summary>
    /// A screenshot recorded as such, an OS capture name, or a rightly-sized
    /// unmarked capture from a graphics tool.
    /// </summary>
    private static bool IsScreenshot(string fileName, string? camera, string? comment, bool hasTaken, int w, int h)
    {
        if (!string.IsNullOrEmpty(comment) &&
            comment.Contains("screenshot", StringComparison.OrdinalIgnoreCase)) return true;

        var stem = Path.GetFileNameWithoutExtension(fileName);
        foreach (var prefix in NamePrefixes)
            if (stem.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
        if (stem.Contains("screenshot", StringComparison.OrdinalIgnoreCase)) return true;

        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        var lossless = ext is ".png" or ".bmp" or ".webp";
        if (camera == null && !hasTaken && lossless)
        {
            // A display's exact resolution no camera produces; other sizes fall
            // through to the last test.
            if (w > 0 && h > 0 && ScreenSizes.Contains((Math.Max(w, h), Math.Min(w, h))))
                return true;
            if (stem.StartsWith("capture", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    private static readonly string[] NamePrefixes =
        ["screenshot", "screen shot", "screen_shot", "screen-shot", "screen capture", "screencap", "snip", "snagit"];

    /// <summary>
    /// Common display resolutions, longer side first. No camera produces these resolutions.
    /// </summary>
    private static readonly HashSet<(int, int)> ScreenSizes =
    [
        (1280, 720), (1366, 768), (1440, 900), (1536, 864), (1600, 900), (1680, 1050),
        (1920, 1080), (1920, 1200), (2048, 1152), (2160, 1440), (2256, 1504), (2560, 1080),
        (2560, 1440), (2560, 1600), (2880, 1800), (3000, 2000), (3440, 1440), (3840, 1600),
        (3840, 2160), (5120, 1440), (5120, 2880),
        // Phone and tablet panels.
        (1334, 750), (2208, 1242), (2436, 1125), (1792, 828), (2532, 1170), (2556, 1179),
        (2688, 1242), (2778, 1284), (2796, 1290), (2622, 1206), (2868, 1320), (2340, 1080),
        (2400, 1080), (2640, 1200), (3200, 1440), (3088, 1440), (2280, 1080), (2960, 1440),
        (1600, 720), (1560, 720), (2800, 1260), (2992, 1344),
        (2776, 2064), (2732, 2048), (2388, 1668), (2360, 1640), (2224, 1668), (2160, 1620),
    ];

    /// <summary>
    /// Camera makes are stamped uppercase and with legal suffixes ("MOTOROLA MOBILITY LLC",
    /// "NIKON CORPORATION"); drop the suffixes and raise an all-caps first word to title case.
    /// </summary>
    public static string? CleanCamera(string? make, string? model)
    {
        make = Tidy(make);
        model = Tidy(model);
        if (model == null && make == null) return null;
        if (model == null) return make;
        if (make == null) return model;
        return ToDisplayCase(model.StartsWith(make, StringComparison.OrdinalIgnoreCase)
            ? model
            : make + " " + model);
    }

    private static string? Tidy(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Replace("\0", "").Trim();
        foreach (var suffix in new[]
                 {
                     " CORPORATION", " Corporation", " CORP.", " Co., Ltd.", " CO.,LTD.",
                     " COMPANY", " IMAGING"
                 })
            if (s.EndsWith(suffix, StringComparison.Ordinal))
                s = s[..^suffix.Length].TrimEnd();
        return s.Length > 0 ? s : null;
    }

    private static string ToDisplayCase(string s)
    {
        var word = s.Split(' ')[0];
        if (word.Length > 1 && word == word.ToUpperInvariant() && word.Any(char.IsLetter))
            return char.ToUpperInvariant(word[0]) + word[1..].ToLowerInvariant() + s[word.Length..];
        return s;
    }
}
