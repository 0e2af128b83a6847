/*
 * Checks library scanning, health checks and catalog backups in a temporary Workspace.
 * LibraryScanner first fills the catalog from the library folder. Later steps change files on disk
 * or in the catalog and check what a rescan, LibraryHealth or CatalogBackups report. The backup
 * tests name files by date, so ordering by name decides which backups are kept and which is found.
 */
namespace MediaManager.Core.Tests;

public class LibraryTests
{
    [Fact]
    public async Task ScanRecordsKindsAndPrunesWhatIsGone()
    {
        using var w = new Workspace();
        var photo = w.Write("library/a.JPG", "a");
        // Kinds come from extensions with case ignored, as a.JPG shows; e.xyz has no known kind
        // and becomes Other.
        foreach (var name in new[] { "b.mp4", "c.flac", "d.pdf", "e.xyz" }) w.Write("library/" + name, name);
        var scanner = new LibraryScanner(w.Catalog);

        Assert.Equal(5, await scanner.ScanAsync(w.Library));
        // Sorted by name the files run a to e, matching the listed kinds.
        Assert.Equal([MediaKind.Image, MediaKind.Video, MediaKind.Audio, MediaKind.Document, MediaKind.Other],
            w.Catalog.Page(new LibraryQuery(Sort: SortOrder.Name), 0, 10).Select(f => f.Kind));

        long photoId = w.Entry(photo).Id, videoId = w.Entry(Path.Combine(w.Library, "b.mp4")).Id;
        w.Catalog.SetFavorite([photoId, videoId], true);
        w.Catalog.SetTags([photoId], ["beach"]);
        w.Catalog.SetOcrText([(photoId, "sign")]);
        // After favourite, tag and OCR text were set, the file is deleted; the rescan drops its
        // entry along with all three.
        File.Delete(photo);
        await scanner.ScanAsync(w.Library);
        Assert.Null(w.Catalog.GetByPath(photo));
        Assert.Equal(4, w.Catalog.Count());
        Assert.Equal((false, 0, (0L, 0L)), (w.Catalog.IsFavorite(photoId), w.Catalog.TagsFor(photoId).Count, w.Catalog.OcrSummary()));

        // Prune keeps only entries whose paths are in the list; leaving out the video removes
        // exactly that entry and clears its favourite.
        Assert.Equal(1, w.Catalog.Prune(Directory.GetFiles(w.Library).Where(p => !p.EndsWith(".mp4")), w.Library));
        Assert.False(w.Catalog.IsFavorite(videoId));
    }

    [Fact]
    public async Task ScanSkipsTheBinPartialCopiesAndPendingPhoneFiles()
    {
        using var w = new Workspace();
        w.Write("library/kept.txt", "k");
        w.Write("library/.recycle/0000000001_old.txt", "r");
        w.Write("library/half.jpg" + FileOperations.PartialSuffix, "p");
        w.Write("library/folder" + FileOperations.PartialSuffix + "/inside.jpg", "p");
        w.Write("library/" + LibraryPaths.PendingPhoneFilePrefix + "IMG_2.jpg", "phone");

        // Only kept.txt counts. The recycle bin, files and folders with the partial suffix, and
        // staged phone files are all passed over.
        Assert.Equal(1, await new LibraryScanner(w.Catalog).ScanAsync(w.Library));
    }

    [Fact]
    public async Task HealthCheckFindsMissingChangedCorruptAndUntrackedFiles()
    {
        using var w = new Workspace();
        var gone = w.Write("library/gone.txt", "gone");
        var changed = w.Write("library/changed.txt", "changed");
        var corrupt = w.Write("library/corrupt.txt", "original");
        w.Write("library/fine.txt", "fine");
        await new LibraryScanner(w.Catalog).ScanAsync(w.Library);
        // Only corrupt.txt gets a stored full hash, which the deep check compares against.
        w.Catalog.SetFullHash(w.Entry(corrupt).Id, FileHasher.FullHash(corrupt));
        File.Delete(gone);
        File.AppendAllText(changed, "!");
        // Same eight-character length and unchanged modified time, so only the deep check, which
        // hashes, can see the new bytes.
        Workspace.Rewrite(corrupt, "bitrot!!");
        w.Write("library/new.txt", "new");
        var health = new LibraryHealth(w.Catalog);

        var quick = await health.VerifyAsync(w.Library, deep: false);
        var deep = await health.VerifyAsync(w.Library, deep: true);

        // Checked counts the four catalog entries, and new.txt, not yet in the catalog, shows up
        // as one untracked file.
        Assert.Equal((4L, "gone.txt", "changed.txt", 0, 1L), (quick.Checked, Assert.Single(quick.Missing).Name,
            Assert.Single(quick.Changed).Name, quick.Corrupt.Count, quick.Untracked));
        Assert.Equal("corrupt.txt", Assert.Single(deep.Corrupt).Name);
        Assert.False(deep.IsHealthy);
        // Of the missing and changed entries only the missing one goes, since changed.txt still
        // exists; three entries remain.
        Assert.Equal(1, health.RemoveMissing(quick.Missing.Concat(quick.Changed)));
        Assert.Equal(3, w.Catalog.Count());
    }

    [Fact]
    public async Task BackupsAreTakenFoundAndRestored()
    {
        using var w = new Workspace();
        // An empty catalog yields no backup.
        Assert.Null(CatalogBackups.Take(w.Catalog, w.Data, "empty"));
        w.Write("library/a.txt", "a");
        await new LibraryScanner(w.Catalog).ScanAsync(w.Library);

        var taken = CatalogBackups.Take(w.Catalog, w.Data, "scan");
        w.Write("library/b.txt", "b");
        await new LibraryScanner(w.Catalog).ScanAsync(w.Library);
        var latest = CatalogBackups.Latest(w.Data)!;
        var catalogPath = Path.Combine(w.Data, "catalog.db");
        // Restoring the newest backup over catalog.db rolls back the second scan, leaving one
        // file.
        CatalogBackups.Restore(latest, catalogPath, w.Data);

        Assert.Equal((taken, 1L), (latest.Path, latest.Files));
        Assert.Equal(1, new Catalog(catalogPath).Count());
        // The catalog that was replaced is kept beside the backups under a replaced- name.
        Assert.Single(Directory.GetFiles(CatalogBackups.Folder(w.Data), "replaced-*-catalog.db"));
    }

    [Fact]
    public async Task BackupsArePrunedAndBadOnesPassedOver()
    {
        using var w = new Workspace();
        w.Write("library/a.txt", "a");
        await new LibraryScanner(w.Catalog).ScanAsync(w.Library);
        var folder = CatalogBackups.Folder(w.Data);
        Directory.CreateDirectory(folder);
        // Seven empty files dated 1 to 7 January 2020, older by name than anything taken today.
        for (var day = 1; day <= 7; day++) File.WriteAllText(Path.Combine(folder, $"catalog-2020010{day}-000000-old.db"), "");
        File.WriteAllText(Path.Combine(folder, $"catalog-{DateTime.Now.AddDays(-1):yyyyMMdd}-000000-bad.db"), "not a database");

        // Taking a backup also prunes to the five newest names, so the four oldest go; the
        // unreadable one counts like any other.
        var taken = CatalogBackups.Take(w.Catalog, w.Data, "job")!;

        Assert.Equal([Path.GetFileName(taken), $"catalog-{DateTime.Now.AddDays(-1):yyyyMMdd}-000000-bad.db",
                "catalog-20200107-000000-old.db", "catalog-20200106-000000-old.db", "catalog-20200105-000000-old.db"],
            Directory.GetFiles(folder).Select(Path.GetFileName).OrderDescending(StringComparer.Ordinal));
        // Renamed to two days ago, the fresh backup is older by name than the bad one, yet Latest
        // skips the bad file and returns it.
        File.Move(taken, Path.Combine(folder, $"catalog-{DateTime.Now.AddDays(-2):yyyyMMdd}-000000-good.db"));
        Assert.EndsWith("-good.db", CatalogBackups.Latest(w.Data)!.Path);
    }
}
