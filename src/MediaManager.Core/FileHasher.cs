using System.IO.Hashing;

namespace MediaManager.Core;

/// <summary>
/// Fingerprints files without reading the whole of a multi-gigabyte archive. The partial hash
/// mixes the size with the head and tail, and the full hash reads every byte.
/// </summary>
public static class FileHasher
{
	private const int Chunk = 65536;

	/// <summary>Hash of the length plus the first and last 64 kB (XxHash128).</summary>
	public static string PartialHash(string path)
	{
		using var stream = Open(path);
		var hash = new XxHash128();
		var buffer = new byte[Chunk];

		hash.Append(BitConverter.GetBytes(stream.Length));

		var read = stream.Read(buffer, 0, buffer.Length);
		hash.Append(buffer.AsSpan(0, read));

		if (stream.Length > Chunk)
		{
			stream.Seek(-Chunk, SeekOrigin.End);
			read = stream.Read(buffer, 0, buffer.Length);
			hash.Append(buffer.AsSpan(0, read));
		}

		return Convert.ToHexString(hash.GetCurrentHash());
	}

	/// <summary>Hash of the entire file, streamed in 1 MB blocks.</summary>
	public static string FullHash(string path, CancellationToken ct = default)
	{
		using var stream = Open(path);
		var hash = new XxHash128();
		var buffer = new byte[1024 * 1024];
		int read;
		while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
		{
			ct.ThrowIfCancellationRequested();
			hash.Append(buffer.AsSpan(0, read));
		}
		return Convert.ToHexString(hash.GetCurrentHash());
	}

	// Readable even while another program holds the file open for writing.
	private static FileStream Open(string path) => new(path, FileMode.Open,
		FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.SequentialScan);
}
