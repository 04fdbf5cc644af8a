/*
 * Parses and validates NTFS on-disk structures: the boot sector, MFT file records with their
 * attributes, and the run lists that map non-resident data to clusters. ParseBootSector supplies
 * the sector and record sizes needed to read records. Each raw record must pass through
 * ApplyUpdateSequenceFixup before EnumerateAttributes or any method built on it, because until
 * then the last two bytes of each sector hold the sequence number instead of record data. Problems
 * are reported by throwing InvalidDataException. Returned attributes are slices of the caller's
 * record memory.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GallaRia.Engine;

internal readonly record struct NtfsBootSector(
    int BytesPerSector,
    int SectorsPerCluster,
    int ClusterSizeBytes,
    long TotalSectors,
    long TotalClusters,
    long MftLcn,
    long MftMirrorLcn,
    int MftRecordSize);

internal readonly record struct NtfsDataRun(long Lcn, long ClusterCount);

/// <summary>
/// Resident attributes carry Value and an empty RunList, and non-resident ones carry the reverse.
/// DataSize is the value length for resident attributes and the on-disk data size field for
/// non-resident ones.
/// </summary>
internal readonly record struct NtfsAttribute(
    bool NonResident,
    ReadOnlyMemory<byte> Value,
    ReadOnlyMemory<byte> RunList,
    long DataSize);

internal static class NtfsAllocationParser
{
    private const uint AttributeEnd = 0xFFFF_FFFF;
    private const uint AttributeData = 0x80;
    private const uint AttributeFileName = 0x30;

    /// <summary>
    /// Checks the OEM ID and the 55AA signature, then reads the BPB fields at fixed offsets. It
    /// rejects geometry that is inconsistent with itself or larger than partitionLength bytes.
    /// </summary>
    public static NtfsBootSector ParseBootSector(ReadOnlySpan<byte> bootSector, long partitionLength)
    {
        if (bootSector.Length < 512
            || !bootSector.Slice(3, 8).SequenceEqual("NTFS    "u8)
            || bootSector[510] != 0x55
            || bootSector[511] != 0xAA)
            throw new InvalidDataException("Boot sector NTFS sem OEM ID ou assinatura 55AA válidos.");

        var bytesPerSector = BinaryPrimitives.ReadUInt16LittleEndian(bootSector[11..]);
        var sectorsPerCluster = bootSector[13];
        var totalSectors = BinaryPrimitives.ReadInt64LittleEndian(bootSector[40..]);
        var mftLcn = BinaryPrimitives.ReadInt64LittleEndian(bootSector[48..]);
        var mftMirrorLcn = BinaryPrimitives.ReadInt64LittleEndian(bootSector[56..]);
        var encodedMftRecordSize = (sbyte)bootSector[64];
        if (bytesPerSector < 512 || bytesPerSector > 4096 || !IsPowerOfTwo(bytesPerSector) ||
            sectorsPerCluster == 0 || !IsPowerOfTwo(sectorsPerCluster) || totalSectors <= 0)
            throw new InvalidDataException("Geometria do BPB NTFS inválida.");

        var clusterSize = checked(bytesPerSector * sectorsPerCluster);
        var volumeLength = checked(totalSectors * bytesPerSector);
        // Integer division drops a trailing partial cluster, so 1001 sectors at 8 sectors per
        // cluster give 125 clusters.
        var totalClusters = totalSectors / sectorsPerCluster;
        if (clusterSize <= 0 || clusterSize > 2 * 1024 * 1024 || totalClusters <= 0 ||
            volumeLength > partitionLength || mftLcn < 0 || mftLcn >= totalClusters ||
            mftMirrorLcn < 0 || mftMirrorLcn >= totalClusters || encodedMftRecordSize == 0)
            throw new InvalidDataException("Limites do volume NTFS são inconsistentes com a partição.");

        int mftRecordSize;
        // The size byte is signed. A negative value n means 2^-n bytes, so 0xF6 (-10) gives 1024.
        // A positive value counts clusters, so 1 with 4096-byte clusters gives 4096.
        if (encodedMftRecordSize < 0)
        {
            var shift = -encodedMftRecordSize;
            if (shift is < 9 or > 16) throw new InvalidDataException("Tamanho do registro MFT não suportado.");
            mftRecordSize = 1 << shift;
        }
        else
        {
            mftRecordSize = checked(encodedMftRecordSize * clusterSize);
        }

        // A whole number of sectors is required so the fixup can reach every sector tail.
        if (mftRecordSize is < 512 or > 65536 || mftRecordSize % bytesPerSector != 0)
            throw new InvalidDataException("Tamanho do registro MFT inválido.");

        return new NtfsBootSector(
            bytesPerSector,
            sectorsPerCluster,
            clusterSize,
            totalSectors,
            totalClusters,
            mftLcn,
            mftMirrorLcn,
            mftRecordSize);
    }

    /// <summary>
    /// Restores each sector's last two bytes in place from the update sequence array. The array's
    /// first word is the sequence number, and each further word is the saved tail of one sector.
    /// Any tail that does not equal the sequence number causes the record to be rejected as
    /// possibly corrupt.
    /// </summary>
    public static void ApplyUpdateSequenceFixup(Span<byte> record, int sectorSize)
    {
        if (record.Length < 48 || !record[..4].SequenceEqual("FILE"u8) || sectorSize <= 0 || record.Length % sectorSize != 0)
            throw new InvalidDataException("Registro MFT inválido.");

        var usaOffset = BinaryPrimitives.ReadUInt16LittleEndian(record[4..]);
        var usaCount = BinaryPrimitives.ReadUInt16LittleEndian(record[6..]);
        // A 1024-byte record with 512-byte sectors needs 3 entries, and the tails checked are at
        // bytes 510 and 1022.
        var expectedCount = record.Length / sectorSize + 1;
        if (usaCount != expectedCount || usaOffset < 8 || usaOffset + usaCount * 2 > record.Length)
            throw new InvalidDataException("Update Sequence Array do registro MFT inválido.");

        var expected = record.Slice(usaOffset, 2);
        for (var i = 1; i < usaCount; i++)
        {
            var tailOffset = i * sectorSize - 2;
            if (!record.Slice(tailOffset, 2).SequenceEqual(expected))
                throw new InvalidDataException("Fixup MFT não confere; registro possivelmente corrompido.");
            record.Slice(usaOffset + i * 2, 2).CopyTo(record.Slice(tailOffset, 2));
        }
    }

    /// <summary>
    /// Returns the first attribute of wantedType in record order, skipping named ones when
    /// requireUnnamed is set. It throws if no attribute matches.
    /// </summary>
    public static NtfsAttribute FindRequiredAttribute(
        ReadOnlyMemory<byte> recordMemory,
        uint wantedType,
        bool requireUnnamed = false)
    {
        foreach (var item in EnumerateAttributes(recordMemory))
        {
            if (item.Type != wantedType || requireUnnamed && item.NameLength != 0) continue;
            return item.Attribute;
        }
        throw new InvalidDataException(
            $"Atributo NTFS 0x{wantedType:X2} obrigatório não encontrado.");
    }

    /// <summary>
    /// Walks attributes from the header's first-attribute offset up to its used-bytes count. Each
    /// length and each value or run-list location is checked before slicing, so bad lengths throw
    /// instead of reading past the record.
    /// </summary>
    public static IReadOnlyList<NtfsAttributeEntry> EnumerateAttributes(ReadOnlyMemory<byte> recordMemory)
    {
        var record = recordMemory.Span;
        if (record.Length < 48) throw new InvalidDataException("Registro MFT curto demais.");
        var usedBytes = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(record[24..]));
        var firstAttribute = BinaryPrimitives.ReadUInt16LittleEndian(record[20..]);
        if (usedBytes < 48 || usedBytes > record.Length || firstAttribute < 24 || firstAttribute >= usedBytes)
            throw new InvalidDataException("Cabeçalho de atributos MFT inválido.");

        var attributes = new List<NtfsAttributeEntry>();
        int offset = firstAttribute;
        while (offset + 8 <= usedBytes)
        {
            var type = BinaryPrimitives.ReadUInt32LittleEndian(record[offset..]);
            if (type == AttributeEnd) break;
            var attributeLength = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(record[(offset + 4)..]));
            // The minimum length of 24 keeps each step forward positive, so the loop cannot stall
            // on a zero length.
            if (attributeLength < 24 || offset + attributeLength > usedBytes)
                throw new InvalidDataException("Lista de atributos MFT malformada.");

            var nonResidentFlag = record[offset + 8];
            var nameLength = record[offset + 9];
            NtfsAttribute attribute;
            if (nonResidentFlag != 0)
            {
                if (attributeLength < 64) throw new InvalidDataException("Atributo não-residente NTFS curto demais.");
                // The run-list slice extends to the attribute's end. DecodeRunList stops at its
                // zero terminator, so bytes after it are ignored.
                var runOffset = BinaryPrimitives.ReadUInt16LittleEndian(record[(offset + 32)..]);
                var dataSize = checked((long)BinaryPrimitives.ReadUInt64LittleEndian(record[(offset + 48)..]));
                if (runOffset < 64 || runOffset >= attributeLength || dataSize < 0)
                    throw new InvalidDataException("Run list do atributo NTFS está fora dos limites.");
                attribute = new NtfsAttribute(
                    true,
                    ReadOnlyMemory<byte>.Empty,
                    recordMemory.Slice(offset + runOffset, attributeLength - runOffset),
                    dataSize);
            }
            else
            {
                var valueLength = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(record[(offset + 16)..]));
                var valueOffset = BinaryPrimitives.ReadUInt16LittleEndian(record[(offset + 20)..]);
                if (valueOffset < 24 || valueLength < 0 || valueOffset + valueLength > attributeLength)
                    throw new InvalidDataException("Valor residente NTFS está fora dos limites.");
                attribute = new NtfsAttribute(
                    false,
                    recordMemory.Slice(offset + valueOffset, valueLength),
                    ReadOnlyMemory<byte>.Empty,
                    valueLength);
            }

            attributes.Add(new NtfsAttributeEntry(type, nameLength, attribute));
            offset += attributeLength;
        }
        return attributes;
    }

    public static bool IsInUseFileRecord(ReadOnlySpan<byte> record)
        => record.Length >= 24
           && (BinaryPrimitives.ReadUInt16LittleEndian(record[22..]) & 0x0001) != 0;

    /// <summary>
    /// Returns the first resident file-name value whose parent reference, masked to its low 48
    /// bits, equals 5. The UTF-16 name starts at offset 66, and its length in characters is at
    /// offset 64, so a 5-character name needs 76 bytes. Values failing these checks are skipped
    /// rather than reported.
    /// </summary>
    public static bool TryGetRootFileName(ReadOnlyMemory<byte> recordMemory, out string fileName)
    {
        fileName = "";
        if (!IsInUseFileRecord(recordMemory.Span)) return false;   // MFT_RECORD_IN_USE
        foreach (var item in EnumerateAttributes(recordMemory))
        {
            if (item.Type != AttributeFileName || item.Attribute.NonResident || item.Attribute.Value.Length < 66)
                continue;
            var value = item.Attribute.Value.Span;
            var parentReference = BinaryPrimitives.ReadUInt64LittleEndian(value) & 0x0000_FFFF_FFFF_FFFF;
            var nameLength = value[64];
            if (parentReference != 5 || nameLength == 0 || 66 + nameLength * 2 > value.Length) continue;
            fileName = Encoding.Unicode.GetString(value.Slice(66, nameLength * 2));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Concatenates the runs of every unnamed non-resident data attribute in record order. An empty
    /// list means no such attribute was found.
    /// </summary>
    public static IReadOnlyList<NtfsDataRun> GetUnnamedNonResidentDataRuns(ReadOnlyMemory<byte> recordMemory)
    {
        var result = new List<NtfsDataRun>();
        foreach (var item in EnumerateAttributes(recordMemory))
        {
            if (item.Type != AttributeData || item.NameLength != 0 || !item.Attribute.NonResident)
                continue;
            result.AddRange(DecodeRunList(item.Attribute.RunList.Span));
        }
        return result;
    }

    /// <summary>
    /// Tests the low bit of the flags word at offset 10 of a resident value of at least 12 bytes.
    /// </summary>
    public static bool IsVolumeDirty(NtfsAttribute volumeInformation)
    {
        if (volumeInformation.NonResident || volumeInformation.Value.Length < 12)
            throw new InvalidDataException("$VOLUME_INFORMATION ausente ou malformado.");
        return (BinaryPrimitives.ReadUInt16LittleEndian(volumeInformation.Value.Span[10..]) & 0x0001) != 0;
    }

    /// <summary>
    /// In each entry's header byte, the low nibble is the byte width of the cluster count and the
    /// high nibble is the width of a signed offset from the previous run's LCN. For example, header
    /// 0x21 with bytes 10 00 01 gives 16 clusters at LCN 256. A zero header ends the list, and
    /// running out of bytes first, or finding no runs, throws.
    /// </summary>
    public static IReadOnlyList<NtfsDataRun> DecodeRunList(ReadOnlySpan<byte> runList)
    {
        var result = new List<NtfsDataRun>();
        long absoluteLcn = 0;
        var offset = 0;
        var terminated = false;
        while (offset < runList.Length)
        {
            var header = runList[offset++];
            if (header == 0)
            {
                terminated = true;
                break;
            }

            var lengthFieldSize = header & 0x0F;
            var offsetFieldSize = header >> 4;
            // An offset width of 0 marks a sparse run with no cluster location, which is rejected
            // here.
            if (lengthFieldSize is 0 or > 8 || offsetFieldSize is 0 or > 8 ||
                offset + lengthFieldSize + offsetFieldSize > runList.Length)
                throw new InvalidDataException("Run list NTFS truncada, sparse ou inválida.");

            var clusterCount = ReadUnsigned(runList.Slice(offset, lengthFieldSize));
            offset += lengthFieldSize;
            var delta = ReadSigned(runList.Slice(offset, offsetFieldSize));
            offset += offsetFieldSize;

            // Offsets accumulate and may be negative, and a running position below cluster 0 is
            // rejected.
            absoluteLcn = checked(absoluteLcn + delta);
            if (clusterCount <= 0 || absoluteLcn < 0)
                throw new InvalidDataException("Run list NTFS contém extensão fora do volume.");
            result.Add(new NtfsDataRun(absoluteLcn, clusterCount));
        }

        if (!terminated || result.Count == 0)
            throw new InvalidDataException("Run list NTFS não possui terminador ou extensões.");
        return result;
    }

    private static bool IsPowerOfTwo(int value) => (value & (value - 1)) == 0;

    /// <summary>
    /// The checked cast throws when the top bit of an 8-byte value is set, so counts never come
    /// back negative.
    /// </summary>
    private static long ReadUnsigned(ReadOnlySpan<byte> bytes)
    {
        ulong value = 0;
        for (var i = 0; i < bytes.Length; i++) value |= (ulong)bytes[i] << (i * 8);
        return checked((long)value);
    }

    /// <summary>
    /// Sign-extends from the highest byte read, so a single byte 0xF0 becomes -16. Eight bytes
    /// already fill the long, so no extension is applied.
    /// </summary>
    private static long ReadSigned(ReadOnlySpan<byte> bytes)
    {
        long value = 0;
        for (var i = 0; i < bytes.Length; i++) value |= (long)bytes[i] << (i * 8);
        var sign = bytes[^1] & 0x80;
        if (sign != 0 && bytes.Length < 8) value |= -1L << (bytes.Length * 8);
        return value;
    }
}
