/*
 * Declares immutable data records holding partition and disk sizes, tool exit codes, success flags
 * and per-phase timings in milliseconds. They contain no logic; each value is fixed at
 * construction through the positional constructor or init accessors, and records compare by value.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using GallaRia.Models;
using Microsoft.Win32;

namespace GallaRia.Services;

/// <summary>
/// Positional record: its constructor parameters become init-only properties in this order.
/// </summary>
internal sealed record CompactNtfsMinimumSize(
    long MinimumPartitionSize,
    long OriginalPartitionSize,
    long RecommendedPartitionSize,
    long RecommendedDiskSize);

internal sealed record CompactNtfsRepairResult
{
    public int InitialExitCode { get; init; }
    public int RepairExitCode { get; init; }
    public int FinalExitCode { get; init; }
    public bool WasRepaired { get; init; }
    public double ScanMilliseconds { get; init; }
    public double RepairMilliseconds { get; init; }
    public double VerificationMilliseconds { get; init; }
}

internal sealed record CompactNtfsQuickScanResult
{
    public int ExitCode { get; init; }
    public bool WasRepaired { get; init; }
    public double ScanMilliseconds { get; init; }
}

internal sealed record CompactGptPreparationResult
{
    public long Size { get; init; }
    public long OriginalSize { get; init; }
    public bool WasResized { get; init; }
    public long Offset { get; init; }
    public int RemovedPartitions { get; init; }
    public long DesiredDiskUse { get; init; }
    public double RemovePartitionsMilliseconds { get; init; }
    public double ShrinkMilliseconds { get; init; }
    public double GptUpdateMilliseconds { get; init; }
}

internal sealed record StagingVolumeCandidate
{
    /// <summary>
    /// Root and BusType default to empty strings, so a candidate built without them holds no nulls.
    /// </summary>
    public string Root { get; init; } = "";
    public string BusType { get; init; } = "";
    public long FreeBytes { get; init; }
}
