namespace MediaManager.Core;

/// <summary>One output aspect ratio for the crop tool.</summary>
public sealed record CropFormat(string Label, int AspectWidth, int AspectHeight)
{
    /// <summary>Short stable id for this ratio.</summary>
    public string Tag => $"{AspectWidth}x{AspectHeight}";
}

/// <summary>
/// The crop geometry, at the source's scale, plus the size it is scaled to for delivery.
/// </summary>
public sealed record CropPlan(int X, int Y, int Width, int Height, int OutWidth, int OutHeight);

/// <summary>
/// The numbers are computed here rather than left to the filter because every axis has to be
/// even for H.264 4:2:0. In that format the chroma plane is half of each axis.
/// </summary>
public static class VideoCrop
{
    /// <summary>Cap for the output's short side; cropping never upscales.</summary>
    private const int ShortSide = 1080;

    private static int Even(double v) => Math.Max(2, (int)Math.Floor(v / 2) * 2);

    /// <summary>The offered output ratios.</summary>
    public static readonly IReadOnlyList<CropFormat> Formats =
    [
        new CropFormat("16:9 landscape · YouTube", 16, 9),
        new CropFormat("9:16 vertical · Shorts, Reels, TikTok", 9, 16),
        new CropFormat("1:1 square · Instagram", 1, 1),
        new CropFormat("4:5 portrait · Instagram feed", 4, 5),
    ];

    /// <summary>
    /// The largest crop of <paramref name="format"/> that fits <paramref name="sourceWidth"/>×
    /// <paramref name="sourceHeight"/>. It is placed along the free axis by <paramref name="position"/>
    /// (0…1 of the travel). Output is capped at <see cref="ShortSide"/> on the short axis.
    /// </summary>
    public static CropPlan Compute(int sourceWidth, int sourceHeight, CropFormat format, double position)
    {
        var target = format.AspectWidth / (double)format.AspectHeight;
        var source = sourceWidth / (double)sourceHeight;
        int width, height;
        if (source > target) { height = sourceHeight; width = (int)Math.Round(height * target); }
        else { width = sourceWidth; height = (int)Math.Round(width / target); }
        width = Math.Min(sourceWidth, Even(width));
        height = Math.Min(sourceHeight, Even(height));

        var fraction = Math.Clamp(position, 0, 1);
        var x = (int)Math.Round((sourceWidth - width) * fraction) / 2 * 2;
        var y = (int)Math.Round((sourceHeight - height) * fraction) / 2 * 2;

        // Delivery size: the short axis at 1080, the long axis in proportion, both even
        // and never larger than what the crop already holds.
        var scale = Math.Min(1, ShortSide / (double)Math.Min(width, height));
        return new CropPlan(x, y, width, height, Even(width * scale), Even(height * scale));
    }
}
