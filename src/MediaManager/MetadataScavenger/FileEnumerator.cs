/*
 * Lazily walks a directory tree and yields only files, filtering by name while enumerating so
 * excluded folders are never opened. Hidden partial-transfer files are dropped, and recycle
 * folders, partial-transfer folders and any folder the caller rejects are not entered.
 */
using System.IO.Enumeration;

namespace MediaManager.Core;

/// <summary>
/// Enumerates files under a root, skipping directories that can't be read
/// and not descending into recycle or partial-transfer folders.
/// </summary>
public static class FileEnumerator
{
    public static IEnumerable<FileInfo> Enumerate(string root, Func<string, bool>? excludeDirectory = null)
    {
        // System and reparse-point entries are skipped for files and folders alike, so links and
        // junctions are neither returned nor followed.
        EnumerationOptions options = new()
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint,
            ReturnSpecialDirectories = false
        };

        // The caller's callback gets each folder's full path and returns true to keep it out.
        return new FileSystemEnumerable<FileInfo>(
            root,
            (ref FileSystemEntry e) => (FileInfo)e.ToFileSystemInfo(),
            options)
        {
            ShouldIncludePredicate = (ref FileSystemEntry e) =>
                !e.IsDirectory
                && !e.FileName.EndsWith(".quarovo-part", StringComparison.OrdinalIgnoreCase)
                && !e.FileName.StartsWith(".quarovo-phone-", StringComparison.OrdinalIgnoreCase),
            ShouldRecursePredicate = (ref FileSystemEntry e) =>
                !e.FileName.Equals(".recycle", StringComparison.OrdinalIgnoreCase)
                && !e.FileName.EndsWith(".quarovo-part", StringComparison.OrdinalIgnoreCase)
                && (excludeDirectory is null || !excludeDirectory(e.ToFullPath()))
        };
    }
}
