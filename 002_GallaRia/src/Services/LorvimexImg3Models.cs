using System;
using System.Collections.Generic;

namespace GallaRia.Services;

public sealed record LorvimexImg3Options
{
    /// <summary>
    /// Raw compression chunk size.
    /// Default: 4 MiB.
    /// </summary>
    public int ChunkSize { get; init; } = 4 * 1024 * 1024;

    /// <summary>
    /// Zstandard compression level.
    /// 1 = fastest, 19 = strongest.
    /// Default is 3 because it is a good speed/ratio compromise.
    /// </summary>
    public int CompressionLevel { get; init; } = 3;

    /// <summary>
    /// Overwrite existing target .brudimg3 if present.
    /// </summary>
    public bool Overwrite { get; init; }
}

public sealed record LorvimexImg3Manifest
{
    public int Version { get; init; } = 3;
    public string Format { get; init; } = "brudimg3-raw-cluster-image";
    public string Container { get; init; } = "brudimg3";
    public string Compression { get; init; } = "zstd";

    public int CompressionLevel { get; init; } = 3;
    public int ChunkSize { get; init; } = 4 * 1024 * 1024;

    public DateTime CreatedAtUtc { get; init; } = DateTime.UtcNow;

    public string SourcePath { get; init; } = "";
    public string SourceName { get; init; } = "";

    public long DiskSizeBytes { get; init; }
    public int LogicalSectorSize { get; init; }
    public int PhysicalSectorSize { get; init; }

    public string PartitionStyle { get; init; } = "GPT";

    public long BytesRead { get; init; }
    public long CompressedBytes { get; init; }

    /// <summary>
    /// File offset of compressed manifest JSON inside the LorvimexImg3 container.
    /// Filled by the writer after streaming all chunks.
    /// </summary>
    public long ManifestOffset { get; set; }

    public long ManifestLength { get; set; }

    public LorvimexImg3GptRecord Gpt { get; init; } = new();
    public IReadOnlyList<LorvimexImg3PartitionRecord> Partitions { get; init; } = Array.Empty<LorvimexImg3PartitionRecord>();
    public IReadOnlyList<LorvimexImg3ExtentRecord> Extents { get; init; } = Array.Empty<LorvimexImg3ExtentRecord>();
    public IReadOnlyList<LorvimexImg3ChunkRecord> Chunks { get; init; } = Array.Empty<LorvimexImg3ChunkRecord>();
}

public sealed record LorvimexImg3GptRecord
{
    public long CurrentLba { get; init; }
    public long BackupLba { get; init; }
    public long FirstUsableLba { get; init; }
    public long LastUsableLba { get; init; }

    /// <summary>
    /// Windows/PowerShell GUID string, e.g. 
    /// 12345678-aaaa-bbbb-cccc-111111111111
    /// </summary>
    public string DiskGuid { get; init; } = "";

    public long PartitionEntryLba { get; init; }
    public uint PartitionEntryCount { get; init; }
    public uint PartitionEntrySize { get; init; }
}
