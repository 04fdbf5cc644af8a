/*
 * Verifies a BRDX archive and rewrites a GPT to fit a smaller destination after a compact clone.
 * ArchiveVerificationScan keeps state across calls: ScanArchiveAsync feeds the archive bytes, in
 * read order, to one running hash and a cumulative progress counter, and VerifyChunksAsync checks
 * each chunk's length and CRC32C across parallel workers. RelocateCompactGptAsync rereads the
 * destination's first MiB and validates the MBR and primary header. It rejects any used partition
 * that no longer fits, then patches the protective MBR and primary header and builds a backup
 * table at the disk's end. It writes backup then primary, flushes, and rereads both headers to
 * confirm.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZstdSharp;

namespace GallaRia.Engine;

public sealed partial class LorvimexEngine
{
    /// <summary>
    /// All fields must be assigned by the caller before either method runs; nothing here
    /// initializes them.
    /// </summary>
    private sealed class ArchiveVerificationScan
    {
        public LorvimexOperation operation = null!;
        public byte[] scanBuffer = [];
        public FileStream archive = null!;
        public IncrementalHash fileHash = null!;
        /// <summary>
        /// Never reset in these methods, so it keeps growing across several ScanArchiveAsync calls
        /// and serves as the progress numerator against totalWork.
        /// </summary>
        public long fileBytesScanned;
        public LorvimexEngine engine = null!;
        public LorvimexDeviceDescriptor progressDevice = null!;
        public string stage = string.Empty;
        public long totalWork;
        public Stopwatch stopwatch = null!;
        public int workerCount;

        /// <summary>
        /// Reads exactly length bytes from the archive's current position, in pieces no larger than
        /// scanBuffer; a length of zero or less reads nothing.
        /// </summary>
        internal async Task ScanArchiveAsync(long length)
        {
            var remaining = length;
            while (remaining > 0)
            {
                operation.Token.ThrowIfCancellationRequested();
                await operation.WaitIfPausedAsync();
                var toRead = (int)Math.Min(scanBuffer.Length, remaining);
                var read = await archive.ReadAsync(scanBuffer.AsMemory(0, toRead), operation.Token);
                // A zero-byte read means the stream ended before length bytes arrived; throwing
                // stops the loop from spinning forever.
                if (read == 0)
                    throw new EndOfStreamException("Fim inesperado durante a verificação BRDX.");
                fileHash.AppendData(scanBuffer, 0, read);
                remaining -= read;
                fileBytesScanned += read;
                engine.ReportProgress(operation, progressDevice, stage, fileBytesScanned, totalWork, stopwatch);
            }
        }

        /// <summary>
        /// Items are striped across workers: with 3 workers and 7 items, worker 0 takes 0, 3, 6,
        /// worker 1 takes 1, 4 and worker 2 takes 2, 5. Returns the summed plain length of every
        /// verified chunk, or 0 when items is empty.
        /// </summary>
        internal async Task<long> VerifyChunksAsync((BrdxIndexEntry Entry, byte[] Stored)[] items)
        {
            var activeWorkers = Math.Min(workerCount, items.Length);
            var verified = await Task.WhenAll(Enumerable.Range(0, activeWorkers)
                .Select(worker => Task.Run(() =>
                {
                    // Each task owns its decompressor, so none is shared between threads.
                    using var decompressor = new Decompressor();
                    long verifiedBytes = 0;
                    for (var i = worker; i < items.Length; i += activeWorkers)
                    {
                        operation.Token.ThrowIfCancellationRequested();
                        var (entry, stored) = items[i];
                        byte[] plain;
                        if (entry.Flags.HasFlag(BrdxChunkFlags.Compressed))
                        {
                            // The output buffer is sized from the index, and the decompressed size
                            // must fill it exactly.
                            plain = new byte[entry.OriginalLength];
                            if (decompressor.Unwrap(stored, plain) != plain.Length)
                                throw new BrdxIntegrityException($"Chunk {entry.Sequence} possui tamanho inválido.");
                        }
                        else
                        {
                            if (stored.Length != entry.OriginalLength)
                                throw new BrdxIntegrityException($"Chunk {entry.Sequence} armazenado possui tamanho inválido.");
                            plain = stored;
                        }

                        // The checksum covers the plain bytes, so compressed and stored chunks are
                        // checked the same way.
                        if (Crc32C.Compute(plain) != entry.Crc32C)
                            throw new BrdxIntegrityException($"CRC32C do chunk {entry.Sequence} não confere.");
                        verifiedBytes += plain.Length;
                    }

                    return verifiedBytes;
                }, operation.Token))
                .ToArray());
            return verified.Sum();
        }
    }

    /// <summary>
    /// Needs a destination length that is a whole number of sectors and at least 4 MiB; every
    /// partition check runs before the first write.
    /// </summary>
    private async Task RelocateCompactGptAsync(
        LorvimexRandomAccessDevice destination,
        long destinationLength,
        LorvimexOperation operation,
        bool useScheduler)
    {
        const int primaryRegionLength = 1024 * 1024;
        var sectorSize = Math.Max(512, destination.Descriptor.LogicalSectorSize);
        if (destinationLength % sectorSize != 0 || destinationLength < 4L * 1024 * 1024)
            throw new BrdxIntegrityException("Geometria do destino GPT compacto é inválida.");

        using var primaryRegion = new AlignedMemoryOwner(
            primaryRegionLength,
            Math.Max(4096, destination.Descriptor.PhysicalSectorSize));
        if (await destination.ReadAsync(primaryRegion.Memory, 0L, operation.Token) != primaryRegionLength)
            throw new EndOfStreamException("Não foi possível reler a tabela GPT primária do destino compacto.");

        var region = primaryRegion.GetSpan();
        // Bytes 510–511 are the MBR boot signature, and LBA 1 must hold the "EFI PART" header
        // signature.
        if (region[510] != 0x55 || region[511] != 0xAA || !region.Slice(sectorSize, 8).SequenceEqual("EFI PART"u8))
            throw new BrdxIntegrityException("GPT primária não foi encontrada após o clone compacto.");

        var header = region.Slice(sectorSize, sectorSize);
        // Standard GPT header offsets: 12 header size, 72 entries start LBA, 80 entry count, 84
        // entry size.
        var headerSize = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(header[12..]));
        var entriesLba = BinaryPrimitives.ReadUInt64LittleEndian(header[72..]);
        var entryCount = BinaryPrimitives.ReadUInt32LittleEndian(header[80..]);
        var entrySize = BinaryPrimitives.ReadUInt32LittleEndian(header[84..]);
        if (headerSize < 92 || headerSize > 512
            || entryCount > 4096 || entryCount == 0
            || entrySize < 128 || entrySize > 4096)
            throw new BrdxIntegrityException("Cabeçalho GPT compacto contém dimensões inválidas.");

        // For example, 128 entries of 128 bytes give 16384 bytes; at LBA 2 with 512-byte sectors
        // the offset is 1024.
        var entriesLength = checked((int)(entryCount * entrySize));
        var entriesOffset = checked((int)(entriesLba * (ulong)sectorSize));
        // The entries must start at or after LBA 2 and end inside the 1 MiB already read.
        if (entriesOffset < sectorSize * 2 || entriesOffset + entriesLength > primaryRegionLength)
            throw new BrdxIntegrityException("Tabela de entradas GPT não cabe na região primária esperada.");

        var entries = region.Slice(entriesOffset, entriesLength);
        // For an 8 GiB destination with 512-byte sectors: 16777216 sectors, lastLba 16777215, 32
        // entry sectors, backupEntriesLba 16777183, lastUsableLba 16777182.
        var lastLba = checked((ulong)(destinationLength / sectorSize - 1L));
        var entrySectors = checked((ulong)((entriesLength + sectorSize - 1) / sectorSize));
        var backupEntriesLba = checked(lastLba - entrySectors);
        var lastUsableLba = checked(backupEntriesLba - 1UL);
        for (var i = 0; i < entryCount; i++)
        {
            var entry = checked(entries.Slice((int)(i * (long)entrySize), (int)entrySize));
            // An entry whose first 16 bytes are all zero is unused; for the others, offset 40
            // holds the ending LBA.
            if (entry[..16].IndexOfAnyExcept((byte)0) >= 0
                && BinaryPrimitives.ReadUInt64LittleEndian(entry[40..]) > lastUsableLba)
                throw new BrdxIntegrityException(
                    $"A partição GPT {i + 1} termina além do destino compacto; nenhuma tabela foi gravada.");
        }

        var protectiveEntry = region.Slice(446, 16);
        // In the MBR entry at 446, type 0xEE marks the protective partition; offset 12 is its
        // sector count, which runs from LBA 1 to lastLba and saturates at the 32-bit maximum.
        if (protectiveEntry[4] == 0xEE)
            BinaryPrimitives.WriteUInt32LittleEndian(
                protectiveEntry[12..],
                lastLba > uint.MaxValue ? uint.MaxValue : (uint)lastLba);

        // header is a view into primaryRegion, so these edits change the buffer written at offset
        // 0. Offsets 24, 32, 48 and 88 hold current LBA, backup LBA, last usable LBA and entries
        // CRC. The header CRC is recomputed last.
        var entriesCrc = ComputeGptCrc32(entries);
        BinaryPrimitives.WriteUInt64LittleEndian(header[24..], 1UL);
        BinaryPrimitives.WriteUInt64LittleEndian(header[32..], lastLba);
        BinaryPrimitives.WriteUInt64LittleEndian(header[48..], lastUsableLba);
        BinaryPrimitives.WriteUInt32LittleEndian(header[88..], entriesCrc);
        UpdateGptHeaderCrc(header, headerSize);

        // Laid out as entries followed by one header sector, so writing it at backupEntriesLba
        // puts the backup header exactly at lastLba.
        using var backupRegion = new AlignedMemoryOwner(
            checked((int)((entrySectors + 1UL) * (ulong)sectorSize)),
            Math.Max(4096, destination.Descriptor.PhysicalSectorSize));
        // Zeroing keeps the padding after a partial last entry sector and the header's tail free
        // of stale bytes.
        backupRegion.GetSpan().Clear();
        entries.CopyTo(backupRegion.GetSpan());
        var backupHeader = backupRegion.GetSpan().Slice(checked((int)(entrySectors * (ulong)sectorSize)), sectorSize);
        header.CopyTo(backupHeader);
        // The backup header swaps current and backup LBAs and points its entries at the backup
        // copy.
        BinaryPrimitives.WriteUInt64LittleEndian(backupHeader[24..], lastLba);
        BinaryPrimitives.WriteUInt64LittleEndian(backupHeader[32..], 1UL);
        BinaryPrimitives.WriteUInt64LittleEndian(backupHeader[72..], backupEntriesLba);
        UpdateGptHeaderCrc(backupHeader, headerSize);

        // The backup is written and only then the primary region, followed by a flush before
        // verification.
        await WriteScheduledAsync(
            operation,
            destination,
            backupRegion.Memory,
            checked((long)backupEntriesLba * sectorSize),
            useScheduler);
        await WriteScheduledAsync(operation, destination, primaryRegion.Memory, 0L, useScheduler);
        await destination.FlushAsync(operation.Token);

        using var primaryHeaderSector = new AlignedMemoryOwner(
            sectorSize,
            Math.Max(4096, destination.Descriptor.PhysicalSectorSize));
        using var backupHeaderSector = new AlignedMemoryOwner(
            sectorSize,
            Math.Max(4096, destination.Descriptor.PhysicalSectorSize));
        // Rereads LBA 1 and lastLba from the device and checks each signature. It also checks that
        // the primary points to lastLba as backup and that the backup names lastLba as its own
        // location.
        if (await destination.ReadAsync(primaryHeaderSector.Memory, sectorSize, operation.Token) != sectorSize
            || await destination.ReadAsync(
                backupHeaderSector.Memory,
                checked((long)lastLba * sectorSize),
                operation.Token) != sectorSize
            || !primaryHeaderSector.GetSpan()[..8].SequenceEqual("EFI PART"u8)
            || !backupHeaderSector.GetSpan()[..8].SequenceEqual("EFI PART"u8)
            || BinaryPrimitives.ReadUInt64LittleEndian(primaryHeaderSector.GetSpan()[32..]) != lastLba
            || BinaryPrimitives.ReadUInt64LittleEndian(backupHeaderSector.GetSpan()[24..]) != lastLba)
            throw new BrdxIntegrityException("GPT primária/backup compacta não pôde ser validada no destino.");
    }
}
