/*
 * Tracks one disk operation's state, pause and cancel control, throttled progress and final
 * result. Engine code drives it through Token, WaitIfPausedAsync, Report and Finish, or hands a
 * task to Complete, which polls that task and publishes the outcome. Progress reported before
 * anyone subscribes is buffered and later replayed in order. State is a single int touched only
 * through Volatile and Interlocked calls, so Pause and Resume switch it only from the value they
 * expect.
 */
namespace GallaRia.Engine;

public sealed class LorvimexOperation : IDisposable
{
    /// <summary>
    /// One tenth of a second in Stopwatch ticks; Math.Max keeps the interval at least one tick.
    /// </summary>
    private static readonly long ProgressIntervalTicks = Math.Max(1, System.Diagnostics.Stopwatch.Frequency / 10);
    private readonly CancellationTokenSource cancellation = new();
    /// <summary>
    /// Starts signalled, so WaitIfPausedAsync completes at once until Pause resets it.
    /// </summary>
    private readonly AsyncManualResetEvent pauseGate = new(true);
    private readonly object progressGate = new();
    private int state;
    private long lastProgressTimestamp;
    private string lastProgressStage = "";
    private long lastProgressBytes;
    private bool disposed;

    /// <summary>
    /// Asynchronous continuations keep awaiters of Completion from running inline inside
    /// TrySetResult on the worker thread.
    /// </summary>
    private readonly TaskCompletionSource<LorvimexOperationResult> completionSource = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public Task<LorvimexOperationResult> Completion { get; internal set; }

    internal LorvimexOperation(Guid id, LorvimexOperationType type, string diskId)
    {
        Id = id;
        Type = type;
        DiskId = diskId;
        Completion = completionSource.Task;
    }

    public LorvimexOperation() : this(Guid.NewGuid(), LorvimexOperationType.Backup, "")
    {
    }

    /// <summary>
    /// Conclui esta operação quando <paramref name="work"/> terminar, publicando progresso
    /// periódico enquanto o trabalho roda fora da thread que chamou.
    /// </summary>
    public void Complete(Task work)
    {
        _ = Task.Run(async () =>
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            MarkRunning();
            try
            {
                // Task.WhenAny returns the delay every 100 ms while work is unfinished, so a
                // report goes out on each of those turns.
                while (await Task.WhenAny(work, Task.Delay(100)) != work)
                    Report(new LorvimexProgress { OperationId = Id, OperationType = Type, DiskId = DiskId, Stage = "Em andamento" });
                // Awaiting the finished task rethrows its exception, sending a faulted or
                // cancelled task to the catch block.
                await work;
                var result = new LorvimexOperationResult
                {
                    OperationId = Id,
                    OperationType = Type,
                    State = LorvimexOperationState.Completed,
                    Duration = stopwatch.Elapsed
                };
                Finish(result);
                completionSource.TrySetResult(result);
            }
            catch (Exception exception)
            {
                // Finish runs before the task is faulted, so Completed subscribers hear of the
                // failure before awaiters of Completion do.
                Finish(new LorvimexOperationResult { OperationId = Id, OperationType = Type, State = LorvimexOperationState.Failed });
                completionSource.TrySetException(exception);
            }
        });
    }

    public Guid Id { get; }
    public LorvimexOperationType Type { get; }
    public string DiskId { get; }
    public LorvimexOperationState State => (LorvimexOperationState)Volatile.Read(ref state);
    // The work starts inside Start…, before the caller can subscribe: what it reports until then is kept and handed to
    // the subscriber, in order, with the next report or when the operation finishes (on the worker's thread).
    private readonly object deliveryGate = new();
    private Action<LorvimexProgress>? progress;
    private List<LorvimexProgress>? unheardProgress = [];
    private bool finished;

    public event Action<LorvimexProgress>? Progress
    {
        add
        {
            lock (deliveryGate)
            {
                progress += value;
                // A subscriber arriving after Finish would hear no further reports, so the
                // buffered ones are flushed to it here.
                if (finished)
                    DeliverUnheardProgress();
            }
        }
        remove
        {
            lock (deliveryGate)
                progress -= value;
        }
    }

    public event Action<LorvimexEngineError>? Error;
    public event Action<LorvimexOperationResult>? Completed;

    public void Pause()
    {
        // The compare-exchange only succeeds from Running, so pausing while Verifying or after
        // finishing does nothing.
        if (TryChangeState(LorvimexOperationState.Running, LorvimexOperationState.Paused))
            pauseGate.Reset();
    }

    public void Resume()
    {
        if (TryChangeState(LorvimexOperationState.Paused, LorvimexOperationState.Running))
            pauseGate.Set();
    }

    public void Cancel()
    {
        cancellation.Cancel();
        // Opens the gate so a caller blocked in WaitIfPausedAsync is released rather than left
        // waiting while paused.
        pauseGate.Set();
    }

    internal CancellationToken Token => cancellation.Token;

    internal Task WaitIfPausedAsync() => pauseGate.WaitAsync(cancellation.Token);

    internal void MarkRunning() => Volatile.Write(ref state, (int)LorvimexOperationState.Running);
    internal void MarkVerifying() => Volatile.Write(ref state, (int)LorvimexOperationState.Verifying);

    internal void Report(LorvimexProgress value)
    {
        var now = System.Diagnostics.Stopwatch.GetTimestamp();
        lock (progressGate)
        {
            var stageChanged = !string.Equals(lastProgressStage, value.Stage, StringComparison.Ordinal);
            // Example: same stage, last bytes 0, now 4096 gives a first-byte report that passes
            // the throttle.
            var firstByteReport = !stageChanged && lastProgressBytes <= 0 && value.BytesTransferred > 0;
            // Example: 1000 of 1000 bytes counts as final and passes, while 600 of 1000 within 100
            // ms of the last report is dropped.
            var finalReport = value.BytesTransferred <= 0 || (value.TotalBytes > 0 && value.BytesTransferred >= value.TotalBytes);
            if (!stageChanged && !firstByteReport && !finalReport && now - lastProgressTimestamp < ProgressIntervalTicks)
                return;
            lastProgressTimestamp = now;
            lastProgressBytes = value.BytesTransferred;
            lastProgressStage = value.Stage;
        }
        lock (deliveryGate)
        {
            // Buffering lasts only until the first flush sets the list to null; after that a
            // report with no subscriber is dropped.
            if (progress is null && unheardProgress is not null)
            {
                // Caps the buffer at 256 entries by discarding the oldest.
                if (unheardProgress.Count == 256)
                    unheardProgress.RemoveAt(0);
                unheardProgress.Add(value);
                return;
            }

            DeliverUnheardProgress();
            progress?.Invoke(value);
        }
    }

    private void DeliverUnheardProgress()
    {
        if (progress is null || unheardProgress is null)
            return;
        foreach (var earlier in unheardProgress)
            progress(earlier);
        // Setting the list to null ends buffering for good, so nothing is replayed twice.
        unheardProgress = null;
    }

    internal void ReportError(LorvimexEngineError value) => Error?.Invoke(value);

    internal void Finish(LorvimexOperationResult result)
    {
        lock (deliveryGate)
        {
            // Marked under deliveryGate so a subscriber added concurrently either sees finished or
            // has its backlog flushed here.
            finished = true;
            DeliverUnheardProgress();
        }
        Volatile.Write(ref state, (int)result.State);
        Completed?.Invoke(result);
    }

    private bool TryChangeState(LorvimexOperationState expected, LorvimexOperationState next) =>
        Interlocked.CompareExchange(ref state, (int)next, (int)expected) == (int)expected;

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        cancellation.Dispose();
    }
}

internal sealed class AsyncManualResetEvent
{
    private volatile TaskCompletionSource<bool> source = NewSource();

    public AsyncManualResetEvent(bool initialState)
    {
        if (initialState) source.TrySetResult(true);
    }

    public Task WaitAsync(CancellationToken cancellationToken) => source.Task.WaitAsync(cancellationToken);
    public void Set() => source.TrySetResult(true);

    /// <summary>
    /// Only a completed source is replaced, and the compare-exchange retries if another thread
    /// swapped it first; waiters already released by the old task stay released.
    /// </summary>
    public void Reset()
    {
        TaskCompletionSource<bool> current;
        do
        {
            current = source;
            if (!current.Task.IsCompleted)
                return;
        }
        while (!ReferenceEquals(Interlocked.CompareExchange(ref source, NewSource(), current), current));
    }

    private static TaskCompletionSource<bool> NewSource() => new(TaskCreationOptions.RunContinuationsAsynchronously);
}
