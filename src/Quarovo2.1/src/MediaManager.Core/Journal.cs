using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace MediaManager.Core;

public sealed record JournalEntry(
    long Id,
    string BatchId,
    string Label,
    JournalOp Op,
    long FileId,
    string FromPath,
    string? ToPath,
    DateTime AtUtc);

public sealed record BatchInfo(string Id, string Label, int Count);

/// <summary>
/// One undoable unit of work: every journal row of an import, a move or a clean-up carries its
/// id, so the whole of it can be undone or resumed together.
/// </summary>
public sealed record Batch(string Id, string Label)
{
    /// <summary>Opens a new batch under a fresh id.</summary>
    public Batch(string label) : this(Guid.NewGuid().ToString("N"), label) { }
}

/// <summary>The most recent import that has not been undone, and how many files it brought in.</summary>
public sealed record LastImportInfo(string Label, DateTime AtUtc, int Count);
