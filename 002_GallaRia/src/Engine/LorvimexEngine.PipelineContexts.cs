/*
 * Streams a device's mapped extents into a clone pipeline and, for restore, turns a BRDX archive
 * back into verified plain chunks. CaptureExtentReader walks data and zero extents in offset
 * order. It sends read data to the read channel and zero runs, with no payload, to the packed
 * channel, and hashes what it reads. RestoreContext reads index entries from the archive into the
 * packed channel, and decode workers inflate each chunk, check its CRC32C and pass on aligned
 * buffers or skip markers through the plain channel. RestoreWriteContext closes the plain channel
 * once every decode worker ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using ZstdSharp;

namespace GallaRia.Engine;

public sealed partial class LorvimexEngine
{
    private sealed partial class CaptureExtentReader
    {
        internal async Task ReadExtentsAsync()
        {
            // The SHA-256 covers data in offset order, plus zero runs outside Smart mode, and
            // becomes the content hash that clone verification compares against.
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // One zero buffer of a full chunk serves every zero run, since a chunk's length is
            // capped at ChunkSizeBytes.
            var zeroBuffer = new byte[capture.options.ChunkSizeBytes];
            var zeroCrcCache = new Dictionary<int, uint>();
            // In Smart mode free space is left out of the hash, which matches verification
            // re-reading only data extents in that mode.
            bool hashZeroRuns = !(capture.options.Mode == LorvimexCopyMode.Smart);
            long sequence = 0L;
            // Counts only data bytes actually read, so progress advances on reads and not on zero
            // runs.
            long processed = 0L;
            try
            {
                // Data and zero extents are merged and sorted by offset, so sequence numbers and
                // the hash follow disk order; a zero extent between two data extents gets sequence
                // numbers between theirs.
                var extents = capture.metadata.Extents.Select(item => (Extent: item, IsZero: false))
                    .Concat(capture.metadata.ZeroExtents.Select(item => (Extent: item, IsZero: true)))
                    .OrderBy(item => item.Extent.Offset);
                foreach (var (extent, isZero) in extents)
                {
                    long offset = extent.Offset;
                    long remaining = extent.Length;
                    // Each extent is split into chunks of at most ChunkSizeBytes; with 1 MiB
                    // chunks a 2.5 MiB extent yields 1 MiB, 1 MiB and 0.5 MiB.
                    while (remaining > 0L)
                    {
                        capture.operation.Token.ThrowIfCancellationRequested();
                        await capture.operation.WaitIfPausedAsync();
                        // Math.Min makes the last chunk of an extent short, and the checked cast
                        // throws instead of wrapping if the value did not fit in an int.
                        int length = checked((int)Math.Min((long)capture.options.ChunkSizeBytes, remaining));
                        if (isZero)
                        {
                            if (hashZeroRuns)
                            {
                                hash.AppendData(zeroBuffer.AsSpan(0, length));
                            }
                            // Zero runs are not read from the source: they go to the packed
                            // channel with an empty payload and the zero CRC from GetZeroCrc for
                            // that length, and still take a sequence number.
                            await capture.packedChannel.Writer.WriteAsync(
                                new PackedChunk(
                                    sequence++,
                                    offset,
                                    length,
                                    GetZeroCrc(length, zeroBuffer, zeroCrcCache),
                                    BrdxChunkFlags.ZeroRun,
                                    Array.Empty<byte>()),
                                capture.operation.Token);
                            offset += length;
                            remaining -= length;
                            continue;
                        }

                        // Alignment is the larger of 4096 bytes and the source's physical sector
                        // size.
                        var buffer = new AlignedMemoryOwner(length, Math.Max(4096, capture.source.PhysicalSectorSize));
                        // The buffer belongs to this method until the read channel accepts the
                        // ReadChunk; after that the consumer releases it.
                        try
                        {
                            var (read, badSector) = await capture.engine.ReadWithRetryAsync(
                                capture.operation,
                                sourceDevice,
                                buffer.Memory.Slice(0, length),
                                offset,
                                capture.options);
                            // A short read is fatal, so any chunk placed in the channel holds
                            // exactly length bytes.
                            if (read != length)
                            {
                                buffer.Release();
                                throw new EndOfStreamException($"Leitura curta em {capture.source.DisplayName}: {read} de {length} bytes.");
                            }
                            hash.AppendData(buffer.GetSpan().Slice(0, length));
                            // Added atomically because the counter lives in the shared context and
                            // is read later for the clone result.
                            Interlocked.Add(ref capture.bytesRead, (long)length);
                            processed += length;
                            if (badSector)
                            {
                                Interlocked.Increment(ref capture.badChunks);
                            }
                            await capture.readChannel.Writer.WriteAsync(
                                new ReadChunk(sequence++, offset, length, buffer, badSector),
                                capture.operation.Token);
                        }
                        catch
                        {
                            buffer.Release();
                            throw;
                        }
                        capture.engine.ReportProgress(
                            capture.operation,
                            capture.source,
                            capture.progressStage,
                            processed,
                            capture.totalBytes,
                            capture.stopwatch);
                        offset += length;
                        remaining -= length;
                    }
                }
                // The hash is published before the read channel is completed, so it is already set
                // when consumers see the channel end.
                capture.contentHashSource.TrySetResult(hash.GetHashAndReset());
                capture.readChannel.Writer.TryComplete();
            }
            catch (Exception ex)
            {
                // On failure both the hash task and the read channel carry the exception, so
                // anything awaiting either one fails instead of hanging.
                capture.contentHashSource.TrySetException(ex);
                capture.readChannel.Writer.TryComplete(ex);
                throw;
            }
        }
    }

    /// <summary>
    /// Holds the shared state for one restore: the destination, the archive index and the two
    /// channels linking the archive reader, decode workers and writer. preparedForRestore and
    /// processed are changed and read across threads through Interlocked and Volatile.
    /// </summary>
    private sealed class RestoreContext
    {
        public LorvimexDeviceDescriptor destination;
        public IReadOnlyList<LorvimexExtent> freeZeroExtents;
        public bool skipFreeZeroRuns;
        public BrdxHeader header;
        public LorvimexEngine engine;
        public string sourcePath;
        public LorvimexRestoreOptions options;
        public IReadOnlyList<BrdxIndexEntry> index;
        public LorvimexOperation operation;
        public long preparedForRestore;
        public long processed;
        public long progressTotalBytes;
        public Stopwatch stopwatch;
        public Channel<PackedChunk> packedChannel;
        public Channel<RestoredChunk> plainChannel;
        public int rawWriteStarted;
        public LorvimexRandomAccessDevice target;

        /// <summary>
        /// True only when the entry starts before the destination's end and runs past it: with a
        /// 1000-byte destination, an entry at 900 of length 200 is true, and one at 1000 is false.
        /// </summary>
        internal bool EndsPastDestination(BrdxIndexEntry entry)
        {
            return entry.SourceOffset < destination.Length &&
                entry.SourceOffset + entry.OriginalLength > destination.Length;
        }

        internal bool StartsInsideDestination(BrdxIndexEntry entry)
        {
            return entry.SourceOffset < destination.Length;
        }

        internal bool IsRestoredEntry(BrdxIndexEntry entry)
        {
            return !ShouldSkipRestoreEntry(entry, freeZeroExtents, skipFreeZeroRuns);
        }

        internal bool IsFixedLayoutEntry(BrdxIndexEntry entry)
        {
            // Entries that IsMutableGptLayoutEntry marks, given the source length, are the ones
            // not counted as fixed layout.
            return !IsMutableGptLayoutEntry(entry, header.SourceLength);
        }

        internal void LogMessage(string message)
        {
            engine.Log?.Invoke(message);
        }

        /// <summary>
        /// Every index entry is read and forwarded, skipped ones included, so the decode stage sees
        /// the full sequence; only restored entries add to the prepared total.
        /// </summary>
        internal async Task ReadPackedChunksAsync()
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
                operation.Token.ThrowIfCancellationRequested();
                await operation.WaitIfPausedAsync();
                bool restored = !ShouldSkipRestoreEntry(entry, freeZeroExtents, skipFreeZeroRuns);
                byte[] payload = Array.Empty<byte>();
                // Zero runs have no stored bytes, so their payload stays empty and the file is not
                // touched.
                if (entry.StoredLength > 0)
                {
                    payload = new byte[entry.StoredLength];
                    stream.Position = entry.PayloadOffset;
                    await stream.ReadExactlyAsync(payload, operation.Token);
                }
                if (restored)
                {
                    long prepared = Interlocked.Add(ref preparedForRestore, (long)entry.OriginalLength);
                    // Reading progress is reported only while processed is still zero.
                    if (Volatile.Read(ref processed) == 0L)
                    {
                        engine.ReportProgress(
                            operation,
                            destination,
                            "Lendo imagem BRDX",
                            Math.Min(prepared, progressTotalBytes),
                            progressTotalBytes,
                            stopwatch);
                    }
                }
                await packedChannel.Writer.WriteAsync(
                    new PackedChunk(entry.Sequence, entry.SourceOffset, entry.OriginalLength, entry.Crc32C, entry.Flags, payload),
                    operation.Token);
            }
            // Completing the packed channel lets the decode workers' ReadAllAsync loops end once
            // the queue drains.
            packedChannel.Writer.TryComplete();
        }

        internal Task StartDecodeWorker(int worker)
        {
            return Task.Run(DecodePackedChunksAsync, operation.Token);
        }

        /// <summary>
        /// Each worker owns its Decompressor and competes with the others for packed chunks, so
        /// plain chunks can leave in any order and carry their sequence number with them.
        /// </summary>
        internal async Task DecodePackedChunksAsync()
        {
            using var decompressor = new Decompressor();
            await foreach (var chunk in packedChannel.Reader.ReadAllAsync(operation.Token))
            {
                // Skipped entries are passed on with no buffer and the skip flag set, so each
                // sequence number still reaches the plain channel.
                if (ShouldSkipRestoreEntry(chunk, freeZeroExtents, skipFreeZeroRuns))
                {
                    await plainChannel.Writer.WriteAsync(
                        new RestoredChunk(
                            chunk.Sequence,
                            chunk.Offset,
                            chunk.OriginalLength,
                            null,
                            chunk.Flags.HasFlag(BrdxChunkFlags.BadSector),
                            true),
                        operation.Token);
                    continue;
                }

                // The buffer is aligned to the larger of 4096 bytes and the destination's sector
                // size; it is released here on each failure and by the consumer otherwise.
                var buffer = new AlignedMemoryOwner(chunk.OriginalLength, Math.Max(4096, destination.PhysicalSectorSize));
                if (chunk.Flags.HasFlag(BrdxChunkFlags.ZeroRun))
                {
                    buffer.GetSpan().Slice(0, chunk.OriginalLength).Clear();
                }
                else if (chunk.Flags.HasFlag(BrdxChunkFlags.Compressed))
                {
                    int written;
                    try
                    {
                        written = decompressor.Unwrap(chunk.Payload, buffer.GetSpan().Slice(0, chunk.OriginalLength));
                    }
                    catch
                    {
                        buffer.Release();
                        throw;
                    }
                    // A size mismatch after decompression counts as archive damage, as does a CRC
                    // mismatch below.
                    if (written != chunk.OriginalLength)
                    {
                        buffer.Release();
                        throw new BrdxIntegrityException($"Chunk {chunk.Sequence} descompactou {written} de {chunk.OriginalLength} bytes.");
                    }
                }
                else
                {
                    chunk.Payload.CopyTo(buffer.GetSpan());
                }
                // The CRC is checked over the rebuilt bytes on every path, zero runs included,
                // before anything is queued for the destination.
                if (Crc32C.Compute(buffer.GetSpan().Slice(0, chunk.OriginalLength), 0u) != chunk.Crc32C)
                {
                    buffer.Release();
                    throw new BrdxIntegrityException($"CRC32C do chunk {chunk.Sequence} não confere.");
                }
                try
                {
                    // If the channel write fails, for example on cancellation, the buffer never
                    // reaches the writer and is released here.
                    await plainChannel.Writer.WriteAsync(
                        new RestoredChunk(
                            chunk.Sequence,
                            chunk.Offset,
                            chunk.OriginalLength,
                            buffer,
                            chunk.Flags.HasFlag(BrdxChunkFlags.BadSector),
                            false),
                        operation.Token);
                }
                catch
                {
                    buffer.Release();
                    throw;
                }
            }
        }
    }

    private sealed partial class RestoreWriteContext
    {
        public long gptLayoutLength;
        public Task[] workers;
        public RestoreContext restore;

        internal long GetGptLayoutBytes(BrdxIndexEntry entry)
        {
            // Returns the part of the entry that lies before gptLayoutLength: with a layout length
            // of 1000, an entry at 900 of length 200 gives 100, and one at 1200 gives 0 through
            // Math.Max.
            return Math.Min((long)entry.OriginalLength, Math.Max(0L, gptLayoutLength - entry.SourceOffset));
        }

        /// <summary>
        /// Completes the plain channel only after all decode workers end; if a worker fails, the
        /// channel is completed with that exception so the writer stops instead of waiting.
        /// </summary>
        internal async Task CompletePlainChannelAsync()
        {
            try
            {
                await Task.WhenAll(workers);
                restore.plainChannel.Writer.TryComplete();
            }
            catch (Exception ex)
            {
                restore.plainChannel.Writer.TryComplete(ex);
                throw;
            }
        }
    }
}
