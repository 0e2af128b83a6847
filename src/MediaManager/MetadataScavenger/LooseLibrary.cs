namespace MediaManager.Core;

/// <summary>A summary of one browse category.</summary>
public sealed record GroupInfo(string Key, string Label, long Count, long Bytes, long CoverId);

/// <summary>A point on the library timeline.</summary>
public sealed record TimelineBucket(int Year, int Month, long Count);
