/*
 * Drives the Lorvimex engine for this app's disk work: writing BRDX images, restoring them to one
 * or many disks, and cloning one disk to another, with engine progress forwarded and log lines
 * appended to one file. When a target is smaller than the source layout, or a backup can be made
 * portable, the data first goes into a temporary VHDX from CompactNtfsCloneStager. The chosen NTFS
 * partition there is shrunk and the stager is set offline, and only then is the VHDX read as the
 * source of the final clone, restore or backup. SelectCompactRestoreLayout decides beforehand
 * whether a layout may be compacted. Every engine operation follows the same order: it is started,
 * wired through Forward, bound to the cancellation token and awaited, and EnsureCompleted turns a
 * cancelled or failed result into an exception.
 */
using System.Security.Cryptography;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using GallaRia.Engine;
using GallaRia.Models;

namespace GallaRia.Services;

/// <summary>
/// One engine, built around one bus scheduler, serves every operation started through an instance,
/// so concurrent restores and clones from the same adapter share that scheduler and that engine's
/// Log event.
/// </summary>
public sealed class LorvimexEngineAdapter
{
    /// <summary>
    /// Field initializers run before the constructor body, so the scheduler already exists when the
    /// constructor hands it to the engine.
    /// </summary>
    private readonly LorvimexBusScheduler scheduler = new(null);
    private readonly LorvimexEngine engine;

    public LorvimexEngineAdapter()
    {
        engine = new LorvimexEngine(scheduler);
        // Engine log lines go to the same file as the adapter's own messages, so one log shows
        // both in order of writing.
        engine.Log += WriteEngineLog;
    }

    /// <summary>
    /// Returns the serial stored in the image metadata, or an empty string when the metadata block
    /// is out of range or one of the listed exceptions occurs; any other exception type still
    /// reaches the caller.
    /// </summary>
    public string TryReadImageSourceSerial(string imagePath)
    {
        try
        {
            // FileShare.ReadWrite lets the image be opened while another handle is reading or
            // writing it, such as a restore running from the same file.
            using var stream = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var header = BrdxFormat.ReadHeader(stream);
            // The metadata block must have a positive length that fits an int buffer, start at
            // offset 512 or later, and end inside the file. Example: offset 4096 and length 2000
            // in a 5000-byte file end at 6096, past 5000, so an empty string is returned without
            // reading.
            if (header.MetadataLength <= 0 ||
                header.MetadataLength > int.MaxValue ||
                header.MetadataOffset < 512 ||
                header.MetadataOffset + header.MetadataLength > stream.Length)
            {
                return "";
            }
            // The cast cannot overflow because the check above already capped the length at
            // int.MaxValue.
            var bytes = new byte[(int)header.MetadataLength];
            stream.Position = header.MetadataOffset;
            // ReadExactly throws EndOfStreamException, an IOException, if the file ends early,
            // which the filter below turns into an empty string.
            stream.ReadExactly(bytes.AsSpan());
            return BrdxFormat.DeserializeMetadata(bytes).SourceSerial;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or OverflowException or JsonException)
        {
            return "";
        }
    }

    /// <summary>
    /// Returns the logical source length from the header alone, without reading metadata; null
    /// covers a missing or unreadable file and a header the format reader rejects with one of the
    /// listed exception types.
    /// </summary>
    public long? TryReadImageLogicalSize(string imagePath)
    {
        try
        {
            using var stream = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return BrdxFormat.ReadHeader(stream).SourceLength;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or OverflowException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns true when a restore to destinationSize needs no compact check at all or when the
    /// image's own layout already fits within that size; returns false and logs the reason when the
    /// fit test or the read fails with one of the listed exceptions.
    /// </summary>
    public bool CanRestoreDirectlyWithoutStaging(string imagePath, long destinationSize)
    {
        try
        {
            using var stream = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var header = BrdxFormat.ReadHeader(stream);
            // A zero or negative size, or one at least as large as the source, skips the metadata
            // read and reports true at once.
            if (destinationSize <= 0 || destinationSize >= header.SourceLength)
            {
                return true;
            }
            // checked turns a metadata length above int.MaxValue into an OverflowException, which
            // the filter below catches and maps to false.
            var bytes = new byte[checked((int)header.MetadataLength)];
            stream.Position = header.MetadataOffset;
            stream.ReadExactly(bytes.AsSpan());
            // With the image's stored metadata, this passes only when the Windows partition as
            // stored already ends within the limit; otherwise its InvalidOperationException
            // becomes a false result.
            EnsurePreparedCompactCache(BrdxFormat.DeserializeMetadata(bytes), destinationSize);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or OverflowException or InvalidOperationException or JsonException)
        {
            WriteEngineLog($"Restore direto compacto indisponível para {destinationSize} bytes: {exception.Message}");
            return false;
        }
    }

    /// <summary>
    /// Finds where the partitioned area ends: the largest offset plus length over all partitions,
    /// or the header's source length when there are none. Example: partitions at 1 MiB of 100 MiB
    /// and at 101 MiB of 500 MiB give 601 MiB. Any exception yields null.
    /// </summary>
    private long? TryReadImageLayoutEnd(string imagePath)
    {
        try
        {
            using var stream = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var header = BrdxFormat.ReadHeader(stream);
            var bytes = new byte[checked((int)header.MetadataLength)];
            stream.Position = header.MetadataOffset;
            stream.ReadExactly(bytes.AsSpan());
            var metadata = BrdxFormat.DeserializeMetadata(bytes);
            return metadata.Partitions.Count == 0
                ? header.SourceLength
                : metadata.Partitions.Max(partition => partition.Offset + partition.Length);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Builds a staging VHDX holding the image already shrunk to desiredDiskUseBytes and wraps it
    /// in a CompactRestoreSession. A cached VHDX matching the key is re-checked and reused;
    /// otherwise the image is restored into a new VHDX, the NTFS partition is resized and the cache
    /// is marked ready. On success the session owns the stager; on failure the stager is
    /// invalidated and disposed.
    /// </summary>
    public async Task<CompactRestoreSession> PrepareCompactRestoreAsync(
        string imagePath,
        long desiredDiskUseBytes,
        IProgress<DiskImageProgress> progress,
        CancellationToken cancellationToken)
    {
        // Only files ending in .brdx, compared case-insensitively, are accepted; the check runs
        // before the file is opened.
        if (!imagePath.EndsWith(".brdx", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Restauração compacta exige uma imagem BRDX Smart.");
        }

        BrdxHeader header;
        BrdxMetadata metadata;
        using (var source = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            // The header and metadata are read in their own using block so the image handle is
            // closed before the long staging work begins.
            header = BrdxFormat.ReadHeader(source);
            var bytes = new byte[checked((int)header.MetadataLength)];
            source.Position = header.MetadataOffset;
            source.ReadExactly(bytes.AsSpan());
            metadata = BrdxFormat.DeserializeMetadata(bytes);
        }
        // A compact session makes sense only for a size strictly between zero and the source
        // length; equal or larger targets take a normal restore.
        if (desiredDiskUseBytes <= 0 || desiredDiskUseBytes >= header.SourceLength)
        {
            throw new InvalidOperationException("O tamanho solicitado para o staging compacto é inválido.");
        }
        // The layout is chosen before any VHDX is created, so an image whose partitions cannot be
        // compacted fails here without touching disk.
        var compactLayout = SelectCompactRestoreLayout(metadata, desiredDiskUseBytes);
        // The key changes with the image id, content hash, source length and requested size, so
        // each target size gets its own cached VHDX.
        var cacheKey = BuildCompactRestoreCacheKey(header, desiredDiskUseBytes);
        // TotalBytes is at least 1 so a consumer dividing by it never divides by zero when the
        // image records no bytes to process.
        progress.Report(new DiskImageProgress
        {
            Stage = "Preparando NTFS compacto em VHDX seguro",
            Percent = 0,
            BytesProcessed = 0,
            TotalBytes = Math.Max(1, metadata.BytesToProcess),
            CurrentTarget = "VHDX temporário descartável"
        });
        // The VHDX is sized to the full source length so the image can be restored into it at its
        // original offsets before any shrinking; passing the cache key lets CreateAsync return an
        // existing VHDX, flagged by IsCacheHit.
        var stager = await CompactNtfsCloneStager.CreateAsync(
            header.SourceLength,
            metadata.BytesToProcess,
            cancellationToken,
            WriteEngineLog,
            cacheKey);
        WriteEngineLog(
            $"Staging VHDX [{(stager.IsCacheHit ? "cache" : "criação")}]: " +
            $"{stager.CreationDuration.TotalMilliseconds:0} ms; " +
            $"lógico={stager.Descriptor.Length} bytes; arquivo={new FileInfo(stager.Path).Length} bytes; " +
            $"caminho={stager.Path}.");
        try
        {
            // A cached VHDX is analysed afresh and tested against the requested size; if it no
            // longer fits, the throw reaches the catch below, which invalidates that cache entry.
            if (stager.IsCacheHit)
            {
                var metadataReady = await engine.AnalyzeAsync(
                    stager.Descriptor,
                    LorvimexCopyMode.Smart,
                    cancellationToken);
                EnsurePreparedCompactCache(metadataReady, desiredDiskUseBytes);
                progress.Report(new DiskImageProgress
                {
                    Stage = "Cache compacto validado",
                    Percent = 38,
                    BytesProcessed = metadata.BytesToProcess,
                    TotalBytes = Math.Max(1, metadata.BytesToProcess),
                    CurrentTarget = "VHDX compacto em cache"
                });
                WriteEngineLog(
                    $"Staging VHDX [cache validado]: chave={cacheKey}; limite={desiredDiskUseBytes} bytes; " +
                    $"arquivo={new FileInfo(stager.Path).Length} bytes.");
                var session = new CompactRestoreSession(engine, stager, header.SourceLength);
                return session;
            }

            // This DiskInfo describes the VHDX only so CreateRestoreOptions has a target to size
            // options from; it is never passed to the target checks.
            var smallerTarget = new DiskInfo { BusType = "VHD", SizeBytes = header.SourceLength };
            // Direct I/O and the USB scheduler are switched off for the file-backed VHDX, and it
            // is not kept offline after the restore, since the resize steps below need it usable.
            var stagingOptions = CreateRestoreOptions(smallerTarget, 1, stager.Descriptor.Id) with
            {
                UseDirectIo = false,
                UseUsbBusScheduler = false,
                KeepPhysicalTargetOfflineAfterSuccess = false
            };
            var stagingWrite = Stopwatch.StartNew();
            var materialization = engine.StartRestore(imagePath, stager.Descriptor, stagingOptions);
            // Restore progress into the VHDX is mapped to 0–35% by the general formula in
            // MapOperationPercent; for example 50% of the restore shows as 17.5%.
            Forward(materialization, "VHDX temporário descartável", progress, 0, 35);
            // The registration cancels the engine operation when the token fires and is removed
            // once the awaited completion returns.
            using (cancellationToken.Register(materialization.Cancel))
            {
                var materialized = await materialization.Completion;
                EnsureCompleted(materialized);
                stagingWrite.Stop();
                WriteEngineLog(
                    $"Staging VHDX [escrita Smart]: {stagingWrite.Elapsed.TotalMilliseconds:0} ms; " +
                    $"dados gravados={materialized.BytesProcessed} bytes; " +
                    $"arquivo={new FileInfo(stager.Path).Length} bytes.");
            }

            // Progress jumps from 35 to 38 to mark the resize stage, whose own progress is not
            // reported.
            progress.Report(new DiskImageProgress
            {
                Stage = compactLayout.IsGpt
                    ? "Redimensionando NTFS e GPT no VHDX seguro"
                    : "Redimensionando NTFS Legacy/MBR no VHDX seguro",
                Percent = 38,
                BytesProcessed = metadata.BytesToProcess,
                TotalBytes = Math.Max(1, metadata.BytesToProcess),
                CurrentTarget = "VHDX temporário descartável"
            });
            // GPT and MBR layouts take different stager calls; the GPT call also reports partition
            // removal and table update timings, logged below.
            if (compactLayout.IsGpt)
            {
                var result = await stager.PrepareGptNtfsForSmallerDiskAsync(
                    compactLayout.WindowsPartition.Number,
                    compactLayout.WindowsPartition.Offset,
                    desiredDiskUseBytes,
                    cancellationToken);
                WriteEngineLog(
                    $"Staging GPT/UEFI compacto preparado: NTFS={result.Size} bytes " +
                    $"(anterior={result.OriginalSize}; reduzido={result.WasResized}); " +
                    $"partições WinRE posteriores removidas={result.RemovedPartitions}; " +
                    $"limite={desiredDiskUseBytes} bytes.");
                WriteEngineLog(
                    $"Staging VHDX [remoção de partições]: {result.RemovePartitionsMilliseconds:0} ms; " +
                    $"[shrink NTFS]: {result.ShrinkMilliseconds:0} ms; " +
                    $"[atualização GPT do staging]: {result.GptUpdateMilliseconds:0} ms; " +
                    $"arquivo={new FileInfo(stager.Path).Length} bytes.");
            }
            else
            {
                await stager.ResizeNtfsPartitionAsync(
                    compactLayout.WindowsPartition.Number,
                    compactLayout.WindowsPartition.Offset,
                    desiredDiskUseBytes,
                    cancellationToken);
                WriteEngineLog(
                    $"Staging Legacy/MBR compacto preparado: partição NTFS " +
                    $"#{compactLayout.WindowsPartition.Number}; limite={desiredDiskUseBytes} bytes; " +
                    $"arquivo={new FileInfo(stager.Path).Length} bytes.");
            }
            // The VHDX is set offline before the cache is marked ready, and the mark comes only
            // after every step succeeded; any exception before it reaches the catch, which
            // invalidates the cache.
            await stager.SetOfflineForCloneAsync(cancellationToken);
            stager.MarkCacheReady();
            WriteEngineLog($"Staging VHDX [cache gravado]: chave={cacheKey}; caminho={stager.Path}.");
            var preparedSession = new CompactRestoreSession(engine, stager, header.SourceLength);
            return preparedSession;
        }
        catch
        {
            // Invalidate runs before dispose so a half-prepared VHDX is never kept as a cache
            // entry; the original exception is rethrown unchanged.
            stager.InvalidateCache();
            await stager.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Reads the header and metadata without catching errors, so an unreadable image throws. The
    /// generation follows the CanonicalCompactLayout flag, and the minimum restore size falls back
    /// to the source length when the metadata stores zero or less.
    /// </summary>
    public BrdxRestoreProfile ReadRestoreProfile(string imagePath)
    {
        var (header, metadata) = ReadImageHeaderAndMetadata(imagePath);
        return new BrdxRestoreProfile(
            metadata.CanonicalCompactLayout
                ? BrdxImageGeneration.BrdxPortable
                : BrdxImageGeneration.BrdxCompatibility,
            header.SourceLength,
            metadata.MinimumRestoreSize > 0 ? metadata.MinimumRestoreSize : header.SourceLength,
            metadata.PartitionStyle);
    }

    /// <summary>
    /// Hashes "v1|id|content-hash|length|size" as UTF-8 with SHA-256 and keeps the first 32 of the
    /// 64 hex characters, lowercased, which is 128 bits of the digest. Any change in image
    /// identity, content hash or requested size gives a different key.
    /// </summary>
    internal static string BuildCompactRestoreCacheKey(BrdxHeader header, long desiredDiskUseBytes)
    {
        var source = $"v1|{header.ImageId:N}|{Convert.ToHexString(header.ContentSha256)}|{header.SourceLength}|{desiredDiskUseBytes}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)))[..32].ToLowerInvariant();
    }

    /// <summary>
    /// Throws unless the chosen Windows partition, plus 1 MiB more on GPT layouts, ends within the
    /// limit and every extent with a partition number above zero ends within it too. Example: GPT,
    /// Windows at 1 MiB with 50 GiB length ends at 50 GiB + 2 MiB with the reserve, so a 50 GiB
    /// limit throws.
    /// </summary>
    private static void EnsurePreparedCompactCache(BrdxMetadata metadata, long desiredDiskUseBytes)
    {
        var layout = SelectCompactRestoreLayout(metadata, desiredDiskUseBytes);
        var reservedEnd = layout.WindowsPartition.Offset + layout.WindowsPartition.Length +
            (layout.IsGpt ? 1024L * 1024L : 0L);
        if (reservedEnd > desiredDiskUseBytes ||
            metadata.Extents.Any(extent => extent.PartitionNumber > 0 && extent.Offset + extent.Length > desiredDiskUseBytes))
        {
            throw new InvalidOperationException("O cache compacto não cabe no destino solicitado.");
        }
    }

    /// <summary>
    /// Decides which NTFS partition may be shrunk so the disk fits desiredDiskUseBytes, or throws
    /// InvalidOperationException explaining why not. Only Smart images qualify. MBR needs every
    /// partition to be NTFS with IsSmartReliable set; GPT accepts only a fixed set of type GUIDs
    /// and allows only one of them after Windows. Callers rely on the exception type to fall back.
    /// </summary>
    internal static CompactRestoreLayout SelectCompactRestoreLayout(BrdxMetadata metadata, long desiredDiskUseBytes)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        if (metadata.Mode != LorvimexCopyMode.Smart)
        {
            throw new InvalidOperationException("Destino menor exige uma imagem Smart com mapa NTFS confiável.");
        }

        if (metadata.PartitionStyle.Equals("MBR", StringComparison.OrdinalIgnoreCase))
        {
            var ntfs = metadata.Partitions
                .Where(IsReliableNtfs)
                .OrderBy(partition => partition.Offset)
                .ToArray();
            // A count mismatch means at least one partition was not NTFS with IsSmartReliable set,
            // and zero means there are no partitions; both are refused.
            if (ntfs.Length == 0 || ntfs.Length != metadata.Partitions.Count)
            {
                throw new InvalidOperationException(
                    "A imagem Legacy/MBR precisa conter somente partições NTFS confiáveis para caber em destino menor.");
            }
            // MBR uses the whole limit as the usable end, with no 1 MiB reserve as on GPT.
            var windows = SelectLargestNtfsPartition(ntfs, desiredDiskUseBytes);
            // Only the chosen partition may be shrunk, so every other NTFS partition must already
            // end within the limit.
            EnsureOtherPartitionsFit(ntfs, windows, desiredDiskUseBytes);
            return new CompactRestoreLayout("MBR", windows);
        }

        if (!metadata.PartitionStyle.Equals("GPT", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "Destino menor exige uma imagem Smart MBR ou GPT reconhecida com confiança.");
        }

        // GPT candidates for the Windows partition must have this exact type GUID, compared
        // case-insensitively, and be NTFS with IsSmartReliable set.
        var basicNtfs = metadata.Partitions
            .Where(partition => partition.Type.Equals("ebd0a0a2-b9e5-4433-87c0-68b6b72699c7", StringComparison.OrdinalIgnoreCase) && IsReliableNtfs(partition))
            .ToArray();
        if (basicNtfs.Length == 0)
        {
            throw new InvalidOperationException(
                "A imagem GPT precisa ter uma partição Windows NTFS confiável para caber em destino menor.");
        }
        // The usable end is 1 MiB before the limit on GPT, so a candidate starting in that last
        // MiB is skipped.
        var gptWindows = SelectLargestNtfsPartition(basicNtfs, desiredDiskUseBytes - (1024L * 1024));
        var laterPartitions = metadata.Partitions
            .Where(partition => partition.Offset > gptWindows.Offset)
            .ToArray();
        // Every partition must be a Windows candidate, one of two other accepted type GUIDs, or a
        // partition of the remaining GUID that is FAT32 with IsSmartReliable set; one partition
        // outside these refuses the whole image.
        if (!metadata.Partitions.All(partition =>
            basicNtfs.Contains(partition) ||
            partition.Type.Equals("e3c9e316-0b5c-4db8-817d-f92df00215ae", StringComparison.OrdinalIgnoreCase) ||
            (partition.Type.Equals("c12a7328-f81f-11d2-ba4b-00a0c93ec93b", StringComparison.OrdinalIgnoreCase) &&
             partition.FileSystem == LorvimexFileSystemKind.Fat32 &&
             partition.IsSmartReliable) ||
            partition.Type.Equals("de94bba4-06d1-4d40-a16a-bfd50179d6ac", StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException(
                "A imagem GPT contém uma partição desconhecida ou não confiável que não pode ser truncada com segurança.");
        }
        // Any partition after the chosen one must carry this single type GUID; anything else there
        // is refused instead of being dropped.
        if (laterPartitions.Any(partition =>
                !partition.Type.Equals("de94bba4-06d1-4d40-a16a-bfd50179d6ac", StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException(
                "Há uma partição de dados depois do Windows. Ela não será removida automaticamente; use um destino maior.");
        }
        // The partitions kept in place, all except the later ones and the chosen one, must each
        // end at least 1 MiB before the limit.
        if (metadata.Partitions.Where(partition => !laterPartitions.Contains(partition) && partition != gptWindows)
            .Any(partition => partition.Offset + partition.Length + (1024L * 1024) > desiredDiskUseBytes))
        {
            throw new InvalidOperationException("Uma partição de boot, recuperação ou dados preservada não cabe no destino menor.");
        }
        return new CompactRestoreLayout("GPT", gptWindows);
    }

    /// <summary>
    /// Picks the largest partition that starts before usableEndBytes, breaking ties on the sum of
    /// its allocated extents. Example: two 100 GiB partitions with 30 GiB and 40 GiB allocated give
    /// the second; a partition starting at or past the end is never chosen, and none left throws.
    /// </summary>
    private static LorvimexPartitionMetadata SelectLargestNtfsPartition(
        IReadOnlyList<LorvimexPartitionMetadata> partitions,
        long usableEndBytes)
    {
        return partitions
            .Where(partition => partition.Offset < usableEndBytes)
            .OrderByDescending(partition => partition.Length)
            .ThenByDescending(partition => partition.AllocatedExtents.Sum(extent => extent.Length))
            .FirstOrDefault()
            ?? throw new InvalidOperationException("A partição Windows começa depois do fim disponível no destino menor.");
    }

    /// <summary>
    /// Throws when any partition other than the chosen one ends past the limit, since only one
    /// partition is ever shrunk.
    /// </summary>
    private static void EnsureOtherPartitionsFit(
        IEnumerable<LorvimexPartitionMetadata> partitions,
        LorvimexPartitionMetadata windows,
        long desiredDiskUseBytes)
    {
        var others = partitions.Where(partition => partition != windows).ToArray();
        if (others.Any(partition => partition.Offset + partition.Length > desiredDiskUseBytes))
        {
            throw new InvalidOperationException(
                "Mais de uma partição NTFS precisaria ser reduzida. Use um destino maior para não perder dados.");
        }
    }

    /// <summary>
    /// NTFS alone is not enough; the analysis must also have marked the partition IsSmartReliable.
    /// </summary>
    private static bool IsReliableNtfs(LorvimexPartitionMetadata partition) =>
        partition.FileSystem == LorvimexFileSystemKind.Ntfs && partition.IsSmartReliable;

    /// <summary>
    /// Writes a BRDX image of source and returns its path. After a Smart analysis (remapping a
    /// BitLocker partition to its unlocked view when found), it either makes a plain Smart backup
    /// of the disk or clones it into a VHDX, checks and shrinks NTFS there, backs up the shrunk
    /// VHDX and re-reads the result to confirm its geometry. Any failure inside the try deletes the
    /// output files.
    /// </summary>
    public async Task<string> CreateImageAsync(
        DiskInfo source,
        string destinationDirectory,
        IProgress<DiskImageProgress> progress,
        CancellationToken cancellationToken,
        string? imageName = null,
        bool verifyAfterCompletion = false)
    {
        EnsureSafeSource(source);
        // The directory is created before the name checks, so it exists even when those checks
        // throw.
        Directory.CreateDirectory(destinationDirectory);
        if (string.IsNullOrWhiteSpace(imageName))
        {
            throw new InvalidOperationException("Informe um nome para a imagem antes de iniciar o backup.");
        }
        // Characters invalid in file names become underscores, so "backup:1" becomes
        // "backup_1.brdx" on Windows.
        var safeName = SanitizeFileName(string.IsNullOrWhiteSpace(imageName) ? "disk" + source.Number : imageName);
        if (string.IsNullOrWhiteSpace(safeName))
        {
            throw new InvalidOperationException("O nome informado para a imagem não contém caracteres válidos.");
        }
        var path = Path.Combine(destinationDirectory, safeName + ".brdx");
        // This check sits before the try, so the cleanup below never deletes an image that was
        // already there.
        if (File.Exists(path))
        {
            throw new IOException("Já existe uma imagem chamada " + Path.GetFileName(path) + " nesta pasta.");
        }
        var descriptor = await WindowsPhysicalDiskIdentityResolver.ResolveForReadAsync(
            ToDescriptor(source),
            WriteEngineLog,
            cancellationToken,
            copyOperation: false);
        try
        {
            ReportCanonicalImageProgress(progress, source, 0, "Analisando layout e blocos usados");
            // The first analysis reads the raw disk; on a BitLocker partition it cannot see NTFS,
            // which the next lines detect.
            var metadata = await engine.AnalyzeAsync(descriptor, LorvimexCopyMode.Smart, cancellationToken);
            var bitLockerPartition = FindBitLockerPartitionRequiringUnlockedMapping(metadata);
            if (bitLockerPartition is not null)
            {
                ReportCanonicalImageProgress(
                    progress,
                    source,
                    1,
                    $"BitLocker detectado na partição {bitLockerPartition.Number}; localizando volume NTFS desbloqueado");
                WriteEngineLog(
                    $"Imagem canônica: partição {bitLockerPartition.Number} usa BitLocker; " +
                    "ativando leitura Smart pela visão lógica descriptografada do Windows.");
                // The descriptor is replaced by one that reads the BitLocker partition through
                // Windows' decrypted view, so the second analysis and every later read use that
                // view.
                descriptor = await WindowsBitLockerReadMapper.ResolveUnlockedPartitionsAsync(
                    descriptor,
                    metadata,
                    WriteEngineLog,
                    cancellationToken);
                metadata = await engine.AnalyzeAsync(descriptor, LorvimexCopyMode.Smart, cancellationToken);
                // The same partition number must now appear as NTFS with IsSmartReliable set, or
                // the backup stops before writing anything.
                EnsureBitLockerMappingBecameReliableNtfs(metadata, bitLockerPartition.Number);
                ReportCanonicalImageProgress(
                    progress,
                    source,
                    2,
                    "BitLocker desbloqueado; mapa NTFS de blocos usados validado");
            }
            // This runs on the final metadata: a partition still reported as BitLocker, or an
            // uncertain partition that is not a small structural one, stops the backup.
            EnsureSmartImageDoesNotRequireRawFallback(metadata);
            // Small structural partitions without a Smart map are logged as copied whole; no other
            // partition reaches this loop, since the check above already threw for them.
            foreach (var partition in metadata.Partitions.Where(
                partition => !partition.IsSmartReliable && IsExpectedRawStructuralPartitionForImage(partition)))
            {
                WriteEngineLog(
                    $"Imagem canônica: partição estrutural {partition.Number} " +
                    $"({partition.FileSystem}, {partition.Length} bytes, tipo={partition.Type}) " +
                    "será preservada integralmente; as partições de dados permanecem Smart.");
            }
            CompactRestoreLayout compactLayout;
            try
            {
                // The whole disk length is the limit here, so this tests whether the layout kind
                // can be compacted, not whether it fits a size.
                compactLayout = SelectCompactRestoreLayout(metadata, descriptor.Length);
                // On MBR any partition after the Windows partition keeps the original layout, by
                // throwing into the catch below.
                if (!compactLayout.IsGpt &&
                    metadata.Partitions.Any(partition => partition.Offset > compactLayout.WindowsPartition.Offset))
                {
                    throw new InvalidOperationException(
                        "Há uma partição MBR após o Windows; o layout completo será preservado.");
                }
            }
            catch (InvalidOperationException exception)
            {
                WriteEngineLog(
                    $"Imagem canônica: layout não compactável sem risco ({exception.Message}); " +
                    "mantendo BRDX Smart original.");
                // The fallback backup reads the original disk directly with the default backup
                // options and reports 0–100% through the special backup mapping.
                var regularOperation = engine.StartBackup(descriptor, path, CreateBackupOptions(source, verifyAfterCompletion));
                Forward(regularOperation, descriptor.DisplayName, progress);
                using (cancellationToken.Register(regularOperation.Cancel))
                {
                    EnsureCompleted(await regularOperation.Completion);
                }
                ReportCanonicalImageProgress(progress, source, 100, "Imagem Smart criada; layout original preservado");
                return path;
            }

            // A fresh VHDX of the full disk length is created with no cache key, so it is never
            // reused.
            var preparation = await CompactNtfsCloneStager.CreateAsync(
                descriptor.Length,
                metadata.BytesToProcess,
                cancellationToken,
                WriteEngineLog);
            // await using disposes the VHDX on every exit from this block, including the early
            // return when shrinking would not pay off.
            await using (preparation)
            {
                {
                    // The staging clone turns off direct I/O, the USB scheduler and verification,
                    // skips verified free ranges, and uses 16 MiB chunks, queue depth 2 and
                    // pipeline depth 6.
                    var stagingOperation = engine.StartClone(
                        descriptor,
                        preparation.Descriptor,
                        CreateCloneOptions(false, preparation.Descriptor.Id, false) with
                        {
                            UseDirectIo = false,
                            UseUsbBusScheduler = false,
                            SkipVerifiedFreeRangesOnDestination = true,
                            WriteQueueDepth = 2,
                                ChunkSizeBytes = 16 * 1024 * 1024,
                                PipelineDepth = 6
                        });
                    // Mapped to 2–50% by the general formula: 50% of the clone shows as 26%.
                    Forward(stagingOperation, "Preparando layout portátil", progress, 2, 48);
                    using (cancellationToken.Register(stagingOperation.Cancel))
                    {
                        EnsureCompleted(await stagingOperation.Completion);
                    }
                }
                ReportCanonicalImageProgress(progress, source, 51, "Validando NTFS da cópia de trabalho");
                // The scan result is only logged; whether it repaired anything does not change the
                // steps that follow.
                var scan = await preparation.ScanAndRepairNtfsOnlineAsync(
                    compactLayout.WindowsPartition.Number,
                    compactLayout.WindowsPartition.Offset,
                    cancellationToken);
                WriteEngineLog(
                    $"Imagem canônica: scan NTFS rápido {(scan.WasRepaired ? "corrigiu metadados transitórios" : "confirmou volume íntegro")}; " +
                    $"tempo={scan.ScanMilliseconds:0} ms; código={scan.ExitCode}.");

                ReportCanonicalImageProgress(progress, source, 53, "Calculando redução segura do NTFS");
                CompactNtfsMinimumSize minimum;
                try
                {
                    // If the first size query fails with IOException or InvalidOperationException,
                    // the copy is repaired and queried once more; a second failure reaches the
                    // outer catch, which deletes the outputs.
                    minimum = await preparation.QueryMinimumSafeDiskSizeAsync(
                        compactLayout.WindowsPartition.Number,
                        compactLayout.WindowsPartition.Offset,
                        compactLayout.IsGpt,
                        cancellationToken);
                }
                catch (Exception exception) when (exception is IOException or InvalidOperationException)
                {
                    WriteEngineLog($"Imagem canônica: consulta NTFS exigiu reparo preventivo ({exception.Message}).");
                    var repair = await preparation.RepairNtfsForCanonicalImageAsync(
                        compactLayout.WindowsPartition.Number,
                        compactLayout.WindowsPartition.Offset,
                        cancellationToken);
                    WriteEngineLog(
                        $"Imagem canônica: NTFS temporário {(repair.WasRepaired ? "reparado" : "íntegro")}; " +
                        $"scan={repair.ScanMilliseconds:0} ms; reparo={repair.RepairMilliseconds:0} ms; " +
                        $"verificação={repair.VerificationMilliseconds:0} ms; códigos={repair.InitialExitCode}/{repair.RepairExitCode}/{repair.FinalExitCode}.");
                    minimum = await preparation.QueryMinimumSafeDiskSizeAsync(
                        compactLayout.WindowsPartition.Number,
                        compactLayout.WindowsPartition.Offset,
                        compactLayout.IsGpt,
                        cancellationToken);
                }

                // Compacting is kept only if it saves at least 1 GiB. Example: a 256 GB disk with
                // 255.5 GB recommended falls back to a plain backup; 100 GB recommended goes on to
                // shrink.
                var compactDiskSize = minimum.RecommendedDiskSize;
                const long minPayoffBytes = 1024L * 1024L * 1024L;
                if (compactDiskSize >= descriptor.Length - minPayoffBytes)
                {
                    WriteEngineLog(
                        $"Imagem canônica: NTFS já está próximo do mínimo seguro; " +
                        $"origem={descriptor.Length}, recomendado={compactDiskSize}. Mantendo layout original.");
                    // The fallback reads the original disk, not the VHDX, with progress mapped to
                    // 55–100% by the general formula.
                    var regularOperation = engine.StartBackup(descriptor, path, CreateBackupOptions(source, verifyAfterCompletion));
                    Forward(regularOperation, descriptor.DisplayName, progress, 55, 45);
                    using (cancellationToken.Register(regularOperation.Cancel))
                    {
                        EnsureCompleted(await regularOperation.Completion);
                    }
                    ReportCanonicalImageProgress(progress, source, 100, "Imagem Smart criada; NTFS já estava compacto");
                    return path;
                }

                ReportCanonicalImageProgress(progress, source, 55, "Reduzindo a cópia NTFS ao mínimo seguro");
                // The copy is shrunk to the recommended disk size; GPT and MBR use different
                // stager calls, as in the restore path.
                if (compactLayout.IsGpt)
                {
                    await preparation.PrepareGptNtfsForSmallerDiskAsync(
                        compactLayout.WindowsPartition.Number,
                        compactLayout.WindowsPartition.Offset,
                        compactDiskSize, cancellationToken);
                }
                else
                {
                    await preparation.ResizeNtfsPartitionAsync(
                        compactLayout.WindowsPartition.Number,
                        compactLayout.WindowsPartition.Offset,
                        compactDiskSize, cancellationToken);
                }
                await preparation.SetOfflineForCloneAsync(cancellationToken);
                // The backup reads the same VHDX but only up to compactDiskSize, so the image
                // records the shrunk length as its source length.
                var compactDescriptor = preparation.Descriptor with
                {
                    Length = compactDiskSize,
                    DisplayName = "Layout portátil preparado",
                    IsBlank = false
                };
                // The image keeps the original disk's name, model and serial, records the original
                // length and sets the minimum restore size to the compact size.
                var operation = engine.StartBackup(
                    compactDescriptor,
                    path,
                    CreateBackupOptions(source, verifyAfterCompletion) with
                    {
                        UseDirectIo = false,
                        UseUsbBusScheduler = false,
                        SourceNameOverride = descriptor.DisplayName,
                        SourceModelOverride = source.Model,
                        SourceSerialOverride = source.SerialNumber,
                        OriginalSourceLengthOverride = descriptor.Length,
                        MinimumRestoreSizeOverride = compactDiskSize,
                        CanonicalCompactLayout = true
                    });
                // Start 60 with span 40 selects the second special backup mapping: copying 60–94%,
                // finalizing 94–98%, verifying 98–99.4%.
                Forward(operation, "Gravando BRDX portátil definitiva", progress, 60, 40);
                using (cancellationToken.Register(operation.Cancel))
                {
                    EnsureCompleted(await operation.Completion);
                }
                // The written file is read back; a header length, flag, original length, minimum
                // size or partition end that disagrees throws, and the catch deletes the image.
                EnsureCanonicalCompactImage(path, descriptor.Length, compactDiskSize);
                ReportCanonicalImageProgress(progress, source, 100, "Imagem BRDX compacta validada");
                WriteEngineLog(
                    $"Imagem canônica concluída em duas passagens de dados: origem={descriptor.Length} bytes; " +
                    $"mínimo NTFS={minimum.MinimumPartitionSize} bytes; BRDX lógica={compactDiskSize} bytes.");
                return path;
            }
        }
        catch
        {
            // Both the final name and the name with .partial appended are deleted, and errors from
            // deletion are swallowed so the original exception is what surfaces.
            TryDeleteImage(path);
            TryDeleteImage(path + ".partial");
            throw;
        }
    }

    /// <summary>
    /// Options for every Smart backup here: Zstd level 1, 16 MiB chunks, pipeline depth 6, three
    /// read retries and continuing past read errors. Workers are half the processor count clamped
    /// to 1–4: 16 cores give 4, 2 cores give 1, 1 core gives 0 and then 1. Direct I/O and the USB
    /// scheduler apply only to USB sources.
    /// </summary>
    private static LorvimexBackupOptions CreateBackupOptions(DiskInfo source, bool verifyAfterCompletion) => new()
    {
        Mode = LorvimexCopyMode.Smart,
        Compression = LorvimexCompressionAlgorithm.Zstd,
        CompressionLevel = 1,
        CompressionWorkers = Math.Clamp(Environment.ProcessorCount / 2, 1, 4),
        ChunkSizeBytes = 16 * 1024 * 1024,
        PipelineDepth = 6,
        ReadRetryCount = 3,
        ContinueOnReadError = true,
        VerifyAfterCompletion = verifyAfterCompletion,
        UseDirectIo = source.IsUsb,
        UseUsbBusScheduler = source.IsUsb,
        RequestSnapshot = false
        ,
        OriginalSourceLengthOverride = source.SizeBytes,
        MinimumRestoreSizeOverride = source.SizeBytes,
        CanonicalCompactLayout = true
    };

    /// <summary>
    /// Returns the header and parsed metadata with no error handling, so callers see every read or
    /// parse exception.
    /// </summary>
    private static (BrdxHeader Header, BrdxMetadata Metadata) ReadImageHeaderAndMetadata(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var header = BrdxFormat.ReadHeader(stream);
        var bytes = new byte[checked((int)header.MetadataLength)];
        stream.Position = header.MetadataOffset;
        stream.ReadExactly(bytes);
        return (header, BrdxFormat.DeserializeMetadata(bytes));
    }

    /// <summary>
    /// Compares the written image with what the compact backup asked for; every partition must also
    /// end within the compact size.
    /// </summary>
    private static void EnsureCanonicalCompactImage(string path, long originalSourceLength, long compactDiskSize)
    {
        var (header, metadata) = ReadImageHeaderAndMetadata(path);
        if (header.SourceLength != compactDiskSize ||
            !metadata.CanonicalCompactLayout ||
            metadata.OriginalSourceLength != originalSourceLength ||
            metadata.MinimumRestoreSize != compactDiskSize ||
            metadata.Partitions.Any(partition => partition.Offset + partition.Length > compactDiskSize))
        {
            throw new BrdxIntegrityException(
                "A BRDX definitiva não preservou a geometria compacta esperada.");
        }
    }

    /// <summary>
    /// Reports stage steps outside engine operations; bytes processed and total both equal the
    /// source's CloneRequiredBytes, so the byte display stays full while Percent carries the
    /// position.
    /// </summary>
    private static void ReportCanonicalImageProgress(
        IProgress<DiskImageProgress> progress,
        DiskInfo source,
        double percent,
        string stage)
    {
        progress.Report(new DiskImageProgress
        {
            Stage = stage,
            Percent = percent,
            BytesProcessed = source.CloneRequiredBytes,
            TotalBytes = Math.Max(1, source.CloneRequiredBytes),
            CurrentTarget = source.DisplayName
        });
    }

    /// <summary>
    /// Throws when a BitLocker partition is present or when any partition lacks a Smart map and is
    /// not a small structural one; the message lists each such partition's number, file system and
    /// fallback reason joined by "; ".
    /// </summary>
    internal static void EnsureSmartImageDoesNotRequireRawFallback(BrdxMetadata metadata)
    {
        var bitLocker = FindBitLockerPartitionRequiringUnlockedMapping(metadata);
        if (bitLocker is not null)
        {
            throw new InvalidOperationException(
                $"A partição {bitLocker.Number} está protegida por BitLocker. " +
                "O backup Smart por leitura física ainda não suporta volumes cifrados, mesmo desbloqueados no Windows. " +
                "Use uma cópia RAW explicitamente ou uma origem completamente descriptografada. " +
                "Suspender a proteção não descriptografa os dados. " +
                "Os dados da origem não foram alterados.");
        }

        var uncertainPartitions = metadata.Partitions
            .Where(partition => !partition.IsSmartReliable && !IsExpectedRawStructuralPartitionForImage(partition))
            .ToArray();
        if (uncertainPartitions.Length == 0)
        {
            return;
        }

        var details = string.Join("; ", uncertainPartitions.Select(partition =>
            $"partição {partition.Number} ({partition.FileSystem}): {partition.FallbackReason}"));
        throw new InvalidOperationException(
            "A imagem foi interrompida antes de ler o disco inteiro: " +
            "não foi possível mapear com segurança os blocos usados. " +
            "Verifique o sistema de arquivos e tente novamente. " + details);
    }

    /// <summary>
    /// Returns the first partition in list order whose file system is BitLocker, or null when there
    /// is none.
    /// </summary>
    internal static LorvimexPartitionMetadata? FindBitLockerPartitionRequiringUnlockedMapping(BrdxMetadata metadata)
    {
        return metadata.Partitions.FirstOrDefault(partition => partition.FileSystem == LorvimexFileSystemKind.BitLocker);
    }

    /// <summary>
    /// The partition is looked up by number, since the remapped metadata may differ in other
    /// fields.
    /// </summary>
    internal static void EnsureBitLockerMappingBecameReliableNtfs(BrdxMetadata metadata, int partitionNumber)
    {
        var partition = metadata.Partitions.FirstOrDefault(candidate => candidate.Number == partitionNumber);
        if (partition is null ||
            partition.FileSystem != LorvimexFileSystemKind.Ntfs ||
            !partition.IsSmartReliable)
        {
            throw new InvalidOperationException(
                $"A partição BitLocker {partitionNumber} foi aberta, mas o mapa NTFS de blocos usados não pôde ser validado. " +
                "Nenhuma imagem RAW integral foi criada.");
        }
    }

    /// <summary>
    /// Accepts partitions from 1 byte up to 2 GiB inclusive. One type GUID is accepted with an
    /// Unknown, Raw or NTFS file system; two others only with Unknown. Example: a 600 MiB partition
    /// of the first type with NTFS returns true, while the same at 3 GiB returns false.
    /// </summary>
    private static bool IsExpectedRawStructuralPartitionForImage(LorvimexPartitionMetadata partition)
    {
        var length = partition.Length;
        if (length <= 0 || length > 2L * 1024 * 1024 * 1024)
        {
            return false;
        }
        if (partition.Type.Equals("de94bba4-06d1-4d40-a16a-bfd50179d6ac", StringComparison.OrdinalIgnoreCase))
        {
            return partition.FileSystem is LorvimexFileSystemKind.Unknown or LorvimexFileSystemKind.Raw or LorvimexFileSystemKind.Ntfs;
        }
        return partition.FileSystem == LorvimexFileSystemKind.Unknown &&
            (partition.Type.Equals("e3c9e316-0b5c-4db8-817d-f92df00215ae", StringComparison.OrdinalIgnoreCase) ||
             partition.Type.Equals("21686148-6449-6e6f-744e-656564454649", StringComparison.OrdinalIgnoreCase));
    }

    private static void TryDeleteImage(string path)
    {
        // Every deletion error is swallowed so cleanup never replaces the exception being
        // rethrown.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>
    /// Clones source onto target. When the target is smaller, or free space must be left beyond
    /// what the source layout allows, a single NTFS MBR disk or any GPT disk goes through compact
    /// staging; every other case is a direct clone. The layout service runs after either path.
    /// </summary>
    public async Task CloneAsync(
        DiskInfo source,
        DiskInfo target,
        DiskCloneOptions cloneOptions,
        IProgress<DiskImageProgress> progress,
        CancellationToken cancellationToken)
    {
        EnsureSafeSource(source);
        EnsureSafeCloneTarget(target);
        var sourceDescriptor = await WindowsPhysicalDiskIdentityResolver.ResolveForReadAsync(
            ToDescriptor(source),
            WriteEngineLog,
            cancellationToken,
            copyOperation: true,
            preferNativeFastPath: true);
        var targetDescriptor = ToDescriptor(target);
        // checked makes an overflowing subtraction throw instead of wrapping.
        var desiredLayoutBytes = checked(target.SizeBytes - cloneOptions.ReservedFreeSpaceBytes);
        // Example: a 500 GB source, a 1 TB target and LeaveFreeSpace with 600 GB reserved give 400
        // GB of layout, below the source, so staging is required.
        var requiresCompactStaging = target.SizeBytes < source.SizeBytes ||
                                     (cloneOptions.LayoutMode == CloneLayoutMode.LeaveFreeSpace &&
                                      desiredLayoutBytes < source.SizeBytes);
        if (requiresCompactStaging)
        {
            var metadata = await engine.AnalyzeAsync(sourceDescriptor, LorvimexCopyMode.Smart, cancellationToken);
            if (CanStageCompactNtfs(metadata) ||
                metadata.PartitionStyle.Equals("GPT", StringComparison.OrdinalIgnoreCase))
            {
                // This runs outside the try below, so a layout that cannot be compacted throws its
                // own message instead of the wrapped one.
                var layout = SelectCompactRestoreLayout(metadata, desiredLayoutBytes);
                await CloneCompactNtfsAsync(source, target, sourceDescriptor, targetDescriptor,
                    metadata, layout, cloneOptions,
                    progress, cancellationToken);
                await ApplyCloneLayoutAsync(source, target, cloneOptions, progress, cancellationToken);
                return;
            }
        }

        try
        {
            await RunPreparedCloneAsync(sourceDescriptor, target,
                CreateFastCloneOptions(source, target, targetDescriptor.Id, cloneOptions.VerifyAfterCompletion),
                progress, 0, 100, cancellationToken);
            await ApplyCloneLayoutAsync(source, target, cloneOptions, progress, cancellationToken);
        }
        catch (InvalidOperationException exception) when (requiresCompactStaging)
        {
            throw new InvalidOperationException(
                $"O destino possui {FormatBytes(target.SizeBytes)}, mas a origem ocupa um layout de {FormatBytes(source.SizeBytes)}. " +
                "A clonagem compacta exige que o Smart Reader reconheça com segurança as partições que precisam ser preservadas; " +
                "esta origem não passou nessa validação e precisa de destino com o mesmo tamanho ou maior.",
                exception);
        }
    }

    /// <summary>
    /// Clones the source into a VHDX of the source size, shrinks the chosen NTFS partition to the
    /// usable target size, sets the VHDX offline and clones it to the target. Progress runs 2–45%
    /// for the first copy, a 47% step for the resize and 50–100% for the final copy.
    /// </summary>
    private async Task CloneCompactNtfsAsync(
        DiskInfo source,
        DiskInfo target,
        LorvimexDeviceDescriptor sourceDescriptor,
        LorvimexDeviceDescriptor targetDescriptor,
        BrdxMetadata metadata,
        CompactRestoreLayout compactLayout,
        DiskCloneOptions cloneOptions,
        IProgress<DiskImageProgress> progress,
        CancellationToken cancellationToken)
    {
        var partition = compactLayout.WindowsPartition;
        var desiredDiskUse = target.SizeBytes - cloneOptions.ReservedFreeSpaceBytes;
        // The Windows partition must start before the usable end, or there is nothing left to
        // shrink into.
        if (desiredDiskUse <= partition.Offset)
        {
            throw new InvalidOperationException(
                "A partição Windows começa além do espaço utilizável de " +
                FormatBytes(desiredDiskUse) + " no destino.");
        }

        // On MBR every extent must already end within the usable space; GPT skips this, as its
        // layout selection already tested partition ends with the 1 MiB reserve.
        if (!compactLayout.IsGpt)
        {
            var lastLayoutByte = metadata.Extents.Max(extent => extent.Offset + extent.Length);
            if (lastLayoutByte > desiredDiskUse)
            {
                throw new InvalidOperationException(
                    $"Os dados NTFS alcançam {FormatBytes(lastLayoutByte)}, além do espaço utilizável de " +
                    $"{FormatBytes(desiredDiskUse)} no destino.");
            }
        }
        progress.Report(new DiskImageProgress
        {
            Stage = "Preparando redução segura do NTFS",
            Percent = 1,
            TotalBytes = metadata.Extents.Sum(extent => extent.Length),
            CurrentTarget = "VHDX temporário protegido"
        });
        var staging = await CompactNtfsCloneStager.CreateAsync(
            source.SizeBytes,
            metadata.Extents.Sum(extent => extent.Length),
            cancellationToken,
            WriteEngineLog);
        await using (staging)
        {
            // The first copy uses the base clone options, with verification on by default, since
            // the next steps resize this copy.
            var cloneOperation = engine.StartClone(sourceDescriptor, staging.Descriptor,
                CreateCloneOptions(source.IsUsb, staging.Descriptor.Id));
            Forward(cloneOperation, "Preparando NTFS compacto", progress, 2, 43);
            using (cancellationToken.Register(cloneOperation.Cancel))
            {
                EnsureCompleted(await cloneOperation.Completion);
            }

            progress.Report(new DiskImageProgress
            {
                Stage = "Redimensionando a cópia NTFS com segurança",
                Percent = 47,
                BytesProcessed = metadata.Extents.Sum(extent => extent.Length),
                TotalBytes = metadata.Extents.Sum(extent => extent.Length),
                CurrentTarget = "VHDX temporário protegido"
            });
            if (compactLayout.IsGpt)
            {
                await staging.PrepareGptNtfsForSmallerDiskAsync(
                    partition.Number,
                    partition.Offset,
                    desiredDiskUse,
                    cancellationToken);
            }
            else
            {
                await staging.ResizeNtfsPartitionAsync(
                    partition.Number,
                    partition.Offset,
                    desiredDiskUse,
                    cancellationToken);
            }
            await staging.SetOfflineForCloneAsync(cancellationToken);

            // The final copy runs through RunPreparedCloneAsync so the physical target gets the
            // same preparation and failure handling as a direct clone.
            await RunPreparedCloneAsync(staging.Descriptor, target,
                CreateFastCloneOptions(source, target, targetDescriptor.Id, cloneOptions.VerifyAfterCompletion) with
                {
                    SkipVerifiedFreeRangesOnDestination = true
                },
                progress, 50, 50, cancellationToken);
        }
        return;
    }

    /// <summary>
    /// Readies the physical target for a raw write, runs the clone, then asks Windows to finish the
    /// disk's state change. A failure before the clone started restores the disk's original state;
    /// a failure after only logs that it was left offline. Both finishing calls use
    /// CancellationToken.None so cancellation cannot interrupt them.
    /// </summary>
    private async Task RunPreparedCloneAsync(LorvimexDeviceDescriptor sourceDescriptor,
        DiskInfo target,
        LorvimexCloneOptions options,
        IProgress<DiskImageProgress> progress,
        double percentStart,
        double percentSpan,
        CancellationToken cancellationToken)
    {
        var targetDescriptor = ToDescriptor(target);
        var preparation = await WindowsPhysicalDiskPreparer.PrepareForRawWriteAsync(
            targetDescriptor,
            WriteEngineLog,
            cancellationToken);
        // Preparation may report a different disk number; the descriptor follows it so the engine
        // writes the disk that was prepared.
        if (preparation.IsActive &&
            preparation.DiskNumber != WindowsPhysicalDiskPreparer.GetPhysicalDiskNumber(targetDescriptor))
        {
            targetDescriptor = targetDescriptor.WithPhysicalDiskNumber(preparation.DiskNumber);
        }
        targetDescriptor = targetDescriptor with { IsBlank = true };
        // The confirmation is set from the final descriptor's id so it matches the disk actually
        // handed to the engine, even after a renumbering.
        options = options with { PhysicalTargetConfirmation = targetDescriptor.Id, SkipVerifiedFreeRangesOnDestination = true };
        var writeStarted = false;
        try
        {
            WriteEngineLog(
                $"Clone direto {targetDescriptor.Id}: I/O direto={options.UseDirectIo}; " +
                $"fila=QD{options.WriteQueueDepth}; chunk={options.ChunkSizeBytes / 1024 / 1024} MiB; " +
                $"pipeline={options.PipelineDepth}; origem={sourceDescriptor.Id}.");
            var operation = engine.StartClone(sourceDescriptor, targetDescriptor, options);
            Forward(operation, target.DisplayName, progress, percentStart, percentSpan);
            // Set after StartClone and Forward return, so an exception from starting the clone
            // still counts as an open failure.
            writeStarted = true;
            using (cancellationToken.Register(operation.Cancel))
                EnsureCompleted(await operation.Completion);
            try
            {
                await WindowsPhysicalDiskPreparer.CompleteSuccessfulRawWriteAsync(
                    preparation,
                    targetDescriptor,
                    false,
                    WriteEngineLog,
                    CancellationToken.None);
            }
            catch (Exception exception) when (exception is IOException or InvalidOperationException)
            {
                WriteEngineLog(
                    $"Clone de {targetDescriptor.Id} concluído; o Windows manteve o clone offline " +
                    $"por política de colisão/Storage: {exception.Message}");
            }
        }
        catch
        {
            if (!writeStarted)
            {
                await WindowsPhysicalDiskPreparer.RestoreOriginalStateAfterOpenFailureAsync(
                    preparation, targetDescriptor, WriteEngineLog, CancellationToken.None);
            }
            else
            {
                WindowsPhysicalDiskPreparer.LogLeftOfflineAfterFailure(
                    preparation, targetDescriptor, WriteEngineLog);
            }
            throw;
        }
    }

    /// <summary>
    /// Hands the finished target to the layout service with the chosen mode, the source size and
    /// the free space reserve.
    /// </summary>
    private static async Task ApplyCloneLayoutAsync(
        DiskInfo source,
        DiskInfo target,
        DiskCloneOptions options,
        IProgress<DiskImageProgress> progress,
        CancellationToken cancellationToken)
    {
        await WindowsRestoreLayoutService.ApplyAsync(
            target, options.LayoutMode, source.SizeBytes, options.ReservedFreeSpaceBytes,
            false, progress, cancellationToken);
        return;
    }

    /// <summary>
    /// Tunes clone options for the target: NVMe, detected by bus type or model text, gets 16 MiB
    /// chunks, pipeline depth 8 and queue depth 4; other targets get 8 MiB, depth 6 and queue 1 on
    /// USB or 2 otherwise. Direct I/O is off only for USB targets without NVMe markers, and the USB
    /// scheduler applies when either disk is USB.
    /// </summary>
    internal static LorvimexCloneOptions CreateFastCloneOptions(
        DiskInfo source,
        DiskInfo target,
        string physicalTargetConfirmation,
        bool verifyAfterCompletion)
    {
        var targetIsNvme = target.BusType.Contains("NVME", StringComparison.OrdinalIgnoreCase) ||
            target.Model.Contains("NVME", StringComparison.OrdinalIgnoreCase);
        return CreateCloneOptions(source.IsUsb || target.IsUsb, physicalTargetConfirmation, verifyAfterCompletion) with
        {
            ChunkSizeBytes = targetIsNvme ? 16 * 1024 * 1024 : 8 * 1024 * 1024,
            PipelineDepth = targetIsNvme ? 8 : 6,
            WriteQueueDepth = targetIsNvme ? 4 : (target.IsUsb ? 1 : 2),
            UseDirectIo = !target.IsUsb || targetIsNvme,
            SkipVerifiedFreeRangesOnDestination = true
        };
    }

    /// <summary>
    /// True only for a Smart MBR image with exactly one partition that is NTFS with IsSmartReliable
    /// set.
    /// </summary>
    private static bool CanStageCompactNtfs(BrdxMetadata metadata)
    {
        return metadata.Mode == LorvimexCopyMode.Smart &&
               metadata.PartitionStyle.Equals("MBR", StringComparison.OrdinalIgnoreCase) &&
               metadata.Partitions.Count == 1 &&
               metadata.Partitions[0].FileSystem == LorvimexFileSystemKind.Ntfs &&
               metadata.Partitions[0].IsSmartReliable;
    }

    /// <summary>
    /// Base clone options: Smart copy without compression, 8 MiB chunks, pipeline depth 4, three
    /// read retries, continuing past read errors, direct I/O, and permission to write the physical
    /// disk named by the confirmation id. Verification is on unless the caller passes false.
    /// </summary>
    private static LorvimexCloneOptions CreateCloneOptions(bool useUsbScheduler,
        string physicalTargetConfirmation,
        bool verifyAfterCompletion = true)
        => new()
        {
            Mode = LorvimexCopyMode.Smart,
            Compression = LorvimexCompressionAlgorithm.None,
            ChunkSizeBytes = 8 * 1024 * 1024,
            PipelineDepth = 4,
            ReadRetryCount = 3,
            ContinueOnReadError = true,
            VerifyAfterCompletion = verifyAfterCompletion,
            UseDirectIo = true,
            UseUsbBusScheduler = useUsbScheduler,
            AllowPhysicalTargetWrite = true,
            PhysicalTargetConfirmation = physicalTargetConfirmation
        };

    /// <summary>
    /// Restores the image to every target at once, waits for all of them, applies the layout to
    /// those that completed and then throws one exception naming every failed target. A target with
    /// a bad state or disk number stops the call before any restore starts.
    /// </summary>
    public async Task<DiskRestoreSummary> RestoreImageAsync(
        string imagePath,
        IReadOnlyList<DiskInfo> targets,
        IProgress<DiskImageProgress> progress,
        CancellationToken cancellationToken,
        bool verifyAfterCompletion = false,
        int concurrentTargetCount = 1,
        int batchTargetCount = 1,
        CloneLayoutMode layoutMode = CloneLayoutMode.KeepOriginal,
        long reservedFreeSpaceBytes = 0)
    {
        // Keyed by operation id and written from every operation's Error handler, so the last
        // message per target is kept.
        var lastErrors = new System.Collections.Concurrent.ConcurrentDictionary<Guid, string>();
        var imageRequiredBytes = TryReadRestoreBytes(imagePath, skipZeroRuns: false);
        var imageLayoutEnd = TryReadImageLayoutEnd(imagePath);
        // FileInfo.Length throws when the image is missing, before any target is touched.
        var imageFileLength = new FileInfo(imagePath).Length;
        var operations = new List<(DiskInfo Target, LorvimexOperation Operation)>();
        // All targets are checked and their descriptors built before any restore starts, so one
        // bad entry stops the whole batch early.
        foreach (var target in targets)
        {
            EnsureSafeRestoreTarget(target);
            _ = ToDescriptor(target);
        }
        foreach (var target in targets)
        {
            // concurrentTargetCount divides compression workers among targets, and
            // batchTargetCount above 1 keeps each disk offline after success.
            var options = CreateRestoreOptions(target, concurrentTargetCount,
                ToDescriptor(target).Id,
                verifyAfterCompletion,
                batchTargetCount);
            var operation = engine.StartRestore(imagePath, ToDescriptor(target), options);
            operation.Error += error => lastErrors[operation.Id] = error.Message;
            Forward(operation, target.DisplayName, progress);
            operations.Add((target, operation));
        }

        foreach (var (target, operation) in operations)
        {
            progress.Report(new DiskImageProgress
            {
                Stage = "Preparando destino",
                Percent = 0,
                CurrentTarget = target.DisplayName
            });
        }

        // Each target's completion is turned into a RestoreTargetCompletion, so one failed target
        // does not stop WhenAll from collecting the others.
        var completion = Task.WhenAll(operations.Select(async item =>
        {
            LorvimexOperationResult result;
            try
            {
                result = await item.Operation.Completion;
            }
            catch (Exception) when (item.Operation.State == LorvimexOperationState.Failed)
            {
                // The engine reports the error (lastErrors) and then rethrows; the batch sums up every target.
                result = new LorvimexOperationResult { OperationId = item.Operation.Id, State = LorvimexOperationState.Failed };
            }
            lastErrors.TryGetValue(item.Operation.Id, out var lastError);
            return new RestoreTargetCompletion(item.Target, result, lastError ?? "");
        }));
        // Registered after every operation started; a token that is already cancelled runs the
        // callback at once and cancels them all.
        using var registration = cancellationToken.Register(() => operations.ForEach(item => item.Operation.Cancel()));
        var targetCompletions = await completion;
        // Anything not Completed counts, including a Cancelled result returned without an
        // exception.
        var failed = targetCompletions.Where(result => result.Result.State != LorvimexOperationState.Completed).ToArray();
        foreach (var removed in failed)
        {
            // Targets whose error text looks like a disconnect get a final "Destino removido"
            // report at 0%; other failures keep their last progress.
            if (!IsLikelyRemovedTargetFailure(removed.Target, removed.LastError))
            {
                continue;
            }
            ReportTargetTerminalProgress(
                progress,
                removed.Target,
                Math.Max(1, removed.Result.BytesTotal),
                "Destino removido",
                0);
        }
        foreach (var completed in targetCompletions)
        {
            if (completed.Result.State != LorvimexOperationState.Completed)
            {
                continue;
            }
            // The restored disk is both source and target here, so the layout service receives the
            // target's own size as the source size.
            await ApplyCloneLayoutAsync(
                completed.Target,
                completed.Target,
                new DiskCloneOptions
                {
                    LayoutMode = layoutMode,
                    ReservedFreeSpaceBytes = reservedFreeSpaceBytes,
                    VerifyAfterCompletion = verifyAfterCompletion
                },
                progress,
                cancellationToken);
        }
        if (failed.Length > 0)
        {
            // Example message: "Falha em 1 de 3 disco(s). USB A: device removed", with entries
            // joined by " | ".
            throw new InvalidOperationException(
                "Falha em " + failed.Length + " de " + targets.Count + " disco(s). " +
                string.Join(" | ", failed.Select(item => item.Target.DisplayName + ": " + item.LastError)));
        }

        return new DiskRestoreSummary(targets.Count, targetCompletions.Where(r => r.Result.State == LorvimexOperationState.Completed).Select(r => r.Target.DisplayName).ToArray());
    }

    /// <summary>
    /// A sessão preserva o staging NTFS aberto até todos os destinos da
    /// imagem original concluírem o mapeamento Smart em paralelo.
    /// </summary>
    public sealed class CompactRestoreSession : IAsyncDisposable
    {
        /// <summary>
        /// The adapter's engine, shared so this session's clones run on the same engine as the rest
        /// of the adapter.
        /// </summary>
        private readonly LorvimexEngine engine;
        /// <summary>
        /// Owned by the session from construction on; DisposeAsync is its only release.
        /// </summary>
        private readonly CompactNtfsCloneStager stager;
        /// <summary>
        /// Set by DisposeAsync; RestoreTargetAsync throws ObjectDisposedException once it is true.
        /// </summary>
        private bool disposed;

        internal CompactRestoreSession(
            LorvimexEngine engine,
            CompactNtfsCloneStager stager,
            long sourceLength)
        {
            this.engine = engine;
            this.stager = stager;
            SourceLength = sourceLength;
        }

        public long SourceLength { get; }

        /// <summary>
        /// Exposes the staging VHDX so callers in the assembly can read the prepared layout.
        /// </summary>
        internal LorvimexDeviceDescriptor StagingDescriptor => stager.Descriptor;

        /// <summary>
        /// Clones the prepared VHDX onto one physical target smaller than the source, with the same
        /// open-failure and left-offline handling as RunPreparedCloneAsync. Progress maps to
        /// 38–100%, following the 38% reached during preparation.
        /// </summary>
        public async Task RestoreTargetAsync(
            DiskInfo target,
            IProgress<DiskImageProgress> progress,
            CancellationToken cancellationToken,
            bool verifyAfterCompletion,
            int batchTargetCount)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            EnsureSafeRestoreTarget(target);
            // A target at least as large as the source is refused; those restore straight from the
            // image.
            if (target.SizeBytes >= SourceLength)
            {
                throw new InvalidOperationException("A sessão compacta só deve ser usada em destinos menores que a imagem.");
            }

            var descriptor = ToDescriptor(target);
            var preparation = await WindowsPhysicalDiskPreparer.PrepareForRawWriteAsync(
                descriptor,
                WriteEngineLog,
                cancellationToken);
            var writeStarted = false;
            try
            {
                // Per-target tuning: a single USB target with NVMe markers gets 16 MiB chunks,
                // depth 8 and queue 4; every other target gets 8 MiB, depth 4 and queue 1. The USB
                // scheduler applies only to USB targets in a batch.
                var copyOptions = CreateCloneOptions(target.IsUsb, descriptor.Id) with
                {
                    ChunkSizeBytes = GetCompactRestoreChunkSizeBytes(target, batchTargetCount),
                    PipelineDepth = GetCompactRestorePipelineDepth(target, batchTargetCount),
                    VerifyAfterCompletion = verifyAfterCompletion,
                    SkipVerifiedFreeRangesOnDestination = true,
                    UseDirectIo = ShouldUseDirectIoForCompactRestore(target),
                    UseUsbBusScheduler = target.IsUsb && batchTargetCount > 1,
                    WriteQueueDepth = ShouldUseNvmeWriteQueue(target, batchTargetCount) ? 4 : 1,
                    SkipWindowsLayoutRefresh = true
                };
                WriteEngineLog(
                    $"Restore compacto {descriptor.Id}: I/O direto={copyOptions.UseDirectIo}; " +
                    $"fila de gravação=QD{copyOptions.WriteQueueDepth}; " +
                    $"chunk={copyOptions.ChunkSizeBytes / 1024 / 1024} MiB; " +
                    $"pipeline={copyOptions.PipelineDepth}; barramento={target.BusType}; modelo={target.Model}.");

                var copy = engine.StartClone(stager.Descriptor, descriptor, copyOptions);
                var cloneWatch = Stopwatch.StartNew();
                long lastProgressTicks = 0;
                // Records the elapsed ticks at each progress event; Interlocked keeps that 64-bit
                // value whole between the event thread and the read after completion.
                copy.Progress += _ => Interlocked.Exchange(ref lastProgressTicks, cloneWatch.ElapsedTicks);
                writeStarted = true;
                Forward(copy, target.DisplayName, progress, 38, 62);
                LorvimexOperationResult result;
                using (cancellationToken.Register(copy.Cancel))
                {
                    result = await copy.Completion;
                    EnsureCompleted(result);
                }
                cloneWatch.Stop();
                // Time spent after the last progress event, floored at zero. Example: a 120 s
                // clone whose last progress came at 115 s logs a 5000 ms tail.
                var finalizationTail = TimeSpan.FromSeconds(
                    Math.Max(0, cloneWatch.ElapsedTicks - Interlocked.Read(ref lastProgressTicks)) /
                    (double)Stopwatch.Frequency);
                WriteEngineLog(
                    $"Staging VHDX [leitura para clone]: {cloneWatch.Elapsed.TotalMilliseconds:0} ms; " +
                    $"dados Smart gravados={result.BytesProcessed} bytes; " +
                    $"[reconstrução GPT e flush final após último progresso]: {finalizationTail.TotalMilliseconds:0} ms; " +
                    $"destino={descriptor.Id}.");
                try
                {
                    // Passing batchTargetCount above 1 matches the batch rule elsewhere in this
                    // class, where batch targets stay offline after success.
                    await WindowsPhysicalDiskPreparer.CompleteSuccessfulRawWriteAsync(
                        preparation,
                        descriptor,
                        batchTargetCount > 1,
                        WriteEngineLog,
                        CancellationToken.None);
                }
                catch (Exception exception) when (exception is IOException or InvalidOperationException)
                {
                    WriteEngineLog(
                        $"Restore compacto de {descriptor.Id} concluído; o Windows/WinPE não confirmou " +
                        $"a mudança final de estado do disco: {exception.Message}");
                }
            }
            catch
            {
                if (!writeStarted)
                {
                    await WindowsPhysicalDiskPreparer.RestoreOriginalStateAfterOpenFailureAsync(
                        preparation, descriptor, WriteEngineLog, CancellationToken.None);
                }
                else
                {
                    WindowsPhysicalDiskPreparer.LogLeftOfflineAfterFailure(
                        preparation, descriptor, WriteEngineLog);
                }
                throw;
            }
        }

        /// <summary>
        /// Disposing twice is a no-op; the stager is disposed only on the first call.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (disposed) return;
            disposed = true;
            await stager.DisposeAsync();
        }
    }

    /// <summary>
    /// Sends a final report for one target: the total is at least 1, bytes processed equal the
    /// total only at 100% or more, percent is clamped to 0–100, and speed and remaining time are
    /// zeroed.
    /// </summary>
    private static void ReportTargetTerminalProgress(
        IProgress<DiskImageProgress> progress,
        DiskInfo target,
        long totalBytes,
        string stage,
        double percent)
    {
        var safeTotal = Math.Max(1, totalBytes);
        progress.Report(new DiskImageProgress
        {
            Stage = stage,
            BytesProcessed = percent >= 100 ? safeTotal : 0,
            TotalBytes = safeTotal,
            Percent = Math.Clamp(percent, 0, 100),
            BytesPerSecond = 0,
            EstimatedRemaining = TimeSpan.Zero,
            CurrentTarget = target.DisplayName
        });
    }

    /// <summary>
    /// Guesses from error text whether a target was unplugged: null or empty gives false, any
    /// listed phrase matches case-insensitively in Portuguese or English, and for USB targets a
    /// timeout also counts. Example: "Device is not ready" gives true; "timeout" on a non-USB disk
    /// gives false.
    /// </summary>
    internal static bool IsLikelyRemovedTargetFailure(DiskInfo target, string message)
    {
        var safeMessage = message ?? "";
        if (safeMessage.Length == 0)
        {
            return false;
        }
        var explicitRemovalSignals = new[]
        {
            "destino removido",
            "disco removido",
            "destinos foram removidos",
            "destino não está mais conectado",
            "destino foi reenumerado",
            "device removed",
            "device was removed",
            "surprise removal",
            "desconect",
            "dispositivo não está pronto",
            "device is not ready",
            "device not connected",
            "no such device",
            "erro do dispositivo de e/s",
            "i/o device error"
        };
        if (explicitRemovalSignals.Any(signal => safeMessage.Contains(signal, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        return target.IsUsb &&
               (safeMessage.Contains("timeout", StringComparison.OrdinalIgnoreCase) ||
                safeMessage.Contains("tempo limite", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Restore options: workers are the processor count divided by the number of concurrent
    /// targets, clamped to 1–4, so 8 cores with 4 targets give 2 and with 1 target give 4. Direct
    /// I/O for non-USB disks, the USB scheduler for USB ones, a 2-minute I/O timeout, zero runs
    /// skipped, and disks kept offline in batches.
    /// </summary>
    internal static LorvimexRestoreOptions CreateRestoreOptions(
        DiskInfo target,
        int concurrentTargetCount,
        string physicalTargetConfirmation,
        bool verifyAfterCompletion = false,
        int batchTargetCount = 1)
        => new()
        {
            Compression = LorvimexCompressionAlgorithm.Zstd,
            CompressionWorkers = Math.Clamp(Environment.ProcessorCount / Math.Max(1, concurrentTargetCount), 1, 4),
            ChunkSizeBytes = 8 * 1024 * 1024,
            PipelineDepth = 4,
            VerifyAfterCompletion = verifyAfterCompletion,
            UseDirectIo = !target.IsUsb,
            UseUsbBusScheduler = target.IsUsb,
            IoTimeout = TimeSpan.FromMinutes(2),
            SkipZeroRunsOnRestore = true,
            KeepPhysicalTargetOfflineAfterSuccess = batchTargetCount > 1,
            AllowPhysicalTargetWrite = true,
            PhysicalTargetConfirmation = physicalTargetConfirmation
        };

    /// <summary>
    /// Direct I/O for any non-USB target, and for USB targets whose bus type or model mentions
    /// NVMe.
    /// </summary>
    internal static bool ShouldUseDirectIoForCompactRestore(DiskInfo target) =>
        !target.IsUsb ||
        target.BusType.Contains("NVME", StringComparison.OrdinalIgnoreCase) ||
        target.Model.Contains("NVME", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True only for a single USB target with NVMe markers, since non-USB targets are excluded by
    /// IsUsb before the direct I/O test matters.
    /// </summary>
    internal static bool ShouldUseNvmeWriteQueue(DiskInfo target, int batchTargetCount) =>
        batchTargetCount == 1 && target.IsUsb && ShouldUseDirectIoForCompactRestore(target);

    /// <summary>
    /// 16 MiB chunks for a single USB NVMe target, 8 MiB otherwise.
    /// </summary>
    internal static int GetCompactRestoreChunkSizeBytes(DiskInfo target, int batchTargetCount) =>
        ShouldUseNvmeWriteQueue(target, batchTargetCount) ? 16 * 1024 * 1024 : 8 * 1024 * 1024;

    /// <summary>
    /// Pipeline depth 8 for a single USB NVMe target, 4 otherwise.
    /// </summary>
    internal static int GetCompactRestorePipelineDepth(DiskInfo target, int batchTargetCount) =>
        ShouldUseNvmeWriteQueue(target, batchTargetCount) ? 8 : 4;

    /// <summary>
    /// A numeric disk number becomes a physical disk descriptor; any other value must name an
    /// existing file, or it throws. The last argument is true when the partition style reads RAW,
    /// and the PnP id is copied onto the result.
    /// </summary>
    private static LorvimexDeviceDescriptor ToDescriptor(DiskInfo disk)
    {
        if (!int.TryParse(disk.Number, out var diskNumber))
        {
            // Um arquivo de imagem de disco faz as vezes de disco (laboratório e testes).
            return File.Exists(disk.Number)
                ? LorvimexDeviceDescriptor.File(disk.Number)
                : throw new InvalidOperationException("Número de disco inválido: " + disk.Number + ".");
        }

        // Every USB disk is given the same bus name, while other disks get one made from bus type
        // and disk number.
        var busName = disk.IsUsb ? "USB:default-dock" : disk.BusType + ":" + disk.Number;
        return LorvimexDeviceDescriptor.PhysicalDisk(
            diskNumber,
            disk.SizeBytes,
            ParseSectorSize(disk.LogicalSectorSize, 512),
            ParseSectorSize(disk.PhysicalSectorSize, 4096),
            disk.Model,
            disk.SerialNumber,
            busName,
            disk.IsProtectedSystemDisk,
            disk.PartitionStyle.Equals("RAW", StringComparison.OrdinalIgnoreCase)) with
        {
            PnpDeviceId = disk.PnpDeviceId
        };
    }

    private static void Forward(
        LorvimexOperation operation,
        string targetName,
        IProgress<DiskImageProgress> progress,
        double percentStart = 0,
        double percentSpan = 100)
    {
        // The percent reaching the caller comes from MapOperationPercent, not straight from the
        // engine; a total of zero or less counts as 0% locally.
        operation.Progress += value =>
        {
            var localPercent = value.TotalBytes <= 0
                ? 0
                : Math.Clamp(value.BytesTransferred * 100.0 / value.TotalBytes, 0, 100);
            var percent = MapOperationPercent(value, localPercent, percentStart, percentSpan);
            progress.Report(new DiskImageProgress
            {
                Stage = value.Stage,
                BytesProcessed = value.BytesTransferred,
                TotalBytes = value.TotalBytes,
                Percent = percent,
                BytesPerSecond = value.MegabytesPerSecond * 1024 * 1024,
                EstimatedRemaining = value.EstimatedRemaining,
                CurrentTarget = targetName
            });
        };
        // Every engine error goes to the log, marked when the engine continued with zeros; nothing
        // is rethrown here.
        operation.Error += error => WriteEngineLog(
            $"Operação {error.OperationId} disco {error.DiskId} offset {error.Offset}: {error.Message} " +
            $"{(error.ContinuedWithZeros ? "[continuou com zeros]" : "")}");
    }

    /// <summary>
    /// Maps local progress onto the caller's scale, with stage words choosing bands. Backup or
    /// clone over 0–100: copying 0–94, finalizing 94–96, verifying 96–99.4, so 50% copy shows 47
    /// and 50% verify 97.7. Restore over 0–100: preparing or opening 0, reading or decompressing
    /// 0.25–2, writing 2–96, verifying 96–99.4. Any other case, including unmatched restore stages,
    /// is start plus local times span over 100, clamped to 0–100.
    /// </summary>
    private static double MapOperationPercent(LorvimexProgress value, double localPercent, double percentStart, double percentSpan)
    {
        if (value.OperationType is LorvimexOperationType.Backup or LorvimexOperationType.Clone && percentStart == 0 && percentSpan == 100)
        {
            // "verific" is tested before "finaliz", so a stage containing both gets the verify
            // band.
            if (value.Stage.Contains("verific", StringComparison.OrdinalIgnoreCase))
            {
                return Math.Clamp(96 + localPercent * 3.4 / 100, 96, 99.4);
            }
            if (value.Stage.Contains("finaliz", StringComparison.OrdinalIgnoreCase))
            {
                return Math.Clamp(94 + localPercent * 2 / 100, 94, 96);
            }
            return Math.Clamp(localPercent * 94 / 100, 0, 94);
        }
        if (value.OperationType is LorvimexOperationType.Backup or LorvimexOperationType.Clone && percentStart == 60 && percentSpan == 40)
        {
            if (value.Stage.Contains("verific", StringComparison.OrdinalIgnoreCase))
            {
                return Math.Clamp(98 + localPercent * 1.4 / 100, 98, 99.4);
            }
            if (value.Stage.Contains("finaliz", StringComparison.OrdinalIgnoreCase))
            {
                return Math.Clamp(94 + localPercent * 4 / 100, 94, 98);
            }
            return Math.Clamp(60 + localPercent * 34 / 100, 60, 94);
        }
        if (value.OperationType == LorvimexOperationType.Restore && percentStart == 0 && percentSpan == 100)
        {
            if (value.Stage.Contains("verific", StringComparison.OrdinalIgnoreCase))
            {
                return Math.Clamp(96 + localPercent * 3.4 / 100, 96, 99.4);
            }
            if (value.Stage.Contains("prepar", StringComparison.OrdinalIgnoreCase) ||
                value.Stage.Contains("abrindo", StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }
            if (value.Stage.Contains("lendo", StringComparison.OrdinalIgnoreCase) ||
                value.Stage.Contains("descompact", StringComparison.OrdinalIgnoreCase))
            {
                return Math.Clamp(0.25 + localPercent * 1.75 / 100, 0.25, 2);
            }
            if (value.Stage.Contains("grava", StringComparison.OrdinalIgnoreCase) ||
                value.Stage.Contains("restaur", StringComparison.OrdinalIgnoreCase) ||
                value.Stage.Contains("aplic", StringComparison.OrdinalIgnoreCase))
            {
                return Math.Clamp(2 + localPercent * 94 / 100, 2, 96);
            }
        }
        return Math.Clamp(percentStart + localPercent * percentSpan / 100, 0, 100);
    }

    /// <summary>
    /// Cancelled becomes OperationCanceledException so callers see a normal cancellation; any other
    /// state except Completed becomes InvalidOperationException naming it.
    /// </summary>
    private static void EnsureCompleted(LorvimexOperationResult result)
    {
        if (result.State == LorvimexOperationState.Cancelled)
            throw new OperationCanceledException();
        if (result.State != LorvimexOperationState.Completed)
            throw new InvalidOperationException($"Lorvimex Engine terminou no estado {result.State}.");
    }

    private static void EnsureSafeSource(DiskInfo source)
    {
        // Refuses only a read-only source that also reports a size of zero or less; a read-only
        // source with a positive size passes.
        if (source.IsReadOnly && source.SizeBytes <= 0)
            throw new InvalidOperationException("A origem não está disponível para leitura.");
        // The system disk is refused whatever its other state.
        if (source.IsProtectedSystemDisk)
        {
            throw new InvalidOperationException("Backup/clonagem online do disco do sistema exige snapshot VSS por volume. O Lorvimex Engine recusou uma leitura RAW inconsistente; use mídia de recuperação ou um disco externo/offline.");
        }
    }

    internal static void EnsureSafeCloneTarget(DiskInfo target)
    {
        EnsureSafeTarget(target, allowOffline: true, allowSoftwareReadOnly: false);
    }

    internal static void EnsureSafeRestoreTarget(DiskInfo target) =>
        EnsureSafeTarget(target, allowOffline: true, allowSoftwareReadOnly: true);

    /// <summary>
    /// Refuses the system or application disk. A read-only flag refuses a clone target, but a
    /// restore target only when its operational status is WMIOnly. Both wrappers here pass
    /// allowOffline true, so offline targets pass this check.
    /// </summary>
    private static void EnsureSafeTarget(
        DiskInfo target,
        bool allowOffline,
        bool allowSoftwareReadOnly)
    {
        if (target.IsProtectedSystemDisk) throw new InvalidOperationException("O Lorvimex Engine recusou escrita no disco do sistema/aplicativo.");
        if (target.IsReadOnly &&
            (!allowSoftwareReadOnly ||
             target.OperationalStatus.Equals("WMIOnly", StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("O disco de destino está somente leitura.");
        }
        if (target.IsOffline && !allowOffline) throw new InvalidOperationException("O disco de destino está offline.");
    }

    /// <summary>
    /// Keeps only the digits of the text and parses them, returning the fallback when nothing
    /// parses or the result is zero or less. Example: "4096 B" gives 4096; an empty value gives the
    /// fallback.
    /// </summary>
    private static int ParseSectorSize(string value, int fallback)
    {
        if (!int.TryParse(new string(value.Where(char.IsDigit).ToArray()), out var size) || size <= 0)
            return fallback;
        return size;
    }

    /// <summary>
    /// Each character invalid in a file name on this platform becomes an underscore; valid
    /// characters stay as they are.
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars().ToHashSet();
        return new string(value.Select(character => invalid.Contains(character) ? '_' : character).ToArray());
    }

    /// <summary>
    /// Adds up the original length of every index entry, leaving out zero-run chunks wholly inside
    /// the metadata's free zero extents when skipZeroRuns is set and the image has the Smart flag
    /// and metadata. With skipZeroRuns false, every entry counts. Any failure returns null.
    /// </summary>
    private static long? TryReadRestoreBytes(string imagePath, bool skipZeroRuns)
    {
        try
        {
            using var stream = File.OpenRead(imagePath);
            var header = BrdxFormat.ReadHeader(stream);
            var freeZeroExtents = Array.Empty<LorvimexExtent>();
            if (skipZeroRuns && ((BrdxFileFlags)header.Flags).HasFlag(BrdxFileFlags.Smart) && header.MetadataLength > 0)
            {
                var metadataBytes = new byte[checked((int)header.MetadataLength)];
                stream.Position = header.MetadataOffset;
                stream.ReadExactly(metadataBytes);
                freeZeroExtents = BrdxFormat.DeserializeMetadata(metadataBytes).ZeroExtents.ToArray();
            }
            return BrdxFormat.ReadIndex(stream, header)
                .Where(entry => !ShouldSkipRestoreEntry(entry, freeZeroExtents, skipZeroRuns))
                .Sum(entry => (long)entry.OriginalLength);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// An entry is skipped only when skipping is on, it is flagged ZeroRun, and it lies wholly
    /// inside a free extent.
    /// </summary>
    private static bool ShouldSkipRestoreEntry(BrdxIndexEntry entry, IReadOnlyList<LorvimexExtent> freeZeroExtents, bool skipFreeZeroRuns) =>
        skipFreeZeroRuns &&
        ((BrdxChunkFlags)entry.Flags).HasFlag(BrdxChunkFlags.ZeroRun) &&
        IsContainedInFreeExtent(entry.SourceOffset, entry.OriginalLength, freeZeroExtents);

    /// <summary>
    /// Tests whether offset..offset+length lies inside any single extent. Example: 4096..8192
    /// inside an extent from 0 of 1 MiB is contained; a run crossing two extents is not. checked
    /// turns an overflowing end into OverflowException.
    /// </summary>
    private static bool IsContainedInFreeExtent(long offset, long length, IReadOnlyList<LorvimexExtent> freeZeroExtents)
    {
        var end = checked(offset + length);
        foreach (var extent in freeZeroExtents)
        {
            if (offset >= extent.Offset && end <= extent.Offset + extent.Length) return true;
        }
        return false;
    }

    /// <summary>
    /// Divides by 1024 three times but labels the result GB, with one decimal: 500107862016 bytes
    /// shows as 465.8 GB.
    /// </summary>
    private static string FormatBytes(long bytes) => $"{bytes / 1024.0 / 1024 / 1024:0.0} GB";

    /// <summary>
    /// Appends a timestamped line to lorvimex-engine.log in a LorvimexData folder under the app's
    /// base directory; every error is swallowed so logging never interrupts a disk operation.
    /// </summary>
    private static void WriteEngineLog(string message)
    {
        try
        {
            var root = Path.Combine(AppContext.BaseDirectory, "LorvimexData");
            Directory.CreateDirectory(root);
            File.AppendAllText(Path.Combine(root, "lorvimex-engine.log"), $"[{DateTime.Now:O}] {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Pairs a target with its final result and last error text; an empty string means no error
    /// message was recorded.
    /// </summary>
    private sealed record RestoreTargetCompletion(
        DiskInfo Target,
        LorvimexOperationResult Result,
        string LastError);
}
