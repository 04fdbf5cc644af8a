/*
 * Data types for a single-file block image. The manifest names the format, container, compression
 * and chunk size, and records the byte offsets and lengths of the data, manifest and index
 * regions. Each chunk record ties a span of the source to its compressed payload and SHA-256.
 * Options, progress, summary and verification types carry settings and outcomes.
 * BlockImageIntegrityException derives from InvalidOperationException, so catching that base type
 * also catches it.
 */
using System.Text.Json.Serialization;

namespace GallaRia.Models;

/// <summary>
/// JSON manifest stored inside a block image file.
/// </summary>
public sealed class BlockImageManifest
{
    public int Version { get; set; } = 1;
    public string Format { get; set; } = "lorvimex-block-image";
    public string Container { get; set; } = "brudblk";
    public string Compression { get; set; } = "zstd";
    public int CompressionLevel { get; set; } = 3;
    /// <summary>
    /// 4194304 bytes is 4 MiB (4 × 1024 × 1024). The same literal appears in
    /// BlockImageOptions.DefaultChunkSize and in BlockRepositoryConfig, so changing one leaves the
    /// others unchanged.
    /// </summary>
    public int ChunkSize { get; set; } = 4194304;
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public BlockImageSourceMetadata Source { get; set; } = new();
    public string SourceSha256 { get; set; } = "";
    public long DataOffset { get; set; }
    public long ManifestOffset { get; set; }
    public long ManifestLength { get; set; }
    public long IndexOffset { get; set; }
    public long IndexLength { get; set; }
    public int ChunkRecordSize { get; set; }
    public int ChunkCount { get; set; }
    public long OriginalBytes { get; set; }
    public long CompressedBytes { get; set; }
}

public sealed class BlockImageSourceMetadata
{
    public string Kind { get; set; } = "file";
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
    public long Length { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime LastWriteAtUtc { get; set; }
}

public sealed class BlockImageChunkRecord
{
    public int Number { get; set; }
    public long OriginalOffset { get; set; }
    public long OriginalSize { get; set; }
    /// <summary>
    /// PayloadOffset and CompressedSize locate the stored bytes inside the image, while
    /// OriginalOffset and OriginalSize locate the same chunk in the source.
    /// </summary>
    public long PayloadOffset { get; set; }
    public long CompressedSize { get; set; }
    public string Sha256 { get; set; } = "";
}

public sealed class BlockImageOptions
{
    public const int DefaultChunkSize = 4194304;

    public int ChunkSize { get; init; } = DefaultChunkSize;
    public int CompressionLevel { get; init; } = 3;
    public bool Overwrite { get; init; }
}

public sealed class BlockImageProgress
{
    public string Stage { get; init; } = "";
    public int ChunkNumber { get; init; }
    public long BytesProcessed { get; init; }
    public long TotalBytes { get; init; }
    public long BytesWritten { get; init; }
    /// <summary>
    /// Multiplying by 100d switches to floating-point math, so the long division cannot truncate.
    /// For example, 3,000,000 of 12,000,000 bytes gives 25. A zero or negative total reports 100,
    /// and any overshoot clamps to 100.
    /// </summary>
    public double Percent => TotalBytes <= 0 ? 100 : Math.Clamp(BytesProcessed * 100d / TotalBytes, 0, 100);
}

public sealed class BlockImageSummary
{
    public string ArchivePath { get; init; } = "";
    public BlockImageManifest Manifest { get; init; } = new();
    public long ArchiveBytes { get; init; }
    public IReadOnlyList<BlockImageChunkRecord> Chunks { get; init; } = Array.Empty<BlockImageChunkRecord>();
}

public sealed class BlockImageVerificationResult
{
    public string ArchivePath { get; init; } = "";
    public int ChunksVerified { get; init; }
    public long BytesVerified { get; init; }
    public bool IsValid { get; init; }
}

public sealed class BlockImageIntegrityException : InvalidOperationException
{
    public BlockImageIntegrityException(string message)
        : base(message)
    {
    }

    public BlockImageIntegrityException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
