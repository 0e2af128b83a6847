/*
 * Tests VerifiedDownload.FetchAsync against a local HttpListener. The listener serves a random
 * 300,000-byte body, from a Range offset when allowed, and records each request's Range header.
 * The tests check four things: the file reaches its destination only once its SHA-256 matches, a
 * leftover .download file is resumed, a checksum mismatch leaves neither file, and nothing is
 * fetched when the destination already exists.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace MediaManager.Core.Tests;

public sealed class VerifiedDownloadTests : IDisposable
{
    private readonly byte[] _body = RandomNumberGenerator.GetBytes(300_000);
    private readonly HttpListener _listener = new();
    private readonly Workspace _w = new();
    private readonly HttpClient _http = new();
    private readonly Uri _uri;
    private bool _honorRange = true;

    /// <summary>What the server was asked for: one Range header (or null) per request.</summary>
    private readonly List<string?> _requests = [];

    public VerifiedDownloadTests()
    {
        // Port 0 lets the system pick a free port, which is read and released before HttpListener
        // binds it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _uri = new Uri($"http://127.0.0.1:{port}/model.bin");
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        // Serve runs in the background until Dispose closes the listener, which makes
        // GetContextAsync throw and the loop return.
        _ = Serve();
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            var range = context.Request.Headers["Range"];
            lock (_requests) _requests.Add(range);
            // Takes N from bytes=N-; with _honorRange off the range is ignored and the whole body
            // goes out with the default status 200.
            var start = range is not null && _honorRange ? int.Parse(range["bytes=".Length..].TrimEnd('-')) : 0;
            if (start > 0)
            {
                context.Response.StatusCode = 206;
                context.Response.AddHeader("Content-Range", $"bytes {start}-{_body.Length - 1}/{_body.Length}");
            }
            context.Response.ContentLength64 = _body.Length - start;
            await context.Response.OutputStream.WriteAsync(_body.AsMemory(start));
            context.Response.Close();
        }
    }

    private string Destination => Path.Combine(_w.Root, "model.bin");
    private string Sha => Convert.ToHexString(SHA256.HashData(_body));

    private Task Fetch(string sha, Action<long>? progress = null)
        => VerifiedDownload.FetchAsync(_http, _uri, Destination, _body.Length, sha, progress, default);

    [Fact]
    public async Task DownloadLandsOnlyOnceVerified()
    {
        var reported = new List<long>();
        await Fetch(Sha, reported.Add);

        Assert.Equal(_body, File.ReadAllBytes(Destination));
        Assert.Equal(_body.Length, reported[^1]);
        Assert.False(File.Exists(Destination + ".download"));
        // Exactly one request, carrying no Range header.
        Assert.Equal([null], _requests);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task PartialDownloadIsResumed(bool honorRange)
    {
        _honorRange = honorRange;
        // A leftover holding the first 100,000 bytes makes FetchAsync ask for bytes=100000-. When
        // the server ignores that and sends everything, the result is still the full body from one
        // request.
        File.WriteAllBytes(Destination + ".download", _body[..100_000]);

        await Fetch(Sha);

        Assert.Equal(_body, File.ReadAllBytes(Destination));
        Assert.Equal(["bytes=100000-"], _requests);
    }

    [Fact]
    public async Task ChecksumMismatchDeletesThePartialFile()
    {
        // A wrong hash of the right length fails verification, and neither the partial nor the
        // final file is left.
        await Assert.ThrowsAsync<InvalidDataException>(() => Fetch(new string('0', 64)));

        Assert.False(File.Exists(Destination + ".download"));
        Assert.False(File.Exists(Destination));
    }

    [Fact]
    public async Task FileAlreadyInPlaceIsNotFetched()
    {
        File.WriteAllBytes(Destination, _body);

        await Fetch(Sha);

        // The file already at the destination is accepted without any request.
        Assert.Empty(_requests);
    }

    public void Dispose()
    {
        _listener.Close();
        _http.Dispose();
        _w.Dispose();
    }
}
