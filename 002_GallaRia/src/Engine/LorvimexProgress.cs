using System;

namespace GallaRia.Engine;

/// <summary>
/// One progress sample. These samples are <strong>raw</strong>.
/// The application layer computes rolling averages and ETA in
/// whatever way the user finds useful.
/// </summary>
public sealed record LorvimexProgress
{
    /// <summary>Correlates this sample with the operation it came from.</summary>
    public Guid OperationId { get; init; }

    /// <summary>Which kind of engine operation this is.</summary>
    public LorvimexOperationType OperationType { get; init; }

    /// <summary>Identifies the disk or image this sample refers to.</summary>
    public string DiskId { get; init; } = "";

    /// <summary>Current pipeline stage.</summary>
    public string Stage { get; init; } = "";

    /// <summary>Bytes transferred by this specific operation so far.</summary>
    public long BytesTransferred { get; init; }

    /// <summary>Total payload bytes the operation intends to transfer.</summary>
    public long TotalBytes { get; init; }

    /// <summary>Raw throughput of this operation in MB/s.</summary>
    public double MegabytesPerSecond { get; init; }

    /// <summary>Raw throughput summed across every active operation at the moment this sample was emitted.</summary>
    public double AggregateMegabytesPerSecond { get; init; }

    /// <summary>Null when no estimate is available yet.</summary>
    public TimeSpan? EstimatedRemaining { get; init; }

    /// <summary>Raw count of USB pipelines currently in flight.</summary>
    public int ActiveUsbPipelines { get; init; }
}
