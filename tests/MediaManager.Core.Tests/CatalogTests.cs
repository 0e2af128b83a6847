/*
 * Checks the catalog against a sample library built by the test workspace: storage and schema
 * migration, paging and sorting, the filters a LibraryQuery combines, summaries and statistics,
 * favourites and tags, recognised text and embeddings. Each test builds its own Workspace and
 * disposes it at the end. Most start from SampleLibrary, whose result is keyed by file name, so
 * the expected lists encode that sample's sizes, dates and photo details. Filter tests compare
 * name sets through Names, while the sort and ranking tests read Page directly to keep the
 * catalog's order.
 */
using Microsoft.Data.Sqlite;

namespace MediaManager.Core.Tests;

public class CatalogTests
{
    /// <summary>
    /// Takes up to 100 matches, more than the sample holds, and orders them ignoring case, so
    /// main.cs comes before Midjourney_cat.png and the result does not depend on the query's sort.
    /// </summary>
    private static string[] Names(Catalog catalog, LibraryQuery query)
        => [.. catalog.Page(query, 0, 100).Select(f => f.Name).Order(StringComparer.OrdinalIgnoreCase)];

    [Fact]
    public async Task NewCatalogStoresMetaCompactsAndBacksUp()
    {
        using var w = new Workspace();
        var files = await w.SampleLibrary();
        w.Catalog.SetMeta("theme", "dark");
        w.Catalog.SetMeta("gone", "x");
        // Setting a meta value to null removes it, which the reopened copy confirms by reporting
        // null.
        w.Catalog.SetMeta("gone", null);
        w.Catalog.Compact();

        // Every assertion reads through a second Catalog opened on the backup, so meta values and
        // photo details have to survive both Compact and BackupTo.
        var copy = Path.Combine(w.Root, "copy.db");
        w.Catalog.BackupTo(copy);
        var reopened = new Catalog(copy);

        Assert.Equal("dark", reopened.GetMeta("theme"));
        Assert.Null(reopened.GetMeta("gone"));
        Assert.Equal("Nikon D750", reopened.Get(files["camera.jpg"].Id)!.Camera);
    }

    [Fact]
    public void OlderCatalogIsMigrated()
    {
        using var w = new Workspace();
        var path = Path.Combine(w.Root, "old.db");
        // Pooling is off so that no pooled connection keeps the file open after this block, and
        // Catalog opens the old schema fresh.
        using (var c = new SqliteConnection($"Data Source={path};Pooling=False"))
        {
            c.Open();
            using var cmd = c.CreateCommand();
            // A files table with no camera, location or dhash columns, marked user_version 3,
            // holding one row with id 7 and full hash H, so the test can check that migration
            // keeps existing rows.
            cmd.CommandText = """
CREATE TABLE files (id INTEGER PRIMARY KEY, path TEXT NOT NULL UNIQUE COLLATE NOCASE, original_path TEXT NOT NULL,
    name TEXT NOT NULL, ext TEXT NOT NULL, kind INTEGER NOT NULL, size INTEGER NOT NULL, modified INTEGER NOT NULL,
    created INTEGER NOT NULL, captured INTEGER, partial_hash TEXT, full_hash TEXT, imported INTEGER NOT NULL,
    status INTEGER NOT NULL DEFAULT 0);
INSERT INTO files VALUES (7, '/photos/a.jpg', '/photos/a.jpg', 'a.jpg', '.jpg', 1, 10, 1, 1, NULL, NULL, 'H', 1, 0);
PRAGMA user_version=3;
""";
            cmd.ExecuteNonQuery();
        }

        var catalog = new Catalog(path);
        // Writing photo details and a dhash for row 7 only works if opening the catalog added the
        // newer columns; the fourth tuple element is read back as latitude 1.5.
        catalog.SetDetails([(7L, "Canon EOS R", false, 1.5, 2.5)]);
        catalog.SetDHash(7, 42);

        var file = catalog.Get(7)!;
        Assert.Equal(("Canon EOS R", 1.5, "H"), (file.Camera, file.Latitude, file.FullHash));
        Assert.Equal(42UL, Assert.Single(catalog.DHashes()).Dhash);
        // The camera filter finds the migrated row, so the query layer sees the new column as
        // well.
        Assert.Equal(1, catalog.Count(new LibraryQuery(Camera: "Canon EOS R")));
    }

    [Fact]
    public async Task GridPagesCountsAndLocatesFiles()
    {
        using var w = new Workspace();
        var files = await w.SampleLibrary();
        var query = new LibraryQuery();

        // In newest-first order the sample reads main.cs, budget.csv, Midjourney_cat.png,
        // screen.png, camera.jpg, report.pdf. The expected page is the second and third of these,
        // so the second argument to Page counts files skipped, not pages.
        var page = w.Catalog.Page(query, 1, 2);

        Assert.Equal(6, w.Catalog.Count(query));
        Assert.Equal(["budget.csv", "Midjourney_cat.png"], page.Select(f => f.Name));
        // PositionOf gives the zero-based index under the same query, here the last of six. The
        // junk file ._camera.jpg is hidden by the default query, so it yields -1.
        Assert.Equal(5, w.Catalog.PositionOf(query, files["report.pdf"].Id));
        Assert.Equal(-1, w.Catalog.PositionOf(query, files["._camera.jpg"].Id));
    }

    [Fact]
    public async Task SortsOrderTheGrid()
    {
        using var w = new Workspace();
        await w.SampleLibrary();
        string[] Sorted(SortOrder sort) => [.. w.Catalog.Page(new LibraryQuery(Sort: sort), 0, 100).Select(f => f.Name)];

        // Name order ignores case, and oldest first is the exact reverse of newest first for this
        // sample.
        Assert.Equal(["main.cs", "budget.csv", "Midjourney_cat.png", "screen.png", "camera.jpg", "report.pdf"], Sorted(SortOrder.NewestFirst));
        Assert.Equal(["report.pdf", "camera.jpg", "screen.png", "Midjourney_cat.png", "budget.csv", "main.cs"], Sorted(SortOrder.OldestFirst));
        Assert.Equal(["budget.csv", "camera.jpg", "main.cs", "Midjourney_cat.png", "report.pdf", "screen.png"], Sorted(SortOrder.Name));
        Assert.Equal(["screen.png", "camera.jpg", "Midjourney_cat.png", "report.pdf", "budget.csv", "main.cs"], Sorted(SortOrder.LargestFirst));
    }

    [Fact]
    public async Task FileFiltersNarrowTheGrid()
    {
        using var w = new Workspace();
        await w.SampleLibrary();
        var c = w.Catalog;
        string[] images = ["camera.jpg", "Midjourney_cat.png", "screen.png"];

        Assert.Equal(images, Names(c, new LibraryQuery(Kind: MediaKind.Image)));
        Assert.Equal(["report.pdf"], Names(c, new LibraryQuery(Text: "REPORT")));
        // A two-word text, Code main, still narrows the grid to main.cs alone, and REPORT above
        // shows that text matching ignores case.
        Assert.Equal(["main.cs"], Names(c, new LibraryQuery(Text: "Code main")));
        Assert.Equal(["budget.csv"], Names(c, new LibraryQuery(Extension: ".CSV")));
        // The range 901 to 3348 bytes is set around the sample's sizes so that only camera.jpg
        // falls inside it.
        Assert.Equal(["camera.jpg"], Names(c, new LibraryQuery(MinimumSize: 901, MaximumSize: 3348)));
        Assert.Equal(["Midjourney_cat.png", "screen.png"], Names(c, new LibraryQuery(
            FromUtc: new DateTime(2021, 6, 1, 12, 0, 0, DateTimeKind.Utc), BeforeUtc: new DateTime(2023, 1, 1, 0, 0, 0, DateTimeKind.Utc))));
        // Categories follow the extension lists: .csv is a spreadsheet and .cs is code. Other is
        // empty because every visible sample file falls into a named category.
        Assert.Equal(["budget.csv"], Names(c, new LibraryQuery(Category: FileCategory.Spreadsheet)));
        Assert.Equal(["main.cs"], Names(c, new LibraryQuery(Category: FileCategory.Code)));
        Assert.Equal(images, Names(c, new LibraryQuery(Category: FileCategory.Image)));
        Assert.Empty(Names(c, new LibraryQuery(Category: FileCategory.Other)));
        Assert.Equal(["main.cs"], Names(c, new LibraryQuery(CodeOnly: true)));
        // AiOnly finds the image whose name contains the Midjourney marker.
        Assert.Equal(["Midjourney_cat.png"], Names(c, new LibraryQuery(AiOnly: true)));
    }

    [Fact]
    public async Task PhotoFiltersNarrowTheGrid()
    {
        using var w = new Workspace();
        await w.SampleLibrary();
        var c = w.Catalog;

        Assert.Equal(["camera.jpg"], Names(c, new LibraryQuery(Camera: "Nikon D750")));
        // NoCamera stands for images with no camera recorded. In a Cameras list it combines with
        // real names, so both sets are returned together.
        Assert.Equal(["Midjourney_cat.png", "screen.png"], Names(c, new LibraryQuery(Camera: LibraryQuery.NoCamera)));
        Assert.Equal(["camera.jpg"], Names(c, new LibraryQuery(Cameras: ["Nikon D750"])));
        Assert.Equal(["camera.jpg", "Midjourney_cat.png", "screen.png"],
            Names(c, new LibraryQuery(Cameras: ["Nikon D750", LibraryQuery.NoCamera])));
        Assert.Equal(["screen.png"], Names(c, new LibraryQuery(Shots: ShotFilter.OnlyScreenshots)));
        // HideScreenshots is combined with Kind here, so it removes screen.png from the images
        // only.
        Assert.Equal(["camera.jpg", "Midjourney_cat.png"], Names(c, new LibraryQuery(Kind: MediaKind.Image, Shots: ShotFilter.HideScreenshots)));
        Assert.Equal(["camera.jpg"], Names(c, new LibraryQuery(Gps: GpsFilter.HasLocation)));
        Assert.Equal(["Midjourney_cat.png", "screen.png"], Names(c, new LibraryQuery(Gps: GpsFilter.NoLocation)));
        // Proportion picks images by aspect ratio: screen.png is 16:9 and camera.jpg is 4:3.
        Assert.Equal(["screen.png"], Names(c, new LibraryQuery(Proportion: 16 / 9.0)));
        Assert.Equal(["camera.jpg"], Names(c, new LibraryQuery(Proportion: 4 / 3.0)));
    }

    [Fact]
    public async Task SelectionFiltersNarrowTheGrid()
    {
        using var w = new Workspace();
        var files = await w.SampleLibrary();
        var c = w.Catalog;
        c.SetFavorite([files["report.pdf"].Id], true);
        c.SetTags([files["main.cs"].Id, files["budget.csv"].Id], ["work"]);

        Assert.Equal(["._camera.jpg", "IMG_1.AAE"], Names(c, new LibraryQuery(Junk: JunkFilter.Only)));
        // Showing junk brings the count from 6 to 8, adding the two junk files listed above.
        Assert.Equal(8, c.Count(new LibraryQuery(Junk: JunkFilter.Show)));
        Assert.Equal(["report.pdf"], Names(c, new LibraryQuery(FavoritesOnly: true)));
        // Tag filters ignore case: WORK finds files tagged work.
        Assert.Equal(["budget.csv", "main.cs"], Names(c, new LibraryQuery(Tags: ["WORK"])));
        // Ranked keeps the order of the ids given, so report.pdf comes before camera.jpg even
        // though newest first would put camera.jpg first. An empty Ranked list returns nothing
        // rather than lifting the filter.
        Assert.Equal(["report.pdf", "camera.jpg"], c.Page(new LibraryQuery(
            Ranked: [files["report.pdf"].Id, files["camera.jpg"].Id]), 0, 10).Select(f => f.Name));
        Assert.Empty(Names(c, new LibraryQuery(Ranked: [])));
        // GroupKey takes the same string keys that Groups returns: 4 is the Documents key for
        // media type, a year, or rounded coordinates for a place.
        Assert.Equal(["report.pdf"], Names(c, new LibraryQuery(By: GroupBy.MediaType, GroupKey: "4")));
        Assert.Equal(["budget.csv"], Names(c, new LibraryQuery(By: GroupBy.Year, GroupKey: "2023")));
        Assert.Equal(["camera.jpg"], Names(c, new LibraryQuery(By: GroupBy.Place, GroupKey: "48.9,2.3")));
    }

    [Fact]
    public async Task GroupsTimelineAndExtensionsSummariseTheGrid()
    {
        using var w = new Workspace();
        var files = await w.SampleLibrary();
        var c = w.Catalog;

        var kinds = c.Groups(new LibraryQuery(), GroupBy.MediaType);
        var places = c.Groups(new LibraryQuery(), GroupBy.Place);

        // Groups come largest first, Photos 3, Other files 2, Documents 1, and the place label is
        // written with degrees and hemispheres.
        Assert.Equal([("1", "Photos", 3L), ("0", "Other files", 2L), ("4", "Documents", 1L)], kinds.Select(g => (g.Key, g.Label, g.Count)));
        Assert.Equal(("48.9° N, 2.3° E", files["camera.jpg"].Id), (Assert.Single(places).Label, places[0].CoverId));
        // The timeline runs from the newest month back, so the first two buckets are June 2024 and
        // June 2023.
        Assert.Equal([(2024, 6, 1L), (2023, 6, 1L)], c.Timeline(new LibraryQuery()).Take(2).Select(b => (b.Year, b.Month, b.Count)));
        Assert.Equal([".jpg", ".png"], c.Extensions(MediaKind.Image));
        // The MediaKind overload counts two .jpg files, so the hidden ._camera.jpg is included.
        // The query overload below sees only the .cs and .csv files the default query shows.
        Assert.Contains((".jpg", 2L), c.ExtensionCounts(MediaKind.Image));
        Assert.Equal([(".cs", 1L), (".csv", 1L)], c.ExtensionCounts(new LibraryQuery(Kind: MediaKind.Other)));
        // Categories with no files are left out of the dictionary, not reported as zero.
        Assert.Equal(new Dictionary<FileCategory, long>
            {
                [FileCategory.Image] = 3, [FileCategory.Document] = 1, [FileCategory.Spreadsheet] = 1, [FileCategory.Code] = 1,
            }, c.FileCategoryCounts());
    }

    [Fact]
    public async Task StatisticsDescribeTheLibrary()
    {
        using var w = new Workspace();
        var files = await w.SampleLibrary();
        var c = w.Catalog;
        // The signature is read before the changes below, so the final assertion shows that
        // hashing, recycling or OCR changes it.
        var signature = c.LibrarySignature();
        c.SetFullHash(files["report.pdf"].Id, "H");
        new FileOperations(c, w.Library).Recycle(files["budget.csv"].Id, "test");
        // An empty OCR string is stored for camera.jpg.
        c.SetOcrText([(files["screen.png"].Id, "invoice"), (files["camera.jpg"].Id, "")]);

        var stats = c.GetStats();

        // Total is 7 (eight files including junk, less budget.csv in the bin), and the bin holds
        // budget.csv's 20 bytes. One file has a full hash, and Sources is 0 because nothing was
        // imported.
        Assert.Equal((7L, 1L, 1L, 20L, 0L), (stats.Total, stats.Fingerprinted, stats.BinCount, stats.BinBytes, stats.Sources));
        Assert.Equal(stats.TotalBytes, c.TotalSize(FileStatus.Active));
        // Four images are counted here and below, one more than the three visible ones, so these
        // totals include the junk ._camera.jpg.
        Assert.Equal(4, stats.ByKind.Single(k => k.Kind == MediaKind.Image).Count);
        Assert.Equal(4, c.Count(MediaKind.Image));
        Assert.Equal(new DateTime(2018, 6, 1, 12, 0, 0, DateTimeKind.Utc), stats.OldestUtc);
        Assert.Equal((2L, 4L), c.JunkSummary());
        Assert.Equal(2, c.JunkIds(includeSidecars: true).Count);
        // Leaving out sidecars drops IMG_1.AAE, so only ._camera.jpg remains.
        Assert.Equal([files["._camera.jpg"].Id], c.JunkIds(includeSidecars: false));
        var cameras = c.CameraSummary();
        Assert.Equal([("Nikon D750", 1L)], cameras.Cameras);
        // Three images have no camera, counting the junk ._camera.jpg along with
        // Midjourney_cat.png and screen.png.
        Assert.Equal((3L, 1L), (cameras.NoCamera, cameras.Screenshots));
        Assert.Equal((2L, 1L), c.OcrSummary());
        Assert.NotEqual(signature, c.LibrarySignature());
    }

    [Fact]
    public async Task FavouritesAndTagsAreKept()
    {
        using var w = new Workspace();
        var files = await w.SampleLibrary();
        var c = w.Catalog;
        long photo = files["camera.jpg"].Id, doc = files["report.pdf"].Id;

        c.SetFavorite([photo, doc], true);
        c.SetFavorite([doc], false);
        // The surrounding spaces are trimmed, paris merges into the Paris written first, and both
        // the empty tag and the 81-character tag are dropped.
        c.SetTags([photo, doc], [" Paris ", "paris", "", new string('x', 81), "trip"]);
        // Suggested tags are kept apart from the user's own tags and are only merged when TagsFor
        // is called without the flag.
        c.SetTags([photo], ["eiffel tower"], suggested: true);
        // Adding a tag the file already has does not duplicate it, so the cloud counts trip twice,
        // once per file.
        c.SetTags([doc], ["trip"]);

        Assert.Equal((true, false, 1L), (c.IsFavorite(photo), c.IsFavorite(doc), c.FavoriteCount()));
        Assert.Equal(["Paris", "trip"], c.TagsFor(photo, suggested: false));
        Assert.Equal(["eiffel tower"], c.TagsFor(photo, suggested: true));
        Assert.Equal(["eiffel tower", "Paris", "trip"], c.TagsFor(photo));
        // The cloud orders tags by count, largest first, then by name ignoring case.
        Assert.Equal([("trip", 2L), ("eiffel tower", 1L), ("Paris", 1L)], c.TagCloud());
    }

    [Fact]
    public async Task RecognisedTextIsSearchedAndRedoneWhenTheFileChanges()
    {
        using var w = new Workspace();
        var files = await w.SampleLibrary();
        var c = w.Catalog;
        var screen = files["screen.png"];
        Assert.Equal(screen.Id, c.ImagesNeedingOcr(1)[0].Id);

        // An empty text marks an image as read even when no text was found, which is why nothing
        // needs OCR afterwards.
        c.SetOcrText([(screen.Id, "Invoice total 42"), (files["camera.jpg"].Id, ""), (files["Midjourney_cat.png"].Id, "")]);

        Assert.Equal((0, 0L), (c.ImagesNeedingOcr(10).Count, c.ImagesNeedingOcrCount()));
        // OCR text is searched by prefix: invoi matches Invoice.
        Assert.Equal(["screen.png"], Names(c, new LibraryQuery(Text: "invoi")));
        // Appending bytes changes the file, so the rescan queues screen.png for OCR again.
        File.AppendAllText(screen.Path, "more");
        await new LibraryScanner(c).ScanAsync(w.Library);
        Assert.Equal(screen.Id, Assert.Single(c.ImagesNeedingOcr(10)).Id);
    }

    [Fact]
    public async Task EmbeddingsAreSearchedAndTagged()
    {
        using var w = new Workspace();
        var files = await w.SampleLibrary();
        var c = w.Catalog;
        // Builds a unit vector along axis i, tilted towards axis i+1 by other, so i+1 has to stay
        // below Dimensions.
        static float[] Axis(int i, float other = 0)
        {
            var v = new float[EmbeddingIndex.Dimensions];
            v[i] = 1;
            v[i + 1] = other;
            return EmbeddingIndex.Normalize(v);
        }
        long photo = files["camera.jpg"].Id, shot = files["screen.png"].Id, cat = files["Midjourney_cat.png"].Id;
        var index = new EmbeddingIndex();

        // Axis(0) and Axis(0, 0.3) have cosine 1/sqrt(1.09), about 0.958. That is above the 0.5
        // threshold and below 0.99, while the cat on axis 5 scores 0.
        c.SetEmbeddings([(photo, Axis(0)), (shot, Axis(0, 0.3f)), (cat, Axis(5))]);
        var revision = c.EmbeddingRevision;
        index.Refresh(c);

        Assert.Empty(c.ImagesNeedingEmbedding(10));
        Assert.Equal(3, index.Count);
        Assert.Equal([photo, shot], index.Search(Axis(0), 10, 0.5f).Select(r => r.Id));
        Assert.Equal([photo], index.Search(Axis(0), 10, 0.99f).Select(r => r.Id));
        Assert.Equal(3, c.EmbeddingsNeedingTags(10).Count);
        c.SetTags([photo, shot, cat], ["sky"], suggested: true);
        Assert.Empty(c.EmbeddingsNeedingTags(10));

        // Clearing embeddings also removes suggested tags, changes EmbeddingRevision and empties
        // the index on its next Refresh.
        c.ClearEmbeddings();
        index.Refresh(c);
        Assert.NotEqual(revision, c.EmbeddingRevision);
        Assert.Equal((0, 3), (index.Count, c.ImagesNeedingEmbedding(10).Count));
        Assert.Empty(c.TagsFor(photo));
    }

    [Fact]
    public void NormalizeScalesToUnitLength()
    {
        // A 3-4-5 vector scales to 0.6 and 0.8. A zero vector comes back as zeros.
        Assert.Equal([0.6f, 0.8f], EmbeddingIndex.Normalize([3, 4]));
        Assert.Equal([0f, 0f], EmbeddingIndex.Normalize([0, 0]));
    }
}
