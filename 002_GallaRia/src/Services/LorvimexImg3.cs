/*
 * Plain data records describe an analysis of a partitioned disk image: disk and sector sizes, a
 * byte count to read, a GPT record, a partition list and an extent list. Partition records mix
 * init-only table fields with settable file-system and usage fields, so those can be filled in
 * after creation.
 */
using System.Buffers.Binary;
using System.Collections.Generic;

namespace GallaRia.Services;

public sealed record LorvimexImg3Analysis
{
    public string SourcePath { get; init; } = "";
    public long DiskSizeBytes { get; init; }
    public int LogicalSectorSize { get; init; }
    public int PhysicalSectorSize { get; init; }
    public long BytesToRead { get; init; }
    public LorvimexImg3GptRecord Gpt { get; init; } = new();
    /// <summary>
    /// Both lists default to empty, so readers can enumerate them without null checks when nothing
    /// was assigned.
    /// </summary>
    public IReadOnlyList<LorvimexImg3PartitionRecord> Partitions { get; init; } = [];
    public IReadOnlyList<LorvimexImg3ExtentRecord> Extents { get; init; } = [];
}

public sealed record LorvimexImg3PartitionRecord
{
    public int PartitionNumber { get; init; }
    public string TypeGuid { get; init; } = "";
    public string UniqueGuid { get; init; } = "";
    public long FirstLba { get; init; }
    public long LastLba { get; init; }
    public long Offset { get; init; }
    public long Length { get; init; }
    public ulong Attributes { get; init; }
    public string Name { get; init; } = "";
    public string Role { get; init; } = "";
    /// <summary>
    /// These settable members let later steps record file-system and bitmap results on an existing
    /// partition record.
    /// </summary>
    public string FileSystem { get; set; } = "";
    public int ClusterSize { get; set; }
    public long TotalClusters { get; set; }
    public long UsedClusters { get; set; }
    public long UsedBytes { get; set; }
    public bool NtfsBitmapParsed { get; set; }
    public long BitmapDataBytes { get; set; }
    public IReadOnlyList<string> BitmapDataRuns { get; set; } = [];
    public string BitmapSource { get; set; } = "";
}

/// <summary>
/// No ordering or overlap rule is enforced here.
/// </summary>
public sealed record LorvimexImg3ExtentRecord
{
    public int Number { get; init; }
    public string Kind { get; init; } = "";
    public int PartitionNumber { get; init; }
    public long Offset { get; init; }
    public long Length { get; init; }
}
