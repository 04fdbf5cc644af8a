/*
 * Builds and parses the fixed binary parts of a BRDX image: a 512-byte header, the JSON metadata,
 * a table of 48-byte chunk index slots and a 64-byte footer, with all integers little-endian.
 * Writers fill a BrdxHeader and a list of BrdxIndexEntry values and turn them into bytes with
 * CreateHeader, SerializeIndex and CreateFooter. Readers call ReadHeader first, because ReadIndex
 * takes its offsets and chunk count from the header that ReadHeader returns. Both readers throw
 * BrdxIntegrityException on a bad magic, version, CRC32C or offset range, so a damaged file fails
 * before any chunk data is used.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace GallaRia.Engine;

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
    /// <summary>
    /// CreateHeader throws ArgumentException unless this holds exactly 32 bytes.
    /// </summary>
    public byte[] ContentSha256 { get; init; } = new byte[32];
}

/// <summary>
/// Describes one chunk: where its bytes sit in the source, where its payload sits in the image, and
/// its sizes and checksum. SerializeIndex and ReadIndex store it as one 48-byte slot.
/// </summary>
internal sealed record BrdxIndexEntry
{
    public long Sequence { get; init; }
    public long SourceOffset { get; init; }
    /// <summary>
    /// This is the only settable property, so the payload position can be assigned after the entry
    /// has been created.
    /// </summary>
    public long PayloadOffset { get; set; }
    public int StoredLength { get; init; }
    public int OriginalLength { get; init; }
    public uint Crc32C { get; init; }
    public BrdxChunkFlags Flags { get; init; }
    public int VolumeNumber { get; init; } = 1;
    public int PackedLength => StoredLength;
    public int PlainLength => OriginalLength;
    public int SourceLength => OriginalLength;
    /// <summary>
    /// The kind comes from the flags alone: any entry with the ZeroRun bit is ZeroRun, whatever
    /// other bits are set.
    /// </summary>
    public BrdxChunkKind Kind => Flags.HasFlag(BrdxChunkFlags.ZeroRun) ? BrdxChunkKind.ZeroRun : BrdxChunkKind.Data;
}

internal enum BrdxChunkKind
{
    Data,
    ZeroRun,
}

/// <summary>
/// It derives from IOException, so callers that already handle I/O failures also catch integrity
/// failures.
/// </summary>
public sealed class BrdxIntegrityException : IOException
{
    public BrdxIntegrityException(string message) : base(message) { }
    public BrdxIntegrityException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>
/// Leitura e gravação do arquivo BRDX v1:
/// cabeçalho de 512 bytes (CRC32C próprio), metadata JSON, payloads dos chunks,
/// índice de entradas fixas (CRC32C ao final) e footer com o SHA-256 de tudo o que o precede.
/// </summary>
internal static class BrdxFormat
{
    /// <summary>
    /// Header layout: magic 0–3, version 4, header length 6, flags 8, compression 12, hash 13,
    /// source length 16, sector sizes 24 and 28, image id 32–47, creation time 48, metadata 56/64,
    /// index 72/80, chunk count 88, chunk size 96, volume number/count 100/104, content SHA-256
    /// 112–143, CRC32C 508–511. Every other byte stays zero.
    /// </summary>
    public const int HeaderLength = 512;
    /// <summary>
    /// Slot layout: sequence 0, source offset 8, payload offset 16, stored length 24, original
    /// length 28, CRC32C 32, flags 36, volume 40. Bytes 44–47 are zero.
    /// </summary>
    public const int IndexEntryLength = 48;
    /// <summary>
    /// Footer layout: 8-byte magic, payload length at 8, zeros at 16–31, SHA-256 at 32–63.
    /// </summary>
    public const int FooterLength = 64;
    private const ushort Version = 1;
    /// <summary>
    /// SerializeMetadata and DeserializeMetadata share these Web defaults (camelCase names,
    /// case-insensitive reading), so writer and reader agree.
    /// </summary>
    private static readonly JsonSerializerOptions MetadataJson = new(JsonSerializerDefaults.Web);

    public static ReadOnlySpan<byte> HeaderMagic => "BRDX"u8;
    public static ReadOnlySpan<byte> FooterMagic => "BRDXEND1"u8;

    public static byte[] CreateHeader(BrdxHeader header)
    {
        if (header.ContentSha256.Length != 32)
            throw new ArgumentException("SHA-256 do conteúdo deve ter 32 bytes.", nameof(header));
        var bytes = new byte[HeaderLength];
        var span = bytes.AsSpan();
        HeaderMagic.CopyTo(span);
        BinaryPrimitives.WriteUInt16LittleEndian(span[4..], Version);
        BinaryPrimitives.WriteUInt16LittleEndian(span[6..], HeaderLength);
        BinaryPrimitives.WriteUInt32LittleEndian(span[8..], (uint)header.Flags);
        span[12] = (byte)header.Compression;
        span[13] = (byte)header.HashAlgorithm;
        BinaryPrimitives.WriteInt64LittleEndian(span[16..], header.SourceLength);
        BinaryPrimitives.WriteInt32LittleEndian(span[24..], header.PhysicalSectorSize);
        BinaryPrimitives.WriteInt32LittleEndian(span[28..], header.LogicalSectorSize);
        header.ImageId.TryWriteBytes(span[32..]);
        BinaryPrimitives.WriteInt64LittleEndian(span[48..], header.CreatedUnixSeconds);
        BinaryPrimitives.WriteInt64LittleEndian(span[56..], header.MetadataOffset);
        BinaryPrimitives.WriteInt64LittleEndian(span[64..], header.MetadataLength);
        BinaryPrimitives.WriteInt64LittleEndian(span[72..], header.IndexOffset);
        BinaryPrimitives.WriteInt64LittleEndian(span[80..], header.IndexLength);
        BinaryPrimitives.WriteInt64LittleEndian(span[88..], header.ChunkCount);
        BinaryPrimitives.WriteInt32LittleEndian(span[96..], header.ChunkSize);
        BinaryPrimitives.WriteInt32LittleEndian(span[100..], header.VolumeNumber);
        BinaryPrimitives.WriteInt32LittleEndian(span[104..], header.VolumeCount);
        header.ContentSha256.CopyTo(span[112..]);
        // The CRC32C covers bytes 0–507, zero padding included, and fills the last four bytes.
        BinaryPrimitives.WriteUInt32LittleEndian(span[508..], Crc32C.Compute(span[..508]));
        return bytes;
    }

    public static BrdxHeader ReadHeader(Stream stream)
    {
        var bytes = new byte[HeaderLength];
        // The method seeks to offset 0 whatever the current position is, so the stream must be
        // seekable.
        stream.Position = 0;
        try
        {
            stream.ReadExactly(bytes);
        }
        catch (EndOfStreamException exception)
        {
            // A file shorter than 512 bytes is reported as an integrity error instead of
            // EndOfStreamException.
            throw new BrdxIntegrityException("Arquivo menor que o cabeçalho BRDX.", exception);
        }

        ReadOnlySpan<byte> span = bytes;
        // Magic and version are checked before the CRC, so a non-BRDX file or another version gets
        // its own message.
        if (!span[..4].SequenceEqual(HeaderMagic))
            throw new BrdxIntegrityException("O arquivo não é uma imagem BRDX.");
        if (BinaryPrimitives.ReadUInt16LittleEndian(span[4..]) != Version)
            throw new BrdxIntegrityException("Versão do formato BRDX não suportada.");
        if (BinaryPrimitives.ReadUInt32LittleEndian(span[508..]) != Crc32C.Compute(span[..508]))
            throw new BrdxIntegrityException("CRC32C do cabeçalho BRDX não confere.");

        var header = new BrdxHeader
        {
            Flags = (BrdxFileFlags)BinaryPrimitives.ReadUInt32LittleEndian(span[8..]),
            Compression = (LorvimexCompressionAlgorithm)span[12],
            HashAlgorithm = (LorvimexHashAlgorithm)span[13],
            SourceLength = BinaryPrimitives.ReadInt64LittleEndian(span[16..]),
            PhysicalSectorSize = BinaryPrimitives.ReadInt32LittleEndian(span[24..]),
            LogicalSectorSize = BinaryPrimitives.ReadInt32LittleEndian(span[28..]),
            ImageId = new Guid(span.Slice(32, 16)),
            CreatedUnixSeconds = BinaryPrimitives.ReadInt64LittleEndian(span[48..]),
            MetadataOffset = BinaryPrimitives.ReadInt64LittleEndian(span[56..]),
            MetadataLength = BinaryPrimitives.ReadInt64LittleEndian(span[64..]),
            IndexOffset = BinaryPrimitives.ReadInt64LittleEndian(span[72..]),
            IndexLength = BinaryPrimitives.ReadInt64LittleEndian(span[80..]),
            ChunkCount = BinaryPrimitives.ReadInt64LittleEndian(span[88..]),
            ChunkSize = BinaryPrimitives.ReadInt32LittleEndian(span[96..]),
            VolumeNumber = BinaryPrimitives.ReadInt32LittleEndian(span[100..]),
            VolumeCount = BinaryPrimitives.ReadInt32LittleEndian(span[104..]),
            ContentSha256 = span.Slice(112, 32).ToArray()
        };
        // The header must put the metadata after itself and the index after the metadata. The
        // index must be ChunkCount slots plus a 4-byte CRC, or empty with zero chunks; for
        // example, ChunkCount 3 needs IndexLength 3 × 48 + 4 = 148. Because && binds tighter than
        // ||, the last two lines form one clause.
        if (header.SourceLength <= 0 ||
            header.MetadataOffset < HeaderLength || header.MetadataLength < 0 ||
            header.IndexOffset < header.MetadataOffset + header.MetadataLength ||
            header.ChunkCount < 0 ||
            header.IndexLength != header.ChunkCount * IndexEntryLength + 4 && (header.ChunkCount, header.IndexLength) != (0, 0))
        {
            throw new BrdxIntegrityException("Cabeçalho BRDX com offsets inválidos.");
        }

        return header;
    }

    public static byte[] SerializeMetadata(BrdxMetadata metadata) =>
        JsonSerializer.SerializeToUtf8Bytes(metadata, MetadataJson);

    /// <summary>
    /// A JSON literal null comes back from the serializer as null and is turned into JsonException
    /// here. Malformed JSON throws JsonException from the serializer itself.
    /// </summary>
    public static BrdxMetadata DeserializeMetadata(ReadOnlySpan<byte> utf8Json) =>
        JsonSerializer.Deserialize<BrdxMetadata>(utf8Json, MetadataJson)
        ?? throw new JsonException("Metadata BRDX vazia.");

    public static byte[] SerializeIndex(IReadOnlyList<BrdxIndexEntry> index)
    {
        // The buffer holds the entries plus a 4-byte CRC trailer. checked turns an oversized count
        // into OverflowException instead of a wrapped length.
        var bytes = new byte[checked(index.Count * IndexEntryLength + 4)];
        var span = bytes.AsSpan();
        for (int position = 0; position < index.Count; position++)
        {
            var entry = index[position];
            // Slot n starts at n × 48, so an entry's position in the list, not its Sequence value,
            // decides where it lands.
            var slot = span.Slice(position * IndexEntryLength, IndexEntryLength);
            BinaryPrimitives.WriteInt64LittleEndian(slot, entry.Sequence);
            BinaryPrimitives.WriteInt64LittleEndian(slot[8..], entry.SourceOffset);
            BinaryPrimitives.WriteInt64LittleEndian(slot[16..], entry.PayloadOffset);
            BinaryPrimitives.WriteInt32LittleEndian(slot[24..], entry.StoredLength);
            BinaryPrimitives.WriteInt32LittleEndian(slot[28..], entry.OriginalLength);
            BinaryPrimitives.WriteUInt32LittleEndian(slot[32..], entry.Crc32C);
            BinaryPrimitives.WriteUInt32LittleEndian(slot[36..], (uint)entry.Flags);
            BinaryPrimitives.WriteInt32LittleEndian(slot[40..], entry.VolumeNumber);
        }
        // The trailer is the CRC32C of every slot before it; ReadIndex verifies it before decoding
        // any entry.
        BinaryPrimitives.WriteUInt32LittleEndian(span[^4..], Crc32C.Compute(span[..^4]));
        return bytes;
    }

    public static IReadOnlyList<BrdxIndexEntry> ReadIndex(Stream stream, BrdxHeader header)
    {
        // Bounds are checked against the stream length before allocating. The checked cast then
        // throws OverflowException for an index longer than int.MaxValue bytes.
        if (header.IndexOffset + header.IndexLength > stream.Length)
            throw new BrdxIntegrityException("Índice BRDX ultrapassa o fim do arquivo.");
        var bytes = new byte[checked((int)header.IndexLength)];
        stream.Position = header.IndexOffset;
        stream.ReadExactly(bytes);
        ReadOnlySpan<byte> span = bytes;
        // The whole table is CRC-checked first, so a corrupted slot shows up as a CRC mismatch
        // rather than as an invalid entry.
        if (BinaryPrimitives.ReadUInt32LittleEndian(span[^4..]) != Crc32C.Compute(span[..^4]))
            throw new BrdxIntegrityException("CRC32C do índice BRDX não confere.");

        // ReadHeader has already tied IndexLength to ChunkCount, so every slot slice fits in the
        // buffer.
        var index = new BrdxIndexEntry[header.ChunkCount];
        long expectedOffset = 0;
        for (int position = 0; position < index.Length; position++)
        {
            var slot = span.Slice(position * IndexEntryLength, IndexEntryLength);
            var entry = new BrdxIndexEntry
            {
                Sequence = BinaryPrimitives.ReadInt64LittleEndian(slot),
                SourceOffset = BinaryPrimitives.ReadInt64LittleEndian(slot[8..]),
                PayloadOffset = BinaryPrimitives.ReadInt64LittleEndian(slot[16..]),
                StoredLength = BinaryPrimitives.ReadInt32LittleEndian(slot[24..]),
                OriginalLength = BinaryPrimitives.ReadInt32LittleEndian(slot[28..]),
                Crc32C = BinaryPrimitives.ReadUInt32LittleEndian(slot[32..]),
                Flags = (BrdxChunkFlags)BinaryPrimitives.ReadUInt32LittleEndian(slot[36..]),
                VolumeNumber = BinaryPrimitives.ReadInt32LittleEndian(slot[40..])
            };
            // Each slot must meet these rules. Sequence equals the slot number. Source ranges
            // ascend without overlapping, though gaps are allowed. Every chunk has a positive
            // length and ends within SourceLength. Each payload lies between the end of the
            // metadata and the start of the index. Example: entry 0 at source 0 with length 65536
            // sets expectedOffset to 65536, so an entry 1 at 60000 is rejected.
            if (entry.Sequence != position || entry.SourceOffset < expectedOffset ||
                entry.OriginalLength <= 0 || entry.StoredLength < 0 ||
                entry.SourceOffset + entry.OriginalLength > header.SourceLength ||
                entry.PayloadOffset < header.MetadataOffset + header.MetadataLength ||
                entry.PayloadOffset + entry.StoredLength > header.IndexOffset)
            {
                throw new BrdxIntegrityException($"Entrada {position} do índice BRDX é inválida.");
            }
            expectedOffset = entry.SourceOffset + entry.OriginalLength;
            index[position] = entry;
        }
        return index;
    }

    public static byte[] CreateFooter(long payloadLength, byte[] payloadSha256)
    {
        var bytes = new byte[FooterLength];
        FooterMagic.CopyTo(bytes);
        BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(8), payloadLength);
        // Only the first 32 bytes of payloadSha256 are copied; a shorter array makes AsSpan throw
        // ArgumentOutOfRangeException.
        payloadSha256.AsSpan(0, 32).CopyTo(bytes.AsSpan(32));
        return bytes;
    }
}
