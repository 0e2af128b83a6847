/*
 * Maps file extensions to media kinds through a case-insensitive dictionary that is built once,
 * when the class is first used. Classify looks an extension up in that dictionary and falls back
 * to Other.
 */
namespace MediaManager.Core;

public static class MediaClassifier
{
    private static readonly Dictionary<string, MediaKind> Map = Build();

    private static Dictionary<string, MediaKind> Build()
    {
        var map = new Dictionary<string, MediaKind>(StringComparer.OrdinalIgnoreCase);

        void Add(MediaKind kind, string exts)
        {
            foreach (var e in exts.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                map["." + e] = kind;
        }

        Add(MediaKind.Image, "jpg jpeg png gif bmp tif tiff webp heic heif avif jxl ico svg psd psb raw cr2 cr3 nef arw dng orf rw2 raf srw pef");
        Add(MediaKind.Video, "mp4 m4v mov avi mkv wmv flv webm mpg mpeg mts m2ts 3gp ogv");
        Add(MediaKind.Audio, "mp3 wav flac aac m4a ogg opus wma aif aiff alac mid midi");
        Add(MediaKind.Document, "pdf doc docx xls xlsx ppt pptx txt rtf odt md epub");

        return map;
    }

    /// <summary>
    /// Case is ignored, so ".JPG" gives Image.
    /// </summary>
    public static MediaKind Classify(string extension) =>
        Map.TryGetValue(extension, out var kind) ? kind : MediaKind.Other;
}
