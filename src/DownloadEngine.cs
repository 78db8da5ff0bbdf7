using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;

namespace UDM.App;

/// <summary>
/// Transfers items while they hold a scheduler slot. With a total cap, every transfer books its
/// bytes on one shared timeline, so all downloads together stay at or under the cap.
/// </summary>
internal sealed class DownloadEngine(PriorityDownloadScheduler scheduler, long? maximumTotalBytesPerSecond = null)
{
    private const int BufferSize = 81920;
    private static readonly HttpClient Http = new();
    private readonly ConcurrentDictionary<DownloadItem, bool> _running = new();
    private readonly object _rateGate = new();
    private long _nextFreeTimestamp;

    /// <summary>
    /// Starts or resumes an item and returns when its transfer has ended. A completed item, or
    /// one whose transfer is still running, is not started again.
    /// </summary>
    public async Task StartAsync(DownloadItem item)
    {
        if (item.Status == "Completed" || !_running.TryAdd(item, true)) return;
        item.PauseRequested = false;
        item.CancelRequested = false;
        item.Status = "Queued";
        item.Cancellation = new CancellationTokenSource();
        var cancellationToken = item.Cancellation.Token;
        try
        {
            using (await scheduler.AcquireAsync(item, cancellationToken))
            {
                item.Status = "Downloading";
                item.ResetSpeedSample();
                await TransferAsync(item, cancellationToken);
            }
            File.Move(item.PartialPath, item.FilePath, true);
            item.Status = "Completed";
        }
        catch (Exception) when (item.CancelRequested)
        {
            DeletePartialFiles(item);
            item.Status = "Cancelled";
        }
        catch (Exception) when (item.PauseRequested)
        {
            item.Status = "Paused";
        }
        catch (Exception exception)
        {
            item.Status = $"Failed: {exception.Message}";
        }
        finally
        {
            _running.TryRemove(item, out _);
        }
    }

    public void Pause(DownloadItem item)
    {
        if (!_running.ContainsKey(item)) return;
        item.PauseRequested = true;
        item.Status = "Pausing…";
        item.Cancellation?.Cancel();
    }

    /// <summary>
    /// A running transfer deletes its partial files when it ends; an item with none running, such
    /// as a paused one, has them deleted here.
    /// </summary>
    public void Cancel(DownloadItem item)
    {
        item.CancelRequested = true;
        if (_running.ContainsKey(item))
            item.Cancellation?.Cancel();
        else if (item.Status != "Completed")
        {
            DeletePartialFiles(item);
            item.Status = "Cancelled";
        }
    }

    private async Task TransferAsync(DownloadItem item, CancellationToken cancellationToken)
    {
        bool acceptsRanges;
        long total;
        using (var head = await Http.SendAsync(new HttpRequestMessage(HttpMethod.Head, item.Url), cancellationToken))
        {
            head.EnsureSuccessStatusCode();
            var entityTag = head.Headers.ETag?.ToString();
            var lastModified = head.Content.Headers.LastModified;
            // Partial data from an earlier run is only continued while the file is unchanged.
            if (!item.MatchesValidator(entityTag, lastModified))
                DeletePartialFiles(item);
            item.SetValidator(entityTag, lastModified);
            acceptsRanges = head.Headers.AcceptRanges.Contains("bytes");
            total = head.Content.Headers.ContentLength ?? 0;
        }

        var segments = acceptsRanges ? (int)Math.Min(item.ConnectionsPerDownload, total) : 1;
        if (segments > 1)
        {
            var segmentLength = total / segments;
            var paths = Enumerable.Range(0, segments).Select(item.GetSegmentPartialPath).ToArray();
            item.UpdateProgress(paths.Sum(LengthOf), total);
            var fetched = await Task.WhenAll(paths.Select((path, index) => FetchAsync(
                item, path, index * segmentLength, index == segments - 1 ? total - 1 : (index + 1) * segmentLength - 1, cancellationToken)));
            if (fetched.All(complete => complete))
            {
                await using (var output = new FileStream(item.PartialPath, FileMode.Create, FileAccess.Write))
                    foreach (var path in paths)
                        await using (var input = File.OpenRead(path))
                            await input.CopyToAsync(output, cancellationToken);
                foreach (var path in paths)
                    File.Delete(path);
                return;
            }
            // A segment was answered with the whole file, so the file changed: start over in one stream.
            DeletePartialFiles(item);
        }
        item.UpdateProgress(LengthOf(item.PartialPath), total);
        await FetchAsync(item, item.PartialPath, 0, null, cancellationToken);
    }

    /// <summary>
    /// Fetches bytes start..end (to the end of the file when end is null) into path, continuing
    /// what path already holds. Returns false when a range was asked for and the server sent the
    /// whole file instead; a single stream then takes the whole file in place of its stale data.
    /// </summary>
    private async Task<bool> FetchAsync(DownloadItem item, string path, long start, long? end, CancellationToken cancellationToken)
    {
        var existing = LengthOf(path);
        if (end is { } last && start + existing > last) return true;
        using var request = new HttpRequestMessage(HttpMethod.Get, item.Url);
        if (start + existing > 0 || end is not null)
            request.Headers.Range = new RangeHeaderValue(start + existing, end);
        if (existing > 0)
            item.ApplyIfRange(request);
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        var append = response.StatusCode == HttpStatusCode.PartialContent && (existing == 0 || item.ResponseMatchesValidator(response));
        if (!append)
        {
            if (end is not null) return false;
            item.SetValidator(response.Headers.ETag?.ToString(), response.Content.Headers.LastModified);
            Report(item, -existing);
            existing = 0;
        }
        await using var file = new FileStream(path, append ? FileMode.Append : FileMode.Create, FileAccess.Write);
        await using var body = await response.Content.ReadAsStreamAsync(cancellationToken);
        var buffer = new byte[BufferSize];
        int read;
        while ((read = await body.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await ThrottleAsync(read, cancellationToken);
            await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            Report(item, read);
        }
        return true;
    }

    private async Task ThrottleAsync(int bytes, CancellationToken cancellationToken)
    {
        if (maximumTotalBytesPerSecond is not { } cap) return;
        long now, due;
        lock (_rateGate)
        {
            now = Stopwatch.GetTimestamp();
            // Time a transfer left unused is not saved up, so no burst can go over the cap.
            _nextFreeTimestamp = Math.Max(_nextFreeTimestamp, now) + bytes * Stopwatch.Frequency / cap;
            due = _nextFreeTimestamp;
        }
        await Task.Delay(Stopwatch.GetElapsedTime(now, due), cancellationToken);
    }

    /// <summary>
    /// Adds received bytes, or takes away dropped ones, under a lock because segments report at
    /// the same time.
    /// </summary>
    private static void Report(DownloadItem item, long bytes)
    {
        lock (item)
        {
            var progress = new TransferProgress(item.DownloadedBytes + bytes, item.TotalBytes);
            item.UpdateProgress(progress.DownloadedBytes, progress.TotalBytes);
            item.ProgressPercent = progress.TotalBytes > 0 ? progress.DownloadedBytes * 100.0 / progress.TotalBytes : 0;
        }
    }

    private static long LengthOf(string path) => File.Exists(path) ? new FileInfo(path).Length : 0;

    private static void DeletePartialFiles(DownloadItem item)
    {
        File.Delete(item.PartialPath);
        for (var index = 0; index < item.ConnectionsPerDownload; index++)
            File.Delete(item.GetSegmentPartialPath(index));
    }
}
