/*
 * Checks a compacted disk image's GPT. Both headers must sit at the positions implied by the new
 * disk size and point at that end, with valid CRCs for themselves and for the entry array.
 */
using System.Buffers.Binary;
using System.IO;
using System.Runtime.CompilerServices;
using GallaRia.Engine;
using GallaRia.Services;

namespace GallaRia.Tests;

public static partial class LorvimexEngineSelfTests
{
    private static async Task VerifyCompactGptHeadersAsync(long diskSize, string path)
    {
        const int sectorSize = 512;
        // Sectors are taken as 512 bytes, so a 1073741824-byte image puts the backup header at LBA
        // 2097151.
        long backupLba = diskSize / sectorSize - 1;
        byte[] primary = new byte[sectorSize];
        byte[] backup = new byte[sectorSize];
        await using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            stream.Position = sectorSize;
            await stream.ReadExactlyAsync(primary);
            stream.Position = backupLba * sectorSize;
            await stream.ReadExactlyAsync(backup);
            Assert(primary.AsSpan(0, 8).SequenceEqual("EFI PART"u8), "cabeçalho GPT primário compacto ausente");
            Assert(backup.AsSpan(0, 8).SequenceEqual("EFI PART"u8), "cabeçalho GPT de backup compacto ausente");
            AssertEqual(backupLba, BinaryPrimitives.ReadInt64LittleEndian(primary[32..]), "GPT primária não aponta para o novo fim do disco");
            AssertEqual(backupLba, BinaryPrimitives.ReadInt64LittleEndian(backup[24..]), "GPT de backup não foi movida para o novo fim do disco");
            // The CRC field is zeroed on copies made by ToArray, so the later reads at 72 to 88
            // still see the backup header's stored bytes. Each CRC covers headerSize bytes, read
            // from the header itself.
            foreach (byte[] header in new[] { primary.ToArray(), backup.ToArray() })
            {
                int headerSize = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(12)));
                uint storedHeaderCrc = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(16));
                BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(16), 0);
                AssertEqual(storedHeaderCrc, ComputeGptCrc32(header.AsSpan(0, headerSize)), "CRC do cabeçalho GPT compacto é inválido");
            }
            long partitionLba = BinaryPrimitives.ReadInt64LittleEndian(backup[72..]);
            uint entryCount = BinaryPrimitives.ReadUInt32LittleEndian(backup[80..]);
            uint entrySize = BinaryPrimitives.ReadUInt32LittleEndian(backup[84..]);
            // checked covers the multiplication too, so a count and entry size whose product
            // overflows throw instead of wrapping; the entries are read starting at the backup
            // header's entry LBA.
            int arraySize = checked((int)(entryCount * entrySize));
            var entries = new byte[arraySize];
            stream.Position = checked(partitionLba * sectorSize);
            await stream.ReadExactlyAsync(entries);
            AssertEqual(BinaryPrimitives.ReadUInt32LittleEndian(backup[88..]), ComputeGptCrc32(entries), "CRC das entradas GPT compactas é inválido");
        }
    }
}
