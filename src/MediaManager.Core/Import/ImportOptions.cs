namespace MediaManager.Core;

/// <summary>What to import and how. One object, so that <see cref="Importer.CheckSpace"/> sizes up
/// exactly the import that <see cref="Importer.RunAsync"/> then carries out.</summary>
public sealed record ImportOptions
{
    /// <summary>The card, phone folder or any folder the files come from.</summary>
    public required string SourceRoot { get; init; }
    public required string LibraryRoot { get; init; }
    public ImportMode Mode { get; init; }
    public Layout Layout { get; init; }

    /// <summary>A device's label: files are recorded as coming from it, under their path on the device.</summary>
    public string? DeviceSource { get; init; }

    /// <summary>The prefix of files staged from a phone in the library root; the prefix is dropped on import.</summary>
    public string? PendingPhonePrefix { get; init; }

    /// <summary>Only these files, when set; otherwise everything under the source.</summary>
    public IReadOnlyList<string>? SelectedPaths { get; init; }

    /// <summary>An interrupted batch to carry on with, rather than a new one.</summary>
    public Batch? Resume { get; init; }

    /// <summary>Files imported at once; 0 means <see cref="ImportTuning.Recommended"/>.</summary>
    public int Workers { get; init; }

    /// <summary>Leaves an incoming duplicate out even when it is older than the copy already here.</summary>
    public bool KeepExistingDuplicates { get; init; }
}

public sealed record ImportResult(Batch Batch, int Imported, int Duplicates, int Failed, IReadOnlyList<string> Errors);

/// <summary>Counts so far and the folder being read, reported every few hundred files.</summary>
public sealed record ImportProgress(int Processed, string Current, int Imported, int Duplicates, int Failed);

/// <summary>One file the import did not simply copy in, and why.</summary>
public sealed record ImportLogEntry(ImportOutcome Outcome, string Path, string Message);

/// <summary>How many files an import handles at once.</summary>
public sealed record ImportTuning(int Workers)
{
    /// <summary>
    /// One worker when source and library share a volume: a single disk reading and writing at
    /// once only seeks more with more of them. Across volumes, a few keep both busy.
    /// </summary>
    public static ImportTuning Recommended(string sourceRoot, string libraryRoot)
    {
        try
        {
            if (LibraryPaths.SamePath(ImportSpace.ReadVolume(sourceRoot).Id, ImportSpace.ReadVolume(libraryRoot).Id))
                return new ImportTuning(1);
        }
        catch (ImportSpaceException) { }
        return new ImportTuning(Math.Clamp(Environment.ProcessorCount, 2, 4));
    }
}
