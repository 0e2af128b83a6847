namespace MediaManager.Core;

/// <summary>How many files in the library are of one kind.</summary>
public sealed record KindStat(MediaKind Kind, long Count, long Bytes);
