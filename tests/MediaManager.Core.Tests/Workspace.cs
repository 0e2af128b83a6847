using Microsoft.Data.Sqlite;

namespace MediaManager.Core.Tests;

/// <summary>A temporary folder holding a source, a library and a catalog; removed after the test.</summary>
public sealed class Workspace : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("mm-").FullName;
    public string Source => Path.Combine(Root, "source");
    public string Library => Path.Combine(Root, "library");
    public string Data => Path.Combine(Root, "data");
    public Catalog Catalog { get; }

    public Workspace() => Catalog = new Catalog(Path.Combine(Data, "catalog.db"));

    /// <summary>Writes a text file under the root, optionally dated.</summary>
    public string Write(string relative, string content, DateTime? modifiedUtc = null)
    {
        var path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        if (modifiedUtc is { } m) File.SetLastWriteTimeUtc(path, m);
        return path;
    }

    /// <summary>Changes a file's bytes but not its modified time, as bit rot would.</summary>
    public static void Rewrite(string path, string content)
    {
        var stamp = File.GetLastWriteTimeUtc(path);
        File.WriteAllText(path, content);
        File.SetLastWriteTimeUtc(path, stamp);
    }

    /// <summary>Copies one of the shipped sample images under the root.</summary>
    public string Sample(string name, string relative)
    {
        var path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Data", name), path);
        return path;
    }

    /// <summary>
    /// A scanned and analysed library of three photos (one with camera and GPS, a screenshot and
    /// an AI export), a document, a spreadsheet, a source file and two junk files, each dated a
    /// year apart. Returns the catalog entries by name.
    /// </summary>
    public async Task<Dictionary<string, MediaFile>> SampleLibrary()
    {
        static DateTime Year(int y) => new(y, 6, 1, 12, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(Sample("camera.jpg", "library/Photos/camera.jpg"), Year(2019));
        File.SetLastWriteTimeUtc(Sample("screen.png", "library/Photos/screen.png"), Year(2021));
        File.SetLastWriteTimeUtc(Sample("small.png", "library/Photos/Midjourney_cat.png"), Year(2022));
        Write("library/Documents/report.pdf", new string('p', 40), Year(2018));
        Write("library/Documents/budget.csv", new string('c', 20), Year(2023));
        Write("library/Code/main.cs", new string('s', 10), Year(2024));
        Write("library/Photos/._camera.jpg", "x", Year(2020));
        Write("library/Photos/IMG_1.AAE", "xml", Year(2020));
        await new LibraryScanner(Catalog).ScanAsync(Library);
        await PhotoAnalyzer.RunPendingAsync(Catalog, null, default);
        return Catalog.Page(new LibraryQuery(Junk: JunkFilter.Show), 0, 100).ToDictionary(f => f.Name);
    }

    public ImportOptions Options(ImportMode mode = ImportMode.Copy, Layout layout = Layout.ByKindAndYear)
        => new() { SourceRoot = Source, LibraryRoot = Library, Mode = mode, Layout = layout };

    public Task<ImportResult> Import(ImportOptions options, IProgress<ImportLogEntry>? log = null)
        => new Importer(Catalog).RunAsync(options, log: log);

    public MediaFile Entry(string path) => Catalog.GetByPath(path) ?? throw new InvalidOperationException(path);

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(Root, true);
    }
}

/// <summary>Collects reports as they are made, unlike <see cref="Progress{T}"/>, which posts them later.</summary>
public sealed class Recorder<T> : IProgress<T>
{
    public List<T> Items { get; } = [];
    public void Report(T value) { lock (Items) Items.Add(value); }
}
