namespace MediaManager.Core;

/// <summary>
/// Whether the volumes an import writes to can take it, judged before the first byte is
/// copied, so that a card is not half imported onto a full disk.
/// </summary>
public static class ImportSpace
{
    /// <summary>A new file can take up to one allocation unit more than its length.</summary>
    private const ulong AllocationUnit = 4096;

    /// <summary>The catalog's growth per imported file: its files row, its journal row and their index entries.</summary>
    private const ulong CatalogBytesPerFile = 4096;

    private const int ErrorDiskFull = unchecked((int)0x80070070);
    private const int ErrorHandleDiskFull = unchecked((int)0x80070027);
    private const int Enospc = 28;

    /// <summary>A mounted volume: its mount point or drive root, and the free bytes this user may write.</summary>
    public sealed record Volume(string Id, ulong Available);

    /// <summary>What an import adds to one folder: its bytes and how many new files hold them.</summary>
    public record struct Write(string Directory, Volume Volume, ulong Bytes, ulong Files);

    /// <summary>
    /// The volume holding <paramref name="path"/>, read at the nearest folder that exists, since
    /// the library's year and kind folders are only made by the import itself.
    /// </summary>
    /// <exception cref="ImportSpaceException">The volume or its free space cannot be read.</exception>
    public static Volume ReadVolume(string path)
    {
        try
        {
            var folder = new DirectoryInfo(Path.GetFullPath(path));
            while (folder is { Exists: false }) folder = folder.Parent;
            var drive = folder is null ? null : DriveInfo.GetDrives()
                .Where(d => LibraryPaths.SamePath(d.RootDirectory.FullName, folder.FullName)
                            || LibraryPaths.IsUnder(folder.FullName, d.RootDirectory.FullName))
                .MaxBy(d => d.RootDirectory.FullName.Length);
            if (drive is not null) return new Volume(drive.RootDirectory.FullName, (ulong)drive.AvailableFreeSpace);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { }
        throw new ImportSpaceException(path);
    }

    /// <summary>The catalog's own growth for <paramref name="fileCount"/> imported files.</summary>
    public static Write CatalogWrite(string catalogFolder, ulong fileCount)
        => new(catalogFolder, ReadVolume(catalogFolder), checked(fileCount * CatalogBytesPerFile), 0);

    /// <summary>
    /// Adds up the writes that land on each volume and throws for the first one without room;
    /// two library folders on one disk share its free space.
    /// </summary>
    public static void EnsureAvailable(IEnumerable<Write> writes)
    {
        foreach (var volume in writes.GroupBy(w => w.Volume.Id, StringComparer.OrdinalIgnoreCase))
        {
            var required = volume.Aggregate(0UL, (sum, w) => checked(sum + w.Bytes + w.Files * AllocationUnit));
            var first = volume.First();
            if (required > first.Volume.Available)
                throw new ImportSpaceException(first.Directory, required, first.Volume.Available);
        }
    }

    /// <summary>
    /// Whether an I/O failure means the disk is full, which stops an import rather than failing
    /// one file: every file after it would fail the same way. On Unix .NET carries the errno in HResult.
    /// </summary>
    public static bool IsDiskFull(Exception exception) =>
        exception is IOException { HResult: var code } && (OperatingSystem.IsWindows()
            ? code is ErrorDiskFull or ErrorHandleDiskFull
            : code == Enospc);
}
