using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace MediaManager.Core;

/// <summary>
/// Downloads an immutable, checksum-pinned artifact without ever exposing an unverified file at
/// its final name. A `.download` sibling is resumed with the standard HTTP Range contract
/// (RFC 9110 §14). If the destination already has the pinned size, its checksum is checked
/// before the network is touched. If a partial file exists, only the missing suffix is
/// requested. Nothing is renamed into place until the pinned size AND SHA-256 both match. A
/// checksum mismatch deletes the partial file. A server that ignores Range and sends the whole
/// body is accepted and verified just the same.
/// </summary>
public static class VerifiedDownload
{
    public static async Task FetchAsync(HttpClient http, Uri source, string destination, long size, string sha256, Action<long>? progress, CancellationToken ct)
    {
        if (size <= 0 || sha256.Length != 64) throw new ArgumentException("A pinned size and SHA-256 are required.");

        if (File.Exists(destination) && new FileInfo(destination).Length == size
            && string.Equals(await HashAsync(destination, ct), sha256, StringComparison.OrdinalIgnoreCase))
        { progress?.Invoke(size); return; }

        var temp = destination + ".download";
        var start = File.Exists(temp) ? new FileInfo(temp).Length : 0L;
        if (start > size) { File.Delete(temp); start = 0; }

        if (start < size)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, source);
            if (start > 0) request.Headers.Range = new RangeHeaderValue(start, null);
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            if (response.StatusCode == HttpStatusCode.PartialContent)
            {
                var range = response.Content.Headers.ContentRange;
                if (range == null || range.From != start || range.Length != size || range.To != size - 1)
                    throw new InvalidDataException("The download server returned an unexpected byte range.");
            }
            else if (response.StatusCode == HttpStatusCode.OK) start = 0; // server ignored Range; restart cleanly
            else throw new IOException("The download server returned an unexpected response.");

            if (response.Content.Headers.ContentLength is { } length && length != size - start)
                throw new InvalidDataException("The download does not match the pinned file size.");

            await using var input = await response.Content.ReadAsStreamAsync(ct);
            await using var output = new FileStream(temp, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
            output.SetLength(start);
            output.Position = start;
            var buffer = new byte[256 * 1024];
            long total = start, lastReported = -1;
            while (true)
            {
                var read = await input.ReadAsync(buffer, ct);
                if (read <= 0) break;
                if (total + read > size) throw new InvalidDataException("The download exceeded its pinned size.");
                await output.WriteAsync(buffer.AsMemory(0, read), ct);
                total += read;
                if (total - lastReported >= 1 << 20 || total == size) { progress?.Invoke(total); lastReported = total; }
            }
            await output.FlushAsync(ct);
            output.Flush(true);
            if (total != size) throw new IOException("The download was interrupted. Retry to resume it.");
        }

        ct.ThrowIfCancellationRequested();
        if (!string.Equals(await HashAsync(temp, ct), sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(temp);
            throw new InvalidDataException("Checksum verification failed. Retry to download a fresh copy.");
        }

        File.Move(temp, destination, overwrite: true);
        progress?.Invoke(size);
    }

    public static async Task<string> HashAsync(string path, CancellationToken ct)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, ct));
    }
}
