/*
 * Checks FileOperations against a real folder tree: the library's own recycle bin, restoring,
 * undoing batches, moving folders, verified copies, recovery of prepared moves, registering
 * derived files and recycling reviewed duplicates. Scanned catalogs the library first, because the
 * operations look files up by catalog id. The optional systemRecycle callback receives the paths
 * sent to the system bin, so tests record them instead of using a real one. A Batch passed to
 * several operations lets Undo reverse them together.
 */
namespace MediaManager.Core.Tests;

public class FileOperationsTests
{
    /// <summary>
    /// Scans before constructing, so every file written under library has a catalog row the
    /// operations can find.
    /// </summary>
    private static async Task<FileOperations> Scanned(Workspace w, Action<string>? systemRecycle = null)
    {
        await new LibraryScanner(w.Catalog).ScanAsync(w.Library);
        return new FileOperations(w.Catalog, w.Library, systemRecycle);
    }

    [Fact]
    public async Task RecycleBinKeepsFilesUntilRestoredOrSentToTheSystemBin()
    {
        using var w = new Workspace();
        var recycled = w.Write("library/a.txt", "a");
        var discarded = w.Write("library/b.txt", "b");
        var ops = await Scanned(w);
        long a = w.Entry(recycled).Id, b = w.Entry(discarded).Id;

        ops.Recycle(a, "not wanted");
        ops.Discard(b, "not wanted");
        var inBin = w.Catalog.Get(a)!;
        // Recycle moves the file into the bin under its id padded to ten digits, for example
        // 0000000001_a.txt, so names from different folders cannot clash.
        Assert.Equal((FileStatus.InRecycleBin, Path.Combine(ops.BinDirectory, $"{a:D10}_a.txt")), (inBin.Status, inBin.Path));
        Assert.False(File.Exists(recycled));
        // Discard marks the file as in the bin but leaves it at its own path.
        Assert.Equal((FileStatus.InRecycleBin, discarded), (w.Catalog.Get(b)!.Status, w.Catalog.Get(b)!.Path));
        Assert.Equal(new[] { a, b }.Order(), w.Catalog.BinIdsOlderThan(DateTime.UtcNow.AddMinutes(1)).Order());
        // BinIdsOlderThan compares against when each file entered the bin: both qualify for a
        // cutoff a minute ahead, and neither for one an hour back.
        Assert.Empty(w.Catalog.BinIdsOlderThan(DateTime.UtcNow.AddHours(-1)));

        ops.Restore(a);
        Assert.Equal((FileStatus.Active, recycled), (w.Catalog.Get(a)!.Status, w.Catalog.Get(a)!.Path));
        Assert.True(File.Exists(recycled));

        var sent = new List<string>();
        // Sending to the system bin throws without a systemRecycle callback, and it also throws
        // for a file that is no longer discarded, as with a after its restore.
        Assert.Throws<InvalidOperationException>(() => ops.SendDiscardedToSystemBin(b));
        new FileOperations(w.Catalog, w.Library, sent.Add).SendDiscardedToSystemBin(b);
        Assert.Throws<InvalidOperationException>(() => ops.SendDiscardedToSystemBin(a));
        Assert.Equal([discarded], sent);
        // Once the file has gone to the system bin, its catalog row is deleted.
        Assert.Null(w.Catalog.Get(b));
    }

    [Fact]
    public async Task RestoreTakesAFreeNameWhenTheOriginalIsTaken()
    {
        using var w = new Workspace();
        var path = w.Write("library/a.txt", "first");
        var ops = await Scanned(w);
        var id = w.Entry(path).Id;
        ops.Recycle(id, "test");
        w.Write("library/a.txt", "second");

        ops.Restore(id);

        // The original name is taken, so restore picks a (2).txt and leaves the new a.txt
        // untouched.
        Assert.Equal(Path.Combine(w.Library, "a (2).txt"), w.Catalog.Get(id)!.Path);
        Assert.Equal("second", File.ReadAllText(path));
    }

    [Fact]
    public async Task UndoingAnImportRecyclesItsCopies()
    {
        using var w = new Workspace();
        w.Write("source/a.txt", "a");
        var source = w.Write("source/b.txt", "b");
        var import = await w.Import(w.Options(layout: Layout.Flat));
        var last = w.Catalog.LastUndoableBatch()!;

        var undone = new FileOperations(w.Catalog, w.Library).Undo(last.Id);

        Assert.Equal((import.Batch.Id, 2), (last.Id, last.Count));
        Assert.Equal(new UndoResult(2, 0), undone);
        // Undoing an import recycles its copies, not the source files, and the batch no longer
        // counts as undoable or as the last import.
        Assert.Equal((0L, 2L), (w.Catalog.Count(), w.Catalog.Count(null, FileStatus.InRecycleBin)));
        Assert.True(File.Exists(source));
        Assert.False(File.Exists(Path.Combine(w.Library, "a.txt")));
        Assert.Null(w.Catalog.LastUndoableBatch());
        Assert.Null(w.Catalog.LastImport());
    }

    [Fact]
    public async Task UndoBringsBackWhatAnImportReplacedAndMovedFiles()
    {
        using var w = new Workspace();
        // The same content is already in the library with a newer date, while the incoming copy is
        // older, which makes the import replace it.
        var newer = w.Write("library/notes.txt", "same", new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        var ops = await Scanned(w);
        w.Write("source/notes.txt", "same", new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        var moved = w.Write("source/other.txt", "other");
        var import = await w.Import(w.Options(ImportMode.Move, Layout.Flat));
        Assert.False(File.Exists(moved));

        // Undo reverses all three recorded steps: the newer notes.txt is active again with its
        // content, and the moved file is back at its source path.
        Assert.Equal(new UndoResult(3, 0), ops.Undo(import.Batch.Id));

        Assert.Equal(("same", FileStatus.Active), (File.ReadAllText(newer), w.Entry(newer).Status));
        Assert.True(File.Exists(moved));
        Assert.Equal(moved, w.Catalog.Get(w.Entry(moved).Id)!.Path);
    }

    [Fact]
    public async Task BatchWithSystemRecyclingIsNotUndone()
    {
        using var w = new Workspace();
        var path = w.Write("library/a.txt", "a");
        w.Write("library/b.txt", "b");
        var sent = new List<string>();
        var ops = await Scanned(w, sent.Add);
        var batch = new Batch("Cleaned up");
        ops.Recycle(w.Entry(path).Id, "test", batch: batch);
        // With a systemRecycle callback, Recycle hands a.txt to the system bin. A batch containing
        // such a step is no longer undoable, and Undo undoes nothing, reporting both files in its
        // second count.
        new FileOperations(w.Catalog, w.Library).Discard(w.Entry(Path.Combine(w.Library, "b.txt")).Id, "test", batch: batch);

        Assert.True(w.Catalog.HasSystemRecycling(batch.Id));
        Assert.Null(w.Catalog.LastUndoableBatch());
        Assert.Equal(new UndoResult(0, 2), ops.Undo(batch.Id));
        Assert.Equal([path], sent);
    }

    [Fact]
    public async Task MovingAFolderTakesTheCatalogAlong()
    {
        using var w = new Workspace();
        w.Write("library/Photos/2019/a.txt", "a");
        var ops = await Scanned(w);
        string from = Path.Combine(w.Library, "Photos", "2019"), to = Path.Combine(w.Library, "Photos", "Summer");
        var batch = new Batch("Renamed a folder");

        // Moving a folder rewrites the catalog paths of the files inside it, and undoing the batch
        // moves them back.
        ops.MoveDirectory(from, to, batch);
        Assert.NotNull(w.Catalog.GetByPath(Path.Combine(to, "a.txt")));
        Assert.Equal(new UndoResult(1, 0), ops.Undo(batch.Id));
        Assert.NotNull(w.Catalog.GetByPath(Path.Combine(from, "a.txt")));

        Directory.CreateDirectory(ops.BinDirectory);
        // MoveDirectory refuses to move the library root or the bin, and refuses to move anything
        // into the bin. The source folder stays in place after each refusal.
        Assert.Throws<IOException>(() => ops.MoveDirectory(w.Library, Path.Combine(w.Root, "elsewhere"), null));
        Assert.Throws<IOException>(() => ops.MoveDirectory(ops.BinDirectory, Path.Combine(w.Library, "bin"), null));
        Assert.Throws<IOException>(() => ops.MoveDirectory(from, Path.Combine(ops.BinDirectory, "x"), null));
        Assert.True(File.Exists(Path.Combine(from, "a.txt")));
    }

    [Fact]
    public void MovesAndCopiesAreVerifiedAndLeaveNoPartialFiles()
    {
        using var w = new Workspace();
        var a = w.Write("a.txt", "alpha");
        var b = w.Write("b.txt", "beta");
        var leftover = w.Write("sub/c.txt" + FileOperations.PartialSuffix, "half");

        // A plain move returns null. With forceCopy the file is copied, the hash of the copy is
        // returned and the source is removed.
        Assert.Null(FileOperations.MoveFile(a, Path.Combine(w.Root, "moved", "a.txt")));
        var copied = Path.Combine(w.Root, "copied", "b.txt");
        Assert.Equal(FileHasher.FullHash(b), FileOperations.MoveFile(b, copied, forceCopy: true));
        Assert.Equal(("beta", false), (File.ReadAllText(copied), File.Exists(b)));
        Assert.Equal(FileHasher.FullHash(copied), FileOperations.CopyWithHash(copied, Path.Combine(w.Root, "c.txt")));
        // CopyWithHash will not overwrite an existing target.
        Assert.Throws<IOException>(() => FileOperations.CopyWithHash(copied, Path.Combine(w.Root, "c.txt")));
        // Partial copies are found in subfolders too; the count is the number of leftovers
        // deleted.
        Assert.Equal(1, FileOperations.DeletePartialCopies(w.Root));
        Assert.False(File.Exists(leftover));
    }

    [Fact]
    public async Task PreparedMovesAreRecoveredAfterACrash()
    {
        using var w = new Workspace();
        var from = w.Write("library/a.txt", "a");
        var stays = w.Write("library/b.txt", "b");
        var ops = await Scanned(w);
        var to = Path.Combine(w.Library, "moved.txt");
        var batch = new Batch("Sorted");
        // Two moves are prepared but only the first is carried out, standing in for an interrupted
        // run.
        w.Catalog.PrepareMove(batch, w.Entry(from).Id, from, to, FileHasher.FullHash(from));
        w.Catalog.PrepareMove(batch, w.Entry(stays).Id, stays, to + "2", FileHasher.FullHash(stays));
        File.Move(from, to);

        Assert.Equal(2, w.Catalog.UnresolvedMoves().Count);
        // RecoverPendingMoves returns 1 because only one file actually reached its target, yet it
        // clears both prepared entries. The recovered move stays in its batch, so Undo can move it
        // back.
        Assert.Equal(1, w.Catalog.RecoverPendingMoves());

        Assert.Empty(w.Catalog.UnresolvedMoves());
        Assert.NotNull(w.Catalog.GetByPath(to));
        Assert.Equal(new UndoResult(1, 0), ops.Undo(batch.Id));
        Assert.True(File.Exists(from));
    }

    [Fact]
    public async Task RegisteredFileJoinsTheCatalogAndItsBatch()
    {
        using var w = new Workspace();
        var original = w.Write("library/clip.mov", "video");
        var ops = await Scanned(w);
        var derived = w.Write("library/clip.mp4", "converted");
        var batch = new Batch("Converted");

        // Register catalogs a file made from another one: the .mp4 gets the Video kind, the
        // original's path and its own hash, and undoing the batch deletes it.
        var file = ops.Register(derived, original, batch);

        Assert.Equal((MediaKind.Video, original, FileHasher.FullHash(derived)), (file.Kind, file.OriginalPath, file.FullHash));
        Assert.Equal(file.Id, w.Entry(derived).Id);
        Assert.Equal(new UndoResult(1, 0), ops.Undo(batch.Id));
        Assert.False(File.Exists(derived));
    }

    [Fact]
    public async Task ReviewedCopiesGoOnlyWhileTheirBytesStillMatch()
    {
        using var w = new Workspace();
        var keeper = w.Write("library/keeper.txt", "same");
        var copy = w.Write("library/copy.txt", "same");
        var changed = w.Write("library/changed.txt", "same");
        var ops = await Scanned(w);
        foreach (var path in new[] { keeper, copy, changed }) w.Catalog.SetFullHash(w.Entry(path).Id, FileHasher.FullHash(path));
        var group = new DuplicateGroup(w.Entry(keeper), [w.Entry(copy), w.Entry(changed)]);
        // The rewrite changes the bytes of a duplicate after the group was formed.
        Workspace.Rewrite(changed, "SAME");

        // With similar false, each copy's bytes are checked again: changed.txt no longer matches,
        // so it stays active and its stored hash is cleared. With similar true it is recycled
        // without that check.
        var moved = ops.RecycleReviewedCopies(group, similar: false);

        Assert.Equal([group.Duplicates[0].Id], moved);
        Assert.Equal(FileStatus.InRecycleBin, w.Catalog.Get(moved.Single())!.Status);
        Assert.Equal((FileStatus.Active, null), (w.Entry(changed).Status, w.Entry(changed).FullHash));
        Assert.Equal([group.Duplicates[1].Id], ops.RecycleReviewedCopies(group, similar: true));
    }
}
