using System.Diagnostics.CodeAnalysis;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using Microsoft.Data.Sqlite;
using UglyToad.PdfPig;

namespace MediaManager.Core
{
    /// <summary>
    /// Describes the details of a photo, such as the camera that took it,
    /// its location and its proportion.
    /// </summary>
    public sealed record PhotoDetails(
        string Camera,
        bool IsScreenshot,
        double? Latitude = default,
        double? Longitude = default,
        double? Proportion = default);
}
