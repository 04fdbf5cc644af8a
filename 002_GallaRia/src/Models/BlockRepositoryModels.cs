/*
 * Data types for a block repository that tracks chunks by hash across snapshots. Each snapshot
 * lists its chunks by Hash with offsets and original and compressed sizes. The index maps a key to
 * a chunk reference that carries a ReferenceCount. Config fixes the chunk size and compression for
 * the repository. The two result types report new versus reused chunks for a backup, and removed
 * chunks and bytes for a compaction.
 */
using System.Text.Json.Serialization;

namespace GallaRia.Models;

public sealed class BlockRepositoryConfig
{
    public int Version { get; set; } = 1;
    public string Format { get; set; } = "lorvimex-block-repository";
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public int ChunkSize { get; set; } = 4194304;
    public string Compression { get; set; } = "zstd";
    public int CompressionLevel { get; set; } = 3;
}

public sealed class BlockRepositorySnapshot
{
    public int Version { get; set; } = 1;
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public BlockImageSourceMetadata Source { get; set; } = new();
    /// <summary>
    /// Defaults to 0, unlike the 4194304 default in BlockRepositoryConfig, so it holds a real size
    /// only once assigned.
    /// </summary>
    public int ChunkSize { get; set; }
    public string Compression { get; set; } = "zstd";
    public string SourceSha256 { get; set; } = "";
    public List<BlockRepositorySnapshotChunk> Chunks { get; set; } = new();
    public int ChunkCount { get; set; }
    public long OriginalBytes { get; set; }
    public long CompressedBytes { get; set; }
}

public sealed class BlockRepositorySnapshotChunk
{
    public int Number { get; set; }
    public string Hash { get; set; } = "";
    public long OriginalOffset { get; set; }
    public long OriginalSize { get; set; }
    public long CompressedSize { get; set; }
}

public sealed class BlockRepositoryIndex
{
    public int Version { get; set; } = 1;
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// The default dictionary compares keys with OrdinalIgnoreCase, so "AB12" and "ab12" address
    /// the same entry.
    /// </summary>
    public Dictionary<string, BlockRepositoryChunkReference> Chunks { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}

public sealed class BlockRepositoryChunkReference
{
    public string Hash { get; set; } = "";
    public long OriginalSize { get; set; }
    public long CompressedSize { get; set; }
    /// <summary>
    /// Starts at 0. Nothing in this type ties it to the number of snapshots that list the hash.
    /// </summary>
    public int ReferenceCount { get; set; }
}

public sealed class BlockRepositoryBackupResult
{
    public string RepositoryPath { get; init; } = "";
    public string SnapshotId { get; init; } = "";
    public int ChunkCount { get; init; }
    public int NewChunks { get; init; }
    public int ReusedChunks { get; init; }
    public long OriginalBytes { get; init; }
    public long StoredBytesAdded { get; init; }
}

public sealed class BlockRepositoryCompactResult
{
    public string RepositoryPath { get; init; } = "";
    public int RemovedChunks { get; init; }
    public long RemovedBytes { get; init; }
}
