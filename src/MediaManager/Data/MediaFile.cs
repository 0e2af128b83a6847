namespace MediaManager.Core;

public sealed record MediaFile
{
    public long Id { get; init; }
    public required string Path { get; init; }
    public required string OriginalPath { get; init; }
    public required string Name { get; init; }
    public required string Extension { get; init; }
    public MediaKind Kind { get; init; }
    public long Size { get; init; }
    public DateTime ModifiedUtc { get; init; }
    public DateTime CreatedUtc { get; init; }
    public DateTime? CapturedUtc { get; init; }
    public string? PartialHash { get; init; }
    public string? FullHash { get; init; }
    public DateTime ImportedUtc { get; init; }
    public FileStatus Status { get; init; }
    public DateTime? RecycledUtc { get; init; }
    public string? RecycleFrom { get; init; }
    public string? RecycleReason { get; init; }
    public long? KeeperId { get; init; }
    public string? Camera { get; init; }
    public double? Latitude { get; init; }
    public double? Longitude { get; init; }

    /// <summary>
    /// Best estimate of when the underlying content came into existence: capture
    /// time when one was recorded, otherwise the earlier of the created and
    /// modified filesystem timestamps.
    /// </summary>
    public DateTime OriginDateUtc =>
        CapturedUtc ?? (CreatedUtc < ModifiedUtc ? CreatedUtc : ModifiedUtc);
}
