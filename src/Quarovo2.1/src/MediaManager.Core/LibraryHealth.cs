namespace MediaManager.Core;

/// <summary>Progress while a verify walks the catalog. <c>Current</c> is the path under inspection.</summary>
public sealed record HealthProgress(long Checked, long Total, string Current);

/// <summary>
/// Everything the catalog believes and the disk disagrees with.
/// </summary>
public sealed record HealthReport(
    long Checked,
    IReadOnlyList<MediaFile> Missing,
    IReadOnlyList<MediaFile> Changed,
    IReadOnlyList<MediaFile> Corrupt,
    long Untracked,
    bool Deep)
{
    public bool IsHealthy => Missing.Count + Changed.Count + Corrupt.Count == 0 && Untracked == 0;
}

/// <summary>
/// Checks the catalog against the disk:
/// <list type="bullet">
/// <item>a file that is no longer on disk;</item>
/// <item>a file changed in place — size or modified time differ from the catalog's stamp;</item>
/// <item>with <c>Deep</c>, a file whose content no longer matches its stored hash;</item>
/// <item>a file under the root the catalog has no record of.</item>
/// </list>
/// Verifying changes nothing; only <see cref="RemoveMissing"/> drops catalog records.
/// </summary>
public sealed class LibraryHealth
{
    private const int PageSize = 2000;
    private readonly Catalog _catalog;

    public LibraryHealth(Catalog catalog) => _catalog = catalog;

    public Task<HealthReport> VerifyAsync(
        string root,
        bool deep,
        IProgress<HealthProgress>? progress = null,
        CancellationToken ct = default) =>
        Task.Run(() => Verify(root, deep, progress, ct), ct);

    private HealthReport Verify(string root, bool deep, IProgress<HealthProgress>? progress, CancellationToken ct)
    {
        var missing = new List<MediaFile>();
        var changed = new List<MediaFile>();
        var corrupt = new List<MediaFile>();
        var total = _catalog.Count(null, FileStatus.Active);
        long checked_ = 0;

        // Paged by id, so the walk is stable while records change.
        for (long afterId = 0; ; )
        {
            var page = _catalog.ActiveAfter(afterId, PageSize);
            if (page.Count == 0) break;
            foreach (var file in page)
            {
                ct.ThrowIfCancellationRequested();
                afterId = file.Id;
                checked_++;

                var info = new FileInfo(file.Path);

                if (!info.Exists) missing.Add(file);
                else if (info.Length != file.Size ||
                    Math.Abs((info.LastWriteTimeUtc - file.ModifiedUtc).TotalSeconds) > 2)
                    changed.Add(file);
                else if (deep && file.FullHash is { } expected && !TryMatches(file.Path, expected, ct))
                    corrupt.Add(file);

                if (checked_ % 200 == 0) progress?.Report(new(checked_, total, file.Path));
            }
        }

        // Untracked files need a walk of the directory tree itself.
        long untracked = 0;
        foreach (var found in FileEnumerator.Enumerate(root, null))
        {
            ct.ThrowIfCancellationRequested();
            if (!_catalog.HasPath(found.FullName)) untracked++;
        }

        progress?.Report(new(checked_, total, root));
        return new HealthReport(checked_, missing, changed, corrupt, untracked, deep);
    }

    /// <summary>A file that cannot be read is not reported as corrupt.</summary>
    private static bool TryMatches(string path, string expected, CancellationToken ct)
    {
        try { return FileHasher.FullHash(path, ct) == expected; }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return true; }
    }

    /// <summary>
    /// Drops the catalog's record of files confirmed gone, but only while their drive is mounted:
    /// an unplugged drive must not cost the catalog its records. Returns how many were dropped.
    /// </summary>
    public int RemoveMissing(IEnumerable<MediaFile> missing)
    {
        var gone = new List<long>();
        foreach (var reported in missing)
        {
            // The catalog may have changed since the report was made; only act on a record that
            // is still active at the reported path.
            var file = _catalog.Get(reported.Id);
            if (file is null || file.Status != FileStatus.Active ||
                !LibraryPaths.SamePath(file.Path, reported.Path)) continue;

            // The drive must be there, and the file must be reported as not found.
            var driveRoot = Path.GetPathRoot(file.Path);
            if (!Directory.Exists(driveRoot)) continue;
            try { File.GetAttributes(file.Path); }
            catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { gone.Add(file.Id); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        _catalog.DeleteMany(gone);
        return gone.Count;
    }
}
