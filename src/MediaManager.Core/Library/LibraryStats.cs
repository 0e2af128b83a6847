namespace MediaManager.Core;

/// <summary>How many files in the library are of one kind.</summary>
public sealed record KindStat(MediaKind Kind, long Count, long Bytes);

/// <summary>The library at a glance: active files per kind and in all, how many of them carry an
/// exact fingerprint, the recycle bin, the recorded sources and the range of modified dates.</summary>
public sealed record LibraryStats(IReadOnlyList<KindStat> ByKind, long Total, long TotalBytes, long Fingerprinted,
                                  long BinCount, long BinBytes, long Sources,
                                  DateTime? OldestUtc, DateTime? NewestUtc);
