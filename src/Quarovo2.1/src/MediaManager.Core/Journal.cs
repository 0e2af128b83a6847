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
