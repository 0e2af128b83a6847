// Imports a folder into a library the way an application would: catalog, space check,
// backup, import, photo details, then what the library now holds.
using MediaManager.Core;

if (args.Length < 3)
{
    Console.Error.WriteLine("usage: dotnet run --project examples/MediaManager.Example -- SOURCE LIBRARY DATA");
    return 1;
}

string source = Path.GetFullPath(args[0]), library = Path.GetFullPath(args[1]), data = Path.GetFullPath(args[2]);
var catalog = new Catalog(Path.Combine(data, "catalog.db"));
var importer = new Importer(catalog);
var options = new ImportOptions
{
    SourceRoot = source, LibraryRoot = library, Mode = ImportMode.Copy, Layout = Layout.ByKindAndYear,
};

try
{
    importer.CheckSpace(options, data, resuming: false, CancellationToken.None);
}
catch (ImportSpaceException e)
{
    Console.Error.WriteLine($"Not enough space at {e.Location}: {e.Required} bytes needed, {e.Available} free.");
    return 2;
}

if (CatalogBackups.Take(catalog, data, "import") is { } backup) Console.WriteLine($"Backup: {backup}");

var result = await importer.RunAsync(options, log: new ConsoleLog());
await PhotoAnalyzer.RunPendingAsync(catalog, null, CancellationToken.None);

Console.WriteLine($"Imported {result.Imported}, duplicates {result.Duplicates}, failed {result.Failed}.");
foreach (var error in result.Errors) Console.WriteLine("  " + error);
var stats = catalog.GetStats();
foreach (var kind in stats.ByKind)
    Console.WriteLine($"{LibraryPaths.KindFolder(kind.Kind)}: {kind.Count} files, {kind.Bytes} bytes");
Console.WriteLine($"Library: {stats.Total} files, {stats.TotalBytes} bytes, {stats.Sources} sources recorded.");
return 0;

/// <summary>Prints each file the import did not simply copy in, as it happens.</summary>
sealed class ConsoleLog : IProgress<ImportLogEntry>
{
    public void Report(ImportLogEntry entry) => Console.WriteLine($"{entry.Outcome}: {entry.Path} ({entry.Message})");
}
