/*
 * Keeps a media library in one SQLite database. Each file path has one row in files, and side
 * tables hold tags, sources, an undo journal, pending moves, OCR text, favorites and embedding
 * vectors. Methods that touch the database open a fresh pooled connection and dispose it before
 * returning, so the only mutable in-memory state is the lazily loaded favorites set guarded by
 * _favLock. Scans feed Upsert and then PruneUnseen or Prune, and background passes pull work from
 * the "needing" queries and write results back through setters that check the row still matches
 * what was read. Grid views build their filters with Where, which registers its values on the
 * command it is given. Derived results (OCR, embeddings, tag analysis) carry a size-modified
 * signature, so a changed file falls back into their queues.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace MediaManager.Core;

/// <summary>
/// Persistent SQLite catalog of media files with incremental update support.
/// Each file is identified by path; metadata is cached to avoid re-hashing on rescan.
/// </summary>
public sealed class Catalog
{
    /// <summary>
    /// Built once in the constructor. Every Open call creates a new connection from it, and pooling
    /// lets those short-lived connections reuse the underlying handle.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// ReadAll depends on this column order: index 0 is id, 1 path, and so on through 20 lon.
    /// Adding or reordering a column here without changing ReadAll shifts every value it reads.
    /// </summary>
    private const string Columns =
        "id, path, original_path, name, ext, kind, size, modified, created, captured, partial_hash, full_hash, imported, status, recycled, recycle_from, recycle_reason, keeper_id, camera, lat, lon";
    /// <summary>
    /// Picks the batch id of the newest journal row that is not undone and whose label begins with
    /// one of the two import phrasings. The LastImportOnly filter in Where and LastImport both use
    /// it, so they see the same batch.
    /// </summary>
    private const string LastImportBatchSql =
        "SELECT batch FROM journal WHERE undone=0 AND (label LIKE 'Copied files from %' OR label LIKE 'Moved files from %') ORDER BY id DESC LIMIT 1";
    /// <summary>
    /// Serializes access to the favorites cache. IsFavorite, SetFavorite and DeleteMany take it
    /// before touching _favorites.
    /// </summary>
    private readonly object _favLock = new object();

    /// <summary>
    /// Creates the containing directory when the path has one; a bare file name yields an empty
    /// directory name and is used as is. The database is then opened and its schema brought up to
    /// date before the instance can be used.
    /// </summary>
    public Catalog(string databasePath)
    {
        var dir = Path.GetDirectoryName(databasePath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Pooling = true
        }.ToString();
        Initialize();
    }

    /// <summary>
    /// Brings any catalog to the current schema and can be rerun. Every CREATE uses IF NOT EXISTS
    /// and every ALTER is guarded by HasColumn, so a fresh database and an old one pass through the
    /// same steps.
    /// </summary>
    private void Initialize()
    {
        using var c = Open();
        // Write-ahead logging is a persistent setting of the database file, so setting it on each
        // start is harmless; it lets readers proceed while a writer holds a transaction.
        Exec(c, "PRAGMA journal_mode=WAL;");
        // Because suggested is part of the primary key, one file can carry the same tag twice,
        // once suggested and once confirmed. tag_analysis remembers the size-modified signature a
        // file had when its suggestions were last computed.
        Exec(c, """
CREATE TABLE IF NOT EXISTS tags (file_id INTEGER NOT NULL, tag TEXT NOT NULL COLLATE NOCASE, suggested INTEGER NOT NULL DEFAULT 0, PRIMARY KEY(file_id,tag,suggested)); CREATE INDEX IF NOT EXISTS ix_tags_tag ON tags(tag,file_id); CREATE TABLE IF NOT EXISTS tag_analysis(file_id INTEGER PRIMARY KEY,sig TEXT);
""");
        // path is unique regardless of case. That is what Upsert's ON CONFLICT(path) keys on, and
        // it is why GetByPath and HasPath ignore case.
        Exec(c, """
CREATE TABLE IF NOT EXISTS files (
    id            INTEGER PRIMARY KEY,
    path          TEXT NOT NULL UNIQUE COLLATE NOCASE,
    original_path TEXT NOT NULL,
    name          TEXT NOT NULL,
    ext           TEXT NOT NULL,
    kind          INTEGER NOT NULL,
    size          INTEGER NOT NULL,
    modified      INTEGER NOT NULL,
    created       INTEGER NOT NULL,
    captured      INTEGER,
    partial_hash  TEXT,
    full_hash     TEXT,
    imported      INTEGER NOT NULL,
    status        INTEGER NOT NULL DEFAULT 0,
    recycled      INTEGER,
    recycle_from  TEXT,
    recycle_reason TEXT,
    keeper_id     INTEGER
);
CREATE INDEX IF NOT EXISTS ix_files_size    ON files(size);
CREATE INDEX IF NOT EXISTS ix_files_phash   ON files(partial_hash);
CREATE INDEX IF NOT EXISTS ix_files_fhash   ON files(full_hash);
CREATE INDEX IF NOT EXISTS ix_files_kind    ON files(status, kind, modified);
""");
        // Migrate older catalogs once, gated on user_version. Catalogs below
        // version 6 lose their stored screenshot flags and those below 4 their
        // visual fingerprints, so the background passes recompute them.
        if (UserVersion(c) < 7)
        {
            // Each ALTER runs only when its column is absent, so a catalog whose migration was
            // interrupted finishes it on the next start.
            foreach (var (col, type) in new[]
                { ("recycled", "INTEGER"), ("recycle_from", "TEXT"),
                  ("recycle_reason", "TEXT"), ("keeper_id", "INTEGER") })
            {
                if (!HasColumn(c, "files", col)) Exec(c, $"ALTER TABLE files ADD COLUMN {col} {type};");
            }
            // scan defaults to 0, so existing rows carry token 0 until a scan stamps them through
            // Upsert.
            if (!HasColumn(c, "files", "scan")) Exec(c, "ALTER TABLE files ADD COLUMN scan INTEGER NOT NULL DEFAULT 0;");
            if (!HasColumn(c, "files", "dhash")) Exec(c, "ALTER TABLE files ADD COLUMN dhash INTEGER;");
            if (!HasColumn(c, "files", "chash")) Exec(c, "ALTER TABLE files ADD COLUMN chash INTEGER;");
            if (!HasColumn(c, "files", "camera")) Exec(c, "ALTER TABLE files ADD COLUMN camera TEXT;");
            if (!HasColumn(c, "files", "shot")) Exec(c, "ALTER TABLE files ADD COLUMN shot INTEGER;");
            if (!HasColumn(c, "files", "lat")) Exec(c, "ALTER TABLE files ADD COLUMN lat REAL;");
            if (!HasColumn(c, "files", "lon")) Exec(c, "ALTER TABLE files ADD COLUMN lon REAL;");
            if (!HasColumn(c, "files", "proportion")) Exec(c, "ALTER TABLE files ADD COLUMN proportion REAL;");
            // These resets read user_version before the next lines raise it, so they run only for
            // catalogs that really were older than the stated version.
            if (UserVersion(c) < 6) Exec(c, "UPDATE files SET shot=NULL WHERE kind=1;");
            if (UserVersion(c) < 4) Exec(c, "UPDATE files SET dhash=NULL, chash=NULL;");
            // The version is raised last. A failure earlier in the block leaves it below 7, so the
            // whole block runs again on the next start.
            Exec(c, $"PRAGMA user_version={SchemaVersion};");
        }
        // Indexes on freshly added columns must come after the ALTERs above
        // (and after CREATE TABLE for new catalogs).
        Exec(c, """
CREATE INDEX IF NOT EXISTS ix_files_date    ON files(status, modified DESC, id DESC);
CREATE INDEX IF NOT EXISTS ix_files_name    ON files(status, name COLLATE NOCASE, id);
CREATE INDEX IF NOT EXISTS ix_files_bysize  ON files(status, size DESC, id DESC);
CREATE INDEX IF NOT EXISTS ix_files_recyc   ON files(status, recycled);
CREATE INDEX IF NOT EXISTS ix_files_camera  ON files(status, camera);
CREATE INDEX IF NOT EXISTS ix_files_shot    ON files(status, shot);
CREATE INDEX IF NOT EXISTS ix_files_gps     ON files(status, lat);
CREATE INDEX IF NOT EXISTS ix_files_proportion ON files(status, proportion);
CREATE INDEX IF NOT EXISTS ix_files_sizehash ON files(status, size, full_hash);
""");
        // Side tables keyed by files.id. None of them declares a foreign key, so DeleteMany
        // removes their rows itself. ocr_fts stores recognized text with its rowid set to the file
        // id; its unicode61 tokenizer with remove_diacritics 2 lets a search without accents match
        // accented text.
        Exec(c, """
CREATE TABLE IF NOT EXISTS meta (
    key   TEXT PRIMARY KEY,
    value TEXT
);
CREATE TABLE IF NOT EXISTS sources (
    id        INTEGER PRIMARY KEY,
    file_id   INTEGER NOT NULL,
    path      TEXT NOT NULL,
    modified  INTEGER NOT NULL,
    note      TEXT,
    seen      INTEGER NOT NULL,
    UNIQUE(file_id, path)
);
CREATE TABLE IF NOT EXISTS journal (
    id        INTEGER PRIMARY KEY,
    batch     TEXT NOT NULL,
    label     TEXT NOT NULL,
    op        INTEGER NOT NULL,
    file_id   INTEGER NOT NULL,
    from_path TEXT NOT NULL,
    to_path   TEXT NOT NULL,
    at        INTEGER NOT NULL,
    undone    INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS pending_moves (
    file_id INTEGER PRIMARY KEY,
    batch TEXT NOT NULL,
    label TEXT NOT NULL,
    from_path TEXT NOT NULL,
    to_path TEXT NOT NULL,
    hash TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS ocr (
    file_id   INTEGER PRIMARY KEY,
    chars     INTEGER NOT NULL
);
CREATE TABLE IF NOT EXISTS favorites (
    file_id   INTEGER PRIMARY KEY
);
CREATE TABLE IF NOT EXISTS embed (
    file_id   INTEGER PRIMARY KEY,
    vec       BLOB
);
CREATE VIRTUAL TABLE IF NOT EXISTS ocr_fts USING fts5(text, tokenize='unicode61 remove_diacritics 2');
CREATE INDEX IF NOT EXISTS ix_journal_batch ON journal(batch);
CREATE INDEX IF NOT EXISTS ix_journal_file  ON journal(file_id);
""");
        // Signatures let a recognition result be discarded when the file's
        // bytes change.
        foreach (var cache in new[] { "ocr", "embed" })
            if (!HasColumn(c, cache, "sig"))
            {
                // When a cache table gains sig, the column is backfilled from each file's current
                // size and modification ticks. Results computed before the column existed
                // therefore count as current and are not recomputed.
                Exec(c, $"ALTER TABLE {cache} ADD COLUMN sig TEXT;");
                Exec(c, $"UPDATE {cache} SET sig=(SELECT size||'-'||modified FROM files WHERE files.id={cache}.file_id);");
            }
    }

    private const int SchemaVersion = 7;

    private static long UserVersion(SqliteConnection c)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = "PRAGMA user_version;";
        return (long)cmd.ExecuteScalar()!;
    }

    private static bool HasColumn(SqliteConnection c, string table, string column)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = $"PRAGMA table_info({table});";
        using var r = cmd.ExecuteReader();
        while (r.Read())
            if (string.Equals(r.GetString(1), column, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Returns an open connection that the caller owns and disposes. Each method holds one for the
    /// span of its work.
    /// </summary>
    private SqliteConnection Open()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        return conn;
    }

    /// <summary>
    /// Executes text that may hold several semicolon-separated statements and discards any result.
    /// Initialize relies on this to create several tables and indexes per call.
    /// </summary>
    private static void Exec(SqliteConnection c, string sql)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Copies the live database into path with SQLite's online backup, so the copy can be taken
    /// while the catalog is in use, and the contents of the destination database are replaced. The
    /// destination connection is unpooled so its file is released once it is disposed.
    /// </summary>
    public void BackupTo(string path)
    {
        using var source = Open();
        using var dest = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        dest.Open();
        source.BackupDatabase(dest);
    }

    /// <summary>
    /// Returns null both when the key is absent and when its stored value is NULL. ExecuteScalar
    /// yields null or DBNull in those cases, and the as cast turns both into null.
    /// </summary>
    public string? GetMeta(string key)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT value FROM meta WHERE key=$k";
        cmd.Parameters.AddWithValue("$k", key);
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>
    /// Inserts the key or overwrites its value. A null value is stored as SQL NULL, which GetMeta
    /// reads back as null.
    /// </summary>
    public void SetMeta(string key, string? value)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "INSERT INTO meta(key,value) VALUES($k,$v) ON CONFLICT(key) DO UPDATE SET value=$v";
        cmd.Parameters.AddWithValue("$k", key);
        cmd.Parameters.AddWithValue("$v", value ?? (object)DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Without a kind, counts every file in the given status; with one, counts only that kind.
    /// </summary>
    public long Count(MediaKind? kind = null, FileStatus status = FileStatus.Active)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM files WHERE status=$s" + (kind is null ? "" : " AND kind=$k");
        cmd.Parameters.AddWithValue("$s", (int)status);
        if (kind is not null) cmd.Parameters.AddWithValue("$k", (int)kind);
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>
    /// COALESCE turns the NULL sum of an empty set into 0, so a status with no files returns 0
    /// instead of failing the cast.
    /// </summary>
    public long TotalSize(FileStatus status)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT COALESCE(SUM(size),0) FROM files WHERE status=$s";
        cmd.Parameters.AddWithValue("$s", (int)status);
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>Library statistics in one pass: total size per kind, how many
    /// active files already have an exact hash, the date range, the number of
    /// recorded sources, and the recycle bin totals.</summary>
    public LibraryStats GetStats()
    {
        // Reads one row per (status, kind) pair and folds them in C#. Rows of the active status
        // build the per-kind list and the library totals; rows of any other status add only to the
        // bin totals. For example, active images (10 files, 40 MB) plus active videos (2 files, 1
        // GB) give total 12, while recycled rows change only binCount and binBytes.
        using var c = Open();

        var byKind = new List<KindStat>();
        long total = 0, totalBytes = 0, fingerprinted = 0;
        long binCount = 0, binBytes = 0;
        long? oldest = null, newest = null;
        using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = """
SELECT status, kind, COUNT(*), COALESCE(SUM(size),0),
       COALESCE(SUM(CASE WHEN full_hash IS NOT NULL THEN 1 ELSE 0 END),0),
       MIN(modified), MAX(modified)
FROM files GROUP BY status, kind
""";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                long count = r.GetInt64(2), bytes = r.GetInt64(3);
                if (r.GetInt32(0) == (int)FileStatus.Active)
                {
                    byKind.Add(new KindStat((MediaKind)r.GetInt32(1), count, bytes));
                    total += count;
                    totalBytes += bytes;
                    fingerprinted += r.GetInt64(4);
                    // modified is stored as UTC ticks, so the oldest and newest dates are the
                    // minimum and maximum of the per-kind extremes. Both stay null when there is
                    // no active file.
                    oldest = oldest is null ? r.GetInt64(5) : Math.Min(oldest.Value, r.GetInt64(5));
                    newest = newest is null ? r.GetInt64(6) : Math.Max(newest.Value, r.GetInt64(6));
                }
                else
                {
                    binCount += count;
                    binBytes += bytes;
                }
            }
        }

        // Counts every source record, including records of files that are no longer active.
        long sources;
        using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = "SELECT COUNT(*) FROM sources";
            sources = (long)cmd.ExecuteScalar()!;
        }

        return new LibraryStats(
            byKind, total, totalBytes, fingerprinted, binCount, binBytes, sources,
            oldest is null ? (DateTime?)null : new DateTime(oldest.Value, DateTimeKind.Utc),
            newest is null ? (DateTime?)null : new DateTime(newest.Value, DateTimeKind.Utc));
    }

    /// <summary>
    /// Turns a kind and status into a LibraryQuery that leaves every other filter at its default.
    /// </summary>
    public IReadOnlyList<MediaFile> Page(int offset, int limit, MediaKind? kind = null,
                                         FileStatus status = FileStatus.Active)
        => Page(new LibraryQuery(Kind: kind, Status: status), offset, limit);

    /// <summary>
    /// Where appends its parameters to cmd, so the filter text and its values are built on the
    /// command that runs. limit and offset are added afterwards under names Where does not use.
    /// </summary>
    public IReadOnlyList<MediaFile> Page(LibraryQuery query, int offset, int limit)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        var order = GridOrder(query);
        cmd.CommandText = $"SELECT {Columns} FROM files WHERE {Where(query, cmd)} " +
            $"ORDER BY {order} LIMIT $l OFFSET $o";
        cmd.Parameters.AddWithValue("$l", limit);
        cmd.Parameters.AddWithValue("$o", offset);
        return ReadAll(cmd);
    }

    /// <summary>
    /// With a non-empty Ranked list the grid follows that list's order: ids 42 and 7 become CASE id
    /// WHEN 42 THEN 0 WHEN 7 THEN 1 END, so 42 sorts first. The ids are numbers written straight
    /// into the SQL. Every other order ends in id, so rows with equal keys sort the same way on
    /// every page.
    /// </summary>
    private static string GridOrder(LibraryQuery query)
    {
        if (query.Ranked is { Count: > 0 } ranked)
            return "CASE id " + string.Join(' ', ranked.Select((id, i) =>
                $"WHEN {id} THEN {i}")) + " END";
        // Any sort value not listed here falls back to newest first.
        return query.Sort switch
        {
            SortOrder.OldestFirst => "modified, id",
            SortOrder.Name => "name COLLATE NOCASE, id",
            SortOrder.LargestFirst => "size DESC, id DESC",
            _ => "modified DESC, id DESC"
        };
    }

    /// <summary>Index of a specific file in the exact grid order, so the viewer shows the item that was clicked.</summary>
    public int PositionOf(LibraryQuery query, long id)
    {
        // Numbers the matching rows in grid order with ROW_NUMBER, minus one so the first row is
        // position 0, then picks the target. A file the query filters out yields no row, and the
        // method returns -1; it does the same for a position larger than int.MaxValue.
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText =
            $"SELECT position FROM (SELECT id, ROW_NUMBER() OVER (ORDER BY {GridOrder(query)}) - 1 AS position FROM files WHERE {Where(query, cmd)}) WHERE id=$target";
        cmd.Parameters.AddWithValue("$target", id);
        return cmd.ExecuteScalar() is long position and <= int.MaxValue ? (int)position : -1;
    }

    public long Count(LibraryQuery query)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // Uses the same filter as Page, so the count equals the number of rows the pages can
        // return.
        cmd.CommandText = "SELECT COUNT(*) FROM files WHERE " + Where(query, cmd);
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>How many active files are OS or synchronization byproducts:
    /// resource forks, .DS_Store, Thumbs.db, desktop.ini and AAE sidecars.</summary>
    public (long Count, long Bytes) JunkSummary()
    {
        // The junk test matches names starting with '._', exactly '.DS_Store', Thumbs.db or
        // desktop.ini in any case, and names ending in .aae. The same text is repeated in JunkIds,
        // Where and the OCR and embedding queues, so changing it means changing each copy.
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText =
            "SELECT COUNT(*), COALESCE(SUM(size),0) FROM files WHERE status=0 AND (" +
            "substr(name,1,2)='._' OR name='.DS_Store' OR name='Thumbs.db' COLLATE NOCASE OR " +
            "name='desktop.ini' COLLATE NOCASE OR name LIKE '%.aae' COLLATE NOCASE)";
        using var r = cmd.ExecuteReader();
        // An aggregate without GROUP BY always returns exactly one row, and COALESCE makes the
        // byte sum 0 when nothing matches, so both reads are valid on an empty library.
        r.Read();
        return (r.GetInt64(0), r.GetInt64(1));
    }

    /// <summary>
    /// When includeSidecars is false, the extra clause removes .aae files and leaves only the other
    /// byproducts.
    /// </summary>
    public IReadOnlyList<long> JunkIds(bool includeSidecars)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT id FROM files WHERE status=0 AND (" +
            "substr(name,1,2)='._' OR name='.DS_Store' OR name='Thumbs.db' COLLATE NOCASE OR " +
            "name='desktop.ini' COLLATE NOCASE OR name LIKE '%.aae' COLLATE NOCASE)" +
            (includeSidecars ? "" : " AND name NOT LIKE '%.aae' COLLATE NOCASE");
        var ids = new List<long>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) ids.Add(r.GetInt64(0));
        return ids;
    }

    /// <summary>Favorites change rarely but are consulted for every visible card.</summary>
    private HashSet<long>? _favorites;

    /// <summary>
    /// Loads the favorite ids on first use and keeps them for the life of the Catalog. After that,
    /// changes reach the set only through SetFavorite and DeleteMany. Callers hold _favLock so two
    /// threads never load or change it at the same time.
    /// </summary>
    private HashSet<long> Favorites()
    {
        if (_favorites is not null) return _favorites;
        var set = new HashSet<long>();
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT file_id FROM favorites";
        using var r = cmd.ExecuteReader();
        while (r.Read()) set.Add(r.GetInt64(0));
        return _favorites = set;
    }

    public bool IsFavorite(long id)
    {
        // Reads the cached set under the lock, loading it from the database on the first call.
        lock (_favLock) return Favorites().Contains(id);
    }

    public long FavoriteCount()
    {
        // Count through the grid query so the number matches what the view shows.
        return Count(new LibraryQuery(FavoritesOnly: true));
    }

    public void SetFavorite(IEnumerable<long> ids, bool favorite)
    {
        // Materialized once because the ids are walked twice, once for the SQL and once for the
        // cache.
        var targets = ids.ToList();
        // The read-check-write on the set must be atomic with the INSERT/DELETE
        // below, or a concurrent toggle leaves the two disagreeing.
        lock (_favLock)
        {
            using var c = Open();
            using var tx = c.BeginTransaction();
            using (var cmd = c.CreateCommand())
            {
                cmd.Transaction = tx;
                // INSERT OR IGNORE turns adding an existing favorite into a no-op, and deleting an
                // absent one affects no rows, so repeated ids do no harm.
                cmd.CommandText = favorite
                    ? "INSERT OR IGNORE INTO favorites(file_id) VALUES($i)"
                    : "DELETE FROM favorites WHERE file_id=$i";
                // One parameter is reused for every id inside a single transaction, so the whole
                // list is applied or none of it.
                var param = cmd.Parameters.Add("$i", SqliteType.Integer);
                foreach (var id in targets)
                {
                    param.Value = id;
                    cmd.ExecuteNonQuery();
                }
            }
            // The cache is updated only after this commit. A statement that throws leaves the
            // transaction to roll back on dispose, and the set stays as it was.
            tx.Commit();

            var favs = Favorites();
            foreach (var id in targets)
                if (favorite) favs.Add(id); else favs.Remove(id);
        }
    }

    /// <summary>Distinct extensions present in the library, optionally for one
    /// media kind. This feeds the "Extension" filter dropdown, which must reflect
    /// only the kind the user selected.</summary>
    public IReadOnlyList<string> Extensions(MediaKind? kind)
    {
        // DISTINCT under NOCASE folds spellings that differ only in case, such as .JPG and .jpg,
        // into one entry. Empty extensions are left out.
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT DISTINCT ext COLLATE NOCASE FROM files WHERE status=0 AND ext<>''" +
                          (kind is null ? "" : " AND kind=$kind") +
                          " ORDER BY ext COLLATE NOCASE";
        if (kind is not null) cmd.Parameters.AddWithValue("$kind", (int)kind);
        using var r = cmd.ExecuteReader();
        var list = new List<string>();
        while (r.Read()) list.Add(r.GetString(0));
        return list;
    }

    /// <summary>
    /// Counts across the whole library for an optional kind. Junk files are included because the
    /// query sets JunkFilter.Show.
    /// </summary>
    public IReadOnlyList<(string Extension, long Count)> ExtensionCounts(MediaKind? kind)
        => ExtensionCounts(new LibraryQuery(Kind: kind, Junk: JunkFilter.Show));

    /// <summary>Files matching the query, counted by extension.</summary>
    public IReadOnlyList<(string Extension, long Count)> ExtensionCounts(LibraryQuery query)
    {
        // Each count applies every filter in the query. Grouping ignores case, the same way the
        // Extension filter compares, so a listed count is what selecting that extension would
        // show.
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT ext COLLATE NOCASE, COUNT(*) FROM files WHERE " + Where(query, cmd) +
            " AND ext<>'' GROUP BY ext COLLATE NOCASE ORDER BY ext COLLATE NOCASE";
        using var r = cmd.ExecuteReader();
        var list = new List<(string Extension, long Count)>();
        while (r.Read()) list.Add((r.GetString(0), r.GetInt64(1)));
        return list;
    }

    /// <summary>Active files grouped as the filter sidebar presents them:
    /// specialized file families first, with photo and video groups naturally
    /// remaining independent from the specialized extensions listed beneath.</summary>
    public IReadOnlyDictionary<FileCategory, long> FileCategoryCounts()
    {
        // SQL groups the files by kind and extension, and C# maps each pair to a category with
        // FileCategories.Classify, adding up pairs that land in the same category. Junk is
        // excluded through JunkFilter.Hide.
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT kind, ext COLLATE NOCASE, COUNT(*) FROM files WHERE " +
            Where(new LibraryQuery(Junk: JunkFilter.Hide), cmd) +
            " GROUP BY kind, ext COLLATE NOCASE";
        using var r = cmd.ExecuteReader();
        var counts = new Dictionary<FileCategory, long>();
        while (r.Read())
        {
            var category = FileCategories.Classify((MediaKind)r.GetInt32(0), r.GetString(1));
            counts[category] = counts.GetValueOrDefault(category) + r.GetInt64(2);
        }
        return counts;
    }

    /// <summary>
    /// A category with its own extension set matches those extensions whatever the kind. Any other
    /// category means its base kind minus every specialized extension. With specialized extensions
    /// .psd and .dng, a base-kind category becomes kind=$categoryKind AND ext NOT IN
    /// ($categoryExt0,$categoryExt1).
    /// </summary>
    private static string CategoryPredicate(FileCategory category, SqliteCommand cmd)
    {
        bool specialized = FileCategories.TryGetExtensions(category, out var set);
        var names = string.Join(',', (set ?? FileCategories.SpecializedExtensions).Select((extension, index) =>
        {
            string name = "$categoryExt" + index;
            cmd.Parameters.AddWithValue(name, extension);
            return name;
        }));

        if (specialized) return "ext COLLATE NOCASE IN (" + names + ")";

        cmd.Parameters.AddWithValue("$categoryKind", (int)FileCategories.BaseKind(category));
        return "kind=$categoryKind AND ext COLLATE NOCASE NOT IN (" + names + ")";
    }

    /// <summary>
    /// Builds the WHERE clause as a chain of AND terms, one for each filter set in the query, and
    /// registers each value on cmd under a fixed name such as $k or $ext. Because the names are
    /// fixed, it is applied once per command. A filter that is not set adds nothing.
    /// </summary>
    private static string Where(LibraryQuery q, SqliteCommand cmd)
    {
        string w = "status=$s";
        cmd.Parameters.AddWithValue("$s", (int)q.Status);

        // A file matches when it carries any of the listed tags, not all of them. The comparison
        // ignores case.
        if (q.Tags?.Count > 0)
        {
            var names = q.Tags.Select((tag, i) =>
            {
                var name = "$tag" + i;
                cmd.Parameters.AddWithValue(name, tag);
                return name;
            });
            w += " AND id IN (SELECT file_id FROM tags WHERE tag COLLATE NOCASE IN (" +
                string.Join(',', names) + "))";
        }

        if (q.Kind is { } kind)
        {
            w += " AND kind=$k";
            cmd.Parameters.AddWithValue("$k", (int)kind);
        }
        if (q.Category is { } category)
            w += " AND " + CategoryPredicate(category, cmd);
        // Compared ignoring case, so .JPG and .jpg select the same files.
        if (q.Extension is { } ext)
        {
            w += " AND ext=$ext COLLATE NOCASE";
            cmd.Parameters.AddWithValue("$ext", ext);
        }
        // The minimum is inclusive and the maximum exclusive, so adjacent ranges such as [0, 1 MB)
        // and [1 MB, 10 MB) never share a file.
        if (q.MinimumSize is { } minSize)
        {
            w += " AND size >= $minsize";
            cmd.Parameters.AddWithValue("$minsize", minSize);
        }
        if (q.MaximumSize is { } maxSize)
        {
            w += " AND size < $maxsize";
            cmd.Parameters.AddWithValue("$maxsize", maxSize);
        }
        // A file's date is its capture time when known, otherwise the earlier of its created and
        // modified ticks; two-argument MIN is a scalar function in SQLite. Bounds are converted to
        // UTC ticks to match storage; from is inclusive and before is exclusive.
        if (q.FromUtc is { } from)
        {
            w += " AND COALESCE(captured, MIN(created, modified)) >= $fromDate";
            cmd.Parameters.AddWithValue("$fromDate", from.ToUniversalTime().Ticks);
        }
        if (q.BeforeUtc is { } before)
        {
            w += " AND COALESCE(captured, MIN(created, modified)) < $beforeDate";
            cmd.Parameters.AddWithValue("$beforeDate", before.ToUniversalTime().Ticks);
        }
        if (q.FavoritesOnly) w += " AND id IN (SELECT file_id FROM favorites)";
        // Limits the result to files journaled under the most recent non-undone import batch, and
        // only to rows with op 0 or 1 in that batch.
        if (q.LastImportOnly)
            w += " AND id IN (SELECT file_id FROM journal WHERE " +
                "batch=(" + LastImportBatchSql + ") " +
                "AND undone=0 AND op IN (0,1))";
        // The classifier supplies the predicate text and the marker list. Each marker is bound as
        // $ai0, $ai1 and so on, wrapped in % for a substring match.
        if (q.AiOnly)
        {
            w += " AND " + AiGeneratedClassifier.SqlPredicate("");
            for (int i = 0; i < AiGeneratedClassifier.Markers.Length; i++)
                cmd.Parameters.AddWithValue($"$ai{i}", $"%{AiGeneratedClassifier.Markers[i]}%");
        }
        // Both sides are lower-cased, so the test ignores case. There is one parameter per code
        // extension, in the collection's enumeration order.
        if (q.CodeOnly)
        {
            var names = string.Join(',', MediaCapabilities.CodeExtensions.Select((_, i) => "$code" + i));
            w += " AND LOWER(ext) IN (" + names + ")";
            for (int i = 0; i < MediaCapabilities.CodeExtensions.Count; i++)
                cmd.Parameters.AddWithValue("$code" + i, MediaCapabilities.CodeExtensions.ElementAt(i).ToLowerInvariant());
        }
        // A null Ranked list adds no restriction. An empty list adds AND 0, which matches nothing,
        // so an empty ranking yields no rows instead of every row.
        if (q.Ranked is not null)
            w += q.Ranked.Count == 0 ? " AND 0" : " AND id IN (" + string.Join(',', q.Ranked) + ")";
        // Only real photos can have a camera, so the classifier has nothing to
        // say about videos or documents. They are grouped under "no camera
        // recorded" instead of being misreported as AI-generated.
        if (q.Camera is { } camera)
        {
            if (camera == "\u0001none")
                w += " AND kind=1 AND shot IS NOT NULL AND camera IS NULL";
            else
            {
                w += " AND camera=$cam";
                cmd.Parameters.AddWithValue("$cam", camera);
            }
        }
        // The list is passed as one JSON array and unpacked with json_each, so any number of
        // cameras costs one parameter. If the list holds the sentinel, the no-camera group is
        // added with OR, and the surrounding parentheses keep that OR inside this filter.
        if (q.Cameras is { Count: > 0 } cameras)
        {
            w += " AND (camera IN (SELECT value FROM json_each($cameras))";
            cmd.Parameters.AddWithValue("$cameras",
                System.Text.Json.JsonSerializer.Serialize(cameras));
            if (cameras.Contains("\u0001none"))
                w += " OR (kind=1 AND shot IS NOT NULL AND camera IS NULL)";
            w += ")";
        }
        if (q.Proportion is { } ratio)
        {
            // Shapes match within a small tolerance, looser for very wide or
            // very tall frames.
            w += " AND proportion BETWEEN $ratioMin AND $ratioMax";
            // The tolerance is 1% for ordinary shapes and 2.5% at 2.3:1 or wider in either
            // direction. For ratio 1.5 the range is 1.5/1.01 ≈ 1.485 to 1.515; for 2.5 it is
            // 2.5/1.025 ≈ 2.439 to 2.5625.
            var tolerance = ratio >= 2.3 || ratio <= 1 / 2.3 ? 1.025 : 1.01;
            cmd.Parameters.AddWithValue("$ratioMin", ratio / tolerance);
            cmd.Parameters.AddWithValue("$ratioMax", ratio * tolerance);
        }
        // Narrows the result to one group of the grouped view. The key is compared against the
        // same expression Groups uses: as an integer for media type and as text otherwise.
        if (q.GroupKey is not null && q.By != GroupBy.None)
        {
            w += " AND " + GroupExpr(q.By) + "=$gk";
            cmd.Parameters.AddWithValue("$gk", q.By == GroupBy.MediaType ? int.Parse(q.GroupKey) : (object)q.GroupKey);
        }
        // Hide applies only to active-status queries, so the bin still lists recycled junk. Only
        // applies in any status.
        w += q.Junk switch
        {
            JunkFilter.Hide when q.Status == FileStatus.Active =>
                " AND NOT (substr(name,1,2)='._' OR name='.DS_Store' OR name='Thumbs.db' COLLATE NOCASE OR name='desktop.ini' COLLATE NOCASE OR name LIKE '%.aae' COLLATE NOCASE)",
            JunkFilter.Only =>
                " AND (substr(name,1,2)='._' OR name='.DS_Store' OR name='Thumbs.db' COLLATE NOCASE OR name='desktop.ini' COLLATE NOCASE OR name LIKE '%.aae' COLLATE NOCASE)",
            _ => ""
        };
        // NoLocation is limited to kind 1 rows whose details have been read. Files that could not
        // carry coordinates, and photos not yet examined, are therefore not listed as lacking a
        // location.
        w += q.Gps switch
        {
            GpsFilter.HasLocation => " AND lat IS NOT NULL",
            GpsFilter.NoLocation => " AND kind=1 AND shot IS NOT NULL AND lat IS NULL",
            _ => ""
        };
        // When screenshots are hidden, rows not yet examined (shot NULL) count as non-screenshots
        // and stay visible.
        w += q.Shots switch
        {
            ShotFilter.OnlyScreenshots => " AND shot=1",
            ShotFilter.HideScreenshots => " AND (shot IS NULL OR shot=0)",
            _ => ""
        };
        {
            // Every search word must match, in the name, in the original path or in the file's OCR
            // text. The LIKE pattern escapes wildcards, so searching for 50% becomes %50\%% and
            // matches a literal percent sign. The full-text query quotes the term, doubling any
            // inner quotes, and appends * for a prefix match, so report becomes "report"*.
            int i = 0;
            foreach (var term in q.Words)
            {
                w += $" AND (name LIKE $w{i} ESCAPE '\\' OR original_path LIKE $w{i} ESCAPE '\\' " +
                     $"OR id IN (SELECT rowid FROM ocr_fts WHERE ocr_fts MATCH $m{i}))";
                cmd.Parameters.AddWithValue($"$w{i}", "%" + EscapeLike(term) + "%");
                cmd.Parameters.AddWithValue($"$m{i}", "\"" + term.Replace("\"", "\"\"") + "\"*");
                i++;
            }
        }
        return w;
    }

    /// <summary>
    /// Place keys round coordinates to one decimal: latitude 48.8566, longitude 2.3522 gives
    /// '48.9,2.4'. Files without a latitude get NULL, which Groups skips.
    /// </summary>
    private static string GroupExpr(GroupBy by) => by switch
    {
        GroupBy.MediaType => "kind",
        GroupBy.Place => "CASE WHEN lat IS NULL THEN NULL ELSE printf('%.1f,%.1f', lat, lon) END",
        _ => DateKey(by)
    };

    /// <summary>
    /// Shifts the stored ticks to the Unix epoch and divides by 10,000,000 ticks per second so
    /// strftime's 'unixepoch' modifier can read them. Formatting in local time puts days and months
    /// on the local calendar. The date used is capture time, falling back to the earlier of created
    /// and modified, as in the date filters in Where.
    /// </summary>
    private static string DateKey(GroupBy by)
    {
        var fmt = by == GroupBy.Year ? "%Y" : by == GroupBy.Month ? "%Y-%m" : "%Y-%m-%d";
        return $"strftime('{fmt}', (COALESCE(captured, MIN(created, modified)) - 621355968000000000) / 10000000, 'unixepoch', 'localtime')";
    }

    /// <summary>
    /// GroupKey is cleared so that choosing one group does not remove the others from the list.
    /// Media type and place groups sort by file count, and date groups sort by key descending,
    /// newest first; ORDER BY 1 refers to the first selected column. MAX(id) gives the highest file
    /// id in each group.
    /// </summary>
    public IReadOnlyList<GroupInfo> Groups(LibraryQuery query, GroupBy by)
    {
        if (by == GroupBy.None) return [];
        using var c = Open();
        using var cmd = c.CreateCommand();
        var expr = GroupExpr(by);
        var order = by is GroupBy.MediaType or GroupBy.Place ? "COUNT(*) DESC" : "1 DESC";
        cmd.CommandText = $"SELECT {expr}, COUNT(*), COALESCE(SUM(size),0), MAX(id) FROM files " +
                          $"WHERE {Where(query with { GroupKey = null }, cmd)} GROUP BY 1 ORDER BY {order}";
        var groups = new List<GroupInfo>();
        using var r = cmd.ExecuteReader();
        // Rows whose key is NULL, such as files without a location under Place grouping, are
        // dropped.
        while (r.Read())
            if (!r.IsDBNull(0))
            {
                var key = by == GroupBy.MediaType ? r.GetInt32(0).ToString() : r.GetString(0);
                groups.Add(new GroupInfo(key, GroupLabel(by, key),
                    r.GetInt64(1), r.GetInt64(2), r.GetInt64(3)));
            }
        return groups;
    }

    /// <summary>
    /// Turns group keys into display text. Place key '-33.9,151.2' becomes '33.9° S, 151.2° E'.
    /// Month keys in yyyy-MM form become the month's full name and the year, and day keys in
    /// yyyy-MM-dd form become weekday, month, day and year, using the current culture's names. Any
    /// key that does not parse is shown unchanged.
    /// </summary>
    private static string GroupLabel(GroupBy by, string key) => by switch
    {
        GroupBy.MediaType => (MediaKind)int.Parse(key) switch
        {
            MediaKind.Image => "Photos", MediaKind.Video => "Videos",
            MediaKind.Audio => "Audio", MediaKind.Document => "Documents",
            _ => "Other files"
        },
        GroupBy.Place => key.Split(',') is [var lat, var lon] &&
            double.TryParse(lat, System.Globalization.CultureInfo.InvariantCulture, out var la) &&
            double.TryParse(lon, System.Globalization.CultureInfo.InvariantCulture, out var lo)
            ? $"{Math.Abs(la):0.0}° {(la < 0 ? "S" : "N")}, {Math.Abs(lo):0.0}° {(lo < 0 ? "W" : "E")}"
            : key,
        GroupBy.Month when DateTime.TryParseExact(key + "-01", "yyyy-MM-dd", null,
            System.Globalization.DateTimeStyles.None, out var month) => month.ToString("MMMM yyyy"),
        GroupBy.Day when DateTime.TryParseExact(key, "yyyy-MM-dd", null,
            System.Globalization.DateTimeStyles.None, out var day) => day.ToString("dddd, MMMM d, yyyy"),
        _ => key
    };

    /// <summary>
    /// Buckets files by month of modified only, not by the capture date that grouping and the date
    /// filters use. The direction follows the grid: ascending for oldest first, descending
    /// otherwise. Keys that are NULL or not in yyyy-MM form are skipped.
    /// </summary>
    public IReadOnlyList<TimelineBucket> Timeline(LibraryQuery query)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        var direction = query.Sort == SortOrder.OldestFirst ? "ASC" : "DESC";
        cmd.CommandText = "SELECT strftime('%Y-%m', (modified - 621355968000000000) / 10000000, 'unixepoch', 'localtime') AS k, COUNT(*) " +
                          $"FROM files WHERE {Where(query, cmd)} GROUP BY k ORDER BY k {direction}";
        var buckets = new List<TimelineBucket>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            if (r.IsDBNull(0)) continue;
            var value = r.GetString(0);
            if (value.Length == 7 && int.TryParse(value[..4], out var year) && int.TryParse(value[5..], out var month))
                buckets.Add(new TimelineBucket(year, month, r.GetInt64(1)));
        }
        return buckets;
    }

    /// <summary>
    /// The column's NOCASE collation makes the match ignore case, and rows of any status are
    /// returned. The column list is written out here and must stay in ReadAll's order.
    /// </summary>
    public MediaFile? GetByPath(string path)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT id, path, original_path, name, ext, kind, size, modified, created, captured, partial_hash, full_hash, imported, status, recycled, recycle_from, recycle_reason, keeper_id, camera, lat, lon FROM files WHERE path=$p";
        cmd.Parameters.AddWithValue("$p", path);
        return ReadAll(cmd).FirstOrDefault();
    }

    /// <summary>
    /// Existence check only. Like GetByPath, it ignores case and status.
    /// </summary>
    public bool HasPath(string path)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM files WHERE path=$p LIMIT 1";
        cmd.Parameters.AddWithValue("$p", path);
        return cmd.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Returns the row in any status, recycled ones included, or null when the id is unknown.
    /// </summary>
    public MediaFile? Get(long id)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT id, path, original_path, name, ext, kind, size, modified, created, captured, partial_hash, full_hash, imported, status, recycled, recycle_from, recycle_reason, keeper_id, camera, lat, lon FROM files WHERE id=$i";
        cmd.Parameters.AddWithValue("$i", id);
        return ReadAll(cmd).FirstOrDefault();
    }

    /// <summary>
    /// Active files of exactly this size in id order, so the earliest catalogued file comes first.
    /// </summary>
    public IReadOnlyList<MediaFile> ActiveBySize(long size)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = $"SELECT {Columns} FROM files WHERE status=0 AND size=$z ORDER BY id";
        cmd.Parameters.AddWithValue("$z", size);
        return ReadAll(cmd);
    }

    /// <summary>
    /// LIMIT 1 stops at the first hit, so this is cheaper than ActiveBySize when only the existence
    /// of a same-size file matters.
    /// </summary>
    public bool AnyActiveBySize(long size)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM files WHERE status=0 AND size=$z LIMIT 1";
        cmd.Parameters.AddWithValue("$z", size);
        return cmd.ExecuteScalar() is not null;
    }

    /// <summary>Same-size files already verified to have identical full content; anything else would need hashing first.</summary>
    public IReadOnlyList<MediaFile> ActiveBySizeAndHash(long size, string fullHash)
    {
        // Served by ix_files_sizehash, which covers status, size and full_hash together.
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = $"SELECT {Columns} FROM files WHERE status=0 AND size=$z AND full_hash=$h ORDER BY id";
        cmd.Parameters.AddWithValue("$z", size);
        cmd.Parameters.AddWithValue("$h", fullHash);
        return ReadAll(cmd);
    }

    /// <summary>Active files of a given size that have not been fingerprinted yet; a same-size file with a recorded hash can be grouped without ever being opened.</summary>
    public IReadOnlyList<MediaFile> ActiveBySizeUnhashed(long size)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // full_hash IS NULL keeps only the rows that would need reading before they could be
        // compared by content.
        cmd.CommandText = $"SELECT {Columns} FROM files WHERE status=0 AND size=$z AND full_hash IS NULL ORDER BY id";
        cmd.Parameters.AddWithValue("$z", size);
        return ReadAll(cmd);
    }

    /// <summary>Active rows under a source root, read in id order in
    /// fixed-size batches.</summary>
    public IReadOnlyList<MediaFile> UnderRoot(string root, long afterId, int limit)
    {
        // Keyset paging: pass the last id of the previous batch as afterId, or 0 to start.
        // Appending a separator to the root stops C:\Photos from also matching C:\Photos2, and
        // EscapeLike keeps _ and % in folder names literal.
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = $"SELECT {Columns} FROM files WHERE status=0 AND id>$a AND path LIKE $p ESCAPE '\\' ORDER BY id LIMIT $l";
        cmd.Parameters.AddWithValue("$a", afterId);
        cmd.Parameters.AddWithValue("$p", EscapeLike(WithSeparator(root)) + "%");
        cmd.Parameters.AddWithValue("$l", limit);
        return ReadAll(cmd);
    }

    /// <summary>Active nonzero-size files that share their size with at least
    /// one other active file.</summary>
    public IReadOnlyList<MediaFile> SizeCollisions()
    {
        // Zero-byte files are left out, so empty files are never paired by size. Ordering by size,
        // then id, keeps each group of same-size files together.
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = $"""
SELECT {Columns} FROM files
WHERE status=0 AND size>0 AND size IN
    (SELECT size FROM files WHERE status=0 AND size>0 GROUP BY size HAVING COUNT(*)>1)
ORDER BY size, id
""";
        return ReadAll(cmd);
    }

    /// <summary>
    /// New paths are inserted with status 0 and no hashes. For a known path the row's size and
    /// dates are refreshed; cached hashes and details survive only when size and modified are both
    /// unchanged, otherwise each CASE yields NULL and the background passes pick the file up again.
    /// Name, extension, kind, original path, import time and status of an existing row are left
    /// alone. Every row touched gets scanToken, which PruneUnseen relies on afterwards.
    /// </summary>
    public void Upsert(IEnumerable<MediaFile> files, long scanToken = 0)
    {
        using var c = Open();
        using var tx = c.BeginTransaction();
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
INSERT INTO files (path, original_path, name, ext, kind, size, modified, created, captured,
                   partial_hash, full_hash, imported, status, scan)
VALUES ($path, $orig, $name, $ext, $kind, $size, $mod, $cre, $cap, NULL, NULL, $imp, 0, $scan)
ON CONFLICT(path) DO UPDATE SET
    scan=excluded.scan,
    size=excluded.size, modified=excluded.modified, created=excluded.created,
    captured=excluded.captured,
    partial_hash = CASE WHEN files.size=excluded.size AND files.modified=excluded.modified
                        THEN files.partial_hash END,
    full_hash    = CASE WHEN files.size=excluded.size AND files.modified=excluded.modified
                        THEN files.full_hash END,
    dhash        = CASE WHEN files.size=excluded.size AND files.modified=excluded.modified
                        THEN files.dhash END,
    chash        = CASE WHEN files.size=excluded.size AND files.modified=excluded.modified
                        THEN files.chash END,
    camera       = CASE WHEN files.size=excluded.size AND files.modified=excluded.modified
                        THEN files.camera END,
    shot         = CASE WHEN files.size=excluded.size AND files.modified=excluded.modified
                        THEN files.shot END,
    lat          = CASE WHEN files.size=excluded.size AND files.modified=excluded.modified
                        THEN files.lat END,
    lon          = CASE WHEN files.size=excluded.size AND files.modified=excluded.modified
                        THEN files.lon END,
    proportion   = CASE WHEN files.size=excluded.size AND files.modified=excluded.modified
                        THEN files.proportion END;
""";
        // Parameters are created once and their values swapped per file, all inside one
        // transaction, so a large scan commits once.
        var p = cmd.Parameters;
        var pPath = p.Add("$path", SqliteType.Text);
        var pOrig = p.Add("$orig", SqliteType.Text);
        var pName = p.Add("$name", SqliteType.Text);
        var pExt = p.Add("$ext", SqliteType.Text);
        var pKind = p.Add("$kind", SqliteType.Integer);
        var pSize = p.Add("$size", SqliteType.Integer);
        var pMod = p.Add("$mod", SqliteType.Integer);
        var pCre = p.Add("$cre", SqliteType.Integer);
        var pCap = p.Add("$cap", SqliteType.Integer);
        var pImp = p.Add("$imp", SqliteType.Integer);
        p.AddWithValue("$scan", scanToken);

        foreach (var f in files)
        {
            pPath.Value = f.Path;
            pOrig.Value = f.OriginalPath;
            pName.Value = f.Name;
            pExt.Value = f.Extension;
            pKind.Value = (int)f.Kind;
            pSize.Value = f.Size;
            pMod.Value = f.ModifiedUtc.Ticks;
            pCre.Value = f.CreatedUtc.Ticks;
            // A missing capture time is stored as NULL, which the date expressions replace with
            // the earlier of created and modified.
            pCap.Value = f.CapturedUtc is { } cap ? cap.Ticks : DBNull.Value;
            pImp.Value = f.ImportedUtc.Ticks;
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Writes a complete row, including hashes and recycle fields, and returns its new id from
    /// last_insert_rowid in the same command. A path already in the catalog fails the unique
    /// constraint instead of updating the existing row.
    /// </summary>
    public long Insert(MediaFile f)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
INSERT INTO files (path, original_path, name, ext, kind, size, modified, created, captured,
                   partial_hash, full_hash, imported, status,
                   recycled, recycle_from, recycle_reason, keeper_id)
VALUES ($path, $orig, $name, $ext, $kind, $size, $mod, $cre, $cap,
        $ph, $fh, $imp, $st, $rec, $rfrom, $rreason, $keeper);
SELECT last_insert_rowid();
""";
        cmd.Parameters.AddWithValue("$path", f.Path);
        cmd.Parameters.AddWithValue("$orig", f.OriginalPath);
        cmd.Parameters.AddWithValue("$name", f.Name);
        cmd.Parameters.AddWithValue("$ext", f.Extension);
        cmd.Parameters.AddWithValue("$kind", (int)f.Kind);
        cmd.Parameters.AddWithValue("$size", f.Size);
        cmd.Parameters.AddWithValue("$mod", f.ModifiedUtc.Ticks);
        cmd.Parameters.AddWithValue("$cre", f.CreatedUtc.Ticks);
        cmd.Parameters.AddWithValue("$cap", f.CapturedUtc is { } cap ? cap.Ticks : (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$ph", f.PartialHash ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$fh", f.FullHash ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$imp", f.ImportedUtc.Ticks);
        cmd.Parameters.AddWithValue("$st", (int)f.Status);
        cmd.Parameters.AddWithValue("$rec", f.RecycledUtc is { } rec ? rec.Ticks : (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$rfrom", f.RecycleFrom ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$rreason", f.RecycleReason ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$keeper", f.KeeperId is { } k ? k : (object)DBNull.Value);
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>
    /// Both setters overwrite one text column by id. An unknown id updates nothing.
    /// </summary>
    public void SetPartialHash(long id, string hash) => SetText("partial_hash", id, hash);
    public void SetFullHash(long id, string hash) => SetText("full_hash", id, hash);

    /// <summary>Discards a file's registered content fingerprint after it was
    /// rewritten. Used only when the rewritten bytes can never be hashed.</summary>
    internal void ClearExactFingerprints(long id)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE files SET partial_hash=NULL, full_hash=NULL WHERE id=$i";
        cmd.Parameters.AddWithValue("$i", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Stores capturedUtc.Ticks without converting its kind, so the value must already be UTC to
    /// agree with the other date columns.
    /// </summary>
    public void SetCaptured(long id, DateTime capturedUtc)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE files SET captured=$v WHERE id=$i";
        cmd.Parameters.AddWithValue("$v", capturedUtc.Ticks);
        cmd.Parameters.AddWithValue("$i", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// column is spliced into the SQL text; SetPartialHash and SetFullHash pass fixed column names.
    /// </summary>
    private void SetText(string column, long id, string value)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = $"UPDATE files SET {column}=$h WHERE id=$i";
        cmd.Parameters.AddWithValue("$h", value);
        cmd.Parameters.AddWithValue("$i", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Name and extension are derived from the new path. Path.GetExtension includes the dot and
    /// returns an empty string for a name without one. Unlike RecordMove, no journal row is written
    /// and the old path is not checked.
    /// </summary>
    public void UpdatePath(long id, string newPath)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE files SET path=$p, name=$n, ext=$e WHERE id=$i";
        cmd.Parameters.AddWithValue("$p", newPath);
        cmd.Parameters.AddWithValue("$n", Path.GetFileName(newPath));
        cmd.Parameters.AddWithValue("$e", Path.GetExtension(newPath));
        cmd.Parameters.AddWithValue("$i", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Updates the catalog row, appends a Moved journal entry and clears the file's pending move in
    /// one transaction, so all three take effect or none do.
    /// </summary>
    public void RecordMove(Batch batch, long id, string from, string to)
    {
        using var c = Open();
        using var tx = c.BeginTransaction();
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        // from_path is part of the predicate: this is a compare-and-swap against
        // what the job planned for this exact source path, so a stale row cannot
        // be repointed at a destination that was never proven.
        cmd.CommandText = "UPDATE files SET path=$to, name=$name, ext=$ext WHERE id=$id AND path=$from;";
        cmd.Parameters.AddWithValue("$to", to);
        cmd.Parameters.AddWithValue("$name", Path.GetFileName(to));
        cmd.Parameters.AddWithValue("$ext", Path.GetExtension(to));
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$from", from);
        // Zero affected rows means the row's path is no longer from or the id is gone. The throw
        // leaves the transaction uncommitted, and disposing it rolls back.
        if (cmd.ExecuteNonQuery() != 1)
            throw new InvalidOperationException("The catalog entry changed while the file was being moved.");
        // The journal insert reuses the $id, $from and $to values already bound for the update.
        cmd.CommandText = """
INSERT INTO journal(batch,label,op,file_id,from_path,to_path,at)
VALUES($batch,$label,$op,$id,$from,$to,$at)
""";
        cmd.Parameters.AddWithValue("$batch", batch.Id);
        cmd.Parameters.AddWithValue("$label", batch.Label);
        cmd.Parameters.AddWithValue("$op", (int)JournalOp.Moved);
        cmd.Parameters.AddWithValue("$at", DateTime.UtcNow.Ticks);
        cmd.ExecuteNonQuery();
        cmd.CommandText = "DELETE FROM pending_moves WHERE file_id=$id";
        cmd.ExecuteNonQuery();
        tx.Commit();
    }

    /// <summary>
    /// Rewrites every child path from fromRoot to toRoot in one transaction. When a batch is given,
    /// one FolderMoved journal row covers the whole folder instead of one row per file. For
    /// fromRoot D:\A and toRoot E:\B, child D:\A\x\1.jpg becomes E:\B\x\1.jpg.
    /// </summary>
    public void RecordDirectoryMove(Batch? batch, string fromRoot, string toRoot,
                                    IReadOnlyList<MediaFile> children)
    {
        string fromPrefix = WithSeparator(fromRoot);
        string toPrefix = WithSeparator(toRoot);
        using var c = Open();
        using var tx = c.BeginTransaction();
        using (var cmd = c.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "UPDATE files SET path=$to, name=$name, ext=$ext WHERE id=$id AND path=$from";
            var to = cmd.Parameters.Add("$to", SqliteType.Text);
            var name = cmd.Parameters.Add("$name", SqliteType.Text);
            var ext = cmd.Parameters.Add("$ext", SqliteType.Text);
            var id = cmd.Parameters.Add("$id", SqliteType.Integer);
            var from = cmd.Parameters.Add("$from", SqliteType.Text);
            foreach (var child in children)
            {
                // The prefix check ignores case, like the catalog's paths. Either a child outside
                // the folder or a row whose path has changed aborts the whole move.
                if (!child.Path.StartsWith(fromPrefix, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("A catalog entry is outside the directory being moved.");
                string destination = toPrefix + child.Path[fromPrefix.Length..];
                to.Value = destination;
                name.Value = Path.GetFileName(destination);
                ext.Value = Path.GetExtension(destination);
                id.Value = child.Id;
                from.Value = child.Path;
                if (cmd.ExecuteNonQuery() != 1)
                    throw new InvalidOperationException("The catalog changed while the directory was being moved.");
            }
            if (batch is not null)
            {
                using var journal = c.CreateCommand();
                journal.Transaction = tx;
                journal.CommandText = """
INSERT INTO journal(batch,label,op,file_id,from_path,to_path,at) VALUES($batch,$label,$op,$id,$from,$to,$at)
""";
                journal.Parameters.AddWithValue("$batch", batch.Id);
                journal.Parameters.AddWithValue("$label", batch.Label);
                journal.Parameters.AddWithValue("$op", (int)JournalOp.FolderMoved);
                // file_id 0 matches no catalogued row, because SQLite assigns row ids starting at
                // 1. The entry covers the folder as a whole.
                journal.Parameters.AddWithValue("$id", 0);
                journal.Parameters.AddWithValue("$from", fromRoot);
                journal.Parameters.AddWithValue("$to", toRoot);
                journal.Parameters.AddWithValue("$at", DateTime.UtcNow.Ticks);
                journal.ExecuteNonQuery();
            }
            tx.Commit();
        }
    }

    /// <summary>
    /// Records the intended move, with the expected content hash, before the file is touched, so
    /// RecoverPendingMoves can complete the catalog update after an interruption. file_id is the
    /// key, so a second pending move for the same file fails until the first is recorded or
    /// cleared.
    /// </summary>
    public void PrepareMove(Batch batch, long id, string from, string to, string hash)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText =
            "INSERT INTO pending_moves(file_id,batch,label,from_path,to_path,hash) VALUES($id,$batch,$label,$from,$to,$hash)";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$batch", batch.Id);
        cmd.Parameters.AddWithValue("$label", batch.Label);
        cmd.Parameters.AddWithValue("$from", from);
        cmd.Parameters.AddWithValue("$to", to);
        cmd.Parameters.AddWithValue("$hash", hash);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Drops the pending entry. RecordMove does the same inside its own transaction.
    /// </summary>
    public void ClearPendingMove(long id)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "DELETE FROM pending_moves WHERE file_id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Moves that were prepared but never recorded, oldest first.</summary>
    public IReadOnlyList<(string From, string To)> UnresolvedMoves()
    {
        // Lists each pending source and destination as recorded, without checking the disk.
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT from_path,to_path FROM pending_moves ORDER BY rowid";
        using var r = cmd.ExecuteReader();
        var moves = new List<(string, string)>();
        while (r.Read())
            moves.Add((r.GetString(0), r.GetString(1)));
        return moves;
    }

    /// <summary>Completes prepared moves whose file already reached its
    /// destination with the expected hash but whose catalog update was lost.
    /// Returns how many were recovered.</summary>
    public int RecoverPendingMoves()
    {
        // Reads every pending row first and closes the connection, because each recovery step
        // opens its own connections through Get, ClearPendingMove and RecordMove.
        var moves = new List<(long Id, Batch Batch, string From, string To, string Hash)>();
        using (var c = Open())
        using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = "SELECT file_id,batch,label,from_path,to_path,hash FROM pending_moves";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                moves.Add((r.GetInt64(0), new Batch(r.GetString(1), r.GetString(2)),
                           r.GetString(3), r.GetString(4), r.GetString(5)));
        }

        int recovered = 0;
        foreach (var pending in moves)
        {
            // If the container disappeared, do not discard the request; try again.
            if (!Directory.Exists(Path.GetDirectoryName(pending.From)) ||
                !Directory.Exists(Path.GetDirectoryName(pending.To)))
                continue;

            // The decision rests on what is on disk. Source present with destination absent means
            // the move never happened, so the request is dropped. Both present or both absent is
            // ambiguous and stays pending. Only the case where just the destination exists goes on
            // to completion.
            bool sourcePresent = File.Exists(pending.From);
            bool destinationPresent = File.Exists(pending.To);
            if (sourcePresent && !destinationPresent)
            {
                ClearPendingMove(pending.Id);
                continue;
            }
            if (sourcePresent || !destinationPresent) continue;

            // The catalog must still point at the source; otherwise something else has already
            // changed the row. RecordMove's compare-and-swap would reject it too.
            if (Get(pending.Id)?.Path != pending.From) continue;
            try
            {
                // The destination is hashed in full and must equal the hash recorded by
                // PrepareMove, so a different file that happens to sit at the target is not
                // adopted. I/O, access, database and compare-and-swap failures all leave the entry
                // pending for a later attempt.
                if (FileHasher.FullHash(pending.To) != pending.Hash) continue;
                RecordMove(pending.Batch, pending.Id, pending.From, pending.To);
                recovered++;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (SqliteException) { }
            catch (InvalidOperationException) { }
        }
        return recovered;
    }

    /// <summary>
    /// Points the row at its place in the bin and sets status 1. It also records the original path,
    /// the reason and an optional keeper id. name and ext are left unchanged.
    /// </summary>
    public void MarkRecycled(long id, string binPath, string fromPath, string reason, long? keeperId, DateTime utc)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
UPDATE files SET path=$p, status=1, recycled=$t, recycle_from=$f, recycle_reason=$r, keeper_id=$k
WHERE id=$i
""";
        cmd.Parameters.AddWithValue("$p", binPath);
        cmd.Parameters.AddWithValue("$t", utc.Ticks);
        cmd.Parameters.AddWithValue("$f", fromPath);
        cmd.Parameters.AddWithValue("$r", reason);
        cmd.Parameters.AddWithValue("$k", keeperId is { } k ? k : (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$i", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the row to status 0 at the given path, recomputes name and extension, and clears
    /// every recycle field.
    /// </summary>
    public void MarkRestored(long id, string path)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
UPDATE files SET path=$p, name=$n, ext=$e, status=0,
                 recycled=NULL, recycle_from=NULL, recycle_reason=NULL, keeper_id=NULL
WHERE id=$i
""";
        cmd.Parameters.AddWithValue("$p", path);
        cmd.Parameters.AddWithValue("$n", Path.GetFileName(path));
        cmd.Parameters.AddWithValue("$e", Path.GetExtension(path));
        cmd.Parameters.AddWithValue("$i", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Single-id form of DeleteMany, so it also updates the favorites cache.
    /// </summary>
    public void Delete(long id) => DeleteMany([id]);

    /// <summary>
    /// Removes each file from files and every side table in one transaction. One prepared command
    /// per table is reused for every id. ocr_fts is keyed by rowid, which SetOcrText sets to the
    /// file id. An empty list returns before any connection is opened.
    /// </summary>
    public void DeleteMany(IReadOnlyList<long> ids)
    {
        if (ids.Count == 0) return;
        using var c = Open();
        using var tx = c.BeginTransaction();
        var commands = new List<(SqliteCommand Command, SqliteParameter Id)>();
        foreach (var sql in new[]
                 { "DELETE FROM ocr_fts WHERE rowid=$i", "DELETE FROM files WHERE id=$i",
                   "DELETE FROM journal WHERE file_id=$i", "DELETE FROM sources WHERE file_id=$i",
                   "DELETE FROM ocr WHERE file_id=$i", "DELETE FROM embed WHERE file_id=$i",
                   "DELETE FROM favorites WHERE file_id=$i", "DELETE FROM tags WHERE file_id=$i", "DELETE FROM tag_analysis WHERE file_id=$i" })
        {
            var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            commands.Add((cmd, cmd.Parameters.Add("$i", SqliteType.Integer)));
        }
        foreach (var id in ids)
            foreach (var (cmd, param) in commands)
            {
                param.Value = id;
                cmd.ExecuteNonQuery();
            }
        tx.Commit();
        foreach (var (cmd, _) in commands) cmd.Dispose();
        // The favorites cache drops the ids only after the commit. A cache that was never loaded
        // stays unloaded.
        lock (_favLock) _favorites?.ExceptWith(ids);
    }

    /// <summary>Removes catalog rows for active-status files located under <paramref name="root"/>
    /// whose paths are not in <paramref name="existingPaths"/>. Returns rows removed.</summary>
    public int Prune(IEnumerable<string> existingPaths, string root)
    {
        // Ignores case to agree with the path column's NOCASE collation, so a path reported in
        // different case still counts as present.
        var keep = new HashSet<string>(existingPaths, StringComparer.OrdinalIgnoreCase);
        using var c = Open();
        var stale = new List<long>();
        using (var cmd = c.CreateCommand())
        {
            // Only active rows whose path starts with root plus a separator are considered.
            // Recycled rows under the root are kept.
            cmd.CommandText = "SELECT id, path FROM files WHERE status=0 AND path LIKE $p ESCAPE '\\'";
            cmd.Parameters.AddWithValue("$p", EscapeLike(WithSeparator(root)) + "%");
            using var r = cmd.ExecuteReader();
            while (r.Read())
                if (!keep.Contains(r.GetString(1))) stale.Add(r.GetInt64(0));
        }

        // Ids are collected first and deleted after the reader has closed, through DeleteMany's
        // own transaction.
        DeleteMany(stale);
        return stale.Count;
    }

    /// <summary>Removes active catalog rows under <paramref name="root"/>
    /// that the scan identified by <paramref name="scanToken"/> did not
    /// enumerate. Returns rows removed.</summary>
    public int PruneUnseen(string root, long scanToken)
    {
        var stale = new List<long>();
        using (var c = Open())
        using (var cmd = c.CreateCommand())
        {
            // A row under root that this scan did not stamp through Upsert still carries an older
            // token and is removed. The scan must upsert every file it found, with the same token,
            // before this runs.
            cmd.CommandText = "SELECT id FROM files WHERE status=0 AND scan<>$t AND path LIKE $p ESCAPE '\\'";
            cmd.Parameters.AddWithValue("$t", scanToken);
            cmd.Parameters.AddWithValue("$p", EscapeLike(WithSeparator(root)) + "%");
            using var r = cmd.ExecuteReader();
            while (r.Read()) stale.Add(r.GetInt64(0));
        }
        DeleteMany(stale);
        return stale.Count;
    }

    /// <summary>Recycled files whose deletion date is older than <paramref name="cutoffUtc"/> are due for permanent removal.</summary>
    public IReadOnlyList<long> BinIdsOlderThan(DateTime cutoffUtc)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // Considers bin rows only. recycled holds UTC ticks, and a NULL recycled time never
        // satisfies the comparison.
        cmd.CommandText = "SELECT id FROM files WHERE status=1 AND recycled<$t";
        cmd.Parameters.AddWithValue("$t", cutoffUtc.Ticks);
        var ids = new List<long>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) ids.Add(r.GetInt64(0));
        return ids;
    }

    /// <summary>
    /// Keyset paging over every active file in id order.
    /// </summary>
    public IReadOnlyList<MediaFile> ActiveAfter(long afterId, int limit)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = $"SELECT {Columns} FROM files WHERE status=0 AND id>$a ORDER BY id LIMIT $l";
        cmd.Parameters.AddWithValue("$a", afterId);
        cmd.Parameters.AddWithValue("$l", limit);
        return ReadAll(cmd);
    }

    public IReadOnlyList<MediaFile> ImagesNeedingDetails(int limit, long afterId = 0)
        => FilesNeedingDetails(MediaKind.Image, limit, afterId);

    /// <summary>
    /// Images stay in this queue while either the screenshot flag or the proportion is missing;
    /// other kinds stay only while the proportion is missing. The queue shrinks as SetDetails and
    /// SetVideoProportions fill those columns.
    /// </summary>
    public IReadOnlyList<MediaFile> FilesNeedingDetails(MediaKind kind, int limit, long afterId = 0)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = $"SELECT {Columns} FROM files WHERE status=0 AND kind=$k AND {PendingDetails(kind)} AND id>$a " +
                          "ORDER BY id LIMIT $l";
        cmd.Parameters.AddWithValue("$k", (int)kind);
        cmd.Parameters.AddWithValue("$a", afterId);
        cmd.Parameters.AddWithValue("$l", limit);
        return ReadAll(cmd);
    }

    public long ImagesNeedingDetailsCount() => FilesNeedingDetailsCount(MediaKind.Image);

    public long FilesNeedingDetailsCount(MediaKind kind)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM files WHERE status=0 AND kind=$k AND " + PendingDetails(kind);
        cmd.Parameters.AddWithValue("$k", (int)kind);
        return (long)cmd.ExecuteScalar()!;
    }

    private static string PendingDetails(MediaKind kind)
        => kind == MediaKind.Image
            ? "(shot IS NULL OR proportion IS NULL)"
            : "proportion IS NULL";

    /// <summary>
    /// Without a snapshot the results are written unconditionally: camera, coordinates and
    /// screenshot flag are replaced, and the proportion comes from PhotoDetails.
    /// </summary>
    public void SetDetails(IEnumerable<(long Id, string? Camera, bool IsScreenshot, double? Latitude, double? Longitude)> rows)
        => SetDetails(rows.Select(row => (row.Id,
            new PhotoDetails(row.Camera, row.IsScreenshot, row.Latitude, row.Longitude), (MediaFile?)null)));

    /// <summary>Applies detail results only while each row still describes the
    /// exact file snapshot that was read; otherwise the new scan's row wins.</summary>
    internal void SetDetails(IEnumerable<(MediaFile File, PhotoDetails Details)> rows)
        => SetDetails(rows.Select(row => (row.File.Id, row.Details, (MediaFile?)row.File)));

    /// <summary>
    /// With a snapshot the update applies only if modified, size and path still equal what was
    /// read, so a file rescanned in the meantime keeps its new row; camera and coordinates are then
    /// filled only while shot is still NULL, and an existing shot value wins through COALESCE.
    /// Without a snapshot ($modified is NULL) every column is overwritten. proportion is replaced
    /// only by a non-null new value.
    /// </summary>
    private void SetDetails(IEnumerable<(long Id, PhotoDetails Details, MediaFile? Snapshot)> rows)
    {
        using var c = Open();
        using var tx = c.BeginTransaction();
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
UPDATE files SET camera=CASE WHEN shot IS NULL OR $modified IS NULL THEN $c ELSE camera END,
    lat=CASE WHEN shot IS NULL OR $modified IS NULL THEN $la ELSE lat END,
    lon=CASE WHEN shot IS NULL OR $modified IS NULL THEN $lo ELSE lon END,
    shot=CASE WHEN $modified IS NULL THEN $s ELSE COALESCE(shot,$s) END,
    proportion=COALESCE($ratio,proportion)
WHERE id=$i AND ($modified IS NULL OR (modified=$modified AND size=$size AND path=$path));
""";
        var pLat = cmd.Parameters.Add("$la", SqliteType.Real);
        var pLon = cmd.Parameters.Add("$lo", SqliteType.Real);
        var pCam = cmd.Parameters.Add("$c", SqliteType.Text);
        var pShot = cmd.Parameters.Add("$s", SqliteType.Integer);
        var pId = cmd.Parameters.Add("$i", SqliteType.Integer);
        var pRatio = cmd.Parameters.Add("$ratio", SqliteType.Real);
        var pModified = cmd.Parameters.Add("$modified", SqliteType.Integer);
        var pSize = cmd.Parameters.Add("$size", SqliteType.Integer);
        var pPath = cmd.Parameters.Add("$path", SqliteType.Text);
        foreach (var (id, d, file) in rows)
        {
            pLat.Value = (object?)d.Latitude ?? DBNull.Value;
            pLon.Value = (object?)d.Longitude ?? DBNull.Value;
            pCam.Value = d.Camera ?? (object)DBNull.Value;
            // Stored as 1 only when IsScreenshot is true; false and unknown both become 0, which
            // still marks the row as examined.
            pShot.Value = d.IsScreenshot == true ? 1 : 0;
            pId.Value = id;
            pRatio.Value = (object?)d.Proportion ?? DBNull.Value;
            pModified.Value = file?.ModifiedUtc.Ticks ?? (object)DBNull.Value;
            pSize.Value = file?.Size ?? (object)DBNull.Value;
            pPath.Value = file?.Path ?? (object)DBNull.Value;
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Writes only to kind 2 rows that still match the snapshot's modified ticks, size and path. A
    /// stale result updates nothing.
    /// </summary>
    public void SetVideoProportions(IEnumerable<(MediaFile File, double Proportion)> rows)
    {
        using var c = Open();
        using var tx = c.BeginTransaction();
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "UPDATE files SET proportion=$ratio WHERE id=$id AND kind=2 AND modified=$modified AND size=$size AND path=$path;";
        var pRatio = cmd.Parameters.Add("$ratio", SqliteType.Real);
        var pId = cmd.Parameters.Add("$id", SqliteType.Integer);
        var pModified = cmd.Parameters.Add("$modified", SqliteType.Integer);
        var pSize = cmd.Parameters.Add("$size", SqliteType.Integer);
        var pPath = cmd.Parameters.Add("$path", SqliteType.Text);
        foreach (var (file, ratio) in rows)
        {
            pRatio.Value = ratio; pId.Value = file.Id;
            pModified.Value = file.ModifiedUtc.Ticks; pSize.Value = file.Size; pPath.Value = file.Path;
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>Images not yet examined for text in their current version,
    /// screenshots first.</summary>
    public IReadOnlyList<MediaFile> ImagesNeedingOcr(int limit)
    {
        // A file needs OCR when no ocr row carries its current size-modified signature. IS returns
        // false for a NULL sig, so a row without a signature also counts as outdated. Ordering by
        // COALESCE(shot,0) DESC puts shot=1 ahead of unexamined and non-screenshot images.
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText =
            $"SELECT {Columns} FROM files f WHERE status=0 AND kind=1 AND NOT (substr(name,1,2)='._' OR name='.DS_Store' OR " +
            "name='Thumbs.db' COLLATE NOCASE OR name='desktop.ini' COLLATE NOCASE OR name LIKE '%.aae' COLLATE NOCASE) AND " +
            "NOT EXISTS (SELECT 1 FROM ocr WHERE file_id=f.id AND sig IS f.size||'-'||f.modified) ORDER BY COALESCE(shot,0) DESC, id LIMIT $l";
        cmd.Parameters.AddWithValue("$l", limit);
        return ReadAll(cmd);
    }

    /// <summary>
    /// Same condition as ImagesNeedingOcr, without the limit or ordering.
    /// </summary>
    public long ImagesNeedingOcrCount()
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText =
            "SELECT COUNT(*) FROM files f WHERE status=0 AND kind=1 AND NOT (substr(name,1,2)='._' OR name='.DS_Store' OR " +
            "name='Thumbs.db' COLLATE NOCASE OR name='desktop.ini' COLLATE NOCASE OR name LIKE '%.aae' COLLATE NOCASE) AND " +
            "NOT EXISTS (SELECT 1 FROM ocr WHERE file_id=f.id AND sig IS f.size||'-'||f.modified)";
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>
    /// For each result, the ocr row stores the text length and the file's current signature, and
    /// any old full-text row is deleted. A new full-text row is added only for non-empty text, so
    /// an empty result still takes the image off the queue without adding searchable text.
    /// </summary>
    public void SetOcrText(IEnumerable<(long Id, string Text)> rows)
    {
        using var c = Open();
        using var tx = c.BeginTransaction();
        using var ins = c.CreateCommand();
        ins.Transaction = tx;
        ins.CommandText = "INSERT OR REPLACE INTO ocr(file_id, chars, sig) VALUES($i,$n,(SELECT size||'-'||modified FROM files WHERE id=$i)); DELETE FROM ocr_fts WHERE rowid=$i;";
        var pI = ins.Parameters.Add("$i", SqliteType.Integer);
        var pN = ins.Parameters.Add("$n", SqliteType.Integer);

        using var fts = c.CreateCommand();
        fts.Transaction = tx;
        fts.CommandText = "INSERT INTO ocr_fts(rowid, text) VALUES($i,$t)";
        var pFi = fts.Parameters.Add("$i", SqliteType.Integer);
        var pFt = fts.Parameters.Add("$t", SqliteType.Text);

        foreach (var (id, text) in rows)
        {
            pI.Value = id;
            pN.Value = text.Length;
            ins.ExecuteNonQuery();
            if (text.Length > 0)
            {
                pFi.Value = id;
                pFt.Value = text;
                fts.ExecuteNonQuery();
            }
        }
        tx.Commit();
    }

    /// <summary>Increments whenever the stored embeddings change.</summary>
    public string EmbeddingRevision => GetMeta("embedding_revision") ?? "0";

    /// <summary>
    /// Also drops suggested tags and tag analyses, which are derived from the vectors, and bumps
    /// the revision, all in one transaction. Confirmed tags stay.
    /// </summary>
    public void ClearEmbeddings()
    {
        using var c = Open();
        using var tx = c.BeginTransaction();
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "DELETE FROM embed; DELETE FROM tags WHERE suggested=1; DELETE FROM tag_analysis; " + EmbeddingRevisionSql;
        cmd.ExecuteNonQuery();
        tx.Commit();
    }

    /// <summary>
    /// kind IN (1, CASE …) expands to kind 1 alone, or to kinds 1 and 2 when includeVideos is set.
    /// A file needs an embedding when no embed row carries its current signature, the same rule as
    /// the OCR queue.
    /// </summary>
    public IReadOnlyList<MediaFile> ImagesNeedingEmbedding(int limit, bool includeVideos = false)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText =
            $"SELECT {Columns} FROM files f WHERE status=0 AND kind IN (1,CASE WHEN $video=1 THEN 2 ELSE 1 END) AND NOT (substr(name,1,2)='._' OR name='.DS_Store' OR " +
            "name='Thumbs.db' COLLATE NOCASE OR name='desktop.ini' COLLATE NOCASE OR name LIKE '%.aae' COLLATE NOCASE) AND " +
            "NOT EXISTS (SELECT 1 FROM embed WHERE file_id=f.id AND sig IS f.size||'-'||f.modified) ORDER BY id LIMIT $l";
        cmd.Parameters.AddWithValue("$l", limit);
        cmd.Parameters.AddWithValue("$video", includeVideos ? 1 : 0);
        return ReadAll(cmd);
    }

    public long ImagesNeedingEmbeddingCount(bool includeVideos = false)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM files f WHERE status=0 AND kind IN (1,CASE WHEN $video=1 THEN 2 ELSE 1 END) AND NOT (substr(name,1,2)='._' OR name='.DS_Store' OR " +
            "name='Thumbs.db' COLLATE NOCASE OR name='desktop.ini' COLLATE NOCASE OR name LIKE '%.aae' COLLATE NOCASE) AND " +
            "NOT EXISTS (SELECT 1 FROM embed WHERE file_id=f.id AND sig IS f.size||'-'||f.modified)";
        cmd.Parameters.AddWithValue("$video", includeVideos ? 1 : 0);
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>
    /// Counts only vectors that are present and current for an active file.
    /// </summary>
    public long EmbeddingCount()
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM embed e JOIN files f ON f.id=e.file_id WHERE e.vec IS NOT NULL AND f.status=0 AND e.sig IS f.size||'-'||f.modified";
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>
    /// Each vector is stored as its raw float bytes, 4 per element in the machine's byte order, so
    /// a 512-float vector becomes a 2048-byte blob. A null vector stores an embed row with NULL
    /// vec, which takes the file off the queue while every read skips it. The revision is bumped
    /// once per call, inside the same transaction.
    /// </summary>
    public void SetEmbeddings(IEnumerable<(long Id, float[]? Vector)> rows)
    {
        using var c = Open();
        using var tx = c.BeginTransaction();
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT OR REPLACE INTO embed(file_id, vec, sig) VALUES($i,$v,(SELECT size||'-'||modified FROM files WHERE id=$i))";
        var pId = cmd.Parameters.Add("$i", SqliteType.Integer);
        var pVec = cmd.Parameters.Add("$v", SqliteType.Blob);
        foreach (var (id, vec) in rows)
        {
            pId.Value = id;
            if (vec is null) pVec.Value = DBNull.Value;
            else
            {
                var bytes = new byte[vec.Length * 4];
                Buffer.BlockCopy(vec, 0, bytes, 0, bytes.Length);
                pVec.Value = bytes;
            }
            cmd.ExecuteNonQuery();
        }
        cmd.CommandText = EmbeddingRevisionSql;
        // The revision statement has no parameters, so the per-row ones are removed before it
        // runs.
        cmd.Parameters.Clear();
        cmd.ExecuteNonQuery();
        tx.Commit();
    }

    /// <summary>
    /// Starts the counter at 1 when the key is absent; otherwise casts the stored text to an
    /// integer and adds 1.
    /// </summary>
    private const string EmbeddingRevisionSql =
        "INSERT INTO meta(key,value) VALUES('embedding_revision','1') ON CONFLICT(key) DO UPDATE SET value=CAST(value AS INTEGER)+1";

    /// <summary>
    /// Lazy iterator: the connection and reader stay open until enumeration ends or the enumerator
    /// is disposed. Only present, current vectors of active files are returned, decoded back from
    /// 4-byte floats.
    /// </summary>
    public IEnumerable<(long Id, float[] Vector)> AllEmbeddings()
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT e.file_id, e.vec FROM embed e JOIN files f ON f.id=e.file_id WHERE e.vec IS NOT NULL AND f.status=0 AND e.sig IS f.size||'-'||f.modified";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var bytes = (byte[])r[1];
            var vec = new float[bytes.Length / 4];
            Buffer.BlockCopy(bytes, 0, vec, 0, bytes.Length);
            yield return (r.GetInt64(0), vec);
        }
    }

    public (long Total, long WithText) OcrSummary()
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // SUM(chars>0) counts files whose OCR found any text, and COALESCE gives 0 on an empty
        // table.
        cmd.CommandText = "SELECT COUNT(*), COALESCE(SUM(chars>0),0) FROM ocr";
        using var r = cmd.ExecuteReader();
        r.Read();
        return (r.GetInt64(0), r.GetInt64(1));
    }

    public (IReadOnlyList<(string Camera, long Count)> Cameras, long NoCamera, long Screenshots) CameraSummary()
    {
        using var c = Open();
        var cameras = new List<(string, long)>();
        using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = "SELECT camera, COUNT(*) FROM files WHERE status=0 AND camera IS NOT NULL GROUP BY camera ORDER BY COUNT(*) DESC, camera";
            using var r = cmd.ExecuteReader();
            while (r.Read()) cameras.Add((r.GetString(0), r.GetInt64(1)));
        }
        long none;
        using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = "SELECT COUNT(*) FROM files WHERE status=0 AND kind=1 AND shot IS NOT NULL AND camera IS NULL";
            none = (long)cmd.ExecuteScalar()!;
        }
        long screenshots;
        using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = "SELECT COUNT(*) FROM files WHERE status=0 AND shot=1";
            screenshots = (long)cmd.ExecuteScalar()!;
        }
        return (cameras, none, screenshots);
    }

    /// <summary>
    /// Keyset paging through active images that have no dhash yet. SetDHash removes a file from
    /// this set.
    /// </summary>
    public IReadOnlyList<MediaFile> ImagesNeedingDHash(int limit, long afterId = 0)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = $"SELECT {Columns} FROM files WHERE status=0 AND kind=$k AND dhash IS NULL AND id>$a ORDER BY id LIMIT $l";
        cmd.Parameters.AddWithValue("$k", (int)MediaKind.Image);
        cmd.Parameters.AddWithValue("$a", afterId);
        cmd.Parameters.AddWithValue("$l", limit);
        return ReadAll(cmd);
    }

    /// <summary>A cheap fingerprint of the library: it changes whenever an active
    /// file is added, removed, modified or fingerprinted, so dependent views can
    /// tell when to rebuild.</summary>
    public string LibrarySignature()
    {
        // Joins six aggregates over active files with '-': count, sum of ids, total size, newest
        // modified ticks, and how many have a dhash and how many a full hash. Adding, removing or
        // re-hashing an active file moves at least one of these numbers.
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*), COALESCE(SUM(id),0), COALESCE(SUM(size),0), COALESCE(MAX(modified),0), " +
                          "COALESCE(SUM(dhash IS NOT NULL),0), COALESCE(SUM(full_hash IS NOT NULL),0) FROM files WHERE status=0";
        using var r = cmd.ExecuteReader();
        r.Read();
        return string.Join('-', Enumerable.Range(0, 6).Select(r.GetInt64));
    }

    /// <summary>
    /// Looks ids up 500 at a time, so each statement keeps a bounded number of parameters, and
    /// opens a new connection for each chunk. Only active rows come back, so unknown and recycled
    /// ids are skipped. There is no ORDER BY, so callers cannot rely on the input order.
    /// </summary>
    public IReadOnlyList<MediaFile> GetMany(IEnumerable<long> ids)
    {
        var list = new List<MediaFile>();
        foreach (var chunk in ids.Chunk(500))
        {
            using var c = Open();
            using var cmd = c.CreateCommand();
            var names = chunk.Select((_, i) => "$i" + i).ToArray();
            cmd.CommandText = $"SELECT {Columns} FROM files WHERE status=0 AND id IN ({string.Join(',', names)})";
            for (int i = 0; i < chunk.Length; i++) cmd.Parameters.AddWithValue(names[i], chunk[i]);
            list.AddRange(ReadAll(cmd));
        }
        return list;
    }

    public long FingerprintedCount()
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM files WHERE status=0 AND kind=$k AND dhash IS NOT NULL";
        cmd.Parameters.AddWithValue("$k", (int)MediaKind.Image);
        return (long)cmd.ExecuteScalar()!;
    }

    public long ImagesNeedingDHashCount()
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM files WHERE status=0 AND kind=$k AND dhash IS NULL";
        cmd.Parameters.AddWithValue("$k", (int)MediaKind.Image);
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>
    /// The 64-bit hashes are kept bit for bit in SQLite's signed integer column: a hash with the
    /// top bit set, such as 0xFFFFFFFFFFFFFFFF, is written as -1. Omitting color stores 0.
    /// </summary>
    public void SetDHash(long id, ulong hash, ulong color = 0)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE files SET dhash=$h, chash=$c WHERE id=$i";
        cmd.Parameters.AddWithValue("$h", (long)hash);
        cmd.Parameters.AddWithValue("$c", (long)color);
        cmd.Parameters.AddWithValue("$i", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Casts back with unchecked, so -1 becomes 0xFFFFFFFFFFFFFFFF again. A NULL colour hash reads
    /// as 0.
    /// </summary>
    public IReadOnlyList<(long Id, ulong Dhash, ulong Color)> DHashes()
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT id, dhash, COALESCE(chash,0) FROM files WHERE status=0 AND kind=$k AND dhash IS NOT NULL";
        cmd.Parameters.AddWithValue("$k", (int)MediaKind.Image);
        var list = new List<(long, ulong, ulong)>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add((r.GetInt64(0), unchecked((ulong)r.GetInt64(1)), unchecked((ulong)r.GetInt64(2))));
        return list;
    }

    /// <summary>Checkpoints the write-ahead log and rebuilds the database file.</summary>
    public void Compact()
    {
        // The TRUNCATE checkpoint first folds logged pages into the main file and empties the log.
        // VACUUM then rewrites the file without free pages. Both can be held up by other open
        // connections.
        using var c = Open();
        Exec(c, "PRAGMA wal_checkpoint(TRUNCATE);");
        Exec(c, "VACUUM;");
    }

    /// <summary>
    /// UNIQUE(file_id, path) with INSERT OR IGNORE records each source once. Later calls for the
    /// same pair keep the first modified time, note and seen time.
    /// </summary>
    public void AddSource(long fileId, string sourcePath, DateTime modifiedUtc, string? note)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
INSERT OR IGNORE INTO sources(file_id, path, modified, note, seen)
VALUES($f,$p,$m,$n,$s)
""";
        cmd.Parameters.AddWithValue("$f", fileId);
        cmd.Parameters.AddWithValue("$p", sourcePath);
        cmd.Parameters.AddWithValue("$m", modifiedUtc.Ticks);
        cmd.Parameters.AddWithValue("$n", note ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$s", DateTime.UtcNow.Ticks);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Sources come back in the order they were recorded, by source row id.
    /// </summary>
    public IReadOnlyList<string> Sources(long fileId)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT path FROM sources WHERE file_id=$f ORDER BY id";
        cmd.Parameters.AddWithValue("$f", fileId);
        var list = new List<string>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(r.GetString(0));
        return list;
    }

    /// <summary>
    /// Appends one undo record stamped with the current UTC time. It runs outside any transaction
    /// with the file change it describes.
    /// </summary>
    public void AddJournal(Batch batch, JournalOp op, long fileId, string from, string to)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
INSERT INTO journal(batch,label,op,file_id,from_path,to_path,at)
VALUES($b,$l,$o,$f,$from,$to,$t)
""";
        cmd.Parameters.AddWithValue("$b", batch.Id);
        cmd.Parameters.AddWithValue("$l", batch.Label);
        cmd.Parameters.AddWithValue("$o", (int)op);
        cmd.Parameters.AddWithValue("$f", fileId);
        cmd.Parameters.AddWithValue("$from", from);
        cmd.Parameters.AddWithValue("$to", to);
        cmd.Parameters.AddWithValue("$t", DateTime.UtcNow.Ticks);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Newest first, so undoing walks the batch back in the reverse order of its operations.
    /// </summary>
    public IReadOnlyList<JournalEntry> PendingJournal(string batchId)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
SELECT id,batch,label,op,file_id,from_path,to_path,at FROM journal
WHERE batch=$b AND undone=0 ORDER BY id DESC
""";
        cmd.Parameters.AddWithValue("$b", batchId);
        var list = new List<JournalEntry>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new JournalEntry(r.GetInt64(0), r.GetString(1), r.GetString(2),
                (JournalOp)r.GetInt32(3), r.GetInt64(4), r.GetString(5), r.GetString(6),
                new DateTime(r.GetInt64(7), DateTimeKind.Utc)));
        return list;
    }

    /// <summary>
    /// Picks the batch with the highest journal id that still has non-undone rows, none of them
    /// SystemRecycled; a batch with any such row is skipped entirely. The returned count is of that
    /// batch's non-undone rows.
    /// </summary>
    public BatchInfo? LastUndoableBatch()
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
SELECT batch, label, COUNT(*) FROM journal WHERE undone=0
GROUP BY batch HAVING SUM(CASE WHEN op=$system THEN 1 ELSE 0 END)=0 ORDER BY MAX(id) DESC LIMIT 1
""";
        cmd.Parameters.AddWithValue("$system", (int)JournalOp.SystemRecycled);
        using var r = cmd.ExecuteReader();
        return r.Read() ? new BatchInfo(r.GetString(0), r.GetString(1), r.GetInt32(2)) : null;
    }

    public bool HasSystemRecycling(string batchId)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT EXISTS(SELECT 1 FROM journal WHERE batch=$batch AND op=$op)";
        cmd.Parameters.AddWithValue("$batch", batchId);
        cmd.Parameters.AddWithValue("$op", (int)JournalOp.SystemRecycled);
        return (long)cmd.ExecuteScalar()! != 0;
    }

    /// <summary>
    /// Aggregating over the last import batch always yields one row. When there is no such batch,
    /// its label is NULL and the method returns null. The count includes only rows with op 0 or 1.
    /// </summary>
    public LastImportInfo? LastImport()
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText =
            "SELECT label, MAX(at), SUM(CASE WHEN op IN (0,1) THEN 1 ELSE 0 END) FROM journal " +
            "WHERE batch=(" + LastImportBatchSql + ") AND undone=0";
        using var r = cmd.ExecuteReader();
        return r.Read() && !r.IsDBNull(0)
            ? new(r.GetString(0), new(r.GetInt64(1), DateTimeKind.Utc), r.GetInt32(2))
            : null;
    }

    /// <summary>
    /// Marks every row of the batch, including rows already undone one by one through
    /// MarkJournalUndone.
    /// </summary>
    public void MarkBatchUndone(string batchId)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE journal SET undone=1 WHERE batch=$b";
        cmd.Parameters.AddWithValue("$b", batchId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Marks a single journal row as undone.</summary>
    internal void MarkJournalUndone(long journalId)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE journal SET undone=1 WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", journalId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Strips any trailing '\' or '/' and appends the platform separator. With '\' as separator,
    /// 'C:\Photos', 'C:\Photos\' and 'C:\Photos//' all become 'C:\Photos\'.
    /// </summary>
    private static string WithSeparator(string root)
    {
        var r = root.TrimEnd('\\', '/');
        return r + Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// Backslashes are doubled first, so the escapes added for % and _ are not doubled again; the
    /// queries name '\' as their ESCAPE character. 'a_b%' becomes 'a\_b\%'.
    /// </summary>
    private static string EscapeLike(string s) =>
        s.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");

    /// <summary>
    /// Maps rows by position, so every SELECT passed in lists its columns in the order of Columns.
    /// Migration-added columns such as scan, dhash, shot and proportion are not read into MediaFile
    /// here.
    /// </summary>
    private static List<MediaFile> ReadAll(SqliteCommand cmd)
    {
        var list = new List<MediaFile>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new MediaFile
            {
                Id = r.GetInt64(0),
                Path = r.GetString(1),
                OriginalPath = r.GetString(2),
                Name = r.GetString(3),
                Extension = r.GetString(4),
                Kind = (MediaKind)r.GetInt32(5),
                Size = r.GetInt64(6),
                ModifiedUtc = new DateTime(r.GetInt64(7), DateTimeKind.Utc),
                CreatedUtc = new DateTime(r.GetInt64(8), DateTimeKind.Utc),
                CapturedUtc = r.IsDBNull(9) ? null : new DateTime(r.GetInt64(9), DateTimeKind.Utc),
                PartialHash = r.IsDBNull(10) ? null : r.GetString(10),
                FullHash = r.IsDBNull(11) ? null : r.GetString(11),
                ImportedUtc = new DateTime(r.GetInt64(12), DateTimeKind.Utc),
                Status = (FileStatus)r.GetInt32(13),
                RecycledUtc = r.IsDBNull(14) ? null : new DateTime(r.GetInt64(14), DateTimeKind.Utc),
                RecycleFrom = r.IsDBNull(15) ? null : r.GetString(15),
                RecycleReason = r.IsDBNull(16) ? null : r.GetString(16),
                KeeperId = r.IsDBNull(17) ? null : r.GetInt64(17),
                Camera = r.IsDBNull(18) ? null : r.GetString(18),
                Latitude = r.IsDBNull(19) ? null : r.GetDouble(19),
                Longitude = r.IsDBNull(20) ? null : r.GetDouble(20),
            });
        return list;
    }

    // ---------- Tags ----------

    public IReadOnlyList<string> TagsFor(long fileId, bool? suggested = null)
    {
        // When suggested is null, DISTINCT folds a tag stored both as suggested and as confirmed
        // into one entry. Passing true or false limits the result to that kind.
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT DISTINCT tag FROM tags WHERE file_id=$id" +
            (suggested is null ? "" : " AND suggested=$s") + " ORDER BY tag COLLATE NOCASE";
        cmd.Parameters.AddWithValue("$id", fileId);
        if (suggested is { } value) cmd.Parameters.AddWithValue("$s", value ? 1 : 0);
        using var r = cmd.ExecuteReader();
        var tags = new List<string>();
        while (r.Read()) tags.Add(r.GetString(0));
        return tags;
    }

    public void SetTags(IEnumerable<long> ids, IEnumerable<string> tags, bool suggested = false)
    {
        // Tags are trimmed, Unicode-normalized, kept only at 1 to 80 characters, de-duplicated
        // ignoring case and capped at 100. For '  Beach', 'beach' and '', only 'Beach' remains.
        string[] clean = tags.Select(t => t.Trim().Normalize()).Where(t => t.Length is > 0 and <= 80)
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(100).ToArray();
        using var c = Open();
        using var tx = c.BeginTransaction();
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.Parameters.Add("$id", SqliteType.Integer);
        cmd.Parameters.AddWithValue("$s", suggested ? 1 : 0);
        var tag = cmd.Parameters.Add("$t", SqliteType.Text); tag.Value = "";
        // Replaces the whole tag set of one kind, suggested or confirmed, for each file and leaves
        // the other kind untouched. An empty list just clears that kind. The EXISTS guard skips
        // ids that have no files row.
        foreach (long user in ids.Distinct())
        {
            cmd.Parameters["$id"].Value = user;
            cmd.CommandText = "DELETE FROM tags WHERE file_id=$id AND suggested=$s";
            cmd.ExecuteNonQuery();
            foreach (string value in clean)
            {
                tag.Value = value;
                cmd.CommandText = "INSERT INTO tags(file_id,tag,suggested) SELECT $id,$t,$s WHERE EXISTS(SELECT 1 FROM files WHERE id=$id)";
                cmd.ExecuteNonQuery();
            }
        }
        // For suggestions, the file's current size-modified signature goes into tag_analysis,
        // which keeps the file out of EmbeddingsNeedingTags until it changes.
        if (suggested) foreach (long user in ids.Distinct())
        {
            cmd.Parameters["$id"].Value = user;
            cmd.CommandText = "INSERT OR REPLACE INTO tag_analysis SELECT id,size||'-'||modified FROM files WHERE id=$id";
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Returns current embeddings of active files whose tag_analysis signature is missing or
    /// differs from the embedding's, with vectors decoded from 4-byte floats.
    /// </summary>
    public IReadOnlyList<(long Id, float[] Vector)> EmbeddingsNeedingTags(int limit)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT e.file_id,e.vec FROM embed e JOIN files f ON f.id=e.file_id WHERE f.status=0 AND e.vec IS NOT NULL AND e.sig IS f.size||'-'||f.modified AND NOT EXISTS(SELECT 1 FROM tag_analysis t WHERE t.file_id=f.id AND t.sig IS e.sig) LIMIT $limit";
        cmd.Parameters.AddWithValue("$limit", limit);
        using var r = cmd.ExecuteReader();
        var rows = new List<(long Id, float[] Vector)>();
        while (r.Read()) { byte[] b = (byte[])r[1]; var v = new float[b.Length / 4]; Buffer.BlockCopy(b, 0, v, 0, b.Length); rows.Add((r.GetInt64(0), v)); }
        return rows;
    }

    public long EmbeddingsNeedingTagsCount()
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // Same condition as EmbeddingsNeedingTags, without the limit.
        cmd.CommandText = "SELECT COUNT(*) FROM embed e JOIN files f ON f.id=e.file_id WHERE f.status=0 AND e.vec IS NOT NULL AND e.sig IS f.size||'-'||f.modified AND NOT EXISTS(SELECT 1 FROM tag_analysis t WHERE t.file_id=f.id AND t.sig IS e.sig)";
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    public IReadOnlyList<(string Tag, long Count)> TagCloud()
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // Counts distinct active files per tag, merging case variants and counting suggested and
        // confirmed tags together. Results are ordered by count, then name, and capped at 500.
        cmd.CommandText = "SELECT tag, COUNT(DISTINCT file_id) AS n FROM tags JOIN files ON files.id=tags.file_id WHERE files.status=0 GROUP BY tag COLLATE NOCASE ORDER BY n DESC,tag LIMIT 500";
        using var r = cmd.ExecuteReader(); var rows = new List<(string, long)>(); while (r.Read()) rows.Add((r.GetString(0), r.GetInt64(1))); return rows;
    }
}
