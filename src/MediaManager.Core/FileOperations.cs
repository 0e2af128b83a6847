using System.IO.Hashing;

namespace MediaManager.Core;

/// <summary>Outcome of <see cref="FileOperations.Undo"/>.</summary>
public sealed record UndoResult(int Undone, int Failed);

/// <summary>
/// The only place that touches files on disk. The core never permanently deletes: a recycled file
/// is moved into the <c>.recycle</c> directory kept inside the library root, its name prefixed
/// with the zero-padded file id so that two files sharing a name cannot collide.
/// </summary>
public sealed class FileOperations
{
	private readonly Catalog _catalog;
	private readonly Action<string>? _systemRecycle;
	private readonly bool _discardInsteadOfRecycle;
	public const string PartialSuffix = ".quarovo-part";

	public FileOperations(Catalog catalog, string libraryRoot,
		Action<string>? systemRecycle = null, bool discardInsteadOfRecycle = false)
	{
		_catalog = catalog;
		LibraryRoot = libraryRoot;
		_systemRecycle = systemRecycle;
		_discardInsteadOfRecycle = discardInsteadOfRecycle;
	}

	/// <summary>The library folder this engine protects.</summary>
	public string LibraryRoot { get; }

	/// <summary>Files moved here keep their identity until the user empties it.</summary>
	public string BinDirectory => Path.Combine(LibraryRoot, ".recycle");

	/// <summary>Marks the file as discarded where it lies, and logs it.</summary>
	public void Discard(long id, string reason, long? keeperId = null, Batch? batch = null)
	{
		var file = _catalog.Get(id) ?? throw new InvalidOperationException($"No file with id {id}.");
		if (file.Status == FileStatus.InRecycleBin) return;

		_catalog.MarkRecycled(id, file.Path, file.Path, reason, keeperId, DateTime.UtcNow);
		if (batch is not null)
			_catalog.AddJournal(batch, JournalOp.Recycled, id, file.Path, file.Path);
	}

	public void SendDiscardedToSystemBin(long id)
	{
		var file = _catalog.Get(id) ?? throw new InvalidOperationException($"No file with id {id}.");
		if (file.Status != FileStatus.InRecycleBin)
			throw new InvalidOperationException("Discard the file first.");
		if (_systemRecycle is null)
			throw new InvalidOperationException("Windows Recycle Bin is unavailable.");
		_systemRecycle(file.Path);
		_catalog.Delete(id);
	}

	/// <summary>Moves the file into the recycle bin and updates the catalog. Never permanently deletes.</summary>
	public void Recycle(long id, string reason, long? keeperId = null, Batch? batch = null)
	{
		var file = _catalog.Get(id) ?? throw new InvalidOperationException($"No file with id {id}.");
		if (file.Status == FileStatus.InRecycleBin) return;

		if (_discardInsteadOfRecycle)
		{
			Discard(id, reason, keeperId, batch);
			return;
		}

		if (_systemRecycle is not null)
		{
			_systemRecycle(file.Path);
			if (batch is not null)
				_catalog.AddJournal(batch, JournalOp.SystemRecycled, 0, file.Path, "");
			_catalog.Delete(id);
			return;
		}
		if (!File.Exists(file.Path))
		{
			_catalog.Delete(id);
			return;
		}

		Directory.CreateDirectory(BinDirectory);
		File.SetAttributes(BinDirectory, File.GetAttributes(BinDirectory) | FileAttributes.Hidden);
		var target = LibraryPaths.UniquePath(BinDirectory, $"{id:D10}_{file.Name}", _catalog);
		FileOperations.MoveFile(file.Path, target);

		_catalog.MarkRecycled(id, target, file.Path, reason, keeperId, DateTime.UtcNow);
		if (batch is not null)
			_catalog.AddJournal(batch, JournalOp.Recycled, id, file.Path, target);
	}

	/// <summary>
	/// Discards or recycles duplicates chosen after review. Returns only copies actually moved;
	/// callers must use that set so copies left in place remain in the review result.
	/// </summary>
	public IReadOnlySet<long> RecycleReviewedCopies(DuplicateGroup group, bool similar,
		CancellationToken ct = default, bool discardOnly = false)
	{
		var moved = new HashSet<long>();
		MediaFile keeper = group.Keeper;
		string? keeperHash;
		try
		{
			if (ct.IsCancellationRequested || !StillAtReviewedPath(keeper)) return moved;
			keeperHash = similar ? null : FileHasher.FullHash(keeper.Path);
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			return moved;
		}

		foreach (var copy in group.Duplicates)
		{
			if (ct.IsCancellationRequested) break;
			try
			{
				if (!StillAtReviewedPath(keeper) || !StillAtReviewedPath(copy)) continue;
				if (!similar && FileHasher.FullHash(copy.Path) != keeperHash)
				{
					// Recorded evidence is invalid when this exact pair changed after fingerprinting.
					_catalog.ClearExactFingerprints(keeper.Id);
					_catalog.ClearExactFingerprints(copy.Id);
					continue;
				}
				if (discardOnly)
					Discard(copy.Id, $"{(similar ? "similar to" : "duplicate of")} {keeper.Name}",
						keeper.Id);
				else
					Recycle(copy.Id, $"{(similar ? "similar to" : "duplicate of")} {keeper.Name}",
						keeper.Id);
				moved.Add(copy.Id);
			}
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
				or InvalidOperationException)
			{
				// Keep the remaining review result authoritative after one copy changes afterwards.
			}
		}

		return moved;
	}

	private bool StillAtReviewedPath(MediaFile snapshot)
	{
		var current = _catalog.Get(snapshot.Id);
		if (current is null || current.Status != FileStatus.Active ||
			!LibraryPaths.SamePath(current.Path, snapshot.Path)) return false;

		var reviewedPath = new FileInfo(snapshot.Path);
		if (reviewedPath.Exists && reviewedPath.Length == snapshot.Size &&
			reviewedPath.LastWriteTimeUtc == snapshot.ModifiedUtc) return true;

		_catalog.ClearExactFingerprints(snapshot.Id);
		return false;
	}

	/// <summary>Restores a recycled file to its original path, or to a free name beside it.</summary>
	public void Restore(long id, Batch? batch = null)
	{
		var file = _catalog.Get(id) ?? throw new InvalidOperationException($"No file with id {id}.");
		if (file.Status != FileStatus.InRecycleBin) return;

		if (LibraryPaths.SamePath(file.Path, file.RecycleFrom ?? file.OriginalPath))
		{
			if (!File.Exists(file.Path))
				throw new FileNotFoundException("The discarded file is unavailable.", file.Path);
			_catalog.MarkRestored(id, file.Path);
			if (batch is not null)
				_catalog.AddJournal(batch, JournalOp.Restored, id, file.Path, file.Path);
			return;
		}

		var original = file.RecycleFrom ?? file.OriginalPath;
		var directory = Path.GetDirectoryName(original)!;
		Directory.CreateDirectory(directory);

		// If the original path was re-used while the file sat in the bin, keep both.
		var target = LibraryPaths.UniquePath(directory, Path.GetFileName(original), _catalog);
		FileOperations.MoveFile(file.Path, target);

		_catalog.MarkRestored(id, target);
		if (batch is not null)
			_catalog.AddJournal(batch, JournalOp.Restored, id, file.Path, target);
	}

	/// <summary>Adds a newly written file -- typically the output of a conversion -- to the catalog.</summary>
	public MediaFile Register(string path, string derivedFromPath, Batch batch)
	{
		var info = new FileInfo(path);
		var file = new MediaFile
		{
			Path = info.FullName,
			OriginalPath = derivedFromPath,
			Name = info.Name,
			Extension = info.Extension,
			Kind = MediaClassifier.Classify(info.Extension),
			Size = info.Length,
			ModifiedUtc = info.LastWriteTimeUtc,
			CreatedUtc = info.CreationTimeUtc,
			ImportedUtc = DateTime.UtcNow,
			PartialHash = FileHasher.PartialHash(info.FullName),
			FullHash = FileHasher.FullHash(info.FullName)
		};
		long id = _catalog.Insert(file);
		_catalog.AddJournal(batch, JournalOp.Copied, id, derivedFromPath, info.FullName);
		return file with { Id = id };
	}

	/// <summary>
	/// Undoes all pending journal entries of a batch, newest first. Useful after a partial or
	/// failed operation. If any entry sent a file to the system Recycle Bin, which cannot be undone
	/// automatically, nothing is undone and every entry counts as failed.
	/// </summary>
	public UndoResult Undo(string batchId, CancellationToken ct = default)
	{
		int undone = 0, failed = 0;
		var pending = _catalog.PendingJournal(batchId);
		if (pending.Any(entry => entry.Op == JournalOp.SystemRecycled))
			return new UndoResult(0, pending.Count);

		foreach (var entry in pending)
		{
			if (ct.IsCancellationRequested) return new UndoResult(undone, pending.Count - undone);
			try
			{
				switch (entry.Op)
				{
					case JournalOp.FolderMoved:
						MoveDirectory(entry.ToPath, entry.FromPath, null);
						break;
					case JournalOp.Moved:
						MediaFile? current = _catalog.Get(entry.FileId);
						if (current is null || current.Status != FileStatus.Active ||
							!LibraryPaths.SamePath(current.Path, entry.ToPath) ||
							!File.Exists(entry.ToPath) || File.Exists(entry.FromPath) ||
							_catalog.GetByPath(entry.FromPath) is not null)
						{
							failed++;
							continue;
						}
						Directory.CreateDirectory(Path.GetDirectoryName(entry.FromPath)!);
						FileOperations.MoveFile(entry.ToPath, entry.FromPath);
						_catalog.UpdatePath(entry.FileId, entry.FromPath);
						break;
					case JournalOp.Copied:
					case JournalOp.Restored:
						if (!AtJournalPath(entry, FileStatus.Active)) { failed++; continue; }
						Recycle(entry.FileId, "action undone");
						break;
					case JournalOp.Recycled:
						if (!AtJournalPath(entry, FileStatus.InRecycleBin)) { failed++; continue; }
						Restore(entry.FileId);
						break;
					default:
						failed++;
						continue;
				}
				_catalog.MarkJournalUndone(entry.Id);
				undone++;
			}
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
				or InvalidOperationException)
			{
				failed++;
			}
		}

		return new UndoResult(undone, failed);
	}

	private bool AtJournalPath(JournalEntry entry, FileStatus status)
	{
		var current = _catalog.Get(entry.FileId);
		return current is not null && current.Status == status &&
			LibraryPaths.SamePath(current.Path, entry.ToPath);
	}

	/// <summary>
	/// Moves a folder inside the library without rewriting or deleting files. If the catalog
	/// cannot be updated, the folder is moved back.
	/// </summary>
	public void MoveDirectory(string from, string to, Batch? batch)
	{
		if (LibraryPaths.SamePath(from, LibraryRoot) || LibraryPaths.IsUnder(LibraryRoot, from) ||
			LibraryPaths.SamePath(from, BinDirectory) || LibraryPaths.IsUnder(from, BinDirectory) ||
			LibraryPaths.SamePath(to, BinDirectory) || LibraryPaths.IsUnder(to, BinDirectory))
			throw new IOException("The library root and its recycle bin are protected.");
		if (File.GetAttributes(from).HasFlag(FileAttributes.ReparsePoint))
			throw new IOException("Linked folders cannot be moved here.");

		var children = new List<MediaFile>();
		long cursor = 0;
		while (true)
		{
			IReadOnlyList<MediaFile> page = _catalog.UnderRoot(from, cursor, 2000);
			if (page.Count == 0) break;
			children.AddRange(page);
			cursor = page[^1].Id;
		}
		if (Directory.Exists(to) || File.Exists(to) || _catalog.UnderRoot(to, 0, 1).Count > 0)
			throw new IOException("The destination already exists: " + to);
		Directory.Move(from, to);
		try
		{
			_catalog.RecordDirectoryMove(batch, from, to, children);
		}
		catch (Exception databaseException)
		{
			try { Directory.Move(to, from); }
			catch (Exception restoreException)
			{
				throw new IOException("The catalog update and rollback failed. " +
					"The folder was moved to " + to + ". " + restoreException.Message,
					databaseException);
			}
			throw new IOException("The catalog update failed. The folder was moved back. " +
				databaseException.Message, databaseException);
		}
	}

	/// <summary>
	/// Moves a file without copying it when that is safe. Within one volume there is no
	/// verification to do: a rename either happened or it did not. Across volumes a missing file is
	/// the dangerous case, so the destination is written, its hash checked against the source, and
	/// only then is the source removed -- an interruption leaves both files intact.
	/// </summary>
	/// <remarks>
	/// Returns the <b>source's</b> hash when it had to copy -- it already read every byte, and a
	/// caller that then re-reads a lot of files to hash them can skip some of that work -- and
	/// <c>null</c> when the paths share a volume and there is nothing to hash.
	/// </remarks>
	public static string? MoveFile(string src, string dst, bool forceCopy = false,
		CancellationToken ct = default)
	{
		ct.ThrowIfCancellationRequested();
		Directory.CreateDirectory(Path.GetDirectoryName(dst)!);

		if (!forceCopy && SameVolume(src, dst))
		{
			File.Move(src, dst);
			return null;
		}

		// Take the source's read lock before the destination appears...
		using var sourceLock = new FileStream(src, FileMode.Open, FileAccess.Read,
			FileShare.Read | FileShare.Delete);

		// ...and copy while it holds, so no writer can change the source meanwhile.
		var sourceHash = CopyWithHash(src, dst, ct);
		string destinationHash;
		try
		{
			destinationHash = FileHasher.FullHash(dst, ct);
			ct.ThrowIfCancellationRequested();
		}
		catch
		{
			// Operation cancellation is an intended rollback.
			File.Delete(dst);
			throw;
		}
		if (destinationHash != sourceHash)
		{
			File.Delete(dst);
			throw new IOException($"Verification failed copying '{src}'; the source was left untouched.");
		}

		File.Delete(src);
		return sourceHash;
	}

	/// <summary>
	/// Copies a file to an exclusive temporary file, hashing the same bytes that are written, then
	/// publishes it under the final name without overwriting an existing file. <c>CreateNew</c>
	/// keeps two concurrent copies from sharing one temporary file.
	/// </summary>
	public static string CopyWithHash(string src, string dst, CancellationToken ct = default)
	{
		ct.ThrowIfCancellationRequested();
		Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
		if (File.Exists(dst)) throw new IOException($"'{dst}' already exists.");

		string partial = dst + PartialSuffix;
		var hash = new XxHash128();
		var buffer = new byte[1024 * 1024];
		bool createdPartial = false;
		try
		{
			using var input = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read, 1,
				FileOptions.SequentialScan);
			using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write,
				FileShare.None, 1, FileOptions.SequentialScan))
			{
				createdPartial = true;
				int read;
				while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
				{
					ct.ThrowIfCancellationRequested();
					hash.Append(buffer.AsSpan(0, read));
					output.Write(buffer, 0, read);
				}
				output.Flush(true);
			}
			File.SetCreationTimeUtc(partial, File.GetCreationTimeUtc(src));
			File.SetLastWriteTimeUtc(partial, File.GetLastWriteTimeUtc(src));
			ct.ThrowIfCancellationRequested();
			File.Move(partial, dst); // Does not overwrite an existing destination.
		}
		catch
		{
			// Cancel and read failures must not leave a partial copy behind.
			if (createdPartial)
			{
				try { File.Delete(partial); }
				catch (IOException) { }
			}
			throw;
		}
		return Convert.ToHexString(hash.GetCurrentHash());
	}

	/// <summary>
	/// Removes crash/cancel leftovers. They use a reserved suffix and are never part of the
	/// files the library keeps.
	/// </summary>
	public static int DeletePartialCopies(string root)
	{
		int deleted = 0;
		if (!Directory.Exists(root)) return 0;
		var enumeration = new EnumerationOptions
		{
			RecurseSubdirectories = true,
			IgnoreInaccessible = true,
			AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint
		};
		foreach (string partial in Directory.EnumerateFiles(root, "*" + PartialSuffix, enumeration))
		{
			try
			{
				File.Delete(partial);
				deleted++;
			}
			catch (IOException) { }
			catch (UnauthorizedAccessException) { }
		}
		return deleted;
	}

	/// <summary>True when the two paths live on the same drive root and volume.</summary>
	private static bool SameVolume(string a, string b)
	{
		if (!LibraryPaths.SamePath(Path.GetPathRoot(Path.GetFullPath(a)),
			Path.GetPathRoot(Path.GetFullPath(b))))
			return false;
		if (!OperatingSystem.IsWindows()) return true;
		try
		{
			string left = ImportSpace.ReadVolume(Path.GetDirectoryName(Path.GetFullPath(a))!).Id;
			string right = ImportSpace.ReadVolume(Path.GetDirectoryName(Path.GetFullPath(b))!).Id;
			return LibraryPaths.SamePath(left, right);
		}
		catch (ImportSpaceException)
		{
			return false;
		}
	}
}
