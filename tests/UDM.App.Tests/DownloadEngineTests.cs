/*
 * Runs the engine against a local server whose Serve handler returns _content under _entityTag.
 * Serve honours a Range only when If-Range is absent or matches the tag, and logs the Range and
 * If-Range of every GET. The content and tag fields are mutable, so a test can swap the file
 * between a pause and a resume.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;

namespace UDM.App.Tests;

public sealed class DownloadEngineTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    private readonly ConcurrentQueue<(string? Range, string? IfRange)> _requests = new();
    private readonly TestServer _server;
    /// <summary>
    /// Seeded, so the same 300,000 bytes are served on every run.
    /// </summary>
    private byte[] _content = Bytes(300_000, 1);
    private string _entityTag = "\"v1\"";

    public DownloadEngineTests() => _server = new TestServer(Serve);

    [Fact]
    public async Task MultiConnectionDownload_CompletesWithTheSameBytesAndNoPartialFiles()
    {
        var item = Item(4);

        await Engine().StartAsync(item);

        Assert.Equal("Completed", item.Status);
        Assert.Equal(_content, File.ReadAllBytes(item.FilePath));
        Assert.Equal(100, item.ProgressPercent);
        // One ranged GET per segment; HEAD requests are not logged, so exactly four.
        Assert.Equal(4, _requests.Count(request => request.Range is not null));
        // Only the final file is left, so segment and partial files were merged and deleted.
        Assert.Equal([item.FileName], Directory.GetFiles(_folder).Select(Path.GetFileName));
    }

    [Fact]
    public async Task PauseThenResume_ContinuesThePartialDataUnlessTheFileChanged()
    {
        // At 100,000 bytes/s the 300,000-byte file takes about three seconds, so a pause lands
        // mid-transfer.
        var engine = Engine(100_000);
        var item = Item(1);
        await PauseMidTransferAsync(engine, item);
        Assert.Equal("Paused", item.Status);
        Assert.True(File.Exists(item.PartialPath));

        await engine.StartAsync(item);
        Assert.Equal("Completed", item.Status);
        Assert.Equal(_content, File.ReadAllBytes(item.FilePath));
        // The resumed request continues with a Range and sends the tag seen earlier as If-Range.
        Assert.Contains(_requests, request => request.Range is not null && request.IfRange == "\"v1\"");

        var changed = Item(4);
        await PauseMidTransferAsync(engine, changed);
        (_content, _entityTag) = (Bytes(300_000, 7), "\"v2\"");
        await engine.StartAsync(changed);
        Assert.Equal(_content, File.ReadAllBytes(changed.FilePath));
    }

    [Fact]
    public async Task CancelDeletesPartialFilesAndMissingFileFails()
    {
        var engine = Engine(100_000);
        var running = Item(4);
        var transfer = engine.StartAsync(running);
        while (running.DownloadedBytes == 0 && !transfer.IsCompleted) await Task.Delay(10);
        engine.Cancel(running);
        await transfer;
        var paused = Item(1);
        await PauseMidTransferAsync(engine, paused);
        // The paused item has no running transfer, so Cancel deletes its partial files itself.
        engine.Cancel(paused);

        Assert.Equal(["Cancelled", "Cancelled"], new[] { running.Status, paused.Status });
        Assert.Empty(Directory.GetFiles(_folder));

        var missing = new DownloadItem(_server.Url + "missing.bin", Path.Combine(_folder, "missing.bin"), 4);
        // HEAD gets a 404, so EnsureSuccessStatusCode throws and the status carries its message.
        await engine.StartAsync(missing);
        Assert.StartsWith("Failed: ", missing.Status);
        Assert.Contains("404", missing.Status);
    }

    [Fact]
    public async Task LimitedMode_KeepsTheDownloadAtOrUnderTheCap()
    {
        const long cap = 200_000;
        var stopwatch = Stopwatch.StartNew();

        await Engine(cap).StartAsync(Item(4));

        // Every read is booked at the cap, so the time is at least bytes / cap. One buffer is
        // allowed as slack: (300,000 − 81,920) / 200,000 ≈ 1.09 s.
        Assert.True(stopwatch.Elapsed.TotalSeconds >= (_content.Length - 81920.0) / cap, $"{stopwatch.Elapsed}");
    }

    public void Dispose() => _server.Dispose();

    private static DownloadEngine Engine(long? cap = null) => new(new PriorityDownloadScheduler(3), cap);

    /// <summary>
    /// A fresh GUID name per item keeps items from sharing partial files.
    /// </summary>
    private DownloadItem Item(int connections) =>
        new(_server.Url + "file.bin", Path.Combine(_folder, $"file-{Guid.NewGuid():N}.bin"), connections);

    private static async Task PauseMidTransferAsync(DownloadEngine engine, DownloadItem item)
    {
        var transfer = engine.StartAsync(item);
        while (item.DownloadedBytes == 0 && !transfer.IsCompleted) await Task.Delay(10);
        engine.Pause(item);
        // Awaiting the transfer makes the status final before the caller checks it.
        await transfer;
    }

    private static byte[] Bytes(int length, int seed)
    {
        var bytes = new byte[length];
        new Random(seed).NextBytes(bytes);
        return bytes;
    }

    private void Serve(HttpListenerContext context)
    {
        var (request, response) = (context.Request, context.Response);
        // Both values are read once, so a swap during a request cannot mix versions.
        var (content, entityTag) = (_content, _entityTag);
        if (request.Url!.AbsolutePath != "/file.bin")
        {
            response.StatusCode = 404;
            return;
        }
        var range = request.Headers["Range"];
        var ifRange = request.Headers["If-Range"];
        if (request.HttpMethod == "GET")
            _requests.Enqueue((range, ifRange));
        response.Headers.Set("ETag", entityTag);
        response.Headers.Set("Accept-Ranges", "bytes");
        long start = 0, end = content.Length - 1;
        // A mismatched If-Range falls through to a 200 with the whole body, which FetchAsync
        // treats as a changed file.
        if (range is not null && (ifRange is null || ifRange == entityTag))
        {
            // For example, "bytes=150000-" gives start 150000 and keeps end at 299999.
            var bounds = range["bytes=".Length..].Split('-');
            start = long.Parse(bounds[0]);
            if (bounds[1] != "") end = long.Parse(bounds[1]);
            response.StatusCode = 206;
            response.Headers.Set("Content-Range", $"bytes {start}-{end}/{content.Length}");
        }
        response.ContentLength64 = end - start + 1;
        // HEAD gets only the headers and Content-Length.
        if (request.HttpMethod == "GET")
            response.OutputStream.Write(content, (int)start, (int)(end - start + 1));
    }
}
