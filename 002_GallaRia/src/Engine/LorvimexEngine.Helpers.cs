/*
 * Provides the engine helpers shared by backup, restore and clone. Device writes go through an
 * optional bus scheduler lease and report their timing back to it. Devices and image files are
 * re-read to compute SHA-256 hashes or to check per-chunk CRC-32C values. CRCs and hashes of zero
 * runs are computed without storing zeros, and restore entries are skipped when they lie in free
 * space. Options are validated up front, and compact clones onto smaller destinations are checked.
 * After a FAT32 compact clone, the MBR entries and each FAT32 boot sector are rewritten to the new
 * size and read back to confirm.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Channels;

namespace GallaRia.Engine;

/// <summary>Raw clone engine with Smart-file output and byte-for-byte restore.</summary>
public sealed partial class LorvimexEngine
{
    [SuppressMessage(
        "Reliability",
        "CA2000",
        Justification = "The timed write helper uses optional confirmed leases and releases them as one awaited unit immediately after the pinned transfer. A disposed local cannot become active in this call frame.")]
    private async Task WriteScheduledAsync(
        LorvimexOperation operation,
        LorvimexRandomAccessDevice device,
        ReadOnlyMemory<byte> data,
        long offset,
        bool useScheduler)
    {
        // The timer starts before the lease is acquired, so the reported time includes any wait
        // for the bus as well as the write itself.
        var timer = Stopwatch.StartNew();
        // The lease is disposed right after the write and before the transfer is reported, so the
        // bus is freed as early as possible.
        await using (await AcquireIoAsync(
            device.Descriptor,
            operation,
            useScheduler).ConfigureAwait(false))
        {
            await device.WriteAsync(
                data,
                offset,
                operation.Token).ConfigureAwait(false);
        }

        timer.Stop();
        // Reported whether or not scheduling was used, so throughput figures stay current for
        // progress snapshots.
        scheduler.ReportTransfer(
            device.Descriptor.BusId,
            device.Descriptor.Id,
            data.Length,
            timer.Elapsed);
    }

    [SuppressMessage(
        "Reliability",
        "CA2000",
        Justification = "Disabled scheduling intentionally returns a shared inert lease; enabled scheduling transfers the awaited scheduler resource to the caller's pinned using statement.")]
    private ValueTask<IAsyncDisposable> AcquireIoAsync(
        LorvimexDeviceDescriptor device,
        LorvimexOperation operation,
        bool enabled)
    {
        // With scheduling off, the call completes at once with the shared inert lease, so callers
        // pay no allocation and need no separate code path.
        return enabled
            ? scheduler.AcquireAsync(
                device.BusId,
                device.Id,
                priority: false,
                operation.Token)
            : ValueTask.FromResult<IAsyncDisposable>(
                DisabledLease.Instance);
    }

    /// <summary>
    /// Hashes the given device ranges with SHA-256 in ascending offset order, so the result does
    /// not depend on the order the caller passed them in. Ranges that overlap are hashed twice.
    /// Progress is reported only when a stage label is given; a passed-in stopwatch is reused so
    /// the rate spans earlier stages.
    /// </summary>
    private async Task<byte[]> HashDeviceRangesAsync(
        LorvimexOperation operation,
        LorvimexDeviceDescriptor descriptor,
        IEnumerable<LorvimexExtent> ranges,
        bool directIo,
        string? progressStage = null,
        long progressOffset = 0,
        long progressTotal = 0,
        Stopwatch? progressStopwatch = null)
    {
        using var device = LorvimexRandomAccessDevice.OpenRead(
            descriptor,
            directIo);
        using var hash = IncrementalHash.CreateHash(
            HashAlgorithmName.SHA256);
        var stopwatch = progressStage is null
            ? null
            : progressStopwatch ?? Stopwatch.StartNew();
        long processed = 0;
        foreach (LorvimexExtent selected in ranges.OrderBy(
            item => item.Offset))
        {
            long offset = selected.Offset;
            long remaining = selected.Length;
            while (remaining > 0)
            {
                // Reads at most 8 MiB at a time. For example, a 20 MiB range is read as 8, 8 and 4
                // MiB pieces.
                int length = checked((int)Math.Min(
                    8L * 1024 * 1024,
                    remaining));
                // A fresh buffer aligned to at least 4096 bytes or the physical sector size is
                // used for each piece, which direct IO needs.
                using var owner = new AlignedMemoryOwner(
                    length,
                    Math.Max(4096, descriptor.PhysicalSectorSize));
                int total = 0;
                // ReadAsync may return fewer bytes than asked, so the loop continues until the
                // piece is full; a zero-byte read means the range runs past the device end.
                while (total < length)
                {
                    int bytes = await device.ReadAsync(
                        owner.Memory.Slice(total, length - total),
                        offset + total,
                        operation.Token).ConfigureAwait(false);
                    if (bytes == 0)
                    {
                        throw new EndOfStreamException(
                            "Leitura curta durante verificação do destino.");
                    }

                    total += bytes;
                }

                hash.AppendData(owner.GetSpan()[..length]);
                offset += length;
                remaining -= length;
                processed += length;
                if (progressStage is not null && stopwatch is not null)
                {
                    // Progress is progressOffset plus bytes done, capped at the total, and the
                    // total is at least 1, so callers can place this pass inside a larger
                    // operation without ever going past 100%.
                    ReportProgress(
                        operation,
                        descriptor,
                        progressStage,
                        Math.Min(
                            Math.Max(1, progressTotal),
                            progressOffset + processed),
                        Math.Max(1, progressTotal),
                        stopwatch);
                }
            }
        }

        return hash.GetHashAndReset();
    }

    /// <summary>
    /// Re-reads every restored chunk from the destination in source-offset order and compares its
    /// CRC-32C with the index entry. It throws on the first mismatch or short read. Entries skipped
    /// as free zero runs are neither read nor counted, so progress advances only by the bytes
    /// actually checked.
    /// </summary>
    private async Task VerifyRestoredChunksAsync(
        LorvimexOperation operation,
        LorvimexDeviceDescriptor descriptor,
        IReadOnlyList<BrdxIndexEntry> index,
        IReadOnlyList<LorvimexExtent> freeZeroExtents,
        bool skipFreeZeroRuns,
        bool directIo,
        long progressOffset,
        long progressTotal,
        Stopwatch? progressStopwatch = null)
    {
        using var device = LorvimexRandomAccessDevice.OpenRead(
            descriptor,
            directIo);
        var stopwatch = progressStopwatch ?? Stopwatch.StartNew();
        long verified = 0;
        foreach (BrdxIndexEntry entry in index.OrderBy(
            item => item.SourceOffset))
        {
            if (ShouldSkipRestoreEntry(
                entry,
                freeZeroExtents,
                skipFreeZeroRuns))
            {
                continue;
            }

            // A buffer is sized to each entry's original, uncompressed length, which is the number
            // of bytes that were written to the device.
            using var owner = new AlignedMemoryOwner(
                entry.OriginalLength,
                Math.Max(4096, descriptor.PhysicalSectorSize));
            int total = 0;
            while (total < entry.OriginalLength)
            {
                int bytes = await device.ReadAsync(
                    owner.Memory.Slice(
                        total,
                        entry.OriginalLength - total),
                    entry.SourceOffset + total,
                    operation.Token).ConfigureAwait(false);
                if (bytes == 0)
                {
                    throw new EndOfStreamException(
                        "Leitura curta durante verificação dos dados restaurados.");
                }

                total += bytes;
            }

            // Seed 0 matches a fresh checksum over the chunk, which is how the stored value is
            // compared.
            uint crc = Crc32C.Compute(
                owner.GetSpan()[..entry.OriginalLength],
                0u);
            if (crc != entry.Crc32C)
            {
                throw new BrdxIntegrityException(
                    $"Verificação pós-restore falhou no chunk {entry.Sequence}.");
            }

            verified += entry.OriginalLength;
            ReportProgress(
                operation,
                descriptor,
                "Verificando disco restaurado (teste final)",
                Math.Min(
                    Math.Max(1, progressTotal),
                    progressOffset + verified),
                Math.Max(1, progressTotal),
                stopwatch);
        }
    }

    /// <summary>
    /// Treats an entry as touching GPT-layout areas when it starts within the first 1 MiB, or the
    /// whole image if that is smaller, or ends inside the last 1 MiB. For a 100 MiB image, an entry
    /// from 96 to 100 MiB ends past 99 MiB and counts; an entry from 4 to 8 MiB does not.
    /// </summary>
    private static bool IsMutableGptLayoutEntry(
        BrdxIndexEntry entry,
        long imageLength)
    {
        long sourceEnd = entry.SourceOffset + entry.OriginalLength;
        long tailStart = Math.Max(
            0,
            imageLength - ByteQuantityMath.OneMebibyte);
        return entry.SourceOffset < Math.Min(1_048_576, imageLength) ||
               sourceEnd > tailStart;
    }

    /// <summary>
    /// Hashes the first length bytes of a file with SHA-256 in 4 MiB reads. FileShare.ReadWrite is
    /// needed because the backup still holds the same file open for writing while this runs. A file
    /// shorter than length throws instead of producing a hash over fewer bytes.
    /// </summary>
    private async Task<byte[]> HashPrefixWithProgressAsync(
        LorvimexOperation operation,
        LorvimexDeviceDescriptor progressDevice,
        string path,
        long length,
        string stage,
        Stopwatch stopwatch,
        long progressOffset,
        long progressTotal)
    {
        await using FileStream stream = new(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite,
            4 * 1024 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        using var hash = IncrementalHash.CreateHash(
            HashAlgorithmName.SHA256);
        byte[] buffer = new byte[4 * 1024 * 1024];
        long remaining = length;
        long processed = 0;
        long total = Math.Max(1, progressTotal);
        while (remaining > 0)
        {
            int bytes = await stream.ReadAsync(
                buffer.AsMemory(
                    0,
                    (int)Math.Min(buffer.Length, remaining)),
                operation.Token).ConfigureAwait(false);
            if (bytes == 0)
            {
                throw new EndOfStreamException(
                    "Fim inesperado ao calcular checksum global BRDX.");
            }

            hash.AppendData(buffer, 0, bytes);
            processed += bytes;
            remaining -= bytes;
            ReportProgress(
                operation,
                progressDevice,
                stage,
                Math.Min(total, progressOffset + processed),
                total,
                stopwatch);
        }

        return hash.GetHashAndReset();
    }

    /// <summary>
    /// Chains Crc32C over repeated slices of zeroBuffer, which must contain only zeros. For
    /// example, 10 MiB with a 4 MiB buffer is computed as 4, 4 and 2 MiB pieces. A length of 0
    /// returns 0, the same as the CRC of an empty span.
    /// </summary>
    private static uint ComputeZeroCrc(int length, byte[] zeroBuffer)
    {
        uint crc = 0;
        int remaining = length;
        while (remaining > 0)
        {
            int piece = Math.Min(remaining, zeroBuffer.Length);
            crc = Crc32C.Compute(
                zeroBuffer.AsSpan(0, piece),
                crc);
            remaining -= piece;
        }

        return crc;
    }

    /// <summary>
    /// Caches by length, because zero chunks mostly share the chunk size, so each distinct length
    /// is computed once.
    /// </summary>
    private static uint GetZeroCrc(
        int length,
        byte[] zeroBuffer,
        IDictionary<int, uint> cache)
    {
        if (cache.TryGetValue(length, out uint crc))
        {
            return crc;
        }

        crc = ComputeZeroCrc(length, zeroBuffer);
        cache[length] = crc;
        return crc;
    }

    /// <summary>
    /// Feeds length zero bytes into the hash from the reusable buffer, producing the same digest as
    /// hashing a full zero-filled chunk without allocating one.
    /// </summary>
    private static void AppendZeros(
        IncrementalHash hash,
        int length,
        byte[] zeroBuffer)
    {
        int remaining = length;
        while (remaining > 0)
        {
            int piece = Math.Min(
                remaining,
                zeroBuffer.Length);
            hash.AppendData(zeroBuffer, 0, piece);
            remaining -= piece;
        }
    }

    /// <summary>
    /// An index entry is skipped only when skipping is enabled, the entry is flagged ZeroRun, and
    /// it lies entirely inside a single free extent. A run that straddles two adjacent free extents
    /// is still written.
    /// </summary>
    private static bool ShouldSkipRestoreEntry(
        BrdxIndexEntry entry,
        IReadOnlyList<LorvimexExtent> freeZeroExtents,
        bool skipFreeZeroRuns)
    {
        return skipFreeZeroRuns &&
               entry.Flags.HasFlag(
                   BrdxChunkFlags.ZeroRun) &&
               IsContainedInFreeExtent(
                   entry.SourceOffset,
                   entry.OriginalLength,
                   freeZeroExtents);
    }

    /// <summary>
    /// The same rule for chunks still in the pipeline, so restore and verification agree on which
    /// chunks were not written.
    /// </summary>
    private static bool ShouldSkipRestoreEntry(
        PackedChunk entry,
        IReadOnlyList<LorvimexExtent> freeZeroExtents,
        bool skipFreeZeroRuns)
    {
        return skipFreeZeroRuns &&
               entry.Flags.HasFlag(
                   BrdxChunkFlags.ZeroRun) &&
               IsContainedInFreeExtent(
                   entry.Offset,
                   entry.OriginalLength,
                   freeZeroExtents);
    }

    private static bool IsContainedInFreeExtent(
        long offset,
        long length,
        IReadOnlyList<LorvimexExtent> freeZeroExtents)
    {
        // The checked addition makes an offset and length whose sum overflows throw instead of
        // wrapping and matching the wrong extent.
        long end = checked(offset + length);
        foreach (LorvimexExtent free in freeZeroExtents)
        {
            if (offset >= free.Offset &&
                end <= free.Offset + free.Length)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Computes the rate from bytes and elapsed time, and the time left from the remaining bytes at
    /// that rate. For example, 250 of 1000 MiB after 10 s gives 25 MB/s and 30 s left. When nothing
    /// has moved yet the rate is 0 and the estimate stays null.
    /// </summary>
    private void ReportProgress(
        LorvimexOperation operation,
        LorvimexDeviceDescriptor device,
        string stage,
        long bytes,
        long total,
        Stopwatch stopwatch)
    {
        double rate = ToMbps(
            bytes,
            stopwatch.Elapsed);
        TimeSpan? remaining = rate > 0
            ? TimeSpan.FromSeconds(
                Math.Max(0, total - bytes) /
                1024d / 1024d / rate)
            : null;
        // Bus-wide throughput and active job count come from the scheduler snapshot for this
        // device's bus, not from this operation alone.
        LorvimexBusSchedulerSnapshot telemetry =
            scheduler.Snapshot(device.BusId);
        operation.Report(new LorvimexProgress
        {
            OperationId = operation.Id,
            OperationType = operation.Type,
            DiskId = device.Id,
            Stage = stage,
            BytesTransferred = bytes,
            TotalBytes = total,
            MegabytesPerSecond = rate,
            AggregateMegabytesPerSecond =
                telemetry.AggregateMegabytesPerSecond,
            EstimatedRemaining = remaining,
            ActiveUsbPipelines = telemetry.ActiveJobs
        });
    }

    /// <summary>
    /// Reads only the header, where the content SHA-256 was stored when the backup finished.
    /// </summary>
    private static async Task<byte[]> ReadContentHashAsync(string path)
    {
        await using FileStream stream = File.OpenRead(path);
        BrdxHeader header = BrdxFormat.ReadHeader(stream);
        return header.ContentSha256;
    }

    private static BoundedChannelOptions Bounded(int capacity)
    {
        // Capacity is clamped to 2 to 32, so a depth of 1 becomes 2 and 64 becomes 32. Full
        // channels make writers wait, which provides backpressure. Multiple readers and writers
        // are allowed because several compression workers share each channel.
        return new BoundedChannelOptions(
            Math.Clamp(capacity, 2, 32))
        {
            SingleReader = false,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait,
            AllowSynchronousContinuations = false
        };
    }

    /// <summary>
    /// Throws on the first rule broken, before any device is opened. The rules are: chunk size 4 to
    /// 64 MiB and a multiple of the larger of 4096 and the physical sector size; coalescing
    /// threshold 0 to 1 GiB; Zstd level 1 to 22 (checked only for Zstd); no LZ4; 1 to 16 workers; a
    /// clone queue depth of 1 to 16; an IO timeout above zero and up to 30 minutes; no multi-volume
    /// output; no resume after restart; and a known, positive device length.
    /// </summary>
    private static void ValidateOptions(
        LorvimexEngineOptions options,
        LorvimexDeviceDescriptor device)
    {
        if (options.ChunkSizeBytes is <
                4 * 1024 * 1024 or >
                64 * 1024 * 1024)
        {
            throw new ArgumentOutOfRangeException(
                nameof(options),
                "Chunk deve ficar entre 4 e 64 MB.");
        }

        // For example, 16 MiB chunks pass on 512- or 4096-byte sectors, because the divisor is
        // never below 4096.
        if (options.ChunkSizeBytes %
            Math.Max(device.PhysicalSectorSize, 4096) != 0)
        {
            throw new ArgumentException(
                "Chunk não está alinhado ao setor físico.",
                nameof(options));
        }

        if (options.CoalescingThresholdBytes is < 0 or >
                1_073_741_824)
        {
            throw new ArgumentOutOfRangeException(
                nameof(options),
                "Limiar de coalescing deve ficar entre 0 e 1 GB.");
        }

        if (options.Compression ==
                LorvimexCompressionAlgorithm.Zstd &&
            options.CompressionLevel is < 1 or > 22)
        {
            throw new ArgumentOutOfRangeException(
                nameof(options),
                "Nível Zstd deve ficar entre 1 e 22.");
        }

        if (options.Compression ==
            LorvimexCompressionAlgorithm.Lz4)
        {
            throw new NotSupportedException(
                "LZ4 está reservado no formato BRDX, mas ainda não está disponível nesta versão.");
        }

        if (options.CompressionWorkers is < 1 or > 16)
        {
            throw new ArgumentOutOfRangeException(
                nameof(options),
                "Quantidade inválida de workers de compressão.");
        }

        if (options is LorvimexCloneOptions clone &&
            clone.WriteQueueDepth is < 1 or > 16)
        {
            throw new ArgumentOutOfRangeException(
                nameof(options),
                "Profundidade da fila de gravação deve ficar entre 1 e 16.");
        }

        if (options.IoTimeout <= TimeSpan.Zero ||
            options.IoTimeout > TimeSpan.FromMinutes(30))
        {
            throw new ArgumentOutOfRangeException(
                nameof(options),
                "Timeout de I/O deve ficar entre zero e 30 minutos.");
        }

        if (options.MultiVolumeSizeBytes > 0)
        {
            throw new NotSupportedException(
                "Multi-volume está reservado no formato BRDX v1, mas o writer atual ainda não o emite.");
        }

        if (options.EnableResume)
        {
            throw new NotSupportedException(
                "Retomada após encerrar o processo ainda não está habilitada; Pause/Resume durante a operação está disponível.");
        }

        if (device.Length <= 0)
        {
            throw new ArgumentException(
                "Tamanho do endpoint deve ser conhecido.",
                nameof(device));
        }
    }

    /// <summary>
    /// Checks eight bytes at a time as ulongs and then the 0 to 7 leftover bytes one by one. For
    /// example, 13 bytes are checked as one ulong plus 5 bytes. An empty span counts as zero.
    /// </summary>
    private static bool IsZero(ReadOnlySpan<byte> data)
    {
        ReadOnlySpan<ulong> wide = MemoryMarshal.Cast<byte, ulong>(
            data[..(data.Length / 8 * 8)]);
        foreach (ulong value in wide)
        {
            if (value != 0)
            {
                return false;
            }
        }

        ReadOnlySpan<byte> tail = data[(wide.Length * 8)..];
        foreach (byte value in tail)
        {
            if (value != 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// True only for a partition that Smart could not read reliably, whose file system is
    /// RawFallback or Unknown, whose length is above 0 and at most 128 MiB, and whose type matches
    /// one of the two listed GUIDs. The backup leaves such partitions out of its fallback warnings.
    /// </summary>
    private static bool IsExpectedRawStructuralPartition(
        LorvimexPartitionMetadata partition)
    {
        if (partition.IsSmartReliable ||
            partition.FileSystem is not (LorvimexFileSystemKind.RawFallback or LorvimexFileSystemKind.Unknown))
        {
            return false;
        }

        long length = partition.Length;
        // Only genuinely small structural islands are exempted from Smart
        // file output. Large MSR/Dynamic Data partitions and unknown payloads
        // remain required rather than being silently omitted.
        if (length <= 0 || length > 128 * 1024 * 1024)
        {
            return false;
        }

        return partition.Type.Equals(
            "e3c9e316-0b5c-4db8-817d-f92df00215ae",
            StringComparison.OrdinalIgnoreCase) ||
               partition.Type.Equals(
                   "21686148-6449-6e6f-744e-656564454649",
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Decides whether a Smart image can be cloned onto a smaller destination, and which compact
    /// path to take. No occupied extent inside a partition may end past the destination. A GPT
    /// image needs reliable NTFS partitions of the first listed type plus only the other listed
    /// types, each ending at least 1 MiB before the destination end. An MBR image must be all
    /// reliable FAT32 or all reliable NTFS; a mix of the two throws.
    /// </summary>
    private static CompactCloneKind ValidateCompactClone(
        BrdxMetadata metadata,
        long destinationLength)
    {
        if (metadata.Mode != LorvimexCopyMode.Smart)
        {
            throw new InvalidOperationException(
                "Destino menor exige uma origem Smart reconhecida com confiança.");
        }

        if (metadata.Partitions.Count == 0)
        {
            throw new InvalidOperationException(
                "Nenhuma partição reconhecida foi encontrada para o clone compacto.");
        }

        // Extents with partition number 0 lie outside any partition and are not checked here.
        LorvimexExtent? occupiedTail = metadata.Extents
            .Where(extent => extent.PartitionNumber > 0 &&
                             extent.Offset + extent.Length >
                             destinationLength)
            .OrderBy(extent => extent.Offset)
            .FirstOrDefault();
        if (occupiedTail is not null)
        {
            throw new InvalidOperationException(
                $"Há clusters ocupados além do fim do destino (offset {occupiedTail.Offset:N0}). Use um destino maior; nenhum dado foi gravado.");
        }

        if (metadata.PartitionStyle.Equals(
            "GPT",
            StringComparison.OrdinalIgnoreCase))
        {
            LorvimexPartitionMetadata[] windowsPartitions = metadata.Partitions
                .Where(partition =>
                    partition.Type.Equals(
                        "ebd0a0a2-b9e5-4433-87c0-68b6b72699c7",
                        StringComparison.OrdinalIgnoreCase) &&
                    partition.FileSystem == LorvimexFileSystemKind.Ntfs &&
                    partition.IsSmartReliable)
                .ToArray();
            // Partitions whose type matches one of the listed GUIDs are accepted only when they
            // also meet that type's file system and reliability condition, except the first listed
            // GUID, which is accepted on type alone.
            bool allSupported = metadata.Partitions.All(partition =>
                windowsPartitions.Contains(partition) ||
                partition.Type.Equals(
                    "e3c9e316-0b5c-4db8-817d-f92df00215ae",
                    StringComparison.OrdinalIgnoreCase) ||
                (partition.Type.Equals(
                     "c12a7328-f81f-11d2-ba4b-00a0c93ec93b",
                     StringComparison.OrdinalIgnoreCase) &&
                 partition.FileSystem == LorvimexFileSystemKind.Fat32 &&
                 partition.IsSmartReliable) ||
                (partition.Type.Equals(
                     "de94bba4-06d1-4d40-a16a-bfd50179d6ac",
                     StringComparison.OrdinalIgnoreCase) &&
                 partition.FileSystem == LorvimexFileSystemKind.Ntfs &&
                 partition.IsSmartReliable));
            if (windowsPartitions.Length == 0 || !allSupported)
            {
                throw new InvalidOperationException(
                    "O GPT compacto exige partições Windows NTFS confiáveis e aceita somente ESP FAT32, MSR e WinRE adicionais.");
            }

            // Requires 1 MiB to remain after every partition end. For example, on a 64 GiB
            // destination, a partition ending exactly at 64 GiB is refused.
            if (metadata.Partitions.Any(partition =>
                partition.Offset + partition.Length +
                ByteQuantityMath.OneMebibyte > destinationLength))
            {
                throw new InvalidOperationException(
                    "O GPT/NTFS ainda ocupa além do destino. Prepare o staging temporário antes da restauração compacta.");
            }

            return CompactCloneKind.PreparedGptNtfs;
        }

        if (!metadata.PartitionStyle.Equals(
            "MBR",
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "Destino menor exige layout MBR ou GPT reconhecido com confiança.");
        }

        if (metadata.Partitions.All(partition =>
            partition.FileSystem == LorvimexFileSystemKind.Fat32 &&
            partition.IsSmartReliable))
        {
            // FAT32 only needs each partition's first 16 MiB to fit, because its size fields are
            // rewritten afterwards. For example, a 64 GiB partition starting at 1 MiB is accepted
            // for a 32 GiB destination.
            if (metadata.Partitions.Any(partition =>
                partition.Offset + 16L * 1024 * 1024 >
                destinationLength))
            {
                throw new InvalidOperationException(
                    "O destino não comporta nem a região de metadata FAT32 da origem.");
            }

            return CompactCloneKind.Fat32;
        }

        if (metadata.Partitions.All(partition =>
            partition.FileSystem == LorvimexFileSystemKind.Ntfs &&
            partition.IsSmartReliable))
        {
            // NTFS is not resized here, so each partition must already fit completely on the
            // destination.
            if (metadata.Partitions.Any(partition =>
                partition.Offset + partition.Length >
                destinationLength))
            {
                throw new InvalidOperationException(
                    "O NTFS ainda possui o tamanho original. Prepare uma cópia temporária reduzida antes do clone para um destino menor.");
            }

            return CompactCloneKind.PreparedNtfs;
        }

        throw new InvalidOperationException(
            "Destino menor exige FAT32 ou NTFS confiável; filesystems desconhecidos e fallbacks RAW não podem ser truncados.");
    }

    /// <summary>
    /// Rewrites the cloned FAT32 layout to fit the smaller destination. First, every used primary
    /// MBR entry that matches a metadata partition gets a sector count running to the next
    /// partition start or the destination end. Then each partition's boot sector gets a new 32-bit
    /// total, is written again at the offset read from field 50 when that fits, and is read back to
    /// confirm the new value.
    /// </summary>
    private async Task ApplyCompactFat32LayoutAsync(
        LorvimexOperation operation,
        LorvimexRandomAccessDevice destination,
        BrdxMetadata metadata,
        long destinationLength,
        bool useScheduler)
    {
        // Keep the native MBR geometry. The first partition may start at
        // LBA 63, so rewriting the whole MBR to a synthetic 2 MiB sector
        // shape would damage the cloned boot layout. Only the volume BPB
        // sector counts and their partition lengths are compacted.
        using var mbr = new AlignedMemoryOwner(4096, 4096);
        // Needs at least one 512-byte sector and the 0x55 0xAA boot signature before anything is
        // changed, so an unexpected destination layout is refused without writing.
        if (await destination.ReadAsync(
                mbr.Memory,
                0,
                operation.Token).ConfigureAwait(false) < 512 ||
            mbr.GetSpan()[510] != 0x55 ||
            mbr.GetSpan()[511] != 0xAA)
        {
            throw new BrdxIntegrityException(
                "MBR clonado não pôde ser validado antes do ajuste FAT32.");
        }

        LorvimexPartitionMetadata[] ordered = metadata.Partitions
            .OrderBy(partition => partition.Offset)
            .ToArray();
        // Walks the four primary entries of the partition table at offset 446, 16 bytes each; the
        // start LBA is at offset 8 and the sector count at offset 12.
        for (int index = 0; index < 4; index++)
        {
            Span<byte> entry = mbr.GetSpan().Slice(
                446 + index * 16,
                16);
            uint start = BinaryPrimitives.ReadUInt32LittleEndian(
                entry[8..]);
            uint count = BinaryPrimitives.ReadUInt32LittleEndian(
                entry[12..]);
            // Entries with a zero type byte or zero sectors are empty and left untouched.
            if (entry[4] == 0 || count == 0)
            {
                continue;
            }

            // Partition entries are matched to metadata by exact byte offset in 512-byte LBAs; an
            // entry with no matching partition keeps its original count.
            long sourceStart = start * 512L;
            LorvimexPartitionMetadata? partition = ordered.FirstOrDefault(item =>
                item.Offset == sourceStart);
            if (partition is null)
            {
                continue;
            }

            // The next partition's start, or the destination length for the last one, bounds this
            // partition; Math.Min also clamps a next start that lies beyond the destination.
            long nextStart = ordered
                .Where(item => item.Offset > partition.Offset)
                .Select(item => item.Offset)
                .DefaultIfEmpty(destinationLength)
                .Min();
            // For example, a 16 GiB destination (17179869184 bytes) with a single partition at LBA
            // 2048 gives (17179869184 - 1048576) / 512 = 33552384 sectors. The checked cast throws
            // if the span is negative or does not fit in 32 bits.
            uint totalSectors = checked((uint)(
                (Math.Min(destinationLength, nextStart) -
                 partition.Offset) / 512));
            BinaryPrimitives.WriteUInt32LittleEndian(
                entry[12..],
                totalSectors);
        }
        // Writes back all 4096 bytes read; only the sector-count fields in the table were changed.
        await WriteScheduledAsync(
            operation,
            destination,
            mbr.Memory[..4096],
            0,
            useScheduler).ConfigureAwait(false);

        foreach (LorvimexPartitionMetadata partition in ordered)
        {
            using var boot = new AlignedMemoryOwner(4096, 4096);
            if (await destination.ReadAsync(
                    boot.Memory,
                    partition.Offset,
                    operation.Token).ConfigureAwait(false) < 512 ||
                !boot.GetSpan().Slice(82, 5).SequenceEqual("FAT32"u8))
            {
                throw new BrdxIntegrityException(
                    $"Boot sector FAT32 da partição {partition.Number} inválido após clone.");
            }

            // Sectors are counted in the volume's own bytes-per-sector from offset 11, which can
            // differ from the 512-byte MBR units used above.
            ushort bytesPerSector =
                BinaryPrimitives.ReadUInt16LittleEndian(
                    boot.GetSpan()[11..]);
            long nextStart = ordered
                .Where(item => item.Offset > partition.Offset)
                .Select(item => item.Offset)
                .DefaultIfEmpty(destinationLength)
                .Min();
            uint totalSectors = checked((uint)(
                (Math.Min(destinationLength, nextStart) -
                 partition.Offset) / bytesPerSector));
            // The 16-bit total at offset 19 is set to 0 so the 32-bit total at offset 32 is the
            // one that applies.
            BinaryPrimitives.WriteUInt16LittleEndian(
                boot.GetSpan()[19..],
                0);
            BinaryPrimitives.WriteUInt32LittleEndian(
                boot.GetSpan()[32..],
                totalSectors);
            await WriteScheduledAsync(
                operation,
                destination,
                boot.Memory[..4096],
                partition.Offset,
                useScheduler).ConfigureAwait(false);
            // Read after the main write. The sector number at offset 50 is where the FAT32 BPB
            // keeps its backup boot sector, so the updated sector is copied there too.
            ushort reserved =
                BinaryPrimitives.ReadUInt16LittleEndian(
                    boot.GetSpan()[50..]);
            // The copy is written only when its 4096 bytes fit inside the partition's original
            // metadata length; a value of 0 skips it.
            if (reserved > 0 &&
                (long)reserved * bytesPerSector + 4096 <=
                partition.Length)
            {
                await WriteScheduledAsync(
                    operation,
                    destination,
                    boot.Memory[..4096],
                    partition.Offset +
                        (long)reserved * bytesPerSector,
                    useScheduler).ConfigureAwait(false);
            }

            using var verify = new AlignedMemoryOwner(4096, 4096);
            // Re-reads the boot sector and requires a full 4096-byte read whose 32-bit total
            // matches, so a write the device did not keep is caught here.
            if (await destination.ReadAsync(
                    verify.Memory,
                    partition.Offset,
                    operation.Token).ConfigureAwait(false) != 4096 ||
                BinaryPrimitives.ReadUInt32LittleEndian(
                    verify.GetSpan()[32..]) != totalSectors)
            {
                throw new BrdxIntegrityException(
                    "BPB FAT32 ajustado não pôde ser relido do destino.");
            }
        }
    }
}
