/*
 * Unit tests for small helpers: the CLIP tokenizer, video crop planning, summary checking, the
 * library PIN, junk and sidecar recognition, and file hashing. Each test calls the helper
 * directly, using a temporary Workspace only where files are needed.
 */
namespace MediaManager.Core.Tests;

public class UtilityTests
{
    [Fact]
    public void ClipTokenizerMergesLowestRankFirstAndTruncates()
    {
        using var w = new Workspace();
        var vocab = w.Write("vocab.json", """{"a": 1, "bc</w>": 2, "ab": 3, "c</w>": 4, "d</w>": 5}""");
        var merges = w.Write("merges.txt", "#version: 0.2\nb c</w>\na b\n");
        // With b c</w> ranked before a b, abc splits into a, b and c</w>. It then becomes a +
        // bc</w> (1, 2) rather than ab + c</w> (3, 4), and d becomes d</w> (5).
        var tokenizer = new ClipTokenizer(vocab, merges);

        // Input is lowercased and split on whitespace, and the ids are wrapped in 49406 and 49407.
        Assert.Equal([49406, 1, 2, 5, 49407], tokenizer.Encode("  ABC \n d "));
        var longText = tokenizer.Encode(string.Join(' ', Enumerable.Repeat("d", 100)));
        // A hundred words are cut to 77 ids with the end marker kept last.
        Assert.Equal((77, 49407L), (longText.Length, longText[^1]));
    }

    [Fact]
    public void VideoCropFitsTheFormatOnEvenNumbers()
    {
        var vertical = VideoCrop.Formats.Single(f => f.Tag == "9x16");
        var square = VideoCrop.Formats.Single(f => f.Tag == "1x1");

        Assert.Equal(4, VideoCrop.Formats.Count);
        // 1080 × 9 / 16 = 607.5, rounded to the even 608, and offset 0.5 centres it at (1920 −
        // 608) × 0.5 = 656.
        Assert.Equal(new CropPlan(656, 0, 608, 1080, 608, 1080), VideoCrop.Compute(1920, 1080, vertical, 0.5));
        // An offset beyond 1 is clamped to the right edge, 1920 − 608 = 1312.
        Assert.Equal(new CropPlan(1312, 0, 608, 1080, 608, 1080), VideoCrop.Compute(1920, 1080, vertical, 7));
        // The first format keeps the whole 3840×2160 frame and scales the output to 1920×1080.
        Assert.Equal(new CropPlan(0, 0, 3840, 2160, 1920, 1080), VideoCrop.Compute(3840, 2160, VideoCrop.Formats[0], 0));
        // The odd 721 height rounds down to a 720 square, and (1281 − 720) × 0.5 = 280.5 becomes
        // 280.
        Assert.Equal(new CropPlan(280, 0, 720, 720, 720, 720), VideoCrop.Compute(1281, 721, square, 0.5));
    }

    [Fact]
    public void SummaryCheckDropsRepeatsAndRefusesLoops()
    {
        const string line = "The meeting agreed on the new budget for next year.";

        // A repeated line is dropped even across CRLF, and the trailing newline is trimmed.
        Assert.Equal(line + "\nNext steps follow.", SummaryQuality.Check($"{line}\r\n{line}\nNext steps follow.\n"));
        // Four copies of the line are refused whether on separate lines or run into one, and so is
        // blank text.
        Assert.Throws<InvalidDataException>(() => SummaryQuality.Check(string.Join('\n', Enumerable.Repeat(line, 4))));
        Assert.Throws<InvalidDataException>(() => SummaryQuality.Check(string.Join(' ', Enumerable.Repeat(line, 4))));
        Assert.Throws<InvalidDataException>(() => SummaryQuality.Check(" \n "));
    }

    [Fact]
    public void LibraryPinIsSetVerifiedChangedAndRemoved()
    {
        using var w = new Workspace();
        var pin = new LibraryPin(Path.Combine(w.Root, "library"));
        Assert.False(pin.IsConfigured);
        // Only digits are accepted.
        Assert.Throws<ArgumentException>(() => pin.Set("12a4"));

        pin.Set("1234");
        Assert.Equal((true, true, false), (pin.IsConfigured, pin.Verify("1234"), pin.Verify("4321")));
        // Once a PIN is set, changing or removing it needs the current one.
        Assert.Throws<UnauthorizedAccessException>(() => pin.Set("5678"));
        pin.Set("5678", currentPin: "1234");
        Assert.Throws<UnauthorizedAccessException>(() => pin.Remove("1234"));
        pin.Remove("5678");
        Assert.False(pin.IsConfigured);
    }

    /// <summary>
    /// .DS_Store must match case exactly while THUMBS.DB matches in any case; the ._ prefix and the
    /// .AAE extension also mark junk.
    /// </summary>
    [Theory]
    [InlineData("._IMG_1.jpg", true)]
    [InlineData(".DS_Store", true)]
    [InlineData("THUMBS.DB", true)]
    [InlineData("Desktop.ini", true)]
    [InlineData("IMG_1.AAE", true)]
    [InlineData("IMG_1.jpg", false)]
    [InlineData(".ds_store", false)]
    public void JunkIsToldByName(string name, bool junk) => Assert.Equal(junk, JunkFiles.IsJunk(name));

    [Fact]
    public void SidecarsAreFoundBesideTheirOwners()
    {
        using var w = new Workspace();
        var photo = w.Write("IMG_1.jpg", "photo");
        var sidecar = w.Write("IMG_1.AAE", "edits");
        var orphan = w.Write("IMG_2.aae", "edits");

        Assert.Equal((true, false), (JunkFiles.IsSidecar(sidecar), JunkFiles.IsSidecar(photo)));
        Assert.Equal(sidecar, JunkFiles.SidecarFor(photo));
        Assert.Null(JunkFiles.SidecarFor(w.Write("IMG_3.jpg", "photo")));
        // HasOwner needs a file with the same base name beside the sidecar, and IMG_2 has none.
        Assert.Equal((true, false), (JunkFiles.HasOwner(sidecar), JunkFiles.HasOwner(orphan)));
    }

    [Fact]
    public void PartialHashReadsHeadAndTailAndFullHashEverything()
    {
        using var w = new Workspace();
        var bytes = new byte[300_000];
        var a = w.Write("a.bin", "");
        File.WriteAllBytes(a, bytes);
        // One byte in the middle of 300,000 is changed. The partial hash, reading head and tail,
        // misses it, while the full hash sees it.
        bytes[150_000] = 1;
        var middle = w.Write("middle.bin", "");
        File.WriteAllBytes(middle, bytes);
        // Changing the last byte does reach the partial hash.
        bytes[^1] = 1;
        var tail = w.Write("tail.bin", "");
        File.WriteAllBytes(tail, bytes);

        Assert.Equal(FileHasher.PartialHash(a), FileHasher.PartialHash(middle));
        Assert.NotEqual(FileHasher.FullHash(a), FileHasher.FullHash(middle));
        Assert.NotEqual(FileHasher.PartialHash(middle), FileHasher.PartialHash(tail));
        Assert.NotEqual(FileHasher.PartialHash(w.Write("x.txt", "x")), FileHasher.PartialHash(w.Write("y.txt", "y")));
    }
}
