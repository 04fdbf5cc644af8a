/*
 * Runs backup, restore, clone and verify jobs for disk images in the BRDX format as background
 * operations, and builds Smart Reader analysis maps. Each Start method creates a
 * LorvimexOperation, starts the work on the thread pool and returns at once; RunOperationAsync
 * limits how many jobs run at the same time and turns the outcome into a result. To verify an
 * image, the code reads the header, the index and the 64-byte footer. It then scans every byte
 * before the footer in one ordered pass, checking each chunk's CRC and building the SHA-256 of the
 * whole file. Reads from devices go through ReadWithRetryAsync, which retries failed reads and
 * reports transfer timing to the shared bus scheduler.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using ZstdSharp;

namespace GallaRia.Engine;

public sealed partial class LorvimexEngine
{
    /// <summary>
    /// The bus scheduler is shared by every operation this engine runs, and each timed read reports
    /// its transfer to it.
    /// </summary>
    private readonly LorvimexBusScheduler scheduler;
    /// <summary>
    /// Allows at most four operations to run at the same time; any further operation waits in
    /// RunOperationAsync until a slot is released.
    /// </summary>
    private readonly SemaphoreSlim operationSlots = new(4, 4);

    public LorvimexEngine(LorvimexBusScheduler? scheduler = null)
    {
        this.scheduler = scheduler ?? new LorvimexBusScheduler();
        // The lambda reads the engine's Log each time a message arrives, so handlers added after
        // construction still get scheduler messages. If a scheduler is shared, each engine that
        // uses it adds its own handler.
        this.scheduler.Log += message => Log?.Invoke(message);
    }

    public event Action<string>? Log;

    /// <summary>
    /// Builds the same reliable Smart Reader map used before a BRDX backup,
    /// without reading or writing a test image. The app uses this map to show
    /// useful capacity (for example, 331/500 GiB instead of the raw 500 GiB)
    /// and to explain whether any partition fell back to exact raw copy.
    /// </summary>
    public Task<BrdxMetadata> AnalyzeAsync(
        LorvimexDeviceDescriptor sourceDisk,
        LorvimexCopyMode mode = LorvimexCopyMode.Smart,
        CancellationToken cancellationToken = default) =>
        SmartExtentPlanner.BuildMetadataAsync(
            sourceDisk,
            mode,
            "Análise do Smart Reader",
            cancellationToken);

    /// <summary>
    /// Same analysis as the overload above, but passes a caller-chosen coalescingThresholdBytes
    /// through to the planner.
    /// </summary>
    public Task<BrdxMetadata> AnalyzeAsync(
        LorvimexDeviceDescriptor sourceDisk,
        LorvimexCopyMode mode,
        long coalescingThresholdBytes,
        CancellationToken cancellationToken = default) =>
        SmartExtentPlanner.BuildMetadataAsync(
            sourceDisk,
            mode,
            "Análise do Smart Reader",
            coalescingThresholdBytes,
            cancellationToken);

    public LorvimexOperation StartBackup(
        LorvimexDeviceDescriptor sourceDisk,
        string destinationPath,
        LorvimexBackupOptions? options = null)
    {
        var effectiveOptions = options ?? new LorvimexBackupOptions();
        // A backup is tracked by the source disk's Id, while restore and clone use the destination
        // disk's Id.
        var operation = NewOperation(LorvimexOperationType.Backup, sourceDisk.Id);
        // Completion is set before the operation is returned, so callers can await it right away.
        // Task.Run keeps the caller's thread from running any synchronous work before the first
        // await.
        operation.Completion = Task.Run(
            () => RunOperationAsync(
                operation,
                () => CreateBackupAsync(effectiveOptions, operation, sourceDisk, destinationPath)));
        return operation;
    }

    public LorvimexOperation StartRestore(
        string brdxPath,
        LorvimexDeviceDescriptor destinationDisk,
        LorvimexRestoreOptions? options = null)
    {
        var effectiveOptions = options ?? new LorvimexRestoreOptions();
        var operation = NewOperation(LorvimexOperationType.Restore, destinationDisk.Id);
        operation.Completion = Task.Run(
            () => RunOperationAsync(
                operation,
                () => RestoreAsync(brdxPath, destinationDisk, effectiveOptions, operation)));
        return operation;
    }

    public LorvimexOperation StartClone(
        LorvimexDeviceDescriptor sourceDisk,
        LorvimexDeviceDescriptor destinationDisk,
        LorvimexCloneOptions? options = null)
    {
        // When no options are given, a clone uses no compression, unlike the other defaults.
        var effectiveOptions = options ?? new LorvimexCloneOptions { Compression = LorvimexCompressionAlgorithm.None };
        var operation = NewOperation(LorvimexOperationType.Clone, destinationDisk.Id);
        operation.Completion = Task.Run(
            () => RunOperationAsync(
                operation,
                () => CloneAsync(operation, sourceDisk, destinationDisk, effectiveOptions)));
        return operation;
    }

    public LorvimexOperation StartVerify(string brdxPath)
    {
        // A verify has no disk, so the image's file name serves as the operation's DiskId.
        var operation = NewOperation(LorvimexOperationType.Verify, Path.GetFileName(brdxPath));
        operation.Completion = Task.Run(
            () => RunOperationAsync(operation, () => VerifyImageAsync(operation, brdxPath)));
        return operation;
    }

    private LorvimexOperation NewOperation(LorvimexOperationType type, string diskId) =>
        new(Guid.NewGuid(), type, diskId);

    /// <summary>
    /// Gets a concurrency slot, runs the job and records the result on the operation. Cancellation
    /// returns a Cancelled result normally, but any other failure records an error and a Failed
    /// result and then rethrows, so the operation's Completion task faults.
    /// </summary>
    private async Task<LorvimexOperationResult> RunOperationAsync(
        LorvimexOperation operation,
        Func<Task<LorvimexOperationResult>> execute)
    {
        var slotAcquired = false;
        try
        {
            // If the operation is cancelled while it waits here, no slot was taken, and
            // slotAcquired stays false so the finally block does not release one.
            await operationSlots.WaitAsync(operation.Token);
            slotAcquired = true;
            operation.MarkRunning();
            var result = await execute();
            operation.Finish(result);
            return result;
        }
        catch (OperationCanceledException) when (operation.Token.IsCancellationRequested)
        {
            var result = new LorvimexOperationResult
            {
                OperationId = operation.Id,
                OperationType = operation.Type,
                State = LorvimexOperationState.Cancelled
            };
            operation.Finish(result);
            return result;
        }
        catch (Exception exception)
        {
            operation.ReportError(new LorvimexEngineError
            {
                OperationId = operation.Id,
                DiskId = operation.DiskId,
                Message = exception.Message
            });
            var result = new LorvimexOperationResult
            {
                OperationId = operation.Id,
                OperationType = operation.Type,
                State = LorvimexOperationState.Failed
            };
            operation.Finish(result);
            throw;
        }
        finally
        {
            if (slotAcquired)
                operationSlots.Release();
        }
    }

    /// <summary>
    /// Returns the number of payload bytes the validation pass reports as verified. It throws
    /// BrdxIntegrityException when the footer is missing or malformed, when a chunk fails its
    /// checks, or when the whole-file hash does not match.
    /// </summary>
    private async Task<long> VerifyImageCoreAsync(LorvimexOperation operation, string brdxPath)
    {
        var path = Path.GetFullPath(brdxPath);
        BrdxHeader header;
        IReadOnlyList<BrdxIndexEntry> index;
        long fileBytesToVerify;
        byte[] expectedFileHash;
        // This first handle is used only for the header, the index and the footer. It is closed
        // before the payload scan, which opens its own stream.
        await using (var archive = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            8 * 1024 * 1024,
            FileOptions.Asynchronous | FileOptions.RandomAccess))
        {
            header = BrdxFormat.ReadHeader(archive);
            index = BrdxFormat.ReadIndex(archive, header);
            // The length check comes after the header and index are read. A file shorter than 64
            // bytes cannot hold the footer.
            if (archive.Length < 64)
                throw new BrdxIntegrityException("Footer BRDX ausente.");

            var footer = new byte[64];
            archive.Position = archive.Length - 64;
            await archive.ReadExactlyAsync(footer, operation.Token);
            // Footer layout as read here: an 8-byte magic at offset 0 and the expected SHA-256 of
            // the file at offsets 32 to 63. Bytes 8 to 31 are not checked.
            if (!footer.AsSpan(0, 8).SequenceEqual(BrdxFormat.FooterMagic))
                throw new BrdxIntegrityException("Magic do footer BRDX inválido.");

            // The footer is not part of the hash. For a 10,000-byte file, bytes 0 to 9,935 are
            // hashed and compared with footer bytes 32 to 63.
            fileBytesToVerify = archive.Length - 64;
            expectedFileHash = footer.AsSpan(32, 32).ToArray();
        }

        var (actualFileHash, verifiedBytes) = await ValidateImagePayloadAndHashPrefixAsync(
            operation,
            path,
            header,
            index,
            fileBytesToVerify,
            "Verificando imagem");
        // FixedTimeEquals compares all 32 bytes no matter where the first difference is.
        if (!CryptographicOperations.FixedTimeEquals(expectedFileHash, actualFileHash))
            throw new BrdxIntegrityException("SHA-256 global do arquivo BRDX não confere.");
        return verifiedBytes;
    }

    /// <summary>
    /// Reads the image prefix once, in order, and returns the SHA-256 of every byte in it together
    /// with the verified byte count. Smart images take a separate batched path; the rest of this
    /// method also checks the SHA-256 of the decoded content against header.ContentSha256.
    /// </summary>
    private async Task<(byte[] FileHash, long VerifiedBytes)> ValidateImagePayloadAndHashPrefixAsync(
        LorvimexOperation operation,
        string path,
        BrdxHeader header,
        IReadOnlyList<BrdxIndexEntry> index,
        long fileBytesToVerify,
        string stage)
    {
        if ((header.Flags & BrdxFileFlags.Smart) != 0)
            return await ValidateSmartImagePayloadAndHashPrefixAsync(
                operation,
                path,
                index,
                fileBytesToVerify,
                stage);

        await using var archive = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite,
            8 * 1024 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        var stopwatch = Stopwatch.StartNew();
        var progressDevice = LorvimexDeviceDescriptor.File(path, fileBytesToVerify);
        // Because smart images return earlier, this flag is true whenever this code runs.
        bool verifyFullContentHash = (header.Flags & BrdxFileFlags.Smart) == 0;
        var totalWork = Math.Max(1, fileBytesToVerify);
        using var fileHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var contentHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var decompressor = new Decompressor();
        var zeroBuffer = new byte[8 * 1024 * 1024];
        var scanBuffer = new byte[4 * 1024 * 1024];
        var zeroCrcByLength = new Dictionary<int, uint>();
        long verifiedBytes = 0;
        var fileBytesScanned = 0L;
        archive.Position = 0;
        ReportProgress(operation, progressDevice, stage, 0, totalWork, stopwatch);
        // Verification can overlap with other readers of the same BRDX (clone,
        // restore, external inspection). FileShare.ReadWrite keeps that path
        // from failing due to a concurrent reader.
        async Task VerifyScanGapAsync(long count)
        {
            while (count > 0)
            {
                operation.Token.ThrowIfCancellationRequested();
                int toRead = (int)Math.Min(scanBuffer.Length, count);
                await archive.ReadExactlyAsync(scanBuffer.AsMemory(0, toRead), operation.Token);
                fileHash.AppendData(scanBuffer.AsSpan(0, toRead));
                fileBytesScanned += toRead; // full-file SHA covers metadata and gaps
                count -= toRead;
            }
        }

        // Chunks are visited in Sequence order and must sit at increasing file offsets, because
        // the stream only moves forward. If a chunk starts before the bytes already scanned, the
        // bounds check below rejects it.
        foreach (var entry in index.OrderBy(item => item.Sequence))
        {
            operation.Token.ThrowIfCancellationRequested();
            await operation.WaitIfPausedAsync();
            // The limit is checked as StoredLength > size − offset, not offset + StoredLength >
            // size, so very large values cannot overflow. For example, with 1,000 bytes to verify,
            // offset 900 and StoredLength 200, 200 > 100 throws.
            if (entry.PayloadOffset < fileBytesScanned ||
                entry.PayloadOffset > fileBytesToVerify ||
                entry.StoredLength > fileBytesToVerify - entry.PayloadOffset)
            {
                throw new BrdxIntegrityException(
                    $"Payload do chunk {entry.Sequence} está fora dos limites da imagem.");
            }

            // Bytes between the previous payload and this one, including the header and the index
            // before the first chunk, are read and added to the file hash. This keeps the file
            // hash covering every byte in order.
            await VerifyScanGapAsync(entry.PayloadOffset - fileBytesScanned);
            // A zero-run chunk reads no payload here. Its CRC is checked with GetZeroCrc for
            // OriginalLength; zeroBuffer and zeroCrcByLength are reused across chunks, and the
            // content hash gets OriginalLength zero bytes.
            if ((entry.Flags & BrdxChunkFlags.ZeroRun) != 0)
            {
                if (GetZeroCrc(entry.OriginalLength, zeroBuffer, zeroCrcByLength) != entry.Crc32C)
                    throw new BrdxIntegrityException(
                        $"CRC32C do chunk {entry.Sequence} não confere.");
                if (verifyFullContentHash)
                {
                    AppendZeros(contentHash, entry.OriginalLength, zeroBuffer);
                    verifiedBytes += entry.OriginalLength;
                }
                continue;
            }

            // Two buffers are needed: the stored bytes, which may be compressed, are added to the
            // file hash, and the decoded bytes are checked against the CRC and the content hash.
            var plain = new byte[entry.OriginalLength];
            var payload = new byte[entry.StoredLength];
            await archive.ReadExactlyAsync(payload, operation.Token);
            fileHash.AppendData(payload);
            fileBytesScanned += payload.Length;
            ReportProgress(
                operation,
                progressDevice,
                stage,
                fileBytesScanned,
                totalWork,
                stopwatch);

            if ((entry.Flags & BrdxChunkFlags.Compressed) != 0)
            {
                int written = decompressor.Unwrap(payload, plain);
                // The chunk must decode to exactly OriginalLength bytes; a shorter or longer
                // result counts as corruption.
                if (written != plain.Length)
                    throw new BrdxIntegrityException(
                        $"Chunk {entry.Sequence} possui tamanho inválido.");
            }
            else
            {
                payload.CopyTo(plain.AsSpan());
            }

            if (Crc32C.Compute(plain) != entry.Crc32C)
                throw new BrdxIntegrityException(
                    $"CRC32C do chunk {entry.Sequence} não confere.");
            if (verifyFullContentHash)
                contentHash.AppendData(plain);
            verifiedBytes += plain.Length;
        }

        // Hashes any bytes left between the last payload and the footer, so the file hash always
        // covers exactly fileBytesToVerify bytes.
        await VerifyScanGapAsync(fileBytesToVerify - fileBytesScanned);
        byte[] actualFileHash = fileHash.GetHashAndReset();
        if (verifyFullContentHash &&
            !CryptographicOperations.FixedTimeEquals(
                contentHash.GetHashAndReset(),
                header.ContentSha256))
        {
            throw new BrdxIntegrityException(
                "SHA-256 do conteúdo lógico BRDX não confere.");
        }

        return (actualFileHash, verifiedBytes);
    }

    /// <summary>
    /// The smart path does not hash the decoded content. It checks CRCs of zero runs inline and
    /// sends stored payloads in batches to ArchiveVerificationScan. Reading continues while at most
    /// one earlier batch is still being validated.
    /// </summary>
    private async Task<(byte[] FileHash, long VerifiedBytes)>
        ValidateSmartImagePayloadAndHashPrefixAsync(
            LorvimexOperation operation,
            string path,
            IReadOnlyList<BrdxIndexEntry> index,
            long fileBytesToVerify,
            string stage)
    {
        await using var archive = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite,
            8 * 1024 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        var stopwatch = Stopwatch.StartNew();
        var progressDevice = LorvimexDeviceDescriptor.File(path, fileBytesToVerify);
        var totalWork = Math.Max(1, fileBytesToVerify);
        using var fileHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var zeroBuffer = new byte[8 * 1024 * 1024];
        var scanBuffer = new byte[4 * 1024 * 1024];
        var zeroCrcByLength = new Dictionary<int, uint>();

        // Real source/destination verification is I/O-bound: one thread can
        // read while a bounded number of workers validate already queued
        // chunks.
        var workerCount = Math.Clamp(Environment.ProcessorCount / 2, 1, 4);
        Task<long> ValidateDecodedBatchAndHash((BrdxIndexEntry Entry, byte[] Payload)[] items) =>
            new ArchiveVerificationScan { operation = operation, workerCount = workerCount }.VerifyChunksAsync(items);
        // With 4 workers a batch holds 24 chunks. At most two batches are held in memory at once:
        // one being validated and one being filled.
        int batchCapacity = workerCount * 6;
        var batch = new List<(BrdxIndexEntry Entry, byte[] Payload)>(batchCapacity);
        Task<long>? pendingValidation = null;
        long verifiedBytes = 0;
        var fileBytesScanned = 0L;
        archive.Position = 0;
        ReportProgress(operation, progressDevice, stage, 0, totalWork, stopwatch);

        async Task VerifyScanGapAsync(long count)
        {
            while (count > 0)
            {
                operation.Token.ThrowIfCancellationRequested();
                // Unlike the non-smart scan, each gap read first awaits
                // WaitForForegroundActivityAsync.
                await WaitForForegroundActivityAsync(operation);
                int toRead = (int)Math.Min(scanBuffer.Length, count);
                await archive.ReadExactlyAsync(scanBuffer.AsMemory(0, toRead), operation.Token);
                fileHash.AppendData(scanBuffer.AsSpan(0, toRead));
                fileBytesScanned += toRead; // metadata gaps count in full-file hash/progress
                count -= toRead;
            }
        }

        foreach (var entry in index.OrderBy(item => item.Sequence))
        {
            operation.Token.ThrowIfCancellationRequested();
            await operation.WaitIfPausedAsync();
            if (entry.PayloadOffset < fileBytesScanned ||
                entry.PayloadOffset > fileBytesToVerify ||
                entry.StoredLength > fileBytesToVerify - entry.PayloadOffset)
            {
                throw new BrdxIntegrityException(
                    $"Payload do chunk {entry.Sequence} está fora dos limites da imagem.");
            }

            await VerifyScanGapAsync(entry.PayloadOffset - fileBytesScanned);
            if ((entry.Flags & BrdxChunkFlags.ZeroRun) != 0)
            {
                if (GetZeroCrc(entry.OriginalLength, zeroBuffer, zeroCrcByLength) != entry.Crc32C)
                    throw new BrdxIntegrityException(
                        $"CRC32C do chunk {entry.Sequence} não confere.");
                continue;
            }

            var payload = new byte[entry.StoredLength];
            await archive.ReadExactlyAsync(payload, operation.Token);
            fileHash.AppendData(payload);
            fileBytesScanned += payload.Length;
            ReportProgress(
                operation,
                progressDevice,
                stage,
                fileBytesScanned,
                totalWork,
                stopwatch);

            // The payload is hashed before it is queued, so the file hash keeps file order even
            // though validation runs in a separate task.
            batch.Add((entry, payload));
            if (batch.Count >= batchCapacity)
            {
                // The earlier batch must finish before a new one starts. This keeps only one
                // validation in flight and passes on its failure before more of the file is read.
                if (pendingValidation is not null)
                    verifiedBytes += await pendingValidation;
                pendingValidation = ValidateDecodedBatchAndHash(batch.ToArray());
                batch.Clear();
            }
        }

        // The trailing gap is hashed before the last batches are awaited. Then the pending batch
        // is awaited, and any partly filled batch is validated.
        await VerifyScanGapAsync(fileBytesToVerify - fileBytesScanned);
        if (pendingValidation is not null)
            verifiedBytes += await pendingValidation;
        if (batch.Count > 0)
            verifiedBytes += await ValidateDecodedBatchAndHash(batch.ToArray());

        // Sets progress to the full total, because the last gap and the last batches may finish
        // without another progress report.
        ReportProgress(
            operation,
            progressDevice,
            stage,
            totalWork,
            totalWork,
            stopwatch);
        return (fileHash.GetHashAndReset(), verifiedBytes);
    }

    /// <summary>
    /// Fills the buffer starting at the device offset, with ReadRetryCount + 1 attempts. It returns
    /// the number of bytes read and whether the data was replaced with zeros. Only IOException is
    /// retried; cancellation and other exceptions propagate at once.
    /// </summary>
    private async Task<(int Total, bool Zeroed)> ReadWithRetryAsync(
        LorvimexOperation operation,
        LorvimexRandomAccessDevice device,
        Memory<byte> buffer,
        long offset,
        LorvimexEngineOptions options)
    {
        Exception? lastError = null;
        for (var attempt = 1; attempt <= options.ReadRetryCount + 1; attempt++)
        {
            try
            {
                var total = 0;
                var timer = Stopwatch.StartNew();
                // The I/O lease is released before the transfer is reported, so the time measured
                // covers the reads and waiting for the lease.
                await using (await AcquireIoAsync(
                        device.Descriptor,
                        operation,
                        options.UseUsbBusScheduler))
                {
                    while (total < buffer.Length)
                    {
                        var read = await device.ReadAsync(
                            buffer[total..],
                            offset + total,
                            operation.Token);
                        // A zero-byte read ends the loop early. The shorter total is returned with
                        // Zeroed false, and the rest of the buffer is left unchanged.
                        if (read == 0)
                            break;
                        total += read;
                    }
                }
                timer.Stop();
                scheduler.ReportTransfer(
                    device.Descriptor.BusId,
                    device.Descriptor.Id,
                    total,
                    timer.Elapsed);
                return (total, false);
            }
            catch (IOException exception)
            {
                lastError = exception;
                operation.ReportError(new LorvimexEngineError
                {
                    OperationId = operation.Id,
                    DiskId = device.Descriptor.Id,
                    Offset = offset,
                    Attempt = attempt,
                    Message = exception.Message
                });
                // The delay grows with each attempt, and there is none after the last one. With
                // ReadRetryCount 3, there are four attempts with waits of 75, 150 and 225 ms
                // between them.
                if (attempt <= options.ReadRetryCount)
                    await Task.Delay(TimeSpan.FromMilliseconds(75 * attempt), operation.Token);
            }
        }

        if (!options.ContinueOnReadError)
            throw new IOException(
                $"Falha de leitura após {options.ReadRetryCount + 1} tentativas no offset {offset}.",
                lastError);

        // If ContinueOnReadError is set, the whole buffer is cleared and reported as read in full,
        // so the caller sees a full-length read with Zeroed true. An extra error entry marks this
        // with ContinuedWithZeros.
        buffer.Span.Clear();
        operation.ReportError(new LorvimexEngineError
        {
            OperationId = operation.Id,
            DiskId = device.Descriptor.Id,
            Offset = offset,
            Attempt = options.ReadRetryCount + 1,
            ContinuedWithZeros = true,
            Message = "Setor defeituoso preenchido com zeros após esgotar as tentativas."
        });
        return (buffer.Length, true);
    }
}
