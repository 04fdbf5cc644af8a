/*
 * Restores a BRDX image file onto a device descriptor. The header, optional metadata and index are
 * read from the image first, and they decide whether a smaller or differently sized target is
 * acceptable and which compact layout applies. After Windows prepares the disk for raw writing,
 * three stages run concurrently: one reader task, a pool of decompression workers and one writer,
 * linked by two bounded channels. GPT layout, verification, FAT32 layout and the final disk-state
 * change then run strictly in that order. Any failure is captured, the disk is cleaned up
 * according to whether raw bytes were written, and the original exception is rethrown.
 */
using System.Buffers;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;

namespace GallaRia.Engine;

public sealed partial class LorvimexEngine
{
    /// <summary>
    /// Every exception inside the main try is captured rather than propagated, so the disk-state
    /// cleanup below always runs before the failure reaches the caller.
    /// </summary>
    [SuppressMessage("Reliability", "CA1031:Do not catch general exception types", Justification = "Restore segue uma política explícita de falha de todo o pipeline e limpeza do destino inseguro.")]
    public async Task<LorvimexOperationResult> RestoreAsync(
        string brdxPath,
        LorvimexDeviceDescriptor destination,
        LorvimexRestoreOptions options,
        LorvimexOperation operation)
    {
        // Options are validated before the image or the disk is touched, so invalid input fails
        // with no side effects.
        ValidateOptions(options, destination);
        // Resolved once to an absolute path, because the reader task reopens this same string
        // later.
        string sourcePath = Path.GetFullPath(brdxPath);
        if (!File.Exists(sourcePath))
        {
            throw new FileNotFoundException("Imagem BRDX não encontrada.", sourcePath);
        }

        BrdxHeader header;
        BrdxMetadata? metadata = null;
        IReadOnlyList<BrdxIndexEntry> index;
        // This handle is used only for header, metadata and index, and it is closed before the
        // pipeline starts.
        await using (var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read,
                         options.ChunkSizeBytes, FileOptions.RandomAccess | FileOptions.Asynchronous))
        {
            header = BrdxFormat.ReadHeader(source);
            // Metadata exists only for Smart images; if it is missing or unreadable, metadata
            // stays null, which disables zero-run skipping, smaller targets and compact layouts.
            if (header.Flags.HasFlag(BrdxFileFlags.Smart))
            {
                try
                {
                    // The checked cast throws OverflowException when MetadataLength exceeds int
                    // range, and the filter below catches it.
                    byte[] metadataBuffer = new byte[checked((int)header.MetadataLength)];
                    source.Position = header.MetadataOffset;
                    await source.ReadExactlyAsync(metadataBuffer, operation.Token);
                    metadata = BrdxFormat.DeserializeMetadata(metadataBuffer);
                }
                catch (Exception exception)
                    when (exception is IOException or JsonException or ArgumentException or OverflowException)
                {
                    Log?.Invoke(
                        $"Restore inteligente sem pular vazios: metadata BRDX não pôde ser lida ({exception.Message}).");
                }
            }

            index = BrdxFormat.ReadIndex(source, header);
        }

        // Stays None for a same-size target or for a larger target without canonical GPT metadata.
        CompactCloneKind compactKind = CompactCloneKind.None;
        // A smaller target is accepted only when the option allows it and metadata was read.
        if (destination.Length < header.SourceLength)
        {
            if (!options.AllowSmallerSmartTarget || metadata is null)
            {
                throw new InvalidOperationException(
                    $"Destino menor que a imagem: {destination.Length} < {header.SourceLength} bytes.");
            }

            // The returned kind matters later: Fat32 triggers a layout rewrite after verification.
            compactKind = ValidateCompactClone(metadata, destination.Length);
            // Example: with a 8,000,000,000-byte target, a block at offset 7,999,000,000 of length
            // 2,000,000 ends at 8,001,000,000 and causes a refusal.
            var unusableBlock = index.FirstOrDefault(entry =>
                entry.SourceOffset + entry.SourceLength > destination.Length);
            if (unusableBlock is not null)
            {
                throw new InvalidOperationException(
                    $"Um bloco da imagem cruza o fim do destino no offset {unusableBlock.SourceOffset:N0}; " +
                    "restauração compacta recusada.");
            }

            index = [.. index.Where(entry =>
                entry.SourceOffset + entry.SourceLength <= destination.Length)];
            Log?.Invoke(
                $"Restore direto compacto: imagem={header.SourceLength} bytes; destino={destination.Length} bytes; " +
                $"layout={compactKind}; staging VHDX dispensado.");
        }
        else if (destination.Length != header.SourceLength &&
                 metadata?.CanonicalCompactLayout == true &&
                 metadata.PartitionStyle.Equals("GPT", StringComparison.OrdinalIgnoreCase))
        {
            compactKind = ValidateCompactClone(metadata, destination.Length);
            Log?.Invoke(
                $"Restore canônico GPT: imagem={header.SourceLength} bytes; destino={destination.Length} bytes; " +
                "GPT será reconstruída no tamanho real; staging VHDX dispensado.");
        }

        var stopwatch = Stopwatch.StartNew();
        // An empty list when there is no metadata, so later code never checks for null.
        IReadOnlyList<LorvimexExtent> freeZeroExtents = metadata?.ZeroExtents ?? [];
        // Skipping needs all three conditions: the option, the Smart flag and at least one
        // recorded zero extent.
        bool skipFreeZeroRuns = options.SkipZeroRunsOnRestore &&
                             header.Flags.HasFlag(BrdxFileFlags.Smart) &&
                             freeZeroExtents.Count > 0;
        // Entries with a packed length of zero or less add nothing to the progress total.
        long packedTotal = index
            .Where(static entry => entry.PackedLength > 0)
            .Sum(static entry => entry.PackedLength);
        bool isGpt = metadata?.PartitionStyle.Equals("GPT", StringComparison.OrdinalIgnoreCase) == true;
        // For GPT, entries without packed data and entries that IsMutableGptLayoutEntry matches
        // are left out of the verification set, because ApplyCompactGptLayoutAsync rewrites the
        // layout before verification runs.
        IReadOnlyList<BrdxIndexEntry> dataIndex = isGpt
            ? [.. index.Where(entry => entry.PackedLength > 0 && !IsMutableGptLayoutEntry(entry, header.SourceLength))]
            : index;
        // Progress covers both phases. Example: 3 GB packed plus 10 GB verified gives a 13 GB
        // total, and Math.Max keeps the total at least 1 for an empty index.
        long verificationTotal = options.VerifyAfterCompletion
            ? dataIndex.Where(entry => entry.PackedLength > 0).Sum(static entry => entry.PlainLength)
            : 0L;
        // The checked sum throws instead of wrapping to a negative total.
        long progressTotalBytes = Math.Max(1L, checked(packedTotal + verificationTotal));
        ReportProgress(operation, destination, "Preparando restauração BRDX",
            0L, progressTotalBytes, stopwatch);
        // Bounded to PipelineDepth, so a slow writer blocks the workers and the workers block the
        // reader, which limits memory use.
        var packedChannel = Channel.CreateBounded<PackedChunk>(Bounded(options.PipelineDepth));
        var plainChannel = Channel.CreateBounded<RestoredChunk>(Bounded(options.PipelineDepth));
        // Written by the writer through Interlocked; processed and rawWriteStarted decide which
        // cleanup the failure path performs.
        long processed = 0;
        long preparedForRestore = 0;
        int rawWriteStarted = 0;
        ReportProgress(operation, destination, "Abrindo destino para restauração", 0L, progressTotalBytes, stopwatch);
        // Runs outside the try because both the success and the failure path need the preparation
        // result.
        WindowsPhysicalDiskPreparation preparation = await WindowsPhysicalDiskPreparer
            .PrepareForRawWriteAsync(
                destination,
                static message => LorvimexEventLog.Warning(LorvimexEventLogIds.WindowsDiskPreparationWorkaround, message),
                operation.Token);
        // If the disk was renumbered, the descriptor is rebuilt, and every later open and state
        // call uses the confirmed number.
        if (preparation.IsActive && preparation.DiskNumber != WindowsPhysicalDiskPreparer.GetPhysicalDiskNumber(destination))
        {
            Log?.Invoke($"{destination.Id} foi reenumerado como PhysicalDrive{preparation.DiskNumber}; " +
                        "usando a identidade física confirmada.");
            destination = destination.WithPhysicalDiskNumber(preparation.DiskNumber);
        }

        LorvimexRandomAccessDevice? target = null;
        Exception? pipelineFailure = null;
        LorvimexOperationResult? result = null;
        try
        {
            // Opened inside the try, so an open failure still reaches the cleanup with
            // rawWriteStarted at 0.
            target = LorvimexRandomAccessDevice.OpenWrite(destination, options);
            long gptLayoutLength = destination.Length;
            if (isGpt)
            {
                // A non-positive result counts as unknown and falls back to the reported length.
                gptLayoutLength = await ResolveAccessibleGptLengthAsync(
                    operation,
                    target,
                    destination.Length);
                if (gptLayoutLength <= 0)
                    gptLayoutLength = destination.Length;
                if (gptLayoutLength < destination.Length)
                {
                    // When less of the disk is accessible, blocks ending beyond the accessible
                    // length are dropped from both progress totals.
                    packedTotal = index
                        .Where(entry => entry.PackedLength > 0 && entry.SourceOffset + entry.SourceLength <= gptLayoutLength)
                        .Sum(static entry => entry.PackedLength);
                    verificationTotal = options.VerifyAfterCompletion
                        ? dataIndex.Where(entry => entry.SourceOffset + entry.SourceLength <= gptLayoutLength)
                            .Sum(static entry => entry.PlainLength)
                        : 0L;
                    progressTotalBytes = Math.Max(1L, checked(packedTotal + verificationTotal));
                }
            }

            ReportProgress(operation, destination, "Lendo imagem BRDX", 0L, progressTotalBytes, stopwatch);

            // Copied to a local because target is set to null after the pipeline, and a lambda
            // that captured target would see that change.
            LorvimexRandomAccessDevice raw = target;
            Task reader = Task.Run(
            () => ReadPackedAsync(sourcePath, options, index, options.CompressionWorkers, packedChannel.Writer, operation.Token),
            operation.Token);
            // One decompression task per CompressionWorkers, all sharing the same input and output
            // channels.
            Task[] workers = Enumerable.Range(0, options.CompressionWorkers)
                .Select(_ => Task.Run(
                    () => DecompressWorkerAsync(header, packedChannel.Reader, plainChannel.Writer, operation),
                    operation.Token))
                .ToArray();
            Task writer = Task.Run(
                () => WriteRestoredAsync(
                    raw,
                    destination,
                    plainChannel.Reader,
                    header,
                    index,
                    freeZeroExtents,
                    skipFreeZeroRuns,
                    gptLayoutLength,
                    options,
                    operation,
                    stopwatch,
                    total => Interlocked.Exchange(ref processed, total),
                    Interlocked.Exchange(ref preparedForRestore, 1),
                    () => Interlocked.Exchange(ref rawWriteStarted, 1),
                    progressTotalBytes,
                    packedTotal),
                operation.Token);

            // Waits for every stage; a fault in any of them surfaces here and goes to the catch
            // below.
            await Task.WhenAll(reader, writer, Task.WhenAll(workers));
            // The pipeline handle is closed before the device is reopened for layout and
            // verification.
            target.Dispose();
            target = null;
            if (isGpt)
            {
                // A fresh handle is used, and the GPT is written to fit gptLayoutLength rather
                // than the image size.
                using var finalLayout = LorvimexRandomAccessDevice.OpenWrite(destination, options);
                await ApplyCompactGptLayoutAsync(
                    operation,
                    finalLayout,
                    metadata,
                    gptLayoutLength,
                    options.UseUsbBusScheduler);
                await finalLayout.FlushAsync(operation.Token);
            }

            // Stays false when verification is not requested.
            bool verified = false;
            if (options.VerifyAfterCompletion)
            {
                operation.MarkVerifying();
                // Smart images are checked block by block against dataIndex; other images hash
                // every index range and compare it with the header hash.
                if (header.Flags.HasFlag(BrdxFileFlags.Smart))
                {
                    await VerifyRestoredChunksAsync(
                        operation,
                        destination,
                        dataIndex,
                        freeZeroExtents,
                        skipFreeZeroRuns,
                        options.UseDirectIo,
                        packedTotal,
                        progressTotalBytes,
                        stopwatch);
                }
                else
                {
                    byte[] restoredHash = await HashDeviceRangesAsync(
                        operation,
                        destination,
                        index.Select(static entry => new LorvimexExtent(entry.SourceOffset, entry.SourceLength)),
                        options.UseDirectIo,
                        "Verificando disco restaurado (teste final)",
                        packedTotal,
                        progressTotalBytes,
                        stopwatch);
                    // A length mismatch also compares unequal, so a truncated hash fails the
                    // check.
                    if (!CryptographicOperations.FixedTimeEquals(restoredHash, header.ContentSha256))
                    {
                        throw new BrdxIntegrityException("Verificação pós-restore falhou.");
                    }
                }

                verified = true;
            }

            // Runs after verification, so verification sees the image bytes before this layout
            // rewrite.
            if (compactKind == CompactCloneKind.Fat32)
            {
                using var fat32Layout = LorvimexRandomAccessDevice.OpenWrite(destination, options);
                await ApplyCompactFat32LayoutAsync(
                    operation,
                    fat32Layout,
                    metadata,
                    destination.Length,
                    options.UseUsbBusScheduler);
                await fat32Layout.FlushAsync(operation.Token);
            }

            try
            {
                // CancellationToken.None lets the final disk-state change finish even if the
                // operation was canceled after the data was written.
                await WindowsPhysicalDiskPreparer.CompleteSuccessfulRawWriteAsync(
                    preparation,
                    destination,
                    options.KeepPhysicalTargetOfflineAfterSuccess,
                    static message => LorvimexEventLog.Warning(LorvimexEventLogIds.WindowsDiskPreparationWorkaround, message),
                    CancellationToken.None);
            }
            catch (Exception exception) when (exception is IOException or InvalidOperationException)
            {
                // The data is already written, so this failure is only logged and the restore is
                // still reported as completed.
                Log?.Invoke(
                    $"Restauração de {destination.Id} concluída; o Windows/WinPE não confirmou " +
                    $"a mudança final de estado do disco: {exception.Message}");
            }

            // The layout is refreshed only when the disk is meant to come back online.
            if (!options.KeepPhysicalTargetOfflineAfterSuccess)
            {
                await WindowsDiskLayoutRefresher.RefreshAsync(
                    destination,
                    static message => LorvimexEventLog.Warning(
                        LorvimexEventLogIds.WindowsDiskLayoutRefreshIncomplete,
                        message),
                    CancellationToken.None);
            }

            stopwatch.Stop();
            // BytesProcessed and StoredBytes both take the last total that the writer reported.
            result = new LorvimexOperationResult
            {
                OperationId = operation.Id,
                OperationType = LorvimexOperationType.Restore,
                State = LorvimexOperationState.Completed,
                BytesProcessed = processed,
                StoredBytes = processed,
                Duration = stopwatch.Elapsed,
                AverageMegabytesPerSecond = ToMbps(processed, stopwatch.Elapsed),
                OutputPath = destination.Path,
                ContentSha256 = Convert.ToHexString(header.ContentSha256),
                Verified = verified
            };
        }
        catch (Exception exception)
        {
            // The exception is kept so that cleanup can run before it is rethrown.
            pipelineFailure = exception;
        }

        if (pipelineFailure is not null)
        {
            // Non-null only if the failure happened before the pipeline handle was closed.
            target?.Dispose();

            // GUARDA: esta limpeza só executa quando nenhum byte cru do BRDX foi gravado no destino.
            if (Volatile.Read(ref rawWriteStarted) == 0 && Volatile.Read(ref processed) == 0)
            {
                // With nothing written, the disk can be returned to the state it had before
                // preparation.
                await WindowsPhysicalDiskPreparer
                    .RestoreOriginalStateAfterOpenFailureAsync(
                        preparation,
                        destination,
                        message => Log?.Invoke(message),
                        CancellationToken.None);
            }
            else
            {
                // Raw bytes may already be on the disk, so it is not restored and the state it was
                // left in is only logged.
                WindowsPhysicalDiskPreparer.LogLeftOfflineAfterFailure(
                    preparation, // `preparation.DiskNumber` ainda é o número corrente; só `destination` recebe atualização pós-reenumeração
                    destination,
                    message => Log?.Invoke(message));
            }

            // Rethrows with the original stack trace intact.
            ExceptionDispatchInfo.Capture(pipelineFailure).Throw();
        }

        // Non-null here, because every failure path rethrows above.
        return result!;
    }
}
