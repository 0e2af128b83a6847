namespace MediaManager.Core;

/// <summary>Everything the main grid can filter and order by. One object, not a soup of arguments,
/// because the query text, the kind and the sort must always be read together.</summary>
public sealed record LibraryQuery(MediaKind? Kind = null, FileStatus Status = FileStatus.Active, string? Text = null,
                                  SortOrder Sort = SortOrder.NewestFirst,
                                  string? Camera = null, ShotFilter Shots = ShotFilter.Any,
                                  GroupBy By = GroupBy.None, string? GroupKey = null, GpsFilter Gps = GpsFilter.Any,
                                  JunkFilter Junk = JunkFilter.Hide,
                                  IReadOnlyList<long>? Ranked = null, bool FavoritesOnly = false,
                                  bool LastImportOnly = false,
                                  string? Extension = null, long? MinimumSize = null, long? MaximumSize = null,
                                  DateTime? FromUtc = null, DateTime? BeforeUtc = null,
                                  bool AiOnly = false, bool CodeOnly = false,
                                  FileCategory? Category = null, IReadOnlyList<string>? Cameras = null,
                                  double? Proportion = null, IReadOnlyList<string>? Tags = null)
{
    /// <summary>The sentinel that groups a query's files that have no camera at all.
    /// An id no roll could carry: an identifier cannot begin with a control character.</summary>
    public const string NoCamera = "\u0001none";

    public bool HasText => !string.IsNullOrWhiteSpace(Text);
    public IReadOnlyList<string> Words => (Text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
