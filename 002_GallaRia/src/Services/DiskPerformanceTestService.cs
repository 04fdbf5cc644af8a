/*
 * Measures a disk's sequential and 4 KB random throughput on a temporary file placed on a writable
 * volume of that disk. RunAsync drives the run. PrepareWritableVolumeAsync runs a PowerShell
 * script that may bring the disk online, partition and format an empty disk, or assign a drive
 * letter, and it returns the volume root. PrepareTestFileAsync then sizes the test file.
 * RunSequentialAsync and RunRandomAsync each open their own streams on that file and report into
 * one shared 0–100 progress scale. The rates are folded into read and write scores and a
 * diagnostic line, and a finally block deletes the file.
 */
using System.Buffers;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using GallaRia.Models;

namespace GallaRia.Services;

public static class DiskPerformanceTestService
{
    /// <summary>
    /// Default test size of 1 GiB (1,073,741,824 bytes), inside the 256 MB–2 GB range that RunAsync
    /// accepts.
    /// </summary>
    public const long DefaultTestFileBytes = 1024L * 1024L * 1024L;

    /// <summary>
    /// RunAsync pads any shorter run with a delay, so a benchmark lasts at least this long, counted
    /// from test-file creation.
    /// </summary>
    public static readonly TimeSpan MinimumDuration = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Each of the six measurement phases runs this long, so the phases alone add up to 120 s.
    /// </summary>
    private static readonly TimeSpan PhaseDuration = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Size of every sequential read or write call and of the sequential and test-file FileStream
    /// buffers.
    /// </summary>
    private const int SequentialBufferBytes = 4 * 1024 * 1024;

    /// <summary>
    /// Size of every random operation; offsets are multiples of it, so each access is
    /// block-aligned.
    /// </summary>
    private const int RandomBlockBytes = 4096;

    /// <summary>
    /// Phases run in a fixed order: sequential write, then sequential read, then 4K write and read
    /// with one worker, then with 64 workers. All of them share one file, so each read phase reads
    /// data the preceding write phase produced. Cancellation inside any phase ends the run with an
    /// OperationCanceledException.
    /// </summary>
    public static async Task<DiskPerformanceTestResult> RunAsync(
        DiskInfo disk,
        long testFileBytes,
        IProgress<DiskBenchmarkProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Both bounds are inclusive: exactly 256 MB or exactly 2 GB passes, while 2 GB plus one
        // byte throws before the disk is touched.
        if (testFileBytes is < 256L * 1024L * 1024L or > 2L * 1024L * 1024L * 1024L)
        {
            throw new ArgumentOutOfRangeException(nameof(testFileBytes), "Selecione um arquivo de teste entre 256 MB e 2 GB.");
        }

        // The preparation steps report global percentages 1 and 2 with no metric and no rate.
        progress?.Report(new DiskBenchmarkProgress(1, "Preparando disco e volume para o benchmark...", null, null, 0));
        // This runs before the free-space check, so any online, partition or drive-letter change
        // it makes stays in place even if the check below throws.
        var preparation = await PrepareWritableVolumeAsync(disk, cancellationToken).ConfigureAwait(false);
        var root = preparation.VolumeRoot;
        var drive = new DriveInfo(root);
        // The volume must hold the test file plus 512 MB; a 1 GiB file needs 1,536 MB free, and
        // the message prints that total in MB. A drive that is not ready throws the same message.
        const long minimumFreeSpaceReserve = 512L * 1024L * 1024L;
        if (!drive.IsReady || drive.AvailableFreeSpace < testFileBytes + minimumFreeSpaceReserve)
        {
            throw new IOException($"O volume precisa ter pelo menos {(testFileBytes + minimumFreeSpaceReserve) / 1024 / 1024:N0} MB livres.");
        }

        // The GUID in "N" format gives each run its own file name, so CreateNew in
        // PrepareTestFileAsync does not meet a file left by another run.
        var path = Path.Combine(root, $".lorvimex-disk-benchmark-{Guid.NewGuid():N}.tmp");
        // Started before the test file is created, so MinimumDuration covers file preparation plus
        // all six phases.
        var totalWatch = Stopwatch.StartNew();
        try
        {
            progress?.Report(new DiskBenchmarkProgress(2, "Preparando arquivo temporário seguro...", null, null, 0));
            await PrepareTestFileAsync(path, testFileBytes, cancellationToken).ConfigureAwait(false);

            // The number pairs are each phase's global start and span: 4+16, 20+16, 36+16, 52+16,
            // 68+16 and 84+15. The last phase therefore ends at 99, and the final report supplies
            // 100.
            var sequentialWrite = await RunSequentialAsync(
                path, testFileBytes, write: true, PhaseDuration, progress, "seq-write", 4, 16, "Seq Write · gravação sequencial", cancellationToken).ConfigureAwait(false);
            var sequentialRead = await RunSequentialAsync(
                path, testFileBytes, write: false, PhaseDuration, progress, "seq-read", 20, 16, "Seq Read · leitura sequencial", cancellationToken).ConfigureAwait(false);
            var randomWrite = await RunRandomAsync(
                path, testFileBytes, write: true, workers: 1, PhaseDuration, progress, "4k-write", 36, 16, "4K Write · blocos aleatórios", cancellationToken).ConfigureAwait(false);
            // Random phases also publish their average access time, under separate "access-write"
            // and "access-read" metrics.
            progress?.Report(new DiskBenchmarkProgress(52, $"4K Write concluído: {randomWrite.Mbps:0.0} MB/s", "access-write", randomWrite.AccessMs, 100));
            var randomRead = await RunRandomAsync(
                path, testFileBytes, write: false, workers: 1, PhaseDuration, progress, "4k-read", 52, 16, "4K Read · blocos aleatórios", cancellationToken).ConfigureAwait(false);
            progress?.Report(new DiskBenchmarkProgress(68, $"4K Read concluído: {randomRead.Mbps:0.0} MB/s", "access-read", randomRead.AccessMs, 100));
            var random64Write = await RunRandomAsync(
                path, testFileBytes, write: true, workers: 64, PhaseDuration, progress, "4k64-write", 68, 16, "4K-64Thrd Write · fila paralela", cancellationToken).ConfigureAwait(false);
            var random64Read = await RunRandomAsync(
                path, testFileBytes, write: false, workers: 64, PhaseDuration, progress, "4k64-read", 84, 15, "4K-64Thrd Read · fila paralela", cancellationToken).ConfigureAwait(false);

            // Pads the run up to MinimumDuration; a cancellation during this delay aborts the run
            // like a cancellation inside a phase.
            if (totalWatch.Elapsed < MinimumDuration)
            {
                await Task.Delay(MinimumDuration - totalWatch.Elapsed, cancellationToken).ConfigureAwait(false);
            }

            // Each score combines the three rates of one direction, and the total score is the sum
            // of both scores.
            var readScore = CalculateScore(sequentialRead, randomRead.Mbps, random64Read.Mbps);
            var writeScore = CalculateScore(sequentialWrite, randomWrite.Mbps, random64Write.Mbps);
            // Expects 200 MB/s when the model or bus type contains SSD or NVMe, ignoring case, and
            // 80 MB/s otherwise; a model "Generic Flash Disk" on bus "USB" gets 80.
            var expected = disk.Model.Contains("SSD", StringComparison.OrdinalIgnoreCase) || disk.Model.Contains("NVMe", StringComparison.OrdinalIgnoreCase) || disk.BusType.Contains("NVMe", StringComparison.OrdinalIgnoreCase) ? 200 : 80;
            // The warning appears if either sequential rate is below the expectation. For example,
            // 250 MB/s read with 150 MB/s write on an NVMe disk is flagged because of the write.
            var diagnostic = sequentialRead < expected || sequentialWrite < expected ? $"ATENÇÃO · abaixo de {expected:0} MB/s esperado para este tipo de disco" : "BOM · desempenho compatível com o tipo de disco";
            // This 100% message is reported just before the finally block deletes the file.
            progress?.Report(new DiskBenchmarkProgress(100, "Teste concluído; arquivo temporário removido.", null, null, 0));
            return new DiskPerformanceTestResult(
                sequentialRead, sequentialWrite, randomRead.Mbps, randomWrite.Mbps, random64Read.Mbps, random64Write.Mbps,
                randomRead.AccessMs, randomWrite.AccessMs, readScore, writeScore, readScore + writeScore, diagnostic, root);
        }
        finally
        {
            // Runs on success, failure and cancellation; deletion errors are swallowed, so they
            // never replace the original result or exception.
            TryDeleteTemporaryFile(path);
        }
    }

    /// <summary>
    /// CreateNew throws if the path exists. Setting the length lets the later phases open the file
    /// with FileMode.Open and seek anywhere inside testFileBytes without growing it.
    /// </summary>
    private static async Task PrepareTestFileAsync(string path, long length, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite, SequentialBufferBytes, FileOptions.Asynchronous | FileOptions.RandomAccess);
        stream.SetLength(length);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Pushes 4 MB buffers through the file until the duration ends and returns MiB per second,
    /// since it divides by 1024 twice. The buffer is filled with random bytes once and reused;
    /// reads overwrite it. WriteThrough asks the OS to send each write on to the device instead of
    /// holding it in the cache.
    /// </summary>
    private static async Task<double> RunSequentialAsync(
        string path,
        long fileBytes,
        bool write,
        TimeSpan duration,
        IProgress<DiskBenchmarkProgress>? progress,
        string metric,
        int globalStart,
        int globalSpan,
        string stage,
        CancellationToken cancellationToken)
    {
        var buffer = GC.AllocateUninitializedArray<byte>(SequentialBufferBytes);
        Random.Shared.NextBytes(buffer);
        await using var stream = new FileStream(
            path,
            FileMode.Open,
            write ? FileAccess.Write : FileAccess.Read,
            FileShare.ReadWrite,
            SequentialBufferBytes,
            FileOptions.Asynchronous | FileOptions.SequentialScan | (write ? FileOptions.WriteThrough : FileOptions.None));
        // Timing starts after the stream is open, so opening the file is excluded from the rate.
        var watch = Stopwatch.StartNew();
        long processed = 0;
        var nextReport = TimeSpan.Zero;
        while (watch.Elapsed < duration)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Rewinds before a buffer would pass the end of the file. With a 1 GiB file the
            // position reaches 1 GiB after 256 buffers, and the next pass starts again at 0, so
            // writes never extend the file.
            if (stream.Position + buffer.Length > fileBytes)
            {
                stream.Position = 0;
            }

            if (write)
            {
                await stream.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
                processed += buffer.Length;
            }
            else
            {
                var count = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                // A zero-byte read means end of file: the loop rewinds and counts nothing, then
                // keeps going until the duration ends.
                if (count == 0)
                {
                    stream.Position = 0;
                    continue;
                }

                processed += count;
            }

            // Throttles reports to at most one per 250 ms instead of one per buffer.
            if (watch.Elapsed >= nextReport)
            {
                // Maps phase progress into the global range. For seq-read (start 20, span 16), 10
                // of 20 s gives fraction 0.5, and the report shows 28%.
                var phaseFraction = Math.Clamp(watch.Elapsed.TotalSeconds / duration.TotalSeconds, 0, 1);
                // The 0.001 s floor avoids division by zero just after the stopwatch starts.
                var mbps = (processed / 1024.0 / 1024.0) / Math.Max(0.001, watch.Elapsed.TotalSeconds);
                progress?.Report(new DiskBenchmarkProgress(
                    globalStart + (int)Math.Round(globalSpan * phaseFraction),
                    stage,
                    metric,
                    mbps,
                    (int)Math.Round(phaseFraction * 100)));
                nextReport = watch.Elapsed + TimeSpan.FromMilliseconds(250);
            }
        }

        // Flushes the FileStream buffer and then the OS cache to the device while the stopwatch
        // still runs, so the flush time lowers the final write rate.
        if (write)
        {
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            stream.Flush(flushToDisk: true);
        }
        var result = (processed / 1024.0 / 1024.0) / Math.Max(0.001, watch.Elapsed.TotalSeconds);
        progress?.Report(new DiskBenchmarkProgress(globalStart + globalSpan, $"{stage} concluído: {result:0.0} MB/s", metric, result, 100));
        return result;
    }

    /// <summary>
    /// Runs `workers` concurrent tasks that do 4 KB operations at random aligned offsets until a
    /// shared deadline. It returns MB/s summed over all workers and the average time per operation
    /// in milliseconds. Each worker opens its own stream, and the byte and operation totals are
    /// shared through Interlocked. The calling task only reports progress until the deadline and
    /// then awaits the workers.
    /// </summary>
    private static async Task<(double Mbps, double AccessMs)> RunRandomAsync(
        string path,
        long fileBytes,
        bool write,
        int workers,
        TimeSpan duration,
        IProgress<DiskBenchmarkProgress>? progress,
        string metric,
        int globalStart,
        int globalSpan,
        string stage,
        CancellationToken cancellationToken)
    {
        // Deadline in Stopwatch ticks, shared by all workers: 20 s at a 10 MHz frequency is now
        // plus 200,000,000 ticks.
        var deadline = Stopwatch.GetTimestamp() + (long)(duration.TotalSeconds * Stopwatch.Frequency);
        long totalBytes = 0;
        long totalOperations = 0;
        var watch = Stopwatch.StartNew();
        // ToArray starts every worker at once; each runs up to its first await before the next one
        // is created.
        var tasks = Enumerable.Range(0, workers).Select(async workerIndex =>
        {
            var buffer = GC.AllocateUninitializedArray<byte>(RandomBlockBytes);
            Random.Shared.NextBytes(buffer);
            await using var stream = new FileStream(
                path,
                FileMode.Open,
                write ? FileAccess.Write : FileAccess.Read,
                FileShare.ReadWrite,
                RandomBlockBytes,
                FileOptions.Asynchronous | FileOptions.RandomAccess | (write ? FileOptions.WriteThrough : FileOptions.None));
            // Count of whole blocks: a 1 GiB file has 262,144, so offsets run from 0 to 262,143 ×
            // 4096. The floor of one keeps NextInt64 valid for files smaller than one block.
            var blocks = Math.Max(1, fileBytes / RandomBlockBytes);
            while (Stopwatch.GetTimestamp() < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Random.Shared may be called from many threads at once, so workers need no
                // generator of their own.
                stream.Position = Random.Shared.NextInt64(blocks) * RandomBlockBytes;
                if (write)
                {
                    await stream.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
                }
                else if (await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false) == 0)
                {
                    // Zero-byte reads are not counted as operations or bytes.
                    continue;
                }
                Interlocked.Add(ref totalBytes, buffer.Length);
                Interlocked.Increment(ref totalOperations);
            }
            // Only the first worker flushes explicitly; the other workers' streams are flushed
            // when `await using` disposes them.
            if (write && workerIndex == 0)
            {
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
        }).ToArray();

        try
        {
            // Progress loop on the calling task; it stops at the same deadline the workers use.
            while (Stopwatch.GetTimestamp() < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var elapsed = watch.Elapsed;
                var fraction = Math.Clamp(elapsed.TotalSeconds / duration.TotalSeconds, 0, 1);
                var mbps = (Interlocked.Read(ref totalBytes) / 1024.0 / 1024.0) / Math.Max(0.001, elapsed.TotalSeconds);
                progress?.Report(new DiskBenchmarkProgress(
                    globalStart + (int)Math.Round(globalSpan * fraction), stage, metric, mbps, (int)Math.Round(fraction * 100)));
                await Task.Delay(250, cancellationToken).ConfigureAwait(false);
            }
        }
        catch
        {
            // On cancellation or any other failure here, this waits for every worker to stop and
            // ignores their errors. The original exception is rethrown only after all streams are
            // disposed, before RunAsync deletes the file.
            try
            {
                await Task.WhenAll(tasks).ConfigureAwait(false);
            }
            catch
            {
            }

            throw;
        }
        // On the normal path, worker exceptions surface here.
        await Task.WhenAll(tasks).ConfigureAwait(false);
        // Elapsed time includes the wait for the last in-flight operations, so the rate covers
        // every counted byte.
        var elapsedSeconds = Math.Max(0.001, watch.Elapsed.TotalSeconds);
        var finalMbps = (Interlocked.Read(ref totalBytes) / 1024.0 / 1024.0) / elapsedSeconds;
        var operations = Math.Max(1, Interlocked.Read(ref totalOperations));
        // Access time is total worker time per operation. 20 s with 64 workers and 1,280,000
        // operations gives 20,000 × 64 / 1,280,000 = 1 ms; one worker with 100,000 operations
        // gives 0.2 ms. The operation count is floored at 1.
        var result = (finalMbps, elapsedSeconds * 1000 * workers / operations);
        progress?.Report(new DiskBenchmarkProgress(globalStart + globalSpan, $"{stage} concluído: {result.finalMbps:0.0} MB/s", metric, result.finalMbps, 100));
        return result;
    }

    /// <summary>
    /// Weighted sum of the three rates, rounded and floored at 1. For example, 500 sequential, 30
    /// for 4K and 200 for 64 threads give 110 + 165 + 130 = 405.
    /// </summary>
    private static int CalculateScore(double sequential, double random4K, double random4K64)
        => Math.Max(1, (int)Math.Round((sequential * 0.22) + (random4K * 5.5) + (random4K64 * 0.65)));

    /// <summary>
    /// Best-effort removal; any exception from the existence check or the delete is ignored.
    /// </summary>
    private static void TryDeleteTemporaryFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    // Se houver partição e volume montado, usa o volume gravável com mais
    // espaço livre. Não formata partições existentes.
    internal static async Task<BenchmarkVolumePreparation> PrepareWritableVolumeAsync(
        DiskInfo disk,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(disk);
        // The number is parsed with the invariant culture because it is pasted into the script
        // text, so a non-numeric value stops here before PowerShell runs.
        if (!int.TryParse(disk.Number, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var diskNumber))
        {
            throw new InvalidOperationException("O número do disco selecionado é inválido.");
        }

        // These flags come from the caller's DiskInfo; the script checks boot, system and
        // read-only again against the live disk.
        if (disk.IsBoot || disk.IsSystem || disk.IsAppHostDisk)
        {
            throw new InvalidOperationException("O benchmark não pode preparar o disco de boot, sistema ou o disco que executa o Lorvimex.");
        }

        if (disk.IsReadOnly)
        {
            throw new InvalidOperationException("O disco está protegido contra gravação.");
        }

        // A negative size becomes 0, which makes the script skip the size match. Otherwise the
        // tolerance is the larger of 1 MB and a thousandth of the size: 500,000,000,000 bytes
        // allow a difference of 500,000,000.
        var expectedBytes = Math.Max(0, disk.SizeBytes);
        // O Windows pode renumerar discos; por isso o comando recebe tanto o número
        // quanto o tamanho exibido na interface e recusa continuar se
        // o número já apontar para outro dispositivo.
        var script = $$"""
$ErrorActionPreference = 'Stop'
$disk = Get-Disk -Number {{diskNumber}} -ErrorAction Stop
if ($disk.IsBoot -or $disk.IsSystem) {
  throw "O disco $($disk.Number) é de boot/sistema e não pode ser preparado para benchmark."
}
if ($disk.IsReadOnly) {
  throw "O disco $($disk.Number) está protegido contra gravação."
}
$expectedSize = [int64]{{expectedBytes.ToString(System.Globalization.CultureInfo.InvariantCulture)}}
if ($expectedSize -gt 0) {
  $tolerance = [Math]::Max(1MB, [int64]($expectedSize / 1000))
  if ([Math]::Abs([int64]$disk.Size - $expectedSize) -gt $tolerance) {
    throw "O número do disco agora aponta para outro dispositivo; atualize a lista e tente novamente."
  }
}

$wasOffline = [bool]$disk.IsOffline
if ($disk.IsOffline) {
  Set-Disk -Number $disk.Number -IsOffline $false -ErrorAction Stop
  $disk = Get-Disk -Number $disk.Number -ErrorAction Stop
  if ($disk.IsOffline) { throw "O Windows manteve o disco $($disk.Number) offline." }
}

$parts = @(Get-Partition -DiskNumber $disk.Number -ErrorAction SilentlyContinue)
$createdPartition = $false
if ($parts.Count -eq 0) {
  if ([string]$disk.PartitionStyle -eq 'RAW') {
    Initialize-Disk -Number $disk.Number -PartitionStyle GPT -PassThru -ErrorAction Stop | Out-Null
  }
  $partition = New-Partition -DiskNumber $disk.Number -UseMaximumSize -AssignDriveLetter -ErrorAction Stop
  Format-Volume -Partition $partition -FileSystem NTFS -NewFileSystemLabel 'BRUDBENCH' -Confirm:$false -Force -ErrorAction Stop | Out-Null
  $parts = @(Get-Partition -DiskNumber $disk.Number -ErrorAction Stop)
  $createdPartition = $true
}

$mounted = @($parts | ForEach-Object {
  $partition = $_
  $volume = $partition | Get-Volume -ErrorAction SilentlyContinue
  if ($volume -and -not [string]::IsNullOrWhiteSpace([string]$volume.FileSystem) -and $partition.DriveLetter) {
    [pscustomobject]@{
      Partition = $partition
      Volume = $volume
      Root = ([string]$partition.DriveLetter + ':\')
    }
  }
})

if ($mounted.Count -eq 0) {
  $assignable = @($parts | ForEach-Object {
    $partition = $_
    $volume = $partition | Get-Volume -ErrorAction SilentlyContinue
    if ($volume -and -not [string]::IsNullOrWhiteSpace([string]$volume.FileSystem)) {
      [pscustomobject]@{ Partition = $partition; Volume = $volume }
    }
  } | Sort-Object { [int64]$_.Volume.SizeRemaining } -Descending)
  if ($assignable.Count -gt 0) {
    $selected = $assignable[0]
    Add-PartitionAccessPath -DiskNumber $disk.Number -PartitionNumber $selected.Partition.PartitionNumber -AssignDriveLetter -ErrorAction Stop
    $updated = Get-Partition -DiskNumber $disk.Number -PartitionNumber $selected.Partition.PartitionNumber -ErrorAction Stop
    $mounted = @([pscustomobject]@{
      Partition = $updated
      Volume = ($updated | Get-Volume -ErrorAction Stop)
      Root = ([string]$updated.DriveLetter + ':\')
    })
  }
}

$best = $mounted | Sort-Object { [int64]$_.Volume.SizeRemaining } -Descending | Select-Object -First 1
if (-not $best -or [string]::IsNullOrWhiteSpace([string]$best.Root)) {
  throw "O disco possui partição, mas nenhum volume formatado e gravável. O Lorvimex não formatará uma partição existente automaticamente."
}
[pscustomobject]@{
  VolumeRoot = [string]$best.Root
  WasBroughtOnline = $wasOffline
  CreatedPartition = $createdPartition
} | ConvertTo-Json -Compress
""";

        // The script first re-verifies the disk and brings it online. Only if the disk has no
        // partitions does it initialize a RAW disk as GPT and create one formatted NTFS partition.
        // It then prefers volumes that already have a drive letter, else gives a letter to the
        // formatted volume with the most free space, and prints the root as compressed JSON.
        // -EncodedCommand takes Base64 of UTF-16LE text, which Encoding.Unicode produces.
        var encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));
        // Process.Start returns null when no process was started, and that becomes an error here.
        using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = WindowsProcessPaths.PowerShell,
            Arguments = "-NoProfile -NonInteractive -EncodedCommand " + encoded,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        }) ?? throw new InvalidOperationException("Não foi possível preparar o volume do benchmark.");

        // Both pipes are drained from the start, so a script that writes a lot cannot block on a
        // full pipe while this method waits for exit.
        var outputTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var errorTask = process.StandardError.ReadToEndAsync(cancellationToken);
        try
        {
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // On cancellation the PowerShell process and its children are killed, but any disk
            // changes already made stay in place.
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }
            }
            catch
            {
                // O cancelamento continua sendo o resultado para o chamador.
            }

            throw;
        }

        var output = await outputTask.ConfigureAwait(false);
        var error = await errorTask.ConfigureAwait(false);
        // A throw in the script, under ErrorActionPreference Stop, ends PowerShell with a non-zero
        // code, and the stderr text becomes the exception message.
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(error)
                ? "Não foi possível preparar um volume gravável no disco."
                : error.Trim());
        }

        // The output is the one JSON line the script prints last; its root must be non-empty and
        // rooted, such as "E:\".
        var result = JsonSerializer.Deserialize<BenchmarkVolumePreparation>(output.Trim())
            ?? throw new InvalidOperationException("O Windows não confirmou o volume preparado para o benchmark.");
        if (string.IsNullOrWhiteSpace(result.VolumeRoot) || !Path.IsPathRooted(result.VolumeRoot))
        {
            throw new InvalidOperationException("O Windows retornou um volume inválido para o benchmark.");
        }

        return result;
    }
}
