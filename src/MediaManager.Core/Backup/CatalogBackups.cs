using Microsoft.Data.Sqlite;

namespace MediaManager.Core;

/// <summary>
/// The catalog's rolling safety net. Metadata is the one thing irreplaceable
/// (hashes, tags, people, places, your first ratings — none of it lives in
/// the photo files), and SQLite databases do go bad: power dies mid-write,
/// the drive says no mid-save.
///
/// A job takes a snapshot before it starts (the scan that is about to delete
/// every file it no longer finds, the dedupe that only ever recycles). We keep
/// the newest few plus one per day for a week, and nothing here ever deletes
/// a photo.
///
/// Before overwriting a catalog, Restore moves what it is about to replace
/// into the backups folder: restoring is itself undoable.
/// </summary>
public static class CatalogBackups
{
    private const int KeepNewest = 5;
    private const int KeepDays = 7;

    /// <summary>Snapshots a job asked for: skipped when the catalog is empty.</summary>
    public static string? Take(Catalog catalog, string dataDir, string reason)
    {
        if (catalog.Count(null, FileStatus.Active) == 0 && catalog.Count(null, FileStatus.InRecycleBin) == 0)
            return null;

        string folder = Folder(dataDir);
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, $"catalog-{DateTime.Now:yyyyMMdd-HHmmss}-{reason}.db");

        // Write to a sibling and rename into place: a half-written file must
        // never sit where the backups are looked for.
        string tmp = path + ".tmp";
        try
        {
            catalog.BackupTo(tmp);
            File.Move(tmp, path, overwrite: true);
        }
        catch
        {
            try { File.Delete(tmp); } catch (IOException) { }
            return null;
        }

        Prune(folder);
        return path;
    }

    public static string Folder(string dataDir) => Path.Combine(dataDir, "backups");

    // catalog-yyyyMMdd-HHmmss-reason.db, newest first.
    private static List<string> Files(string dir)
    {
        if (!Directory.Exists(dir)) return [];
        return Directory.EnumerateFiles(dir, "catalog-*.db")
            .OrderByDescending(f => f, StringComparer.Ordinal)
            .ToList();
    }

    private static void Prune(string dir)
    {
        List<string> all = Files(dir);
        HashSet<string> keep = [.. all.Take(KeepNewest)];
        DateTime cutoff = DateTime.Now.Date.AddDays(-KeepDays);
        foreach (IGrouping<string, string> day in
            all.GroupBy(f => Path.GetFileName(f).Substring("catalog-".Length, 8)))
        {
            if (DateTime.TryParseExact(day.Key, "yyyyMMdd", null,
                System.Globalization.DateTimeStyles.None, out DateTime d) && d >= cutoff)
                keep.Add(day.First());
        }
        foreach (string f in all.Where(f => !keep.Contains(f)))
        {
            try { File.Delete(f); } catch (IOException) { } // a reader may have it open; it goes next time
        }
    }

    /// <summary>
    /// The newest snapshot that opens and holds real data. A bad snapshot
    /// is skipped, not blamed — you are restoring because the catalog is damaged.
    /// </summary>
    public static BackupInfo? Latest(string dataDir)
    {
        foreach (string path in Files(Folder(dataDir)))
        {
            try
            {
                var csb = new SqliteConnectionStringBuilder
                {
                    DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false,
                };
                using var c = new SqliteConnection(csb.ToString());
                c.Open();
                using var cmd = c.CreateCommand();
                cmd.CommandText = "SELECT COUNT(*) FROM files";
                long n = (long)cmd.ExecuteScalar()!;
                if (n > 0) return new BackupInfo(path, File.GetLastWriteTime(path), n);
            }
            catch (SqliteException) { /* not openable as a catalog: skip */ }
        }
        return null;
    }

    public sealed record BackupInfo(string Path, DateTime Taken, long Files);

    /// <summary>
    /// Swaps the catalog file(s) for a backup. The caller must have let go of
    /// the catalog first.
    ///
    /// The files being replaced (with their -wal and -shm companions) are
    /// moved into the backups folder as replaced-* files before the copy.
    /// </summary>
    public static void Restore(BackupInfo backup, string catalogPath, string dataDir)
    {
        SqliteConnection.ClearAllPools();

        string folder = Folder(dataDir);
        Directory.CreateDirectory(folder);
        string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        foreach (string suffix in new[] { "", "-wal", "-shm" })
        {
            string f = catalogPath + suffix;
            if (File.Exists(f))
                File.Move(f, Path.Combine(folder, "replaced-" + stamp + "-" + Path.GetFileName(f)), overwrite: true);
        }
        File.Copy(backup.Path, catalogPath, overwrite: true);
    }
}
