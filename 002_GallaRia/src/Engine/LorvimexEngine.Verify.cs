/*
 * Verifies a stored image by timing the core check and building a completed result with byte
 * counts, throughput, full path and content hash; it also declares the compact clone kinds.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;

namespace GallaRia.Engine;

public sealed partial class LorvimexEngine
{
    public async Task<LorvimexOperationResult> VerifyImageAsync(LorvimexOperation operation, string brdxPath)
    {
        var stopwatch = Stopwatch.StartNew();
        // Any exception from the core check propagates before a result exists, so Verified is set
        // only after it returns.
        long verifiedBytes = await VerifyImageCoreAsync(operation, brdxPath);
        stopwatch.Stop();

        var result = new LorvimexOperationResult
        {
            OperationId = operation.Id,
            OperationType = LorvimexOperationType.Verify,
            State = LorvimexOperationState.Completed,
            BytesProcessed = verifiedBytes,
            StoredBytes = new FileInfo(brdxPath).Length,
            Duration = stopwatch.Elapsed,
            AverageMegabytesPerSecond = ToMbps(verifiedBytes, stopwatch.Elapsed),
            OutputPath = Path.GetFullPath(brdxPath),
        };
        // The hash is read after the stopwatch stops, so its cost is left out of Duration and
        // throughput.
        return result with
        {
            ContentSha256 = Convert.ToHexString(await ReadContentHashAsync(brdxPath)),
            Verified = true
        };
    }

    private enum CompactCloneKind
    {
        None,
        Fat32,
        PreparedNtfs,
        PreparedGptNtfs,
    }
}
