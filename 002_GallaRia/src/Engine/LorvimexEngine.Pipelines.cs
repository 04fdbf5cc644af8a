/*
 * Runs the staged pipelines behind backup, restore and clone, each stage joined to the next by
 * channels. For backup, a reader loads mapped data extents into aligned buffers and hashes them,
 * compression workers turn them into packed chunks, and the writer stores payloads in sequence
 * order while building an index that also covers unread space. For restore, a reader feeds index
 * entries from the archive to decompress workers that rebuild and check each chunk, and a writer
 * puts them on the destination up to the GPT layout length. Clone feeds the shared extent reader
 * straight into data and zero writers, then verifies the destination hash before rewriting the
 * partition layout.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading.Channels;
using ZstdSharp;

namespace GallaRia.Engine;

/// <summary>
/// Estágios dos pipelines: leitura do mapa, compressão e gravação da BRDX (backup);
/// leitura, descompressão e gravação no destino (restore); cópia direta entre discos (clone).
/// Uma falha em um estágio cancela a operação para que os demais não fiquem presos nos canais.
/// </summary>
public sealed partial class LorvimexEngine
{
    /// <summary>
    /// Holds the state shared by the extent reader and the clone stages; bytesRead and badChunks
    /// are updated with Interlocked while the stages run.
    /// </summary>
    private sealed class CaptureContext
    {
        public LorvimexEngine engine = null!;
        public LorvimexOperation operation = null!;
        public LorvimexEngineOptions options = null!;
        public LorvimexDeviceDescriptor source = null!;
        public BrdxMetadata metadata = null!;
        public Channel<ReadChunk> readChannel = null!;
        public Channel<PackedChunk> packedChannel = null!;
        /// <summary>
        /// RunContinuationsAsynchronously keeps code that awaits the hash from running inline on
        /// the reader's thread when the result is set.
        /// </summary>
        public TaskCompletionSource<byte[]> contentHashSource = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public string progressStage = "";
        public long totalBytes;
        public Stopwatch stopwatch = null!;
        public long bytesRead;
        public int badChunks;
    }

    private sealed partial class CaptureExtentReader
    {
        public CaptureContext capture = null!;
        public LorvimexRandomAccessDevice sourceDevice = null!;
    }

    /// <summary>
    /// Backup counterpart of ReadExtentsAsync: only data extents produce chunks, and zero extents
    /// add to the hash but emit nothing, leaving WriterAsync to fill the gaps.
    /// </summary>
    private async Task ReadMapAsync(
        LorvimexRandomAccessDevice device,
        LorvimexDeviceDescriptor source,
        LorvimexBackupOptions options,
        LorvimexOperation operation,
        BrdxMetadata metadata,
        ChannelWriter<ReadChunk> writer,
        TaskCompletionSource<byte[]> contentHash,
        Func<long> getBytesRead,
        Action<long> setBytesRead,
        Action onBadChunk)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Free space is hashed by repeating this 4 MiB zero buffer, so a 10 MiB zero extent is
        // hashed as 4, 4 and 2 MiB.
        var zeroBuffer = new byte[4 * 1024 * 1024];
        long sequence = 0;
        try
        {
            var extents = metadata.Extents.Select(item => (Extent: item, IsZero: false))
                .Concat(metadata.ZeroExtents.Select(item => (Extent: item, IsZero: true)))
                .OrderBy(item => item.Extent.Offset);
            foreach (var (extent, isZero) in extents)
            {
                if (isZero)
                {
                    // Espaço livre não é lido; entra no índice como zero-run e só no hash lógico fora do modo Smart.
                    for (long left = options.Mode == LorvimexCopyMode.Smart ? 0 : extent.Length; left > 0; left -= zeroBuffer.Length)
                        hash.AppendData(zeroBuffer, 0, (int)Math.Min(zeroBuffer.Length, left));
                    continue;
                }

                // Data extents are cut into chunks of at most ChunkSizeBytes, and the last one may
                // be shorter.
                for (long offset = extent.Offset; offset < extent.Offset + extent.Length;)
                {
                    operation.Token.ThrowIfCancellationRequested();
                    await operation.WaitIfPausedAsync();
                    int length = (int)Math.Min(options.ChunkSizeBytes, extent.Offset + extent.Length - offset);
                    var owner = new AlignedMemoryOwner(length, Math.Max(4096, source.PhysicalSectorSize));
                    // Sequence numbers count data chunks only, so they stay contiguous for the
                    // writer's reordering.
                    var (read, badSector) = await ReadWithRetryAsync(operation, device, owner.Memory[..length], offset, options);
                    if (read != length)
                    {
                        owner.Release();
                        throw new EndOfStreamException($"Leitura curta em {source.DisplayName}: {read} de {length} bytes.");
                    }

                    hash.AppendData(owner.GetSpan()[..length]);
                    // Byte and bad-chunk counts go through the caller's delegates, so the caller
                    // decides where these totals live.
                    setBytesRead(getBytesRead() + length);
                    if (badSector)
                        onBadChunk();
                    await writer.WriteAsync(new ReadChunk(sequence++, offset, length, owner, badSector), operation.Token);
                    offset += length;
                }
            }

            // The hash is set before the writer is completed, so the caller can await it as soon
            // as this stage ends; on failure both carry the exception.
            contentHash.TrySetResult(hash.GetHashAndReset());
            writer.TryComplete();
        }
        catch (Exception exception)
        {
            contentHash.TrySetException(exception);
            writer.TryComplete(exception);
            throw;
        }
    }

    /// <summary>
    /// Each worker owns its own Compressor, created only for Zstd; with any other algorithm, chunks
    /// are stored raw unless they are all zero.
    /// </summary>
    private static async Task CompressionWorkerAsync(
        ChannelReader<ReadChunk> reader,
        ChannelWriter<PackedChunk> writer,
        LorvimexBackupOptions options,
        LorvimexOperation operation,
        LorvimexDeviceDescriptor source)
    {
        using var compressor = options.Compression == LorvimexCompressionAlgorithm.Zstd
            ? new Compressor(options.CompressionLevel)
            : null;
        await foreach (var chunk in reader.ReadAllAsync(operation.Token))
        {
            PackedChunk packed;
            try
            {
                ReadOnlySpan<byte> plain = chunk.Owner.GetSpan()[..chunk.Length];
                // The CRC is taken over the plain bytes, so restore checks what it rebuilds,
                // whatever form was stored.
                uint crc = Crc32C.Compute(plain);
                var flags = chunk.BadSector ? BrdxChunkFlags.BadSector : BrdxChunkFlags.None;
                // An all-zero chunk keeps its CRC but stores no payload and is flagged ZeroRun.
                if (IsZero(plain))
                {
                    packed = new PackedChunk(chunk.Sequence, chunk.Offset, chunk.Length, crc, flags | BrdxChunkFlags.ZeroRun, []);
                }
                else
                {
                    var compressed = compressor is null ? [] : compressor.Wrap(plain);
                    // Compressed output is kept only when it is non-empty and strictly smaller
                    // than the plain bytes; otherwise the plain bytes are stored, so a stored
                    // payload is never larger than its original.
                    packed = compressed.Length > 0 && compressed.Length < plain.Length
                        ? new PackedChunk(chunk.Sequence, chunk.Offset, chunk.Length, crc, flags | BrdxChunkFlags.Compressed, compressed.ToArray())
                        : new PackedChunk(chunk.Sequence, chunk.Offset, chunk.Length, crc, flags, plain.ToArray());
                }
            }
            finally
            {
                // The aligned buffer is released before the packed chunk is queued, since the
                // packed chunk holds its own array copy.
                chunk.Owner.Release();
            }

            await writer.WriteAsync(packed, operation.Token);
        }
    }

    /// <summary>
    /// Completes the packed channel once every compression worker has ended, passing on a failure
    /// if one occurred, so the writer's loop ends in either case.
    /// </summary>
    private static async Task CompletePackedAfterWorkersAsync(Task[] workers, ChannelWriter<PackedChunk> writer)
    {
        try
        {
            await Task.WhenAll(workers);
            writer.TryComplete();
        }
        catch (Exception exception)
        {
            writer.TryComplete(exception);
            throw;
        }
    }

    /// <summary>
    /// Grava os payloads na ordem da leitura e completa o índice: cada intervalo que o mapa
    /// não leu (espaço livre) vira zero-run, de modo que o índice cubra o disco inteiro.
    /// </summary>
    private async Task WriterAsync(
        ChannelReader<PackedChunk> reader,
        FileStream archive,
        LorvimexBackupOptions options,
        LorvimexOperation operation,
        LorvimexDeviceDescriptor source,
        Stopwatch stopwatch,
        List<BrdxIndexEntry> index,
        long totalBytes,
        string progressStage,
        Func<long> getStoredBytes,
        Action<long> setStoredBytes)
    {
        // Compression workers finish out of order, so chunks wait in pending, keyed by sequence,
        // until all earlier ones have been written.
        var pending = new Dictionary<long, PackedChunk>();
        var zeroBuffer = new byte[4 * 1024 * 1024];
        var zeroCrcByLength = new Dictionary<int, uint>();
        long nextSequence = 0;
        long covered = 0;
        long processed = 0;

        // Adds ZeroRun entries of at most ChunkSizeBytes from covered up to end; they store
        // nothing and point at the current archive position. With 1 MiB chunks, covered at 0 and
        // end at 2.5 MiB, it adds three entries of 1, 1 and 0.5 MiB.
        void AddZeroRuns(long end)
        {
            while (covered < end)
            {
                int length = (int)Math.Min(options.ChunkSizeBytes, end - covered);
                index.Add(new BrdxIndexEntry
                {
                    Sequence = index.Count,
                    SourceOffset = covered,
                    PayloadOffset = archive.Position,
                    OriginalLength = length,
                    Crc32C = GetZeroCrc(length, zeroBuffer, zeroCrcByLength),
                    Flags = BrdxChunkFlags.ZeroRun
                });
                covered += length;
            }
        }

        try
        {
            await foreach (var chunk in reader.ReadAllAsync(operation.Token))
            {
                pending.Add(chunk.Sequence, chunk);
                // Drains every chunk that is now next in line: if chunk 2 arrives before 0 and 1,
                // it waits, then goes out in the same pass that writes 1.
                while (pending.Remove(nextSequence, out var ready))
                {
                    nextSequence++;
                    // Space between the last covered byte and this chunk was not read, so it
                    // becomes zero runs first, which keeps index offsets in ascending order.
                    AddZeroRuns(ready.Offset);
                    long payloadOffset = archive.Position;
                    if (ready.Payload.Length > 0)
                        await archive.WriteAsync(ready.Payload, operation.Token);
                    // Index sequence numbers are index positions rather than read sequence
                    // numbers, because zero-run entries are interleaved with the data entries.
                    index.Add(new BrdxIndexEntry
                    {
                        Sequence = index.Count,
                        SourceOffset = ready.Offset,
                        PayloadOffset = payloadOffset,
                        StoredLength = ready.Payload.Length,
                        OriginalLength = ready.OriginalLength,
                        Crc32C = ready.Crc32C,
                        Flags = ready.Flags
                    });
                    covered = ready.Offset + ready.OriginalLength;
                    setStoredBytes(getStoredBytes() + ready.Payload.Length);
                    processed += ready.OriginalLength;
                    ReportProgress(operation, source, progressStage, Math.Min(processed, totalBytes), totalBytes, stopwatch);
                }
            }

            // Chunks still waiting mean some sequence number never arrived, which would leave a
            // gap in the archive.
            if (pending.Count > 0)
                throw new InvalidOperationException("A sequência de chunks BRDX terminou incompleta.");
            // Free space after the last data chunk, up to the source's end, is added last, so the
            // index covers the whole disk.
            AddZeroRuns(source.Length);
        }
        catch
        {
            // Cancelling the operation releases readers and workers that would otherwise stay
            // blocked on a channel.
            operation.Cancel();
            throw;
        }
    }

    /// <summary>
    /// Reads each entry's payload by seeking to its PayloadOffset, so entries go out in index order
    /// whatever their layout in the file; entries with no stored bytes are sent with an empty
    /// payload.
    /// </summary>
    private static async Task ReadPackedAsync(
        string sourcePath,
        LorvimexRestoreOptions options,
        IReadOnlyList<BrdxIndexEntry> index,
        int workerCount,
        ChannelWriter<PackedChunk> writer,
        CancellationToken cancellationToken)
    {
        try
        {
            await using var stream = new FileStream(
                sourcePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                options.ChunkSizeBytes,
                FileOptions.RandomAccess | FileOptions.Asynchronous);
            foreach (var entry in index)
            {
                byte[] payload = [];
                if (entry.StoredLength > 0)
                {
                    payload = new byte[entry.StoredLength];
                    stream.Position = entry.PayloadOffset;
                    await stream.ReadExactlyAsync(payload, cancellationToken);
                }

                await writer.WriteAsync(
                    new PackedChunk(entry.Sequence, entry.SourceOffset, entry.OriginalLength, entry.Crc32C, entry.Flags, payload),
                    cancellationToken);
            }

            writer.TryComplete();
        }
        catch (Exception exception)
        {
            writer.TryComplete(exception);
            throw;
        }
    }

    /// <summary>
    /// Turns packed chunks into aligned plain buffers and forwards them; zero runs pass on with a
    /// null owner, so the writer produces the zeros itself.
    /// </summary>
    private static async Task DecompressWorkerAsync(
        BrdxHeader header,
        ChannelReader<PackedChunk> reader,
        ChannelWriter<RestoredChunk> writer,
        LorvimexOperation operation)
    {
        using var decompressor = new Decompressor();
        try
        {
            await foreach (var chunk in reader.ReadAllAsync(operation.Token))
            {
                bool badSector = chunk.Flags.HasFlag(BrdxChunkFlags.BadSector);
                if (chunk.Flags.HasFlag(BrdxChunkFlags.ZeroRun))
                {
                    await writer.WriteAsync(new RestoredChunk(chunk.Sequence, chunk.Offset, chunk.OriginalLength, null!, badSector, false), operation.Token);
                    continue;
                }

                var owner = new AlignedMemoryOwner(chunk.OriginalLength, Math.Max(4096, header.PhysicalSectorSize));
                try
                {
                    var plain = owner.GetSpan()[..chunk.OriginalLength];
                    // A raw payload must be exactly OriginalLength long; any other length yields
                    // -1 and fails the size check.
                    int written = chunk.Flags.HasFlag(BrdxChunkFlags.Compressed)
                        ? decompressor.Unwrap(chunk.Payload, plain)
                        : chunk.Payload.Length == plain.Length ? CopyPayload(chunk.Payload, plain) : -1;
                    if (written != chunk.OriginalLength)
                        throw new BrdxIntegrityException($"Chunk {chunk.Sequence} possui tamanho inválido.");
                    // Each rebuilt chunk must match its stored CRC32C before it can be written.
                    if (Crc32C.Compute(plain) != chunk.Crc32C)
                        throw new BrdxIntegrityException($"CRC32C do chunk {chunk.Sequence} não confere.");
                }
                catch
                {
                    // On any failure the buffer, which has not been handed on yet, is released
                    // here.
                    owner.Release();
                    throw;
                }

                await writer.WriteAsync(new RestoredChunk(chunk.Sequence, chunk.Offset, chunk.OriginalLength, owner, badSector, false), operation.Token);
            }
        }
        catch (Exception exception)
        {
            // The exception completes the plain channel; with several workers sharing one writer,
            // the first failure closes it for all of them.
            writer.TryComplete(exception);
            throw;
        }
    }

    private static int CopyPayload(byte[] payload, Span<byte> destination)
    {
        payload.CopyTo(destination);
        return payload.Length;
    }

    /// <summary>
    /// Grava cada chunk decodificado no destino até esgotar o índice: zero-runs de espaço livre
    /// confirmado são pulados quando pedido e nada passa do fim acessível da GPT.
    /// O progresso conta bytes armazenados; a verificação final continua a partir deles.
    /// </summary>
    private async Task WriteRestoredAsync(
        LorvimexRandomAccessDevice target,
        LorvimexDeviceDescriptor destination,
        ChannelReader<RestoredChunk> reader,
        BrdxHeader header,
        IReadOnlyList<BrdxIndexEntry> index,
        IReadOnlyList<LorvimexExtent> freeZeroExtents,
        bool skipFreeZeroRuns,
        long gptLayoutLength,
        LorvimexRestoreOptions options,
        LorvimexOperation operation,
        Stopwatch stopwatch,
        Action<long> reportWrittenBytes,
        long preparedBytes,
        Action markRawWriteStarted,
        long progressTotalBytes,
        long packedTotal)
    {
        // A lookup by sequence number matches chunks that arrive in any order with their index
        // entry.
        var entries = index.ToDictionary(entry => entry.Sequence);
        long received = 0;
        long writtenBytes = 0;
        long packedWritten = 0;
        try
        {
            // An empty index means there is nothing to write and nothing to flush.
            if (index.Count == 0)
                return;
            await foreach (var chunk in reader.ReadAllAsync(operation.Token))
            {
                try
                {
                    await operation.WaitIfPausedAsync();
                    var entry = entries[chunk.Sequence];
                    // Writes stop at gptLayoutLength: with a layout length of 1000, a 200-byte
                    // chunk at 900 writes 100 bytes, and one at 1000 writes none.
                    int length = (int)Math.Min(chunk.Length, Math.Max(0L, gptLayoutLength - chunk.Offset));
                    // Until the first byte is written, progress shows the reading stage, advanced
                    // by the entries' packed lengths.
                    if (writtenBytes == 0)
                    {
                        preparedBytes += entry.PackedLength;
                        ReportProgress(operation, destination, "Lendo imagem BRDX", Math.Min(preparedBytes, packedTotal), progressTotalBytes, stopwatch);
                    }

                    // Chunks past the layout, and zero runs over confirmed free space when
                    // skipping is on, are counted but not written.
                    if (length > 0 && !ShouldSkipRestoreEntry(entry, freeZeroExtents, skipFreeZeroRuns))
                    {
                        markRawWriteStarted();
                        // A null owner marks a zero run, which is written as an aligned zero
                        // buffer of the clipped length.
                        if (chunk.Owner is null)
                            await WriteZerosAsync(operation, target, chunk.Offset, length, options.UseUsbBusScheduler);
                        else
                            await WriteScheduledAsync(operation, target, chunk.Owner.Memory[..length], chunk.Offset, options.UseUsbBusScheduler);
                        writtenBytes += length;
                        reportWrittenBytes(writtenBytes);
                        packedWritten += entry.PackedLength;
                        ReportProgress(operation, destination, "Gravando dados no destino", Math.Min(packedWritten, packedTotal), progressTotalBytes, stopwatch);
                    }
                }
                finally
                {
                    // The buffer is released whether or not it was written.
                    chunk.Owner?.Release();
                }

                // The loop ends once one chunk per index entry has arrived, without waiting for
                // the channel to complete.
                if (++received == index.Count)
                    break;
            }

            // Fewer chunks than entries means the archive ended early; the flush happens only
            // after every entry has been handled.
            if (received != index.Count)
                throw new BrdxIntegrityException("A imagem BRDX terminou antes de todos os chunks do índice.");
            await target.FlushAsync(operation.Token);
        }
        catch
        {
            operation.Cancel();
            throw;
        }
    }

    /// <summary>
    /// Forwards to RelocateCompactGptAsync, passing layoutLength as the length to lay the GPT out
    /// for.
    /// </summary>
    private Task ApplyCompactGptLayoutAsync(
        LorvimexOperation operation,
        LorvimexRandomAccessDevice destination,
        BrdxMetadata? metadata,
        long layoutLength,
        bool useScheduler) =>
        RelocateCompactGptAsync(destination, layoutLength, operation, useScheduler);

    private async Task WriteZerosAsync(
        LorvimexOperation operation,
        LorvimexRandomAccessDevice device,
        long offset,
        int length,
        bool useScheduler)
    {
        // The buffer uses the device's own alignment and is cleared before it is written.
        using var zeros = new AlignedMemoryOwner(length, device.Alignment);
        zeros.GetSpan().Clear();
        await WriteScheduledAsync(operation, device, zeros.Memory, offset, useScheduler);
    }

    private static Task WaitForForegroundActivityAsync(LorvimexOperation operation) =>
        operation.WaitIfPausedAsync();

    /// <summary>
    /// Copia disco a disco: lê somente o mapa (Smart ou RAW), grava os dados e, fora de destino
    /// vazio, zera o espaço livre; confere o destino pelo SHA-256 do que foi lido e só então
    /// reconstrói a GPT (ou o BPB FAT32) no tamanho real do destino.
    /// </summary>
    private async Task<LorvimexOperationResult> CloneAsync(
        LorvimexOperation operation,
        LorvimexDeviceDescriptor source,
        LorvimexDeviceDescriptor destination,
        LorvimexCloneOptions options)
    {
        // Options are checked against the destination before anything is planned or opened.
        ValidateOptions(options, destination);
        var stopwatch = Stopwatch.StartNew();
        var planned = await SmartExtentPlanner.BuildMetadataAsync(
            source,
            options.Mode,
            options.Comment,
            options.CoalescingThresholdBytes,
            operation.Token);
        // A smaller destination needs ValidateCompactClone to accept the plan; an equal or larger
        // one gets no compact handling.
        var compactKind = destination.Length < source.Length
            ? ValidateCompactClone(planned, destination.Length)
            : CompactCloneKind.None;
        // Extents are cut at the destination length, so no read or write goes past its end.
        var metadata = planned with
        {
            Extents = ClipExtents(planned.Extents, destination.Length),
            ZeroExtents = ClipExtents(planned.ZeroExtents, destination.Length)
        };
        // Verification re-reads the same ranges the hash covered: data extents only in Smart mode,
        // and data plus free extents otherwise.
        IReadOnlyList<LorvimexExtent> verifyRanges = options.Mode == LorvimexCopyMode.Smart
            ? metadata.Extents
            : [.. metadata.Extents, .. metadata.ZeroExtents];
        long copyTotal = metadata.BytesToProcess;
        // The progress total covers copying plus, when verification is on, the bytes to verify;
        // the floor of 1 keeps it above zero for an empty plan.
        long progressTotal = Math.Max(1, copyTotal + (options.VerifyAfterCompletion ? verifyRanges.Sum(item => item.Length) : 0));
        // Free ranges are not zeroed on a blank destination, or when the options say the
        // destination's free ranges are already verified.
        bool skipFreeRanges = destination.IsBlank || options.SkipVerifiedFreeRangesOnDestination;
        var capture = new CaptureContext
        {
            engine = this,
            operation = operation,
            options = options,
            source = source,
            metadata = metadata,
            readChannel = Channel.CreateBounded<ReadChunk>(Bounded(options.PipelineDepth)),
            packedChannel = Channel.CreateBounded<PackedChunk>(Bounded(options.PipelineDepth)),
            progressStage = options.Mode == LorvimexCopyMode.Smart
                ? $"Clonagem inteligente ativa — {FormatBytes(copyTotal)} reais"
                : "Clone RAW",
            totalBytes = progressTotal,
            stopwatch = stopwatch
        };

        using var sourceDevice = LorvimexRandomAccessDevice.OpenRead(source, options.UseDirectIo);
        using var target = LorvimexRandomAccessDevice.OpenWrite(destination, options);
        var extentReader = new CaptureExtentReader { capture = capture, sourceDevice = sourceDevice };
        // ReadExtentsAsync completes only the read channel, so this task completes the packed
        // channel afterwards and both consumer groups can finish.
        var readerTask = Task.Run(async () =>
        {
            try
            {
                await extentReader.ReadExtentsAsync();
                capture.packedChannel.Writer.TryComplete();
            }
            catch (Exception exception)
            {
                capture.packedChannel.Writer.TryComplete(exception);
                throw;
            }
        });
        // WriteQueueDepth tasks share the read channel and each writes a chunk at that chunk's own
        // offset, so their relative order does not affect the result.
        var dataWriters = Enumerable.Range(0, options.WriteQueueDepth)
            .Select(_ => Task.Run(async () =>
            {
                try
                {
                    await foreach (var chunk in capture.readChannel.Reader.ReadAllAsync(operation.Token))
                    {
                        try
                        {
                            await WriteScheduledAsync(operation, target, chunk.Owner.Memory[..chunk.Length], chunk.Offset, options.UseUsbBusScheduler);
                        }
                        finally
                        {
                            chunk.Owner.Release();
                        }
                    }
                }
                catch
                {
                    operation.Cancel();
                    throw;
                }
            }));
        // The zero writer drains the packed channel even when it skips writing, so the bounded
        // channel keeps emptying and the reader is not held up.
        var zeroWriter = Task.Run(async () =>
        {
            try
            {
                await foreach (var chunk in capture.packedChannel.Reader.ReadAllAsync(operation.Token))
                {
                    if (!skipFreeRanges)
                        await WriteZerosAsync(operation, target, chunk.Offset, chunk.OriginalLength, options.UseUsbBusScheduler);
                }
            }
            catch
            {
                operation.Cancel();
                throw;
            }
        });
        // Every stage must finish before the flush; a failing writer cancels the operation so the
        // other stages stop as well.
        await Task.WhenAll([readerTask, zeroWriter, .. dataWriters]);
        await target.FlushAsync(operation.Token);
        // The source hash is read only after the data has been flushed to the destination.
        byte[] contentHash = await capture.contentHashSource.Task;

        bool verified = false;
        if (options.VerifyAfterCompletion)
        {
            operation.MarkVerifying();
            byte[] written = await HashDeviceRangesAsync(
                operation,
                destination,
                verifyRanges,
                options.UseDirectIo,
                "Verificando dados clonados",
                copyTotal,
                progressTotal,
                stopwatch);
            // FixedTimeEquals compares the hash of the re-read destination ranges with the source
            // hash.
            if (!CryptographicOperations.FixedTimeEquals(written, contentHash))
                throw new BrdxIntegrityException("Verificação pós-clone falhou: o destino difere da origem.");
            verified = true;
        }

        // The layout is rebuilt only after verification, so the hash check covers the copied bytes
        // rather than the rewritten layout; the FAT32 rewrite runs only when the compact check
        // chose it.
        if (metadata.PartitionStyle.Equals("GPT", StringComparison.OrdinalIgnoreCase))
            await RelocateCompactGptAsync(target, destination.Length, operation, options.UseUsbBusScheduler);
        else if (compactKind == CompactCloneKind.Fat32)
            await ApplyCompactFat32LayoutAsync(operation, target, metadata, destination.Length, options.UseUsbBusScheduler);
        await target.FlushAsync(operation.Token);

        if (!options.SkipWindowsLayoutRefresh)
        {
            // Refresh problems are logged as warnings, and the refresh cannot be cancelled through
            // the operation token.
            await WindowsDiskLayoutRefresher.RefreshAsync(
                destination,
                message => LorvimexEventLog.Warning(LorvimexEventLogIds.WindowsDiskLayoutRefreshIncomplete, message),
                CancellationToken.None);
        }

        stopwatch.Stop();
        return new LorvimexOperationResult
        {
            OperationId = operation.Id,
            OperationType = LorvimexOperationType.Clone,
            State = LorvimexOperationState.Completed,
            BytesProcessed = capture.bytesRead,
            BytesTotal = copyTotal,
            Duration = stopwatch.Elapsed,
            AverageMegabytesPerSecond = ToMbps(capture.bytesRead, stopwatch.Elapsed),
            OutputPath = destination.Path,
            ContentSha256 = Convert.ToHexString(contentHash),
            BadSectorChunks = capture.badChunks,
            Verified = verified
        };
    }

    /// <summary>
    /// Drops extents that start at or past length and shortens the rest: with length 1000, an
    /// extent at 900 of 300 bytes becomes 100 bytes, and one at 1000 is dropped.
    /// </summary>
    private static IReadOnlyList<LorvimexExtent> ClipExtents(IReadOnlyList<LorvimexExtent> extents, long length) =>
        [.. extents
            .Where(extent => extent.Offset < length)
            .Select(extent => extent with { Length = Math.Min(extent.Length, length - extent.Offset) })];
}
