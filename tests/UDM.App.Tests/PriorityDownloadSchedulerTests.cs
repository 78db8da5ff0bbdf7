/*
 * Checks that a one-slot scheduler hands out its slot by priority and then by arrival order,
 * follows priorities raised while waiting, and keeps its slot count when a waiter is cancelled.
 */
namespace UDM.App.Tests;

public sealed class PriorityDownloadSchedulerTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task AcquireAsync_ServesHighestPriorityFirstAndEqualPrioritiesInArrivalOrder()
    {
        var scheduler = new PriorityDownloadScheduler(1);
        // With the only slot held, every later AcquireAsync has to wait.
        var held = await scheduler.AcquireAsync(Item(DownloadPriority.Normal), default);
        List<string> order = [];
        var raised = Item(DownloadPriority.Low);
        Task[] waiters =
        [
            WaitAsync("low", Item(DownloadPriority.Low)),
            WaitAsync("high-1", Item(DownloadPriority.High)),
            WaitAsync("normal", Item(DownloadPriority.Normal)),
            WaitAsync("raised", raised),
            WaitAsync("high-2", Item(DownloadPriority.High)),
        ];
        // Raised after it has queued, so only PriorityChanged can move it ahead.
        raised.Priority = DownloadPriority.High;
        scheduler.PriorityChanged();

        held.Dispose();
        await Task.WhenAll(waiters).WaitAsync(Timeout);

        // "raised" arrived before "high-2", so among equal priorities it keeps its place behind
        // "high-1".
        Assert.Equal(["high-1", "raised", "high-2", "normal", "low"], order);

        async Task WaitAsync(string name, DownloadItem item)
        {
            using var slot = await scheduler.AcquireAsync(item, default);
            order.Add(name);
        }
    }

    [Fact]
    public async Task AcquireAsync_CancelledWaiterLeavesTheQueueWithoutLosingASlot()
    {
        var scheduler = new PriorityDownloadScheduler(1);
        var held = await scheduler.AcquireAsync(Item(DownloadPriority.Normal), default);
        using var cancellation = new CancellationTokenSource();
        var cancelled = scheduler.AcquireAsync(Item(DownloadPriority.High), cancellation.Token);
        var next = scheduler.AcquireAsync(Item(DownloadPriority.Low), default);

        cancellation.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled);
        // The freed slot must reach the Low waiter, and a further acquire afterwards shows the
        // cancelled waiter took none.
        held.Dispose();
        (await next.WaitAsync(Timeout)).Dispose();

        (await scheduler.AcquireAsync(Item(DownloadPriority.Normal), default).WaitAsync(Timeout)).Dispose();
    }

    private static DownloadItem Item(DownloadPriority priority) =>
        new("http://127.0.0.1/file.bin", Path.Combine(Path.GetTempPath(), "file.bin"), 1) { Priority = priority };
}
