using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Linq;

namespace MediaManager.Core;

/// <summary>
/// Brings files off a source (memory card, phone folder, any folder) into the library,
/// filed by the library layout, hashed, and deduplicated.
///
/// Every copy and move is journalled against its batch, so a batch interrupted by a
/// closed window, a failed memory card, or the user hitting cancel can be resumed
/// later under the same batch.
/// </summary>
public sealed class Importer(Catalog catalog,
    Action<string>? systemRecycle = null,
    bool discardInsteadOfRecycle = false)
{
    private readonly Catalog _catalog = catalog;
    private readonly object[] _sizeLocks = Enumerable.Range(0, 512).Select(_ => new object()).ToArray();
    private readonly object _nameLock = new();
    private readonly HashSet<string> _reserved = new(StringComparer.OrdinalIgnoreCase);
    private IProgress<ImportLogEntry>? _log;

    public Task<ImportResult> RunAsync(ImportOptions options, IProgress<ImportProgress>? progress = null, CancellationToken ct = default, IProgress<ImportLogEntry>? log = null)
    {
        _log = log;
        return Task.Run(() => Run(options, progress, ct), ct);
    }

    /// <summary>
    /// Journal for a new batch, kept by the caller (app settings) so an interrupted
    /// batch can later be resumed with <see cref="ImportOptions.Resume"/>.
    /// </summary>
    public static Batch NewBatch(ImportOptions o)
    {
        var device = o.DeviceSource
            ?? Path.GetFileName(o.SourceRoot.TrimEnd('\\', '/'));
        var verb = o.Mode == ImportMode.Copy ? "Copied" : "Moved";
        return new Batch(verb + " files from " + (device.Length > 0 ? device : o.SourceRoot));
    }

    /// <summary>
    /// Checks, from sizes alone, that each library folder the files would fall into,
    /// plus the catalog itself, has the space. A copy writes at most each source's
    /// own length, so the sum is an upper bound; sources whose copy in the resumed
    /// batch is already in place are left out. Same-volume moves and files staged
    /// from a phone write nothing the source did not already occupy.
    /// </summary>
    public void CheckSpace(ImportOptions options, string catalogFolder, bool resuming, CancellationToken ct)
    {
        // One enumeration answers every probe below, rather than one catalog query
        // per file during a walk that already goes file by file to size the writes.
        var landed = resuming && options.Resume is { } resumed
            ? _catalog.PendingJournal(resumed.Id)
                .Where(entry => entry.Op == JournalOp.Copied)
                .ToLookup(entry => entry.FromPath, StringComparer.OrdinalIgnoreCase)
            : null;

        ImportSpace.Volume? source = null;
        if (options.Mode == ImportMode.Move)
        {
            try { source = ImportSpace.ReadVolume(options.SourceRoot); }
            catch (ImportSpaceException) { }
        }

        var byDirectory = new Dictionary<string, ImportSpace.Write>(StringComparer.OrdinalIgnoreCase);
        ulong fileCount = 0;
        foreach (var file in SourceFiles(options))
        {
            ct.ThrowIfCancellationRequested();
            fileCount++;
            if (landed is not null && landed[file.FullName].Any(entry =>
                {
                    var copy = new FileInfo(entry.ToPath);
                    return copy.Exists && copy.Length == file.Length
                                       && copy.LastWriteTimeUtc == file.LastWriteTimeUtc;
                }))
            {
                continue;
            }

            var directory = options.Layout == Layout.Flat
                ? options.LibraryRoot
                : LibraryPaths.TargetDirectory(options.LibraryRoot,
                    Describe(file, options, options.Layout == Layout.ByKindAndYear), options.Layout);
            if (!byDirectory.TryGetValue(directory, out var write))
            {
                write = new ImportSpace.Write(directory, ImportSpace.ReadVolume(directory), 0, 0);
            }

            var sameVolume = options.PendingPhonePrefix is not null
                             || (source is { } v
                                 && StringComparer.OrdinalIgnoreCase.Equals(
                                     v.Id, write.Volume.Id)
                                 && StringComparer.OrdinalIgnoreCase.Equals(
                                     Path.GetPathRoot(file.FullName), Path.GetPathRoot(directory)));
            write.Bytes = checked(write.Bytes
                                  + (sameVolume ? 0UL : checked((ulong)file.Length)));
            write.Files = checked(write.Files + 1);
            byDirectory[directory] = write;
        }

        ct.ThrowIfCancellationRequested();
        var writes = byDirectory.Values.Append(
            ImportSpace.CatalogWrite(catalogFolder, fileCount)).ToArray();
        ImportSpace.EnsureAvailable(writes);
    }

    private ImportResult Run(ImportOptions o, IProgress<ImportProgress>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(o.LibraryRoot);
        var ops = new FileOperations(_catalog, o.LibraryRoot, systemRecycle, discardInsteadOfRecycle);
        var batch = o.Resume ?? NewBatch(o);
        var imported = 0;
        var dups = 0;
        var failed = 0;
        var errors = new List<string>();
        var processed = 0;

        var workers = o.Workers > 0 ? o.Workers : ImportTuning.Recommended(o.SourceRoot, o.LibraryRoot).Workers;
        var source = Partitioner.Create(SourceFiles(o), EnumerablePartitionerOptions.NoBuffering);
        try
        {
            Parallel.ForEach(source, new ParallelOptions { MaxDegreeOfParallelism = workers, CancellationToken = ct }, sourceFile =>
            {
            try
            {
                // Files of one size take turns, so two copies of one file cannot both miss each other.
                Outcome result;
                lock (_sizeLocks[sourceFile.Length % _sizeLocks.Length]) result = ImportOne(sourceFile, o, ops, batch, ct);
                switch (result)
                {
                    case Outcome.Imported: Interlocked.Increment(ref imported); break;
                    case Outcome.Duplicate: Interlocked.Increment(ref dups); break;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw; // user cancelled, no error to report
            }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException
                or NotSupportedException) && !ImportSpace.IsDiskFull(ex))
            {
                Interlocked.Increment(ref failed);
                lock (errors) errors.Add(sourceFile.FullName + ": " + ex.Message);
                _log?.Report(new ImportLogEntry(ImportOutcome.Failed, sourceFile.FullName, ex.Message));
            }

            var done = Interlocked.Increment(ref processed);
            if ((done & 511) == 0)
            {
                progress?.Report(new ImportProgress(done, sourceFile.DirectoryName ?? "", imported, dups, failed));
            }
            });
        }
        catch (AggregateException ex)
        {
            // Files copied ahead of the failure are already in the journal, so the
            // batch can be resumed rather than restarted. A disk-full failure is
            // rethrown in preference to any other, else the first one, with its
            // type and stack trace intact.
            var inner = ex.Flatten().InnerExceptions;
            ExceptionDispatchInfo.Capture(inner.FirstOrDefault(ImportSpace.IsDiskFull) ?? inner[0]).Throw();
        }

        progress?.Report(new ImportProgress(processed, o.SourceRoot, imported, dups, failed));
        return new ImportResult(batch, imported, dups, failed, errors);
    }

    /// <summary>
    /// Picks a destination path that is both free on disk and not already reserved by
    /// an in-flight import, and reserves it. Check and reserve are one locked step, so
    /// two workers racing for Sunset.jpg cannot both get it. The actual copy, hash and
    /// journal write happen outside the lock.
    /// </summary>
    /// <exception cref="IOException">No unused filename is available for the path;
    /// caught by the caller, which reports the import failure.</exception>
    private string ReserveUniquePath(string dir, string name)
    {
        lock (_nameLock)
        {
            var path = LibraryPaths.UniquePath(dir, name, _catalog, _reserved.Contains);
                 _reserved.Add(path);
            return path;
        }
    }

    private void ReleasePath(string path)
    {
        lock (_nameLock) _reserved.Remove(path);
    }

    /// <summary>
    /// Describes a file from the FileInfo already in hand. The capture date is read
    /// from the file only for images, and only when <paramref name="readCapture"/> is set.
    /// </summary>
    private static MediaFile Describe(FileInfo info, ImportOptions o, bool readCapture = true)
    {
        var path = info.FullName;
        var name = o.PendingPhonePrefix is { } prefix
            ? info.Name[prefix.Length..]
            : info.Name;
        var kind = MediaClassifier.Classify(info.Extension);
        return new MediaFile
        {
            Path = path,
            OriginalPath = o.DeviceSource is { } dev
                ? Path.Combine(dev, o.PendingPhonePrefix is null
                    ? Path.GetRelativePath(o.SourceRoot, path)
                    : name)
                : path,
            Name = name,
            Extension = info.Extension,
            Kind = kind,
            Size = info.Length,
            ModifiedUtc = info.LastWriteTimeUtc,
            CreatedUtc = info.CreationTimeUtc,
            CapturedUtc = readCapture && kind == MediaKind.Image ? MetadataReader.ReadCaptured(path) : null,
            ImportedUtc = DateTime.UtcNow,
        };
    }

    /// <summary>
    /// The files of an import, shared by <see cref="CheckSpace"/> and <see cref="Run"/>,
    /// so sizing it up cannot drift from what is imported.
    /// </summary>
    private static IEnumerable<FileInfo> SourceFiles(ImportOptions options)
    {
        var selected = options.SelectedPaths?.ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Phone pull: the selected files were staged in the library root under the
        // pending prefix.
        if (options.PendingPhonePrefix is { } prefix)
        {
            return (selected ?? [])
                .Where(path => LibraryPaths.SamePath(Path.GetDirectoryName(path), options.LibraryRoot)
                               && Path.GetFileName(path).StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                               && File.Exists(path))
                .Select(path => new FileInfo(path));
        }

        return selected is null
            ? FileEnumerator.Enumerate(options.SourceRoot)
                .Where(f => !LibraryPaths.IsUnder(f.FullName, options.LibraryRoot))
            : selected
                .Where(path => LibraryPaths.IsUnder(path, options.SourceRoot)
                               && !LibraryPaths.IsUnder(path, options.LibraryRoot)
                               && !LibraryPaths.IsInternalPath(path)
                               && File.Exists(path))
                .Select(path => new FileInfo(path));
    }

    /// <summary>
    /// Duplicate-checks one file and either handles it as a duplicate or gets it into
    /// the library, recording every step in <paramref name="batch"/>.
    /// </summary>
    private Outcome ImportOne(FileInfo info, ImportOptions o, FileOperations ops, Batch batch,
        CancellationToken ct)
    {
        var incoming = Describe(info, o);

        // A duplicate found is not a dead end: if the incoming file is older than
        // the copy already in the library (its capture date, else its timestamp),
        // it still gets imported and the copy that was there gets recycled.
        string? hash = null;
        var match = FindExistingCopy(incoming, o.LibraryRoot, ref hash, ct);
        if (match is not null)
        {
            if (o.DeviceSource is not null || o.KeepExistingDuplicates
                || incoming.OriginDateUtc >= MetadataReader.EnsureCaptured(_catalog, match).OriginDateUtc)
            {
                HandleIncomingDuplicate(incoming, match, hash, o, ops, batch);
                return Outcome.Duplicate;
            }
        }

        var existing = ImportNew(incoming, hash, o, batch, ct);

        // The incoming file is older than the copy that was here, so it took its
        // place; that copy goes to the recycle bin, recorded as replaced by the
        // file just imported.
        if (match is not null)
        {
            ops.Recycle(match.Id, "duplicate of " + incoming.Name + " (older copy kept)",
                existing, batch);
            _log?.Report(new ImportLogEntry(
                ImportOutcome.Replaced,
                incoming.Path,
                "Older than the copy already in the library, so it replaced " + match.Path
                    + ", which went to the recycle bin"));
        }

        return Outcome.Imported;
    }

    private MediaFile? FindExistingCopy(MediaFile incoming, string libraryRoot,
        ref string? hash, CancellationToken ct)
    {
        if (incoming.Size == 0) return null;

        // Cheap pre-check: with no active file of the same size there is no
        // duplicate, and nothing needs to be hashed.
        if (!_catalog.AnyActiveBySize(incoming.Size)) return null;

        // The hash is the search key. Computed lazily, once, and shared with whoever
        // imports the file below.
        hash ??= FileHasher.FullHash(incoming.Path, ct);

        // A candidate counts only inside the library, outside its internal paths,
        // and never when it is the incoming file itself.
        bool eligible(MediaFile c) => LibraryPaths.IsUnder(c.Path, libraryRoot)
                                      && !LibraryPaths.IsInternalPath(c.Path)
                                      && !LibraryPaths.SamePath(c.Path, incoming.Path);

        // The hash of a candidate whose file on disk still has the incoming size;
        // an unreadable or missing candidate counts as no match.
        string? Fact(MediaFile candidate)
        {
            try
            {
                return new FileInfo(candidate.Path).Length == incoming.Size
                    ? FileHasher.FullHash(candidate.Path, ct)
                    : null;
            }
            catch (Exception x) when (x is IOException or UnauthorizedAccessException) { return null; }
        }

        // Candidates already recorded with the same hash first, confirmed from
        // their bytes on disk.
        foreach (var candidate in _catalog.ActiveBySizeAndHash(incoming.Size, hash))
        {
            if (!eligible(candidate)) continue;
            if (Fact(candidate) == hash) return candidate;
        }

        // Then same-size candidates not hashed yet: each one's hash is learned and
        // stored on the way.
        foreach (var candidate in _catalog.ActiveBySizeUnhashed(incoming.Size))
        {
            if (!eligible(candidate)) continue;
            if (Fact(candidate) is not { } otherHash) continue;
            _catalog.SetFullHash(candidate.Id, otherHash);
            if (otherHash == hash) return candidate with { FullHash = otherHash };
        }
        return null;
    }

    /// <summary>
    /// The incoming file is a content copy of something already in the library and
    /// is counted as a duplicate. Where it was seen is recorded as a source of the
    /// match. A copy leaves the incoming file where it was, except a file staged from
    /// a phone, which is deleted; a move sends it to the recycle bin as a duplicate
    /// of the match. <paramref name="hash"/> is the incoming file's full hash, which
    /// the match was confirmed against.
    /// </summary>
    private void HandleIncomingDuplicate(MediaFile incoming, MediaFile match, string hash,
        ImportOptions o, FileOperations ops, Batch batch)
    {
        // Remember where this image was seen, even though it is as good as already
        // here, so that if this copy ever disappears (card reformatted, drive lost)
        // the user still knows it existed and where.
        _catalog.AddSource(match.Id, incoming.OriginalPath ?? incoming.Path,
            incoming.ModifiedUtc, "duplicate found at import");

        if (o.Mode == ImportMode.Copy)
        {
            // A file staged from a phone under the pending prefix is removed; any
            // other source is left untouched.
            if (o.PendingPhonePrefix != null)
            {
                File.Delete(incoming.Path);
            }

            _log?.Report(new ImportLogEntry(
                ImportOutcome.Duplicate,
                incoming.Path,
                "Same content as " + match.Path + ". Not imported, and left where it was"));
            return;
        }

        // A file already in the catalog is recycled under its own entry; any other
        // gets an entry first.
        var source = _catalog.GetByPath(incoming.Path);
        var sourceId = source?.Id ?? _catalog.Insert(incoming with { FullHash = hash });
        ops.Recycle(sourceId, "duplicate of " + match.Name, match.Id, batch);
        _log?.Report(new ImportLogEntry(
            ImportOutcome.Duplicate,
            incoming.Path,
            "Same content as " + match.Path + ". Moved to the recycle bin instead of the library"));
    }

    /// <summary>
    /// Imports a file that is not a duplicate of anything already here: into its
    /// layout folder, under a name reserved for the duration of the import.
    /// </summary>
    private long ImportNew(MediaFile incoming, string? knownHash, ImportOptions o,
        Batch batch, CancellationToken ct)
    {
        _ = incoming.Path;
        var dir = LibraryPaths.TargetDirectory(o.LibraryRoot, incoming, o.Layout);
        var dst = ReserveUniquePath(dir, incoming.Name);
        try
        {
            return ImportNewAt(incoming, dst, knownHash, o, batch, ct);
        }
        finally
        {
            ReleasePath(dst);
        }
    }

    /// <summary>
    /// Lands the file at an already-reserved destination. A copy is written and hashed
    /// in one pass (a file staged from a phone is hashed and moved into place instead),
    /// gets a new catalog entry and is journalled as copied. A move carries the file's
    /// catalog entry, if it has one, to the new path and is journalled as moved.
    /// </summary>
    private long ImportNewAt(MediaFile incoming, string dst, string? knownHash,
        ImportOptions o, Batch batch, CancellationToken ct)
    {
        var src = incoming.Path;
        var hash = knownHash;
        long id;

        if (o.Mode == ImportMode.Copy)
        {
            if (o.PendingPhonePrefix != null)
            {
                hash ??= FileHasher.FullHash(src, ct);
                File.Move(src, dst);
            }
            else
            {
                hash = FileOperations.CopyWithHash(src, dst, ct);
            }
            id = _catalog.Insert(incoming with { Path = dst, FullHash = hash });
            _catalog.AddJournal(batch, JournalOp.Copied, id, src, dst);
        }
        else
        {
            hash = FileOperations.MoveFile(src, dst, false, ct) ?? hash;
            var existing = _catalog.GetByPath(src);
            if (existing != null)
            {
                id = existing.Id;
                _catalog.UpdatePath(id, dst);
                if (hash != null) _catalog.SetFullHash(id, hash);
                if (incoming.CapturedUtc is { } captured)
                    _catalog.SetCaptured(id, captured);
            }
            else
            {
                id = _catalog.Insert(incoming with { Path = dst, FullHash = hash });
            }
            _catalog.AddJournal(batch, JournalOp.Moved, id, src, dst);
        }
        return id;
    }

    private enum Outcome { Imported, Duplicate }
}
