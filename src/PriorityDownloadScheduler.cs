/*
 * Limits how many downloads run at once and hands out free slots by priority. AcquireAsync queues
 * a waiter and completes it with a disposable slot once one is free; disposing the slot frees it
 * and dispatches the next waiter. Every queue change happens under _gate, and PriorityChanged
 * re-runs dispatch so that changed priorities are used.
 */
namespace UDM.App;

internal sealed class PriorityDownloadScheduler(int maximumConcurrentDownloads)
{
    private readonly object _gate = new();
    private readonly List<Waiter> _waiting = [];
    private int _active;
    /// <summary>
    /// Increases with each request, so among equal priorities the earlier request is chosen first.
    /// </summary>
    private long _nextSequence;

    public async Task<IDisposable> AcquireAsync(DownloadItem item, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Waiter waiter;
        lock (_gate)
        {
            waiter = new Waiter(item, _nextSequence++);
            _waiting.Add(waiter);
            // Dispatching right away lets a free slot complete the waiter before the await below.
            DispatchLocked();
        }

        try
        {
            return await waiter.Completion.Task.WaitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            lock (_gate)
            {
                _waiting.Remove(waiter);
                DispatchLocked();
            }

            // A slot may have been granted just before cancellation won the race; disposing it
            // returns the slot instead of leaking it.
            if (waiter.Completion.Task.IsCompletedSuccessfully)
                waiter.Completion.Task.Result.Dispose();
            throw;
        }
    }

    public void PriorityChanged()
    {
        lock (_gate)
            DispatchLocked();
    }

    private void DispatchLocked()
    {
        while (_active < maximumConcurrentDownloads && _waiting.Count > 0)
        {
            // Priority is read at dispatch time, so a larger DownloadPriority value wins even if
            // it changed while waiting; ties go to the smaller sequence.
            var selected = _waiting
                .OrderByDescending(waiter => waiter.Item.Priority)
                .ThenBy(waiter => waiter.Sequence)
                .First();
            _waiting.Remove(selected);
            _active++;
            selected.Completion.TrySetResult(new Slot(this));
        }
    }

    private void Release()
    {
        lock (_gate)
        {
            _active--;
            DispatchLocked();
        }
    }

    private sealed class Waiter(DownloadItem item, long sequence)
    {
        public DownloadItem Item { get; } = item;
        public long Sequence { get; } = sequence;

        /// <summary>
        /// Asynchronous continuations keep an acquirer's code from running inline inside
        /// TrySetResult while _gate is held.
        /// </summary>
        public TaskCompletionSource<IDisposable> Completion { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private sealed class Slot(PriorityDownloadScheduler owner) : IDisposable
    {
        private PriorityDownloadScheduler? _owner = owner;

        /// <summary>
        /// Exchanging the owner for null makes a second Dispose a no-op, so a slot is never
        /// released twice.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _owner, null)?.Release();
    }
}

internal readonly record struct TransferProgress(long DownloadedBytes, long TotalBytes);
