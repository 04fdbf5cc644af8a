/*
 * Plain data models for a partition-based disk image: DiskImageMetadata describes the source disk
 * and holds one DiskPartitionInfo per partition, and DiskImageProgress is a snapshot of one
 * progress report. The metadata and partition classes have public setters, so they can be filled
 * in step by step or populated by a serializer. The progress class is init-only, so each report is
 * a new object rather than a changed one.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace GallaRia.Models;

public sealed class DiskImageMetadata
{
    /// <summary>
    /// Defaults to 2 on a new instance; a value read from stored metadata overwrites it through the
    /// setter.
    /// </summary>
    public int Version { get; set; } = 2;
    /// <summary>
    /// Taken from local time, not UTC, when the object is constructed.
    /// </summary>
    public System.DateTime CreatedAt { get; set; } = System.DateTime.Now;
    public string Source { get; set; } = "";
    public string Number { get; set; } = "";
    public string Model { get; set; } = "";
    public string BusType { get; set; } = "";
    public long SizeBytes { get; set; }
    public long UsedBytes { get; set; }
    public string LogicalSectorSize { get; set; } = "";
    public string PhysicalSectorSize { get; set; } = "";
    public string PartitionStyle { get; set; } = "";
    public string SerialNumber { get; set; } = "";
    /// <summary>
    /// These three defaults describe a WIM container with maximum compression unless the caller
    /// overwrites them.
    /// </summary>
    public string Format { get; set; } = "lorvimex-wim-partition-image";
    public string Container { get; set; } = "wim";
    public string Compression { get; set; } = "max";
    /// <summary>
    /// Stays 0 until assigned.
    /// </summary>
    public int MetadataImageIndex { get; set; }
    public List<DiskPartitionInfo> Partitions { get; set; } = new();
}

public sealed class DiskPartitionInfo
{
    public int PartitionNumber { get; set; }
    public long Offset { get; set; }
    public long SizeBytes { get; set; }
    public long UsedBytes { get; set; }
    public string Type { get; set; } = "";
    public string GptType { get; set; } = "";
    public string MbrType { get; set; } = "";
    public string DriveLetter { get; set; } = "";
    public string VolumePath { get; set; } = "";
    public string FileSystem { get; set; } = "";
    public string FileSystemLabel { get; set; } = "";
    public bool IsBoot { get; set; }
    public bool IsSystem { get; set; }
    public bool IsActive { get; set; }
    public bool HasPayload { get; set; }
    /// <summary>
    /// Paired with HasPayload; it stays 0 unless assigned.
    /// </summary>
    public int ImageIndex { get; set; }
}

public sealed class DiskImageProgress
{
    public string Stage { get; init; } = "";
    /// <summary>
    /// Percent, speed and the estimate are stored as given and are not computed here from
    /// BytesProcessed and TotalBytes.
    /// </summary>
    public long BytesProcessed { get; init; }
    public long TotalBytes { get; init; }
    public double Percent { get; init; }
    public double BytesPerSecond { get; init; }
    public System.TimeSpan? EstimatedRemaining { get; init; }
    public string? CurrentTarget { get; init; }
}
