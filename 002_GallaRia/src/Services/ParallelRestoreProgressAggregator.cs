/*
 * Merges the progress of two or more disks restored in parallel into one combined report. Each
 * disk gets a reporter from CreateReporter. The reporter passes a copy labelled with the disk's
 * name to an optional per-disk progress, then into Report, which folds it into that disk's state
 * under a lock. A combined snapshot is published at most once per interval (100 ms by default),
 * except on the first report or a completion, and Flush forces one. Snapshots sum bytes across
 * disks and smooth the combined rate and ETA from call to call.
 */
using System.Diagnostics;
using GallaRia.Models;

namespace GallaRia.Services;

/// <summary>
/// Mantém o progresso individual intacto e publica um indicador único com total real consolidado.
/// </summary>
public sealed class ParallelRestoreProgressAggregator
{
    private readonly IReadOnlyList<DiskInfo> targets;
    /// <summary>
    /// Keyed by disk Number, case-insensitively; ToDictionary throws if two targets share a Number.
    /// </summary>
    private readonly Dictionary<string, TargetState> states;
    private readonly IProgress<DiskImageProgress> aggregateProgress;
    private readonly TimeSpan minimumUpdateInterval;
    private readonly object gate = new();
    /// <summary>
    /// Stopwatch timestamp of the last publish; 0 means nothing has been published yet, which
    /// forces the first report through.
    /// </summary>
    private long lastPublishedAt;
    /// <summary>
    /// The smoothing state carries over between snapshots and is only touched while gate is held.
    /// </summary>
    private double smoothedBytesPerSecond;
    private double? smoothedEtaSeconds;

    public ParallelRestoreProgressAggregator(
        IReadOnlyList<DiskInfo> targets, IProgress<DiskImageProgress> aggregateProgress, TimeSpan? minimumUpdateInterval = null)
    {
        ArgumentNullException.ThrowIfNull(targets);
        ArgumentNullException.ThrowIfNull(aggregateProgress);
        if (targets.Count < 2) throw new ArgumentException("O agregador paralelo exige ao menos dois destinos.", nameof(targets));
        this.targets = targets;
        this.aggregateProgress = aggregateProgress;
        this.minimumUpdateInterval = minimumUpdateInterval ?? TimeSpan.FromMilliseconds(100);
        states = targets.ToDictionary(target => target.Number, _ => new TargetState(), StringComparer.OrdinalIgnoreCase);
    }

    public IProgress<DiskImageProgress> CreateReporter(DiskInfo target, IProgress<DiskImageProgress>? individualProgress = null)
    {
        ArgumentNullException.ThrowIfNull(target);
        if (!states.ContainsKey(target.Number)) throw new ArgumentException("O destino não pertence a esta restauração paralela.", nameof(target));
        return new TargetProgressReporter(this, target, individualProgress);
    }

    public void Flush()
    {
        DiskImageProgress snapshot;
        lock (gate)
        {
            snapshot = BuildSnapshot(Stopwatch.GetTimestamp());
            // Resetting the throttle here makes the next Report wait a full interval after a
            // forced flush.
            lastPublishedAt = Stopwatch.GetTimestamp();
        }

        // Published outside the lock, so the subscriber's handler never runs while other reporters
        // are waiting on gate.
        aggregateProgress.Report(snapshot);
    }

    private void Report(DiskInfo target, DiskImageProgress progress)
    {
        DiskImageProgress? snapshot = null;
        lock (gate)
        {
            var now = Stopwatch.GetTimestamp();
            var state = states[target.Number];
            // These values only ratchet upward, so a late or out-of-order report cannot move a
            // disk backward; negatives become 0 and percent is clamped to 0..100.
            state.TotalBytes = Math.Max(state.TotalBytes, Math.Max(0, progress.TotalBytes));
            state.BytesProcessed = Math.Max(state.BytesProcessed, Math.Max(0, progress.BytesProcessed));
            state.Percent = Math.Max(state.Percent, Math.Clamp(progress.Percent, 0, 100));
            // A finished disk's speed is zeroed so it stops inflating the combined rate.
            state.BytesPerSecond = state.Percent >= 100 ? 0 : Math.Max(0, progress.BytesPerSecond);
            state.LastUpdatedAt = now;
            state.Stage = progress.Stage;

            // The raw incoming percent is tested, so every report of completion is published even
            // inside the throttle interval.
            if (lastPublishedAt == 0 || Stopwatch.GetElapsedTime(lastPublishedAt, now) >= minimumUpdateInterval || progress.Percent >= 100)
            {
                snapshot = BuildSnapshot(now);
                lastPublishedAt = now;
            }
        }

        if (snapshot is not null) aggregateProgress.Report(snapshot);
    }

    private DiskImageProgress BuildSnapshot(long now)
    {
        var knownTargetSizes = states.Values.Where(state => state.TotalBytes > 0).Select(state => state.TotalBytes).ToArray();
        // Disks with no known size borrow the largest known size, or 100 if none is known, so each
        // still weighs in the total.
        var fallbackTargetSize = knownTargetSizes.Length > 0 ? knownTargetSizes.Max() : 100L;
        long processed = 0, total = 0;
        foreach (var state in states.Values)
        {
            var targetSize = state.TotalBytes > 0 ? state.TotalBytes : fallbackTargetSize;
            // Falls back to percent when no byte count has arrived. For example, fallback size 100
            // at 40% counts as 40 processed.
            var targetProcessed = state.BytesProcessed > 0 ? state.BytesProcessed : (long)Math.Round(targetSize * state.Percent / 100);
            processed += Math.Clamp(targetProcessed, 0, targetSize);
            total += targetSize;
        }

        // Only disks updated within the last 2 seconds add their speed, so a stalled reporter
        // stops contributing its old rate.
        var freshRate = states.Values
            .Where(state => state.LastUpdatedAt > 0 && Stopwatch.GetElapsedTime(state.LastUpdatedAt, now) <= TimeSpan.FromSeconds(2))
            .Sum(state => state.BytesPerSecond);
        if (freshRate > 0)
        {
            // Exponential smoothing seeded by the first non-zero rate. For example, 100 MB/s
            // smoothed with a fresh 200 MB/s gives 128 MB/s; a zero fresh rate keeps the previous
            // value.
            smoothedBytesPerSecond = smoothedBytesPerSecond <= 0
                ? freshRate : (smoothedBytesPerSecond * 0.72) + (freshRate * 0.28);
        }

        var remainingBytes = Math.Max(0L, total - processed);
        TimeSpan? eta = null;
        if (remainingBytes > 0 && smoothedBytesPerSecond > 0)
        {
            var rawEtaSeconds = remainingBytes / smoothedBytesPerSecond;
            if (smoothedEtaSeconds is { } previousEta)
            {
                // Each new ETA is held within ±25% of the previous one and then blended 78/22. For
                // example, previous 100 s and raw 40 s clamp to 75 s, giving 94.5 s.
                rawEtaSeconds = Math.Clamp(rawEtaSeconds, previousEta * 0.75, previousEta * 1.25);
                smoothedEtaSeconds = (previousEta * 0.78) + (rawEtaSeconds * 0.22);
            }
            else smoothedEtaSeconds = rawEtaSeconds;
            eta = TimeSpan.FromSeconds(Math.Max(0, smoothedEtaSeconds.Value));
        }

        var completed = states.Values.Count(state => state.Percent >= 100);
        var active = states.Values.Count(state => state.Percent > 0 && state.Percent < 100);
        // Math.Max keeps the label at "1 discos ativos" or more before any disk reports a percent.
        var currentTarget = completed > 0
            ? $"Progresso combinado{Environment.NewLine}{completed}/{targets.Count} discos concluídos"
            : $"Progresso combinado{Environment.NewLine}{Math.Max(1, active)} discos ativos";
        // Verification is detected only by the text of each disk's last Stage.
        var verifyingTargets = states.Values.Count(state => state.Stage.Contains("Verificando", StringComparison.OrdinalIgnoreCase));
        return new DiskImageProgress
        {
            Stage = verifyingTargets > 0
                ? $"Verificando discos restaurados · {verifyingTargets} em teste final"
                : "Restaurando discos em paralelo",
            BytesProcessed = processed,
            TotalBytes = Math.Max(1, total),
            Percent = total > 0 ? processed * 100d / total : 0,
            BytesPerSecond = smoothedBytesPerSecond,
            EstimatedRemaining = eta,
            CurrentTarget = currentTarget
        };
    }

    /// <summary>
    /// Per-disk latest values, read and written only under the owner's gate.
    /// </summary>
    private sealed class TargetState
    {
        public long BytesProcessed { get; set; }
        public long TotalBytes { get; set; }
        public double Percent { get; set; }
        public double BytesPerSecond { get; set; }
        public long LastUpdatedAt { get; set; }
        public string Stage { get; set; } = "";
    }

    private sealed class TargetProgressReporter : IProgress<DiskImageProgress>
    {
        private readonly ParallelRestoreProgressAggregator owner;
        private readonly DiskInfo disk;
        private readonly IProgress<DiskImageProgress>? individualProgress;

        public TargetProgressReporter(ParallelRestoreProgressAggregator owner, DiskInfo disk, IProgress<DiskImageProgress>? individualProgress)
        {
            this.owner = owner;
            this.disk = disk;
            this.individualProgress = individualProgress;
        }

        public void Report(DiskImageProgress value)
        {
            // Copied rather than forwarded so the caller's object is untouched and CurrentTarget
            // always shows this disk's name.
            var individual = new DiskImageProgress
            {
                Stage = value.Stage,
                BytesProcessed = value.BytesProcessed,
                TotalBytes = value.TotalBytes,
                Percent = value.Percent,
                BytesPerSecond = value.BytesPerSecond,
                EstimatedRemaining = value.EstimatedRemaining,
                CurrentTarget = disk.DisplayName
            };
            individualProgress?.Report(individual);
            // The per-disk progress sees the report first, and only then is it merged into the
            // aggregate.
            owner.Report(disk, individual);
        }
    }
}
