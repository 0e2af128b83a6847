/*
 * Runs the importer end to end inside a temporary Workspace. Each test lays out source and library
 * files and runs Importer.RunAsync. It then checks the ImportResult counts, where files ended up
 * on disk and what the catalog recorded. Recorder captures log and progress reports so they can be
 * read straight after the await. The space tests call CheckSpace and ImportSpace directly.
 * SmallDisk gives them a really full disk where the process may mount tmpfs; where it cannot,
 * those tests stop early.
 */
using System.Diagnostics;

namespace MediaManager.Core.Tests;

public class ImportTests
{
    /// <summary>
    /// Fixed UTC modified time; a document carrying it is expected under a 2020 year folder when
    /// the layout sorts by year.
    /// </summary>
    private static readonly DateTime Year2020 = new(2020, 5, 1, 0, 0, 0, DateTimeKind.Utc);

    [Fact]
    public async Task ImportCopiesNewFilesAndLeavesDuplicatesInPlace()
    {
        using var w = new Workspace();
        w.Sample("camera.jpg", "source/camera.jpg");
        // Same bytes as the first sample. The test expects this nested copy to be the duplicate,
        // so copy mode leaves it in the source and the catalog records it as an extra source of
        // the imported photo.
        var copy = w.Sample("camera.jpg", "source/sub/copy.jpg");
        w.Write("source/notes.txt", "hello", Year2020);
        var log = new Recorder<ImportLogEntry>();
        var progress = new Recorder<ImportProgress>();

        var result = await new Importer(w.Catalog).RunAsync(w.Options(), progress, default, log);

        // Three files give two imports (the photo and the note), one duplicate and no failures.
        Assert.Equal((2, 1, 0), (result.Imported, result.Duplicates, result.Failed));
        // The photo's year folder is 2019, the capture date PhotoTests reads from this sample's
        // EXIF, while the note lands under the 2020 set by its modified time.
        var photo = w.Entry(Path.Combine(w.Library, "Photos", "2019", "camera.jpg"));
        Assert.True(File.Exists(photo.Path));
        Assert.True(File.Exists(Path.Combine(w.Library, "Documents", "2020", "notes.txt")));
        Assert.True(File.Exists(copy));
        // Only the duplicate produces a log entry; plain imports add none.
        Assert.Equal(ImportOutcome.Duplicate, Assert.Single(log.Items).Outcome);
        Assert.Equal([copy], w.Catalog.Sources(photo.Id));
        // The final progress report counts all three files, the duplicate included.
        Assert.Equal(3, progress.Items[^1].Processed);
        // The last-import query sees the two files added, not the duplicate.
        Assert.Equal(2, w.Catalog.Count(new LibraryQuery(LastImportOnly: true)));
        Assert.Equal(2, w.Catalog.LastImport()!.Count);
    }

    [Fact]
    public async Task MoveTakesFilesAndRecyclesDuplicates()
    {
        using var w = new Workspace();
        var a = w.Sample("camera.jpg", "source/a.jpg");
        var b = w.Sample("camera.jpg", "source/b.jpg");

        var result = await w.Import(w.Options(ImportMode.Move) with { Workers = 1 });

        Assert.Equal((1, 1), (result.Imported, result.Duplicates));
        // Neither source remains: one was moved into the library and the duplicate into the
        // recycle bin.
        Assert.False(File.Exists(a) || File.Exists(b));
        // The duplicate keeps a catalog entry with InRecycleBin status, stored under the library's
        // .recycle folder.
        var recycled = Assert.Single(w.Catalog.Page(0, 10, null, FileStatus.InRecycleBin));
        Assert.StartsWith(Path.Combine(w.Library, ".recycle"), recycled.Path);
        Assert.True(File.Exists(recycled.Path));
    }

    [Theory]
    [InlineData(Layout.Flat, "camera.jpg")]
    [InlineData(Layout.ByKind, "Photos/camera.jpg")]
    [InlineData(Layout.ByKindAndYear, "Photos/2019/camera.jpg")]
    public async Task LayoutPicksTheFolder(Layout layout, string expected)
    {
        using var w = new Workspace();
        w.Sample("camera.jpg", "source/camera.jpg");

        await w.Import(w.Options(layout: layout));

        // Flat puts the file at the library root, ByKind under its kind folder, and ByKindAndYear
        // adds the capture year.
        Assert.True(File.Exists(Path.Combine(w.Library, expected)));
    }

    [Fact]
    public async Task OlderIncomingCopyReplacesTheNewerUnlessExistingAreKept()
    {
        using var w = new Workspace();
        // The library copy is dated 2024 and the incoming copy with identical text 2020, so the
        // incoming one is the older.
        var newer = w.Write("library/notes.txt", "same words", new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        await new LibraryScanner(w.Catalog).ScanAsync(w.Library);
        w.Write("source/notes.txt", "same words", Year2020);

        // With KeepExistingDuplicates the library copy stays and the incoming file only counts as
        // a duplicate; copy mode leaves it in source for the second run.
        var kept = await w.Import(w.Options() with { KeepExistingDuplicates = true });
        Assert.Equal((0, 1), (kept.Imported, kept.Duplicates));

        var log = new Recorder<ImportLogEntry>();
        // Without that option the older incoming file replaces the newer library copy.
        var replaced = await w.Import(w.Options(), log);

        Assert.Equal((1, 0), (replaced.Imported, replaced.Duplicates));
        Assert.Equal(ImportOutcome.Replaced, Assert.Single(log.Items).Outcome);
        // The replaced entry is found through the batch's pending journal, whose Recycled entry
        // names the file sent to the bin.
        Assert.Equal(FileStatus.InRecycleBin, w.Catalog.Get(w.Catalog.PendingJournal(replaced.Batch.Id)
            .Single(e => e.Op == JournalOp.Recycled).FileId)!.Status);
        Assert.False(File.Exists(newer));
        Assert.True(File.Exists(Path.Combine(w.Library, "Documents", "2020", "notes.txt")));
    }

    [Fact]
    public async Task DeviceSourceLabelsTheBatchAndOriginalPaths()
    {
        using var w = new Workspace();
        w.Write("source/DCIM/a.txt", "a");
        var skipped = w.Write("source/DCIM/b.txt", "b");

        // SelectedPaths limits the run to a.txt, and DeviceSource names where the files came from.
        var result = await w.Import(w.Options(layout: Layout.Flat) with
        {
            DeviceSource = "Card A", SelectedPaths = [Path.Combine(w.Source, "DCIM", "a.txt")],
        });

        Assert.Equal("Copied files from Card A", result.Batch.Label);
        // OriginalPath is recorded under the device label, Card A/DCIM/a.txt, not as the full
        // source path.
        Assert.Equal(Path.Combine("Card A", "DCIM", "a.txt"), w.Entry(Path.Combine(w.Library, "a.txt")).OriginalPath);
        Assert.Equal(1, result.Imported);
        Assert.Null(w.Catalog.GetByPath(Path.Combine(w.Library, Path.GetFileName(skipped))));
    }

    [Fact]
    public async Task StagedPhoneFilesLandUnderTheirOwnNames()
    {
        using var w = new Workspace();
        var staged = w.Write("library/.quarovo-phone-IMG_1.txt", "from the phone");
        var options = w.Options(layout: Layout.Flat) with
        {
            SourceRoot = w.Library, PendingPhonePrefix = LibraryPaths.PendingPhoneFilePrefix, SelectedPaths = [staged],
        };

        var result = await w.Import(options);

        Assert.Equal(1, result.Imported);
        // The staged file is consumed even though the options say copy, and the pending prefix is
        // dropped from its stored name.
        Assert.False(File.Exists(staged));
        Assert.Equal("IMG_1.txt", w.Entry(Path.Combine(w.Library, "IMG_1.txt")).Name);
    }

    [Fact]
    public async Task ResumedBatchCarriesOnUnderTheSameId()
    {
        using var w = new Workspace();
        var first = w.Write("source/a.txt", "a");
        w.Write("source/b.txt", "b");
        // The first run imports only a.txt; the resumed run, given that batch and no selection,
        // walks the whole source.
        var started = await w.Import(w.Options() with { SelectedPaths = [first] });

        var resumed = await w.Import(w.Options() with { Resume = started.Batch });

        Assert.Equal(started.Batch, resumed.Batch);
        // a.txt is already in the library and counts as a duplicate, while b.txt is imported.
        Assert.Equal((1, 1), (resumed.Imported, resumed.Duplicates));
        Assert.Equal(2, w.Catalog.PendingJournal(started.Batch.Id).Count);
    }

    [Fact]
    public async Task FailedFileIsCountedAndTheRestGoOn()
    {
        using var w = new Workspace();
        // A plain file named Photos blocks the kind folder, so the photo fails under ByKind while
        // the note under Documents still succeeds.
        w.Write("library/Photos", "a file where the photo folder belongs");
        w.Sample("camera.jpg", "source/camera.jpg");
        w.Write("source/notes.txt", "hello");
        var log = new Recorder<ImportLogEntry>();

        var result = await w.Import(w.Options(layout: Layout.ByKind), log);

        Assert.Equal((1, 1), (result.Imported, result.Failed));
        Assert.Contains("camera.jpg", Assert.Single(result.Errors));
        Assert.Equal(ImportOutcome.Failed, Assert.Single(log.Items).Outcome);
    }

    [Fact]
    public async Task IdenticalFilesImportedAtOnceLandOnce()
    {
        using var w = new Workspace();
        // 4 << 20 is 4,194,304 random bytes, written to eight files that therefore share one
        // content.
        var bytes = new byte[4 << 20];
        Random.Shared.NextBytes(bytes);
        for (var i = 0; i < 8; i++) File.WriteAllBytes(w.Write($"source/{i}.bin", ""), bytes);
        ThreadPool.GetMinThreads(out var workers, out var io);
        ThreadPool.SetMinThreads(Math.Max(workers, 8), io); // all four workers at once, as on a larger machine

        var result = await w.Import(w.Options() with { Workers = 4 });

        // Even with four workers at once, exactly one copy is imported and the other seven count
        // as duplicates.
        Assert.Equal((1, 7), (result.Imported, result.Duplicates));
    }

    [Fact]
    public async Task FullDiskStopsTheImport()
    {
        using var w = new Workspace();
        // Null where mounting is not allowed; the test then ends without checking anything.
        using var disk = SmallDisk.Mount(w.Library);
        if (disk is null) return;
        // Sizes of 40,000, 40,001 and 40,002 bytes keep the zero-filled files distinct, and any
        // two together exceed 65,536 bytes.
        for (var i = 0; i < 3; i++) File.WriteAllBytes(w.Write($"source/{i}.bin", ""), new byte[40_000 + i]);

        // A full disk aborts the whole import with an IOException rather than being counted as one
        // failed file.
        var error = await Assert.ThrowsAnyAsync<IOException>(() => w.Import(w.Options() with { Workers = 1 }));

        Assert.True(ImportSpace.IsDiskFull(error));
    }

    [Fact]
    public void CheckSpacePassesWithRoomAndThrowsWithout()
    {
        using var w = new Workspace();
        w.Write("source/big.bin", new string('x', 100_000));
        var importer = new Importer(w.Catalog);
        importer.CheckSpace(w.Options(), w.Data, false, default);

        using var disk = SmallDisk.Mount(w.Library);
        if (disk is null) return;
        var error = Assert.Throws<ImportSpaceException>(() => importer.CheckSpace(w.Options(), w.Data, false, default));
        // Required covers at least the 100,000-byte source, and Available cannot exceed the
        // mount's 64 KiB.
        Assert.True(error.Required >= 100_000);
        Assert.True(error.Available <= 64 * 1024);
    }

    [Fact]
    public void SpaceIsAddedUpPerVolume()
    {
        var one = new ImportSpace.Volume("/one", 10_000);
        var other = new ImportSpace.Volume("/other", 10_000);
        // Each volume needs 4000 + 4096 = 8,096 of its 10,000 bytes, so this passes.
        ImportSpace.EnsureAvailable([new("a", one, 4000, 1), new("b", other, 4000, 1)]);

        // On one volume the expected total is 4000 + 1000 plus 4096 per entry, 13,192 bytes, over
        // 10,000; the error names the first entry's location.
        var error = Assert.Throws<ImportSpaceException>(() =>
            ImportSpace.EnsureAvailable([new("a", one, 4000, 1), new("b", one, 1000, 1)]));

        Assert.Equal(("a", 4000UL + 1000 + 2 * 4096, 10_000UL), (error.Location, error.Required!.Value, error.Available!.Value));
    }

    [Fact]
    public void DiskFullIsToldFromOtherFailures()
    {
        // On Linux /dev/full fails every write with a no-space error, giving a real disk-full
        // IOException.
        var full = Assert.ThrowsAny<IOException>(() => File.WriteAllBytes("/dev/full", new byte[10]));
        var missing = Assert.ThrowsAny<IOException>(() => File.ReadAllBytes("/nonexistent/file"));

        Assert.True(ImportSpace.IsDiskFull(full));
        Assert.False(ImportSpace.IsDiskFull(missing));
    }
}

/// <summary>A 64 KiB tmpfs mounted over a folder, where the machine allows mounting (as root on Linux).</summary>
internal sealed class SmallDisk : IDisposable
{
    private readonly string _path;
    private SmallDisk(string path) => _path = path;

    /// <summary>
    /// Creates the folder first because mount needs an existing mount point, and returns a handle
    /// only when mount exits with zero.
    /// </summary>
    public static SmallDisk? Mount(string path)
    {
        Directory.CreateDirectory(path);
        return Run("mount", "-t", "tmpfs", "-o", "size=64k", "tmpfs", path) ? new SmallDisk(path) : null;
    }

    /// <summary>
    /// Lazy unmount detaches the tmpfs even while files on it are still open.
    /// </summary>
    public void Dispose() => Run("umount", "-l", _path);

    /// <summary>
    /// Success means a zero exit code; a missing executable throws Win32Exception, which also
    /// counts as failure.
    /// </summary>
    private static bool Run(string file, params string[] args)
    {
        try
        {
            var start = new ProcessStartInfo(file, args) { RedirectStandardError = true };
            using var process = Process.Start(start)!;
            process.WaitForExit();
            return process.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception) { return false; }
    }
}
