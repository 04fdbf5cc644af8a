/*
 * Builds an in-memory GPT disk image whose NTFS volume has only what a reader needs to find
 * allocated clusters: a boot sector, MFT records 3 and 6, and the cluster bitmap. The rest of the
 * disk keeps seeded random filler. Build writes the protective MBR, both entry arrays and both
 * headers first, since each header stores the CRC of the entry array. It then lays the NTFS pieces
 * at 1 MiB. AssertGptMatches compares the GPT regions of two images, so a test can check that
 * processing left the partition table as it was.
 */
using System.Buffers.Binary;
using Xunit;

namespace GallaRia.Tests;

/// <summary>
/// A 24 MiB GPT disk: one basic-data partition at 1 MiB holding an NTFS volume (4 KiB clusters,
/// MFT at cluster 4, $Bitmap at cluster 32), then an MSR partition in the last 2 MiB, so the adapter keeps
/// the layout instead of compacting it (which needs Windows). Clusters 0–40 and 100–103 are allocated; every
/// other byte outside the GPT structures is random, so free space never reads as zero.
/// </summary>
internal static class SyntheticDisk
{
    public const int Size = 24 << 20;
    public const int NtfsOffset = 1 << 20;
    private const int Sector = 512;
    /// <summary>
    /// Worked values for 24 MiB: LastLba is 49151. LastUsableLba is 49118, which leaves 32 sectors
    /// of backup entries plus the backup header. MsrLba is 45056, so the MSR spans the final 2 MiB
    /// up to the last usable LBA.
    /// </summary>
    private const int LastLba = Size / Sector - 1;
    private const int LastUsableLba = LastLba - 33;
    private const int MsrLba = (Size - (2 << 20)) / Sector;

    public static byte[] Build()
    {
        var disk = new byte[Size];
        // The fixed seed gives the same filler on each build, and the GPT and NTFS fields are
        // written over it. The partition and disk GUIDs below come from Guid.NewGuid, so two
        // builds differ in those bytes.
        new Random(7).NextBytes(disk);
        var mbr = disk.AsSpan(0, Sector);
        // Only the protective entry is set: type 0xEE, starting at LBA 1 and covering LastLba
        // sectors, which reaches the end of the disk. The 0x55AA signature follows.
        mbr.Clear();
        mbr[446 + 4] = 0xEE;
        BinaryPrimitives.WriteUInt32LittleEndian(mbr[(446 + 8)..], 1);
        BinaryPrimitives.WriteUInt32LittleEndian(mbr[(446 + 12)..], LastLba);
        mbr[510] = 0x55;
        mbr[511] = 0xAA;

        // 128 entries of 128 bytes fill exactly 32 sectors (16384 bytes). Unused entries stay
        // zero, which marks them empty.
        var entries = new byte[128 * 128];
        Guid.Parse("ebd0a0a2-b9e5-4433-87c0-68b6b72699c7").TryWriteBytes(entries);
        Guid.NewGuid().TryWriteBytes(entries.AsSpan(16));
        // First and last LBA are inclusive: the data partition runs from 2048 to 45055 and ends
        // one sector before the MSR.
        BinaryPrimitives.WriteInt64LittleEndian(entries.AsSpan(32), NtfsOffset / Sector);
        BinaryPrimitives.WriteInt64LittleEndian(entries.AsSpan(40), MsrLba - 1);
        Guid.Parse("e3c9e316-0b5c-4db8-817d-f92df00215ae").TryWriteBytes(entries.AsSpan(128));
        Guid.NewGuid().TryWriteBytes(entries.AsSpan(144));
        BinaryPrimitives.WriteInt64LittleEndian(entries.AsSpan(160), MsrLba);
        BinaryPrimitives.WriteInt64LittleEndian(entries.AsSpan(168), LastUsableLba);
        // The primary array goes at LBA 2 and the backup at LBA 49119, directly before the backup
        // header in the last sector.
        entries.CopyTo(disk, 2 * Sector);
        entries.CopyTo(disk, (LastLba - 32) * Sector);
        // The CRC covers the whole 16384-byte array, empty entries included, so both headers carry
        // the same value.
        uint entriesCrc = Crc32(entries);
        var diskGuid = Guid.NewGuid();
        WriteHeader(disk.AsSpan(Sector, Sector), 1, LastLba, 2, diskGuid, entriesCrc);
        WriteHeader(disk.AsSpan(LastLba * Sector, Sector), LastLba, 1, LastLba - 32, diskGuid, entriesCrc);

        // 45056 - 2048 = 43008 sectors, which is 5376 clusters of eight sectors.
        long sectors = MsrLba - NtfsOffset / Sector;
        var boot = disk.AsSpan(NtfsOffset, Sector);
        "NTFS    "u8.CopyTo(boot[3..]);
        BinaryPrimitives.WriteUInt16LittleEndian(boot[11..], Sector);
        // Eight 512-byte sectors per cluster give the 4 KiB clusters.
        boot[13] = 8;
        BinaryPrimitives.WriteInt64LittleEndian(boot[40..], sectors);
        // The MFT starts at cluster 4 and its mirror at cluster 8.
        BinaryPrimitives.WriteInt64LittleEndian(boot[48..], 4);
        BinaryPrimitives.WriteInt64LittleEndian(boot[56..], 8);
        // Read as a signed byte, 0xF6 is -10, which means 2^10 = 1024-byte MFT records.
        boot[64] = 0xF6;
        boot[510] = 0x55;
        boot[511] = 0xAA;

        // One bit per cluster, rounded up: 43008 / 8 = 5376 clusters, and (5376 + 7) / 8 = 672
        // bytes.
        int bitmapBytes = (int)((sectors / 8 + 7) / 8);
        // This is a resident attribute of type 0x70, 40 bytes long, with a 12-byte value at offset
        // 24. It is written into MFT record 3.
        var volumeInformation = new byte[40];
        BinaryPrimitives.WriteUInt32LittleEndian(volumeInformation, 0x70);
        BinaryPrimitives.WriteUInt32LittleEndian(volumeInformation.AsSpan(4), 40);
        BinaryPrimitives.WriteUInt32LittleEndian(volumeInformation.AsSpan(16), 12);
        BinaryPrimitives.WriteUInt16LittleEndian(volumeInformation.AsSpan(20), 24);
        WriteMftRecord(disk.AsSpan(NtfsOffset + 4 * 4096 + 3 * 1024, 1024), volumeInformation);
        // This is a non-resident (flag 1) type 0x80 attribute for record 6. It has 4096 bytes
        // allocated, data and initialized size both 672, and mapping pairs at offset 64.
        var bitmapAttribute = new byte[72];
        BinaryPrimitives.WriteUInt32LittleEndian(bitmapAttribute, 0x80);
        BinaryPrimitives.WriteUInt32LittleEndian(bitmapAttribute.AsSpan(4), 72);
        bitmapAttribute[8] = 1;
        BinaryPrimitives.WriteUInt16LittleEndian(bitmapAttribute.AsSpan(32), 64);
        BinaryPrimitives.WriteInt64LittleEndian(bitmapAttribute.AsSpan(40), 4096);
        BinaryPrimitives.WriteInt64LittleEndian(bitmapAttribute.AsSpan(48), bitmapBytes);
        BinaryPrimitives.WriteInt64LittleEndian(bitmapAttribute.AsSpan(56), bitmapBytes);
        // Run list header 0x11 means one length byte and one offset byte, so the run is one
        // cluster starting at cluster 32. The zero byte after it ends the list.
        bitmapAttribute[64] = 0x11;
        bitmapAttribute[65] = 1;
        bitmapAttribute[66] = 32;
        WriteMftRecord(disk.AsSpan(NtfsOffset + 4 * 4096 + 6 * 1024, 1024), bitmapAttribute);

        // Only the 672 bitmap bytes are cleared; the rest of cluster 32 keeps its random filler.
        var bitmap = disk.AsSpan(NtfsOffset + 32 * 4096, bitmapBytes);
        bitmap.Clear();
        // Cluster n sits in byte n >> 3 at bit n & 7, lowest bit first; for example, cluster 100
        // sets bit 4 of byte 12.
        foreach (int cluster in Enumerable.Range(0, 41).Concat(Enumerable.Range(100, 4)))
            bitmap[cluster >> 3] |= (byte)(1 << (cluster & 7));
        return disk;
    }

    /// <summary>Protective MBR, both GPT headers and both entry arrays are equal.</summary>
    public static void AssertGptMatches(byte[] expected, byte[] actual)
    {
        // The first 34 sectors hold the MBR, the primary header and the primary array. The second
        // span runs from the backup array to the end of the buffer, so a difference in length also
        // fails.
        Assert.True(expected.AsSpan(0, 34 * Sector).SequenceEqual(actual.AsSpan(0, 34 * Sector)));
        Assert.True(expected.AsSpan((LastLba - 32) * Sector).SequenceEqual(actual.AsSpan((LastLba - 32) * Sector)));
    }

    private static uint Crc32(ReadOnlySpan<byte> bytes)
    {
        // This is reflected CRC-32 with polynomial 0xEDB88320, an initial value of all ones and a
        // final inversion, the checksum GPT headers use.
        uint crc = uint.MaxValue;
        foreach (byte value in bytes)
        {
            crc ^= value;
            // 0u - (crc & 1) is all ones when the low bit is set and zero otherwise, so the
            // polynomial is applied without a branch.
            for (int bit = 0; bit < 8; bit++)
                crc = (crc >> 1) ^ (0xEDB88320u & (0u - (crc & 1)));
        }
        return ~crc;
    }

    private static void WriteHeader(Span<byte> header, long current, long backup, long entriesLba, Guid diskGuid, uint entriesCrc)
    {
        // Clearing first leaves the CRC field at offset 16 as zero, which it must be while the CRC
        // is computed on the last line.
        header.Clear();
        "EFI PART"u8.CopyTo(header);
        BinaryPrimitives.WriteUInt32LittleEndian(header[8..], 0x00010000);
        BinaryPrimitives.WriteUInt32LittleEndian(header[12..], 92);
        BinaryPrimitives.WriteInt64LittleEndian(header[24..], current);
        BinaryPrimitives.WriteInt64LittleEndian(header[32..], backup);
        // First usable LBA 34 comes right after the MBR, the header and the 32 entry sectors.
        BinaryPrimitives.WriteInt64LittleEndian(header[40..], 34);
        BinaryPrimitives.WriteInt64LittleEndian(header[48..], LastUsableLba);
        diskGuid.TryWriteBytes(header[56..]);
        BinaryPrimitives.WriteInt64LittleEndian(header[72..], entriesLba);
        // The entry count and entry size match the 128 by 128 array that Build hashes.
        BinaryPrimitives.WriteUInt32LittleEndian(header[80..], 128);
        BinaryPrimitives.WriteUInt32LittleEndian(header[84..], 128);
        BinaryPrimitives.WriteUInt32LittleEndian(header[88..], entriesCrc);
        // The CRC covers only the 92 declared header bytes and is taken after every other field is
        // in place; a field written later would no longer match it.
        BinaryPrimitives.WriteUInt32LittleEndian(header[16..], Crc32(header[..92]));
    }

    /// <summary>One in-use MFT record with a single attribute and a valid update sequence array.</summary>
    private static void WriteMftRecord(Span<byte> record, ReadOnlySpan<byte> attribute)
    {
        record.Clear();
        "FILE"u8.CopyTo(record);
        // The update sequence array sits at offset 48 and holds three words: the sequence number
        // plus one saved word for each 512-byte sector of the 1024-byte record.
        BinaryPrimitives.WriteUInt16LittleEndian(record[4..], 48);
        BinaryPrimitives.WriteUInt16LittleEndian(record[6..], 3);
        // The first attribute is at offset 56, and flag 1 marks the record as in use.
        BinaryPrimitives.WriteUInt16LittleEndian(record[20..], 56);
        BinaryPrimitives.WriteUInt16LittleEndian(record[22..], 1);
        attribute.CopyTo(record[56..]);
        // 0xFFFFFFFF ends the attribute list. The bytes-in-use value at offset 24 counts up to and
        // including this marker.
        BinaryPrimitives.WriteUInt32LittleEndian(record[(56 + attribute.Length)..], uint.MaxValue);
        BinaryPrimitives.WriteUInt32LittleEndian(record[24..], (uint)(56 + attribute.Length + 4));
        BinaryPrimitives.WriteUInt32LittleEndian(record[28..], 1024);
        // Sequence number 0xA5 0x5A is stored at 48 and copied into the last two bytes of each
        // sector. A reader applying the fixup checks those bytes and puts back the saved words at
        // 50 to 53, which are zero.
        record[48] = 0xA5;
        record[49] = 0x5A;
        foreach (int tail in new[] { 510, 1022 })
            record[tail] = 0xA5;
        foreach (int tail in new[] { 511, 1023 })
            record[tail] = 0x5A;
    }
}
