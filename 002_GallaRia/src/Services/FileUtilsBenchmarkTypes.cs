/*
 * Records that carry benchmark progress updates, the final speeds, latencies and scores of a disk
 * test, and how the tested volume was prepared.
 */
namespace GallaRia.Services;

public sealed record DiskBenchmarkProgress(
    int Percent,
    string Stage,
    string? Metric = null,
    double? Value = null,
    int MetricPercent = 0);

public sealed record DiskPerformanceTestResult(
    double SequentialReadMegabytesPerSecond,
    double SequentialWriteMegabytesPerSecond,
    double Random4KReadMegabytesPerSecond,
    double Random4KWriteMegabytesPerSecond,
    double Random4K64ReadMegabytesPerSecond,
    double Random4K64WriteMegabytesPerSecond,
    double ReadAccessMilliseconds,
    double WriteAccessMilliseconds,
    int ReadScore,
    int WriteScore,
    int TotalScore,
    string Rating,
    string VolumeRoot);

/// <summary>
/// The flags record whether the volume had to be brought online or given a new partition before
/// testing.
/// </summary>
internal sealed record BenchmarkVolumePreparation(string VolumeRoot, bool WasBroughtOnline, bool CreatedPartition);
