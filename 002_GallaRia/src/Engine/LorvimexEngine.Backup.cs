/*
 * Backs up a source device into a .brdx file through a temporary ".partial" file. It writes a
 * 512-byte header placeholder and then the metadata. A reader task feeds chunks through bounded
 * channels to compression workers and then to a single writer, which appends chunk payloads and
 * fills the index. The index follows the last chunk. The real header is then written back at
 * offset 0, the payload is hashed (or validated) to produce a footer, and only after a flush to
 * disk is the file renamed into place. Any failure deletes the partial file and rethrows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace GallaRia.Engine;

/// <summary>
/// Enterprise disk imaging, restore and verification engine.
/// </summary>
public sealed partial class LorvimexEngine
{
    /// <summary>
    /// Backs up a source device or file to a BRDX image.
    /// </summary>
    public async Task<LorvimexOperationResult> CreateBackupAsync(LorvimexBackupOptions options, LorvimexOperation operation, LorvimexDeviceDescriptor source, string destinationPath)
    {
        // Option and device checks run before anything touches the disk, so bad settings throw
        // without creating a file.
        ValidateOptions(options, source);
        // Only physical sources are refused when a snapshot is requested; a file source with
        // RequestSnapshot set continues without one.
        if (options.RequestSnapshot && source.IsPhysical)
        {
            throw new NotSupportedException("Snapshot VSS/LVM ainda não está habilitado no writer BRDX v1; a operação foi recusada para não produzir backup online inconsistente.");
        }
        // Appends the extension instead of replacing one, so "disk.img" becomes "disk.img.brdx".
        if (!destinationPath.EndsWith(".brdx", StringComparison.OrdinalIgnoreCase))
        {
            destinationPath += ".brdx";
        }

        var destinationFullPath = Path.GetFullPath(destinationPath);
        var destinationDirectory = Path.GetDirectoryName(destinationFullPath);
        if (!string.IsNullOrWhiteSpace(destinationDirectory))
        {
            Directory.CreateDirectory(destinationDirectory);
        }

        var partialPath = destinationFullPath + ".partial";
        // The archive is opened below with FileMode.CreateNew, which throws if the file exists, so
        // a leftover partial file at this path is removed first.
        TryDelete(partialPath);
        var stopwatch = Stopwatch.StartNew();

        var initialMetadata = await SmartExtentPlanner.BuildMetadataAsync(
            source,
            options.Mode,
            options.Comment,
            options.CoalescingThresholdBytes,
            operation.Token);
        // Overrides replace planner values only when they are non-blank strings or positive
        // lengths; a zero or negative length override falls back to source.Length.
        var metadata = initialMetadata with
        {
            SourceName = string.IsNullOrWhiteSpace(options.SourceNameOverride)
                ? initialMetadata.SourceName
                : options.SourceNameOverride,
            SourceModel = string.IsNullOrWhiteSpace(options.SourceModelOverride)
                ? initialMetadata.SourceModel
                : options.SourceModelOverride,
            SourceSerial = string.IsNullOrWhiteSpace(options.SourceSerialOverride)
                ? initialMetadata.SourceSerial
                : options.SourceSerialOverride,
            OriginalSourceLength = options.OriginalSourceLengthOverride > 0
                ? options.OriginalSourceLengthOverride
                : source.Length,
            MinimumRestoreSize = options.MinimumRestoreSizeOverride > 0
                ? options.MinimumRestoreSizeOverride
                : source.Length,
            CanonicalCompactLayout = options.CanonicalCompactLayout
        };

        // In Smart mode this is only the planned extents, so it can be much smaller than
        // source.Length; an empty plan is rejected rather than producing an image with no data.
        var totalBytes = metadata.Extents.Sum(extent => extent.Length);
        if (totalBytes <= 0)
        {
            throw new InvalidOperationException("O plano de leitura BRDX não contém dados.");
        }

        var metadataPayload = BrdxFormat.SerializeMetadata(metadata);
        var imageId = Guid.NewGuid();
        // Sized to the number of chunks needed for the whole source, rounded up. For example, a 1
        // TiB source with 16 MiB chunks gives 65536 entries. The value is capped at int.MaxValue
        // so the checked cast cannot overflow.
        var index = new List<BrdxIndexEntry>(checked((int)Math.Min(int.MaxValue, (source.Length + options.ChunkSizeBytes - 1L) / options.ChunkSizeBytes)));
        // Completed by the reader with the content hash; asynchronous continuations keep the
        // awaiting code off the reader's thread.
        var contentHashSource = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Both channels are bounded and wait when full, so a slow writer holds back compression
        // and a slow compressor holds back reading, limiting how many chunk buffers are alive at
        // once.
        var readChannel = Channel.CreateBounded<ReadChunk>(Bounded(options.PipelineDepth));
        var packedChannel = Channel.CreateBounded<PackedChunk>(Bounded(options.PipelineDepth));
        // These counters live here and are reached by the reader and writer only through the
        // getter and setter lambdas passed below; badChunks is only incremented by the reader's
        // callback.
        long bytesRead = 0;
        long bytesStored = 0;
        int badChunks = 0;

        // Lists Smart partitions that fell back to raw reading for a stated reason, leaving out
        // small structural partitions that are expected to be stored whole.
        var smartFallbackSummaries = options.Mode == LorvimexCopyMode.Smart
            ? metadata.Partitions
                .Where(partition => !partition.IsSmartReliable
                    && !IsExpectedRawStructuralPartition(partition)
                    && !string.IsNullOrWhiteSpace(partition.FallbackReason))
                .Select(partition => $"Partição {partition.Number}: {partition.FallbackReason}")
                .ToArray()
            : Array.Empty<string>();
        foreach (var rawPartition in metadata.Partitions.Where(IsExpectedRawStructuralPartition))
        {
            Log?.Invoke(
                $"Smart Reader {source.Id}: partição estrutural {rawPartition.Number} ({rawPartition.Type}) " +
                $"preservada integralmente; isso não ativa fallback RAW no restante do disco.");
        }
        foreach (var line in smartFallbackSummaries)
        {
            Log?.Invoke($"Smart Reader {source.Id}: {line}");
        }

        // Picks the progress label. For example, Smart with no fallbacks on a 500 GB source with
        // 120 GB of extents reads "120.0 GB reais, economia de 380.0 GB". Any fallback shows only
        // the first reason, and raw mode shows a fixed label.
        var progressStage = options.Mode == LorvimexCopyMode.Smart
            ? smartFallbackSummaries.Length == 0
                ? $"Backup inteligente ativo — {FormatBytes(totalBytes)} reais, economia de {FormatBytes(source.Length - totalBytes)}"
                : $"Fallback RAW — {smartFallbackSummaries[0]}"
            : "Backup RAW";

        try
        {
            // FileShare.Read lets the hash pass below open the same file for reading while this
            // stream still holds it; the buffer size matches the chunk size.
            await using (var archive = new FileStream(
                             partialPath,
                             FileMode.CreateNew,
                             FileAccess.ReadWrite,
                             FileShare.Read,
                             options.ChunkSizeBytes,
                             FileOptions.SequentialScan | FileOptions.Asynchronous))
            {
                // Write the header slot first; the final header is written once the offsets are known.
                await archive.WriteAsync(new byte[512], operation.Token);

                // Equals 512 here because only the header placeholder precedes it; the header
                // written later records this offset.
                var metadataOffset = archive.Position;
                await archive.WriteAsync(metadataPayload, operation.Token);

                // The source stays open until the end of this block, after every pipeline task has
                // been awaited.
                using var sourceDevice = LorvimexRandomAccessDevice.OpenRead(source, options.UseDirectIo);
                // The reader walks the metadata extents, pushes chunks into readChannel, updates
                // bytesRead and bad-chunk counts through the callbacks, and supplies the content
                // SHA-256 through contentHashSource.
                var readerTask = Task.Run(() => ReadMapAsync(
                    sourceDevice,
                    source,
                    options,
                    operation,
                    metadata,
                    readChannel.Writer,
                    contentHashSource,
                    () => bytesRead,
                    value => bytesRead = value,
                    delegate { badChunks++; }), operation.Token);

                // Each compression worker reads from the shared read channel and writes to the
                // shared packed channel, which is why Bounded allows multiple readers and writers.
                var workerCount = options.CompressionWorkers;
                var compressionWorkers = Enumerable.Range(0, workerCount)
                    .Select(_ => Task.Run(() => CompressionWorkerAsync(
                        readChannel.Reader,
                        packedChannel.Writer,
                        options,
                        operation,
                        source)))
                    .ToArray();

                // The single writer appends packed payloads to the archive, adds index entries,
                // and reports progress against totalBytes.
                var writerTask = Task.Run(() => WriterAsync(
                    packedChannel.Reader,
                    archive,
                    options,
                    operation,
                    source,
                    stopwatch,
                    index,
                    totalBytes,
                    progressStage,
                    () => bytesStored,
                    value => bytesStored = value), operation.Token);

                // Completes the packed channel only after every compression worker has finished,
                // so the writer does not see the end of the stream while chunks are still being
                // compressed.
                var packedCompletionTask = Task.Run(() => CompletePackedAfterWorkersAsync(compressionWorkers, packedChannel.Writer), operation.Token);

                await Task.WhenAll(readerTask, writerTask, packedCompletionTask);
                // Awaited after the pipeline so the hash covers everything the reader produced.
                var contentSha256 = await contentHashSource.Task;

                // The index starts immediately after the last chunk payload, at the current end of
                // the stream.
                var indexOffset = archive.Position;
                var indexPayload = BrdxFormat.SerializeIndex(index);
                await archive.WriteAsync(indexPayload, operation.Token);

                // Flags are derived from the options: compression "None" clears CompressedChunks,
                // and Smart mode adds SmartUsedSpace.
                var flags = (options.Compression == LorvimexCompressionAlgorithm.None ? BrdxFileFlags.None : BrdxFileFlags.CompressedChunks)
                            | (options.Mode == LorvimexCopyMode.Smart ? BrdxFileFlags.SmartUsedSpace : BrdxFileFlags.None);

                var header = new BrdxHeader
                {
                    Flags = flags,
                    Compression = options.Compression,
                    HashAlgorithm = LorvimexHashAlgorithm.Crc32C,
                    SourceLength = source.Length,
                    PhysicalSectorSize = source.PhysicalSectorSize,
                    LogicalSectorSize = source.LogicalSectorSize,
                    ImageId = imageId,
                    CreatedUnixSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    MetadataOffset = metadataOffset,
                    MetadataLength = metadataPayload.Length,
                    IndexOffset = indexOffset,
                    IndexLength = indexPayload.Length,
                    ChunkCount = index.Count,
                    ChunkSize = options.ChunkSizeBytes,
                    ContentSha256 = contentSha256
                };

                // Seeks back and overwrites the placeholder now that the metadata and index
                // offsets, lengths and chunk count are known.
                archive.Position = 0;
                await archive.WriteAsync(BrdxFormat.CreateHeader(header), operation.Token);
                await archive.FlushAsync(operation.Token);

                // Capture the actual payload stream length before writing the footer.
                var payloadStreamLength = archive.Length;

                // This descriptor describes the partial file by its payload length and is used
                // only for progress reporting while the payload is hashed.
                var backupDevice = LorvimexDeviceDescriptor.File(partialPath, payloadStreamLength);
                var finalizationStopwatch = Stopwatch.StartNew();
                ReportProgress(operation, backupDevice, "Finalizando imagem", 0, payloadStreamLength, finalizationStopwatch);

                byte[] payloadHash;
                // With verification on, the payload is validated against the header and index, and
                // the same pass yields the payload hash used in the footer; otherwise the payload
                // prefix is hashed directly.
                if (options.VerifyAfterCompletion)
                {
                    operation.MarkVerifying();
                    var validation = await ValidateImagePayloadAndHashPrefixAsync(
                        operation,
                        partialPath,
                        header,
                        index,
                        payloadStreamLength,
                        "Verificando e finalizando imagem");
                    payloadHash = validation.Item1;
                }
                else
                {
                    payloadHash = await HashPrefixWithProgressAsync(
                        operation,
                        backupDevice,
                        partialPath,
                        payloadStreamLength,
                        "Finalizando imagem",
                        finalizationStopwatch,
                        0,
                        payloadStreamLength);
                }

                // Footer: payload length and payload hash, written before the rename.
                archive.Position = archive.Length;
                await archive.WriteAsync(BrdxFormat.CreateFooter(payloadStreamLength, payloadHash), operation.Token);
                await archive.FlushAsync(operation.Token);
                // Forces the data to stable storage before the rename, so a completed .brdx name
                // never points to unflushed content.
                archive.Flush(flushToDisk: true);
            }
        }
        catch
        {
            // Runs on any failure, cancellation included, so an interrupted backup leaves no
            // partial file behind.
            TryDelete(partialPath);
            throw;
        }

        // Overwrite replaces an existing image at the destination path.
        File.Move(partialPath, destinationFullPath, overwrite: true);

        var verified = options.VerifyAfterCompletion;

        stopwatch.Stop();
        // Reads the hash back from the renamed file's header instead of reusing the in-memory
        // value, so the result reflects what was written.
        var archiveContentHash = await ReadContentHashAsync(destinationFullPath);
        return new LorvimexOperationResult
        {
            OperationId = operation.Id,
            OperationType = LorvimexOperationType.Backup,
            State = LorvimexOperationState.Completed,
            BytesProcessed = bytesRead,
            StoredBytes = new FileInfo(destinationFullPath).Length,
            Duration = stopwatch.Elapsed,
            AverageMegabytesPerSecond = ToMbps(bytesRead, stopwatch.Elapsed),
            OutputPath = destinationFullPath,
            ContentSha256 = Convert.ToHexString(archiveContentHash),
            BadSectorChunks = badChunks,
            Verified = verified
        };
    }
}
