/*
 * Delivers progress values from any thread to a WPF Dispatcher. Report only stores the newest
 * value and starts a single pump if none is running. PumpAsync hands values to the handler at
 * Background priority, no more often than minimumInterval, unless isTerminal marks a value as
 * final. The gate lock guards pending, hasPending, pumpRunning and lastDispatchAt, which Report
 * and PumpAsync share.
 */
using System.Diagnostics;
using System.Windows.Threading;

namespace GallaRia.Services;

// Coalesce eventos de progresso antes de enviá-los ao Dispatcher,
// entregando sempre o valor mais recente.
internal sealed class DispatcherCoalescingProgress<T> : IProgress<T>
{
    private readonly Dispatcher dispatcher;
    private readonly Action<T> handler;
    private readonly TimeSpan minimumInterval;
    private readonly Func<T, bool>? isTerminal;
    private readonly object gate = new();
    /// <summary>
    /// Only the latest reported value is kept; earlier undelivered ones are overwritten and never
    /// reach the handler.
    /// </summary>
    private T pending = default!;
    private bool hasPending;
    private bool pumpRunning;
    /// <summary>
    /// Stopwatch timestamp of the last completed dispatch; 0 means nothing has been dispatched yet.
    /// </summary>
    private long lastDispatchAt;

    public DispatcherCoalescingProgress(
        Dispatcher dispatcher,
        Action<T> handler,
        TimeSpan? minimumInterval = null,
        Func<T, bool>? isTerminal = null)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(handler);
        this.dispatcher = dispatcher;
        this.handler = handler;
        this.isTerminal = isTerminal;
        this.minimumInterval = minimumInterval ?? TimeSpan.FromMilliseconds(100);
    }

    public void Report(T value)
    {
        lock (gate)
        {
            pending = value;
            hasPending = true;
            // A running pump will pick up the new value, so only the first Report after the pump
            // stops starts another one.
            if (pumpRunning)
            {
                return;
            }
            pumpRunning = true;
        }

        _ = PumpAsync();
    }

    private async Task PumpAsync()
    {
        while (true)
        {
            T value;
            TimeSpan delay;
            lock (gate)
            {
                if (!hasPending)
                {
                    pumpRunning = false;
                    return;
                }

                value = pending;
                hasPending = false;
                // The first dispatch is not delayed. Later, with a 100 ms interval and 30 ms since
                // the last dispatch, the pump waits 70 ms.
                var elapsed = lastDispatchAt == 0
                    ? minimumInterval
                    : Stopwatch.GetElapsedTime(lastDispatchAt);
                delay = ((isTerminal?.Invoke(value) ?? false) || elapsed >= minimumInterval)
                    ? TimeSpan.Zero
                    : minimumInterval - elapsed;
            }

            if (delay > TimeSpan.Zero)
            {
                await Task.Delay(delay).ConfigureAwait(false);
                // Values reported during the delay replace the one taken before it, so the handler
                // receives the newest.
                lock (gate)
                {
                    if (hasPending)
                    {
                        value = pending;
                        hasPending = false;
                    }
                }
            }

            try
            {
                // Awaiting the dispatch keeps at most one handler call in flight; reports that
                // arrive meanwhile collapse into one pending value.
                await dispatcher.InvokeAsync(() => handler(value), DispatcherPriority.Background);
            }
            catch (TaskCanceledException) when (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                // Once the dispatcher is shutting down, the pump stops and drops any pending
                // value.
                lock (gate)
                {
                    hasPending = false;
                    pumpRunning = false;
                }
                return;
            }
            catch (InvalidOperationException) when (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                lock (gate)
                {
                    hasPending = false;
                    pumpRunning = false;
                }
                return;
            }

            lock (gate)
            {
                lastDispatchAt = Stopwatch.GetTimestamp();
            }
        }
    }
}
