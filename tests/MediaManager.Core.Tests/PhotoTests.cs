/*
 * Covers photo analysis. It tests similarity grouping from stored shape and colour hashes and
 * reading camera, GPS, screenshot and capture details from the sample images. It also covers
 * cleaning camera names. The similarity test scans placeholder files and sets their hashes with
 * SetDHash, so SimilarFinder works only from catalog data.
 */
namespace MediaManager.Core.Tests;

public class PhotoTests
{
    [Fact]
    public async Task SimilarPhotosAreGroupedByShapeAndColour()
    {
        using var w = new Workspace();
        const ulong shape = 0xF0F0_F0F0_F0F0_F0F0;
        (string Name, int Size, ulong Hash, ulong Color)[] photos =
        [
            ("big.jpg", 30, shape, 0x203040), ("small.jpg", 10, shape ^ 0b11, 0x203042),
            ("negative.jpg", 20, shape ^ 0b1, 0xDFCFBF), ("far.jpg", 25, ~shape, 0x203040),
            ("loose.jpg", 15, shape ^ 0xFF00, 0x203040),
        ];
        foreach (var p in photos) w.Write("library/" + p.Name, new string('x', p.Size));
        await new LibraryScanner(w.Catalog).ScanAsync(w.Library);
        MediaFile Of(string name) => w.Entry(Path.Combine(w.Library, name));
        // Against big, small differs in 2 bits with a colour gap of 2. Negative differs in 1 bit
        // but has a gap of 191 (0xDF − 0x20). Loose differs in 8 bits and far in all 64.
        foreach (var p in photos) w.Catalog.SetDHash(Of(p.Name).Id, p.Hash, p.Color);
        var finder = new SimilarFinder(w.Catalog);

        // Balanced groups only big and small, keeping the 30-byte big file and listing small as
        // its duplicate.
        var group = Assert.Single(await finder.FindAsync(Similarity.Balanced));
        Assert.Equal(("big.jpg", "small.jpg"), (group.Keeper.Name, Assert.Single(group.Duplicates).Name));
        // Loose also takes in the 8-bit photo, while negative's colour gap and far's distance keep
        // them out at both settings.
        Assert.Equal(["loose.jpg", "small.jpg"], Assert.Single(await finder.FindAsync(Similarity.Loose)).Duplicates.Select(d => d.Name).Order());

        w.Catalog.SetFullHash(Of("big.jpg").Id, "H");
        w.Catalog.SetFullHash(Of("small.jpg").Id, "H");
        // Once both carry the same full hash they are exact copies, and the finder stops reporting
        // them as similar.
        Assert.Empty(await finder.FindAsync(Similarity.Balanced));
    }

    [Fact]
    public void DistanceCountsBitsAndColorGapTakesTheWidestChannel()
    {
        // 0b1011 and 0b0001 differ in two bits.
        Assert.Equal(2, SimilarFinder.Distance(0b1011, 0b0001));
        // Channel gaps are 0, 10 (0x20 to 0x2A) and 2 (0x30 to 0x2E); the widest, 10, is returned.
        Assert.Equal(10, SimilarFinder.ColorGap(0x102030, 0x102A2E));
    }

    [Fact]
    public async Task AnalysisFillsInPhotoDetails()
    {
        using var w = new Workspace();
        var files = await w.SampleLibrary();
        var clip = w.Write("library/clip.mp4", "video");
        await new LibraryScanner(w.Catalog).ScanAsync(w.Library);
        var progress = new Recorder<AnalyzeProgress>();

        await PhotoAnalyzer.RunPendingAsync(w.Catalog, progress, default);
        var video = Assert.Single(w.Catalog.FilesNeedingDetails(MediaKind.Video, 10));
        // The one video still needing details is given a 16:9 proportion by hand.
        w.Catalog.SetVideoProportions([(video, 16 / 9.0)]);

        var photo = w.Catalog.Get(files["camera.jpg"].Id)!;
        Assert.Equal("Nikon D750", photo.Camera);
        Assert.Equal(48.8584, photo.Latitude!.Value, 3);
        Assert.Equal(2.2945, photo.Longitude!.Value, 3);
        Assert.Equal((0L, 0L), (w.Catalog.ImagesNeedingDetailsCount(), w.Catalog.FilesNeedingDetailsCount(MediaKind.Video)));
        // screen.png matches the 16:9 filter through the dimensions analysis read from it.
        Assert.Equal(["clip.mp4", "screen.png"], w.Catalog.Page(new LibraryQuery(Proportion: 16 / 9.0, Sort: SortOrder.Name), 0, 10).Select(f => f.Name));
        Assert.Equal(["screen.png"], w.Catalog.Page(new LibraryQuery(Shots: ShotFilter.OnlyScreenshots), 0, 10).Select(f => f.Name));
        // The final progress report clears the current file name.
        Assert.Equal("", progress.Items[^1].Current);
    }

    /// <summary>
    /// A name containing screenshot in any case marks a file. Without it, capture-1 marks the
    /// small.png sample but not camera.jpg, and screen.png is recognised with no name mark at all.
    /// </summary>
    [Theory]
    [InlineData("camera.jpg", "Screenshot 2024-01-01.jpg", true)]
    [InlineData("camera.jpg", "my screenshot.jpg", true)]
    [InlineData("camera.jpg", "capture-1.jpg", false)]
    [InlineData("screen.png", "screen.png", true)]
    [InlineData("small.png", "capture-1.png", true)]
    [InlineData("small.png", "cat.png", false)]
    public void ScreenshotsAreToldByNameMarkOrScreenSize(string sample, string fileName, bool expected)
        => Assert.Equal(expected, PhotoDetailsReader.Read(Path.Combine(AppContext.BaseDirectory, "Data", sample), fileName).IsScreenshot);

    /// <summary>
    /// The cases expect the make's first word, title-cased, before the model unless the model
    /// already starts with it. A blank make gives the model alone, a missing model the make alone,
    /// and neither gives null.
    /// </summary>
    [Theory]
    [InlineData("NIKON CORPORATION", "NIKON D750", "Nikon D750")]
    [InlineData("Canon", "Canon EOS R5", "Canon EOS R5")]
    [InlineData("MOTOROLA", "moto g", "Motorola moto g")]
    [InlineData("OLYMPUS IMAGING CORP.", "E-M1", "Olympus E-M1")]
    [InlineData("Apple", null, "Apple")]
    [InlineData(" ", "Pixel 7", "Pixel 7")]
    [InlineData(null, null, null)]
    public void CameraNamesAreCleaned(string? make, string? model, string? expected)
        => Assert.Equal(expected, PhotoDetailsReader.CleanCamera(make, model));

    [Fact]
    public async Task CaptureDateComesFromExif()
    {
        using var w = new Workspace();
        var files = await w.SampleLibrary();

        // EnsureCaptured reads the EXIF date and stores it, as the later Get confirms.
        var photo = MetadataReader.EnsureCaptured(w.Catalog, files["camera.jpg"]);
        var screen = MetadataReader.EnsureCaptured(w.Catalog, files["screen.png"]);

        var taken = new DateTime(2019, 7, 14, 10, 30, 0, DateTimeKind.Utc);
        Assert.Equal(taken, MetadataReader.ReadCaptured(photo.Path));
        Assert.Equal((taken, taken), (photo.CapturedUtc, w.Catalog.Get(photo.Id)!.CapturedUtc));
        Assert.Null(screen.CapturedUtc);
        Assert.Null(MetadataReader.ReadCaptured(files["report.pdf"].Path));
    }
}
