/*
 * Checks how a restored item maps its record, how its ETA and progress texts follow status, size
 * and speed, and how it keeps and compares validators.
 */
namespace UDM.App.Tests;

public sealed class DownloadItemTests
{
    [Fact]
    public void Restore_MapsStatusPriorityAndProgressFromTheRecord()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var kept = Path.Combine(folder, "kept.zip");
        File.WriteAllText(kept, "done");

        DownloadItem Restore(string status, int priority = 1, double progress = 50, string name = "kept.zip") =>
            new(new DownloadHistoryRecord(Path.Combine(folder, name), priority, 10, 20, progress, status));

        Assert.Equal("Interrupted", Restore("Downloading").Status);
        Assert.Equal("Cancelled", Restore("Cancelled").Status);
        Assert.Equal("Failed: timeout", Restore("Failed: timeout").Status);
        var completed = Restore("Completed");
        Assert.Equal(("Completed", ""), (completed.Status, completed.FileStateText));
        Assert.Equal("Removed", Restore("Completed", name: "gone.zip").FileStateText);
        Assert.Equal(DownloadPriority.High, Restore("Paused", priority: 2).Priority);
        // Priority 7 is outside the enum, and the test expects Normal.
        Assert.Equal(DownloadPriority.Normal, Restore("Paused", priority: 7).Priority);
        // The test expects NaN progress to become 0 and 150 to be capped at 100.
        Assert.Equal(0, Restore("Paused", progress: double.NaN).ProgressPercent);
        Assert.Equal(100, Restore("Paused", progress: 150).ProgressPercent);
    }

    [Fact]
    public void EtaAndProgressText_FollowStatusSizeAndSpeed()
    {
        var item = new DownloadItem("http://127.0.0.1/a.bin", "a.bin", 1);
        Assert.Equal("ETA: queued", item.EtaText);
        foreach (var (status, eta) in new[] { ("Completed", "ETA: done"), ("Pausing…", "ETA: paused"), ("Failed: x", "ETA: unavailable"), ("Downloading", "ETA: unknown") })
        {
            item.Status = status;
            Assert.Equal(eta, item.EtaText);
        }

        // 1,572,864 is 1.5 × 1,048,576; with a total of 0 only the downloaded size is shown.
        item.UpdateProgress(1_572_864, 0);
        Assert.Equal("1.5 MB downloaded", item.ProgressText);
        item.UpdateProgress(0, 100L * 1024 * 1024);
        Assert.Equal("ETA: calculating…", item.EtaText);
        item.SpeedBytesPerSecond = 2 * 1024 * 1024;
        // 100 MB at 2 MB/s is 50 seconds, shown as "0:50".
        Assert.Equal(("0 B / 100 MB", "ETA: 0:50"), (item.ProgressText, item.EtaText));
        item.SpeedBytesPerSecond = 1;
        item.UpdateProgress(0, 90_000);
        // 90,000 bytes at 1 byte/s is 90,000 s, one day plus 3,600 s, so "1d 01:00:00".
        Assert.Equal("ETA: 1d 01:00:00", item.EtaText);
    }

    [Fact]
    public void Validators_DropWeakETagsPreferTheETagAndSetIfRange()
    {
        var item = new DownloadItem("http://127.0.0.1/a.bin", "a.bin", 1);
        var modified = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);
        Assert.False(item.MatchesValidator(null, null));

        item.SetValidator("W/\"weak\"", modified);
        // The weak tag was not kept, so the date alone decides the match.
        Assert.True(item.MatchesValidator(null, modified));

        item.SetValidator("\"strong\"", modified);
        Assert.True(item.MatchesValidator("\"strong\"", null));
        // A stored strong tag decides over the date: a different tag fails even with the same
        // date.
        Assert.False(item.MatchesValidator("\"other\"", modified));
        using var request = new HttpRequestMessage(HttpMethod.Get, item.Url);
        item.ApplyIfRange(request);
        Assert.Equal("\"strong\"", request.Headers.IfRange?.EntityTag?.Tag);
    }
}
