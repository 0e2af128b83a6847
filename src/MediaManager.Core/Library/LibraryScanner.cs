namespace MediaManager.Core;

/// <summary>Reports nothing more than a number and a place, so the caller may throttle freely.</summary>
public sealed record ScanProgress(long FilesSeen, string CurrentPath);

/// <summary>Walks a directory and records what it finds. Owns nothing and opens nothing, which is
/// what makes removable drives safe: the database is a record of visits, not a copy of anything.</summary>
public sealed class LibraryScanner
{
    private const int BatchSize = 500;
    private readonly Catalog _catalog;

    public LibraryScanner(Catalog catalog) => _catalog = catalog;

    /// <summary>Files are written in batches of <see cref="BatchSize"/>: one transaction per five hundred
    /// files is invisible next to the scanning.</summary>
    public Task<long> ScanAsync(string root, IProgress<ScanProgress>? progress = null,
                                CancellationToken ct = default)
        => Task.Run(() => Scan(root, progress, ct), ct);

    private long Scan(string root, IProgress<ScanProgress>? progress, CancellationToken ct)
    {
        var batch = new List<MediaFile>(BatchSize);
        var seen = 0L;
        var now = DateTime.UtcNow;
        var pass = now.Ticks;

        foreach (var file in FileEnumerator.Enumerate(root, null))
        {
            ct.ThrowIfCancellationRequested();
            var extension = file.Extension;
            batch.Add(new MediaFile
            {
                Path = file.FullName,
                OriginalPath = file.FullName,
                Name = file.Name,
                Extension = extension,
                Kind = MediaClassifier.Classify(extension),
                Size = file.Length,
                ModifiedUtc = file.LastWriteTimeUtc,
                CreatedUtc = file.CreationTimeUtc,
                ImportedUtc = now,
            });
            seen++;

            if (batch.Count < BatchSize) continue;
            _catalog.Upsert(batch, pass);
            batch.Clear();
            progress?.Report(new ScanProgress(seen, file.FullName));
        }

        if (batch.Count > 0) _catalog.Upsert(batch, pass);
        _catalog.PruneUnseen(root, pass);
        progress?.Report(new ScanProgress(seen, root));
        return seen;
    }
}
