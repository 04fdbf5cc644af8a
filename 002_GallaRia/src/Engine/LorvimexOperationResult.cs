using System;

namespace GallaRia.Engine;

/// <summary>Reported when an operation finishes one way or another.</summary>
public sealed record LorvimexOperationResult
{
    /// <summary>Correlates this result with the operation it came from.</summary>
    public Guid OperationId { get; init; }

    /// <summary>Backup, restore, or clone.</summary>
    public LorvimexOperationType OperationType { get; init; }

    /// <summary>Final state of the operation.</summary>
    public LorvimexOperationState State { get; init; }

    /// <summary>Logical payload bytes the operation processed before it finished or failed.</summary>
    public long BytesProcessed { get; init; }

    /// <summary>Logical payload bytes the operation planned to process; zero when unknown.</summary>
    public long BytesTotal { get; init; }

    /// <summary>Compressed image size on disk; zero when not applicable.</summary>
    public long StoredBytes { get; init; }

    /// <summary>Wall-clock time of the operation.</summary>
    public TimeSpan Duration { get; init; }

    /// <summary>Average throughput in MB/s.</summary>
    public double AverageMegabytesPerSecond { get; init; }

    /// <summary>Backup: the image path. Clone: the destination device path.</summary>
    public string OutputPath { get; init; } = "";

    /// <summary>Backup: the SHA-256 content digest, hex-encoded. Empty when not applicable.</summary>
    public string ContentSha256 { get; init; } = "";

    /// <summary>How many chunks in the source failed to read.</summary>
    public int BadSectorChunks { get; init; }

    /// <summary>True if verification confirmed the bytes written match the source.</summary>
    public bool Verified { get; init; }
}
