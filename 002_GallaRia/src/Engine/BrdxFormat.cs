using System;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;

namespace GallaRia.Engine;

[Flags]
public enum BrdxFileFlags
{
    None = 0,
    SplitVolume = 1 << 0,
}

[Flags]
public enum BrdxChunkFlags
{
    None = 0,
    Sparse = 1 << 0,
    Duplicate = 1 << 1,
    HighEntropy = 1 << 2,
}

internal sealed record BrdxHeader
{
    public BrdxFileFlags Flags { get; init; }
    public LorvimexCompressionAlgorithm Compression { get; init; }
    public LorvimexHashAlgorithm HashAlgorithm { get; init; } = LorvimexHashAlgorithm.Crc32C;
    public long SourceLength { get; init; }
    public int PhysicalSectorSize { get; init; }
    public int LogicalSectorSize { get; init; }
    public Guid ImageId { get; init; }
    public long CreatedUnixSeconds { get; init; }
    public long MetadataOffset { get; init; }
    public long MetadataLength { get; init; }
    public long IndexOffset { get; init; }
    public long IndexLength { get; init; }
    public long ChunkCount { get; init; }
    public int ChunkSize { get; init; }
    public int VolumeNumber { get; init; } = 1;
    public int VolumeCount { get; init; } = 1;
    public byte[] ContentSha256 { get; init; } = new byte[32];
}

internal sealed record BrdxIndexEntry
{
    public long Sequence { get; init; }
    public long SourceOffset { get; init; }
    public long PayloadOffset { get; set; }
    public int StoredLength { get; init; }
    public int OriginalLength { get; init; }
    public uint Crc32C { get; init; }
    public BrdxChunkFlags Flags { get; init; }
    public int VolumeNumber { get; init; } = 1;
}

public sealed class BrdxIntegrityException : IOException
{
    public BrdxIntegrityException(string message) : base(message) { }
    public BrdxIntegrityException(string message, Exception innerException) : base(message, innerException) { }
}
