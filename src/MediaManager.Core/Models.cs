namespace MediaManager.Core;

public enum FileCategory { Image, Video, Audio, Document, Spreadsheet, Presentation, Archive, Application, Code, Book, Other }
public enum MediaKind { Other, Image, Video, Audio, Document }
public enum FileStatus { Active, InRecycleBin }
public enum JournalOp { Moved, Copied, Recycled, Restored, FolderMoved, SystemRecycled }
public enum SortOrder { NewestFirst, OldestFirst, Name, LargestFirst }
public enum ImportMode { Copy, Move }
public enum ImportOutcome { Duplicate, Replaced, Failed }
/// <summary>Only screenshots, no screenshots, or either.</summary>
public enum ShotFilter { Any, OnlyScreenshots, HideScreenshots }
/// <summary>How loosely two images count as the same: the Hamming-distance threshold between
/// their perceptual hashes.</summary>
public enum Similarity { Strict = 3, Balanced = 6, Loose = 10 }
/// <summary>Whether GPS data constrains the listing.</summary>
public enum GpsFilter { Any, HasLocation, NoLocation }

/// <summary>How the catalog organizes files inside its own folder.</summary>
public enum Layout
{
    /// <summary>One folder per broad category.</summary>
    ByKind,
    /// <summary>No subfolders at all.</summary>
    Flat,
    /// <summary>Category first, then one folder per year.</summary>
    ByKindAndYear,
}

/// <summary>How the listing is grouped.</summary>
public enum GroupBy { None, MediaType, Year, Month, Day, Place }

/// <summary>Whether junk files are hidden, shown, or shown on their own.</summary>
public enum JunkFilter { Hide, Show, Only }

/// <summary>The operations available for a file.</summary>
[Flags]
public enum MediaCapability
{
    None = 0,
    Preview = 1,
    Convert = 2,
    Trim = 4,
    Crop = 8,
    Resize = 16,
    Rotate = 32,
    ColorAdjust = 64,
    Join = 128,
    Speed = 256,
    TextEdit = 512,
    PdfView = 1024,
    MetadataClean = 2048,
    Waveform = 4096,
    ExternalDocumentEdit = 8192,
}
