/*
 * Immutable, init-only records describe a source disk: its identity, its partition table as Base64
 * text, the copy mode, its sizes, the per-partition layout, and the extents to process alongside
 * the zero extents. Each partition record carries its own allocated extents, plus the bytes and
 * file names it left out as transient. A separate record ties a span at a disk offset to a path
 * and an offset within that source.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace GallaRia.Engine;

public sealed record LorvimexPartitionMetadata
{
    public int Number { get; init; }
    public long Offset { get; init; }
    public long Length { get; init; }
    public LorvimexFileSystemKind FileSystem { get; init; }
    public string Name { get; init; } = "";
    public string Type { get; init; } = "";
    public bool IsSmartReliable { get; init; }
    public string FallbackReason { get; init; } = "";
    public IReadOnlyList<LorvimexExtent> AllocatedExtents { get; init; } = [];
    public long TransientExcludedBytes { get; init; }
    public IReadOnlyList<string> TransientExcludedFiles { get; init; } = [];
}

public sealed record BrdxMetadata
{
    public string SourceName { get; init; } = "";
    public string SourceModel { get; init; } = "";
    public string SourceSerial { get; init; } = "";
    public string PartitionStyle { get; init; } = "Unknown";
    public string PartitionTableBase64 { get; init; } = "";
    public string Comment { get; init; } = "";
    public string Software { get; init; } = "Lorvimex CloneMaster+";
    public string SoftwareVersion { get; init; } = "13.120.0";
    public LorvimexCopyMode Mode { get; init; }
    public long OriginalSourceLength { get; init; }
    public long MinimumRestoreSize { get; init; }
    public bool CanonicalCompactLayout { get; init; }
    public IReadOnlyList<LorvimexPartitionMetadata> Partitions { get; init; } = [];
    public IReadOnlyList<LorvimexExtent> Extents { get; init; } = [];
    public IReadOnlyList<LorvimexExtent> ZeroExtents { get; init; } = [];

    /// <summary>
    /// This is recomputed from Extents on every access and is left out of JSON output. For example,
    /// extents of lengths 4096 and 8192 give 12288.
    /// </summary>
    [JsonIgnore]
    public long BytesToProcess => Extents.Sum(extent => extent.Length);
}

/// <summary>
/// The Length bytes at DiskOffset correspond to the same number of bytes read from Path, starting
/// at SourceOffset.
/// </summary>
public sealed record LorvimexReadMapping
{
    public long DiskOffset { get; init; }
    public long Length { get; init; }
    public string Path { get; init; } = "";
    public long SourceOffset { get; init; }
    public int PartitionNumber { get; init; }
}
