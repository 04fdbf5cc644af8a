/*
 * Limits how many transfers run at once on each bus. Callers await AcquireAsync for a lease,
 * report bytes and time through ReportTransfer, and dispose the lease to free the slot. Each bus
 * id gets one BusLane on first use; the lane keeps its slot count, active count and waiter queue
 * under one lock. In Adaptive mode a report can close a sample window and move the slot count up
 * or down by one based on measured throughput. CalibrateAsync instead measures fixed disk
 * combinations and sets the count directly, and its results are cached per bus in a JSON file.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;

namespace GallaRia.Engine;

/// <summary>
/// A point-in-time copy of a lane's counters, taken under the lane's lock.
/// </summary>
public sealed record LorvimexBusSchedulerSnapshot
{
    public string BusId { get; init; } = "";
    public required int CurrentSlots { get; init; }
    public required int KnownCeiling { get; init; }
    public required int ActiveJobs { get; init; }
    public required int WaitingJobs { get; init; }
    public required double AggregateMegabytesPerSecond { get; init; }
    public required LorvimexBusSchedulerState State { get; init; }
}

public sealed class LorvimexBusScheduler
{
    private readonly LorvimexBusSchedulerOptions options;
    private readonly ConcurrentDictionary<string, BusLane> lanes = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, LorvimexCalibrationResult> calibrationCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Handlers run synchronously on the triggering thread, sometimes while a lane's lock is held.
    /// </summary>
    public event Action<string>? Log;

    public LorvimexBusScheduler(LorvimexBusSchedulerOptions? options = null)
    {
        this.options = options ?? new LorvimexBusSchedulerOptions();
        // This runs inside the constructor, before any handler can subscribe to Log, so a failed
        // load is not reported.
        LoadCache();
    }

    public ValueTask<IAsyncDisposable> AcquireAsync(
        string busId,
        string diskId,
        bool priority,
        CancellationToken cancellationToken)
    {
        // Disabled mode, and the bus ids "file" and "local" in any letter case, are never limited.
        // They get a shared lease whose disposal does nothing.
        if (options.Mode == LorvimexBusSchedulerMode.Disabled || string.Equals(busId, "file", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(busId, "local", StringComparison.OrdinalIgnoreCase))
        {
            return ValueTask.FromResult<IAsyncDisposable>(NoopLease.Instance);
        }

        var lane = GetLane(busId);
        return lane.AcquireAsync(diskId, priority, cancellationToken);
    }

    public void ReportTransfer(string busId, string diskId, long bytes, TimeSpan duration)
    {
        // Empty or zero-duration samples are dropped, so they cannot pull down a window's
        // throughput.
        if (bytes <= 0 || duration <= TimeSpan.Zero)
        {
            return;
        }

        GetLane(busId).Report(diskId, bytes, duration);
    }

    /// <summary>
    /// This creates the lane if the bus has not been seen yet.
    /// </summary>
    public LorvimexBusSchedulerSnapshot Snapshot(string busId) => GetLane(busId).Snapshot();

    public async Task<LorvimexCalibrationResult> CalibrateAsync(
        string busId,
        IReadOnlyList<string> diskIds,
        Func<string, TimeSpan, CancellationToken, Task<long>> probe,
        TimeSpan? duration = null,
        CancellationToken cancellationToken = default)
    {
        if (diskIds.Count is < 1 or > 4)
        {
            throw new ArgumentOutOfRangeException(nameof(diskIds), "A calibração aceita de 1 a 4 discos.");
        }

        var sampleDuration = duration ?? TimeSpan.FromSeconds(2);
        var lane = GetLane(busId);
        // Probes are invoked directly and take no leases, so ordinary jobs on the lane keep
        // running. The finally block sets the state back to Stable even if a probe throws or is
        // cancelled.
        lane.BeginCalibration();

        try
        {
            var baselines = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // Baselines are measured one disk at a time, one after another.
            foreach (var diskId in diskIds)
            {
                var bytes = await probe(diskId, sampleDuration, cancellationToken);
                baselines[diskId] = ToMegabytesPerSecond(bytes, sampleDuration);
            }

            var aggregates = new Dictionary<int, double>();
            // Round n runs the first n disks together and sums their bytes; for disks A, B and C
            // it measures A, then A+B, then A+B+C.
            for (var slots = 1; slots <= diskIds.Count; slots++)
            {
                var tasks = diskIds.Take(slots).Select(id => probe(id, sampleDuration, cancellationToken));
                var values = await Task.WhenAll(tasks);
                aggregates[slots] = ToMegabytesPerSecond(values.Sum(), sampleDuration);
            }

            // The highest aggregate wins, and ties go to fewer slots: {1: 40, 2: 75, 3: 75} MB/s
            // picks 2.
            var best = aggregates.OrderByDescending(pair => pair.Value).ThenBy(pair => pair.Key).First().Key;
            var result = new LorvimexCalibrationResult
            {
                BusId = busId,
                OptimalSlots = best,
                BaselineMegabytesPerSecond = baselines,
                AggregateMegabytesPerSecond = aggregates,
                CreatedAtUtc = DateTime.UtcNow
            };

            // Every calibration rewrites the whole cache file.
            calibrationCache[busId] = result;
            lane.ApplyCalibration(result);
            SaveCache();
            Log?.Invoke($"Bus {busId}: calibração concluiu com {best} slot(s); pico agregado {aggregates[best]:0.0} MB/s.");
            return result;
        }
        finally
        {
            lane.EndCalibration();
        }
    }

    /// <summary>
    /// Manual mode uses the clamped ManualSlots value. Otherwise a cached calibration gives the
    /// starting count, or 1 if there is none. The value is read only when the lane is first
    /// created.
    /// </summary>
    private BusLane GetLane(string busId)
    {
        return lanes.GetOrAdd(busId, id =>
        {
            var initialSlots = options.Mode == LorvimexBusSchedulerMode.Manual
                ? Math.Clamp(options.ManualSlots, 1, options.MaximumSlots)
                : calibrationCache.TryGetValue(id, out var cached)
                    ? cached.OptimalSlots
                    : 1;
            return new BusLane(id, initialSlots, options, message => Log?.Invoke(message));
        });
    }

    private void LoadCache()
    {
        try
        {
            // A missing file leaves the cache empty and any read or JSON error is swallowed. A
            // repeated BusId overwrites the earlier entry.
            if (!File.Exists(options.CachePath))
            {
                return;
            }

            var values = JsonSerializer.Deserialize<List<LorvimexCalibrationResult>>(File.ReadAllText(options.CachePath)) ?? [];
            foreach (var value in values)
            {
                calibrationCache[value.BusId] = value;
            }
        }
        catch (Exception ex)
        {
            Log?.Invoke($"Cache do Bus Scheduler ignorado: {ex.Message}");
        }
    }

    private void SaveCache()
    {
        try
        {
            var directory = Path.GetDirectoryName(options.CachePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Default serializer options are used here, as in LoadCache, and the results are
            // sorted by bus id. Failures go only to Log.
            File.WriteAllText(options.CachePath, JsonSerializer.Serialize(
                calibrationCache.Values.OrderBy(value => value.BusId),
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            Log?.Invoke($"Não foi possível salvar a calibração USB: {ex.Message}");
        }
    }

    /// <summary>
    /// Binary megabytes: 209,715,200 bytes over 2 s gives 100 MB/s. The duration is floored at 1 ms
    /// so the division never divides by zero.
    /// </summary>
    private static double ToMegabytesPerSecond(long bytes, TimeSpan duration) =>
        bytes / 1024d / 1024d / Math.Max(0.001, duration.TotalSeconds);

    /// <summary>
    /// sync guards every mutable field below. Public members and lease releases take the lock, and
    /// the private helpers expect the caller to hold it already.
    /// </summary>
    private sealed class BusLane(string busId, int initialSlots, LorvimexBusSchedulerOptions options, Action<string> log)
    {
        private readonly object sync = new();
        private readonly LinkedList<Waiter> waiting = [];
        private readonly Dictionary<string, long> bytesByDisk = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// slots is how many leases may be out at once. knownCeiling is the highest count adaptive
        /// growth may reach after a drop.
        /// </summary>
        private int slots = Math.Clamp(initialSlots, 1, options.MaximumSlots);
        private int knownCeiling = options.MaximumSlots;
        private int active;
        private long windowBytes;
        private long windowStart = Stopwatch.GetTimestamp();
        private double previousMbps;
        private double currentMbps;
        private long cooldownUntil;
        private LorvimexBusSchedulerState state;

        public ValueTask<IAsyncDisposable> AcquireAsync(string diskId, bool priority, CancellationToken cancellationToken)
        {
            lock (sync)
            {
                // The fast path needs an empty queue, so a new caller cannot overtake waiters when
                // a slot frees up.
                if (active < slots && waiting.Count == 0)
                {
                    active++;
                    return ValueTask.FromResult<IAsyncDisposable>(new LaneLease(this));
                }

                var waiter = new Waiter(diskId, priority);
                // Priority waiters go to the front, so among several of them the latest is served
                // first; the others queue in arrival order.
                waiter.Node = priority ? waiting.AddFirst(waiter) : waiting.AddLast(waiter);
                if (cancellationToken.CanBeCanceled)
                {
                    // On an already-cancelled token, Register runs the callback at once on this
                    // thread. The lock is re-entrant, so the waiter is removed and the returned
                    // task is already cancelled.
                    waiter.Registration = cancellationToken.Register(() => CancelWaiter(waiter, cancellationToken));
                }

                return new ValueTask<IAsyncDisposable>(waiter.Source.Task);
            }
        }

        public void Report(string diskId, long bytes, TimeSpan duration)
        {
            lock (sync)
            {
                windowBytes += bytes;
                bytesByDisk[diskId] = bytesByDisk.GetValueOrDefault(diskId) + bytes;
                // Throughput is evaluated only when a report arrives, so an idle lane's window
                // stays open until the next report.
                EvaluateIfNeeded();
            }
        }

        public LorvimexBusSchedulerSnapshot Snapshot()
        {
            lock (sync)
            {
                return new LorvimexBusSchedulerSnapshot
                {
                    BusId = busId,
                    CurrentSlots = slots,
                    KnownCeiling = knownCeiling,
                    ActiveJobs = active,
                    WaitingJobs = waiting.Count,
                    AggregateMegabytesPerSecond = currentMbps,
                    State = state
                };
            }
        }

        public void BeginCalibration()
        {
            lock (sync)
            {
                state = LorvimexBusSchedulerState.Calibrating;
            }
        }

        public void ApplyCalibration(LorvimexCalibrationResult result)
        {
            lock (sync)
            {
                slots = Math.Clamp(result.OptimalSlots, 1, options.MaximumSlots);
                // Calibration clears the ceiling learned from earlier drops and lets queued
                // callers in if the new count is higher.
                knownCeiling = options.MaximumSlots;
                ReleaseWaiters();
            }
        }

        public void EndCalibration()
        {
            lock (sync)
            {
                state = LorvimexBusSchedulerState.Stable;
            }
        }

        private void EvaluateIfNeeded()
        {
            var now = Stopwatch.GetTimestamp();
            var elapsed = Stopwatch.GetElapsedTime(windowStart, now);
            if (elapsed < options.SampleWindow)
            {
                return;
            }

            currentMbps = ToMegabytesPerSecond(windowBytes, elapsed);
            // The change is relative to the previous window. It is 0 when there is no previous
            // measurement, so the first full window only sets a baseline.
            var delta = previousMbps <= 0 ? 0 : (currentMbps - previousMbps) / previousMbps;

            if (options.Mode == LorvimexBusSchedulerMode.Adaptive && now >= cooldownUntil && previousMbps > 0)
            {
                // With threshold 0.10, a fall from 100 to 85 MB/s gives delta −0.15: 3 slots
                // become 2 and the ceiling drops to 2, blocking growth beyond that until
                // ApplyCalibration.
                if (delta < -options.DegradationThreshold && slots > 1)
                {
                    var oldSlots = slots--;
                    knownCeiling = Math.Min(knownCeiling, oldSlots - 1);
                    state = LorvimexBusSchedulerState.Stable;
                    cooldownUntil = now + (long)(options.Cooldown.TotalSeconds * Stopwatch.Frequency);
                    log($"Bus {busId}: slots {oldSlots}→{slots}; throughput caiu {Math.Abs(delta):P0} ({previousMbps:0.0}→{currentMbps:0.0} MB/s).");
                }
                else if (delta >= -0.02 && waiting.Count > 0 && slots < Math.Min(knownCeiling, options.MaximumSlots))
                {
                    // Growth needs throughput within 2% of the previous window, queued callers,
                    // and room below both the ceiling and MaximumSlots. One more waiter is let in
                    // immediately.
                    var oldSlots = slots++;
                    state = LorvimexBusSchedulerState.TestingIncrease;
                    cooldownUntil = now + (long)(options.Cooldown.TotalSeconds * Stopwatch.Frequency);
                    log($"Bus {busId}: testando slots {oldSlots}→{slots}; agregado atual {currentMbps:0.0} MB/s.");
                    ReleaseWaiters();
                }
                else if (state == LorvimexBusSchedulerState.TestingIncrease)
                {
                    // A window after a trial increase that neither drops nor grows again confirms
                    // the new count.
                    state = LorvimexBusSchedulerState.Stable;
                }
            }

            // The window restarts even when no decision was allowed, such as during cooldown or in
            // Manual mode.
            previousMbps = currentMbps;
            windowBytes = 0;
            bytesByDisk.Clear();
            windowStart = now;
        }

        private void Release()
        {
            lock (sync)
            {
                // Flooring at zero keeps an extra release from making room for more leases than
                // slots.
                active = Math.Max(0, active - 1);
                ReleaseWaiters();
            }
        }

        /// <summary>
        /// Leases are granted in queue order until the slots are full. Continuations run
        /// asynchronously, so awaiting code does not run inside the lock.
        /// </summary>
        private void ReleaseWaiters()
        {
            while (active < slots && waiting.First is { } node)
            {
                waiting.RemoveFirst();
                var waiter = node.Value;
                waiter.Node = null;
                waiter.Registration.Unregister();
                active++;
                waiter.Source.TrySetResult(new LaneLease(this));
            }
        }

        private void CancelWaiter(Waiter waiter, CancellationToken cancellationToken)
        {
            lock (sync)
            {
                // Node is null once the waiter has been granted or already cancelled, so a late
                // cancellation leaves a granted lease in place.
                if (waiter.Node is null)
                {
                    return;
                }

                waiting.Remove(waiter.Node);
                waiter.Node = null;
                waiter.Source.TrySetCanceled(cancellationToken);
            }
        }

        private sealed class LaneLease(BusLane owner) : IAsyncDisposable
        {
            private BusLane? lane = owner;

            public ValueTask DisposeAsync()
            {
                // Exchange clears the owner, so disposing the same lease twice releases only one
                // slot.
                Interlocked.Exchange(ref lane, null)?.Release();
                return ValueTask.CompletedTask;
            }
        }

        private sealed class Waiter(string diskId, bool priority)
        {
            public string DiskId { get; } = diskId;
            public bool Priority { get; } = priority;
            public TaskCompletionSource<IAsyncDisposable> Source { get; } =
                new(TaskCreationOptions.RunContinuationsAsynchronously);
            public LinkedListNode<Waiter>? Node { get; set; }
            public CancellationTokenRegistration Registration { get; set; }
        }
    }

    private sealed class NoopLease : IAsyncDisposable
    {
        public static NoopLease Instance { get; } = new();
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
