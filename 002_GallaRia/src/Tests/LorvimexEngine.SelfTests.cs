/*
 * Self-tests for the Lorvimex clone, backup and verify engine and for its USB bus scheduler. Each
 * test writes files under the given root and drives the engine through them. Results are checked
 * with assertions that carry Portuguese failure messages. The compact GPT test calls
 * BuildSyntheticGptUefiNtfsDisk to assemble a 96 MiB GPT image in memory, with valid CRCs from
 * WriteGptEntry, WriteGptHeader and ComputeGptCrc32. It clones that image in parallel onto four
 * smaller targets and compares the boot-critical byte ranges. The other tests cover raw cloning
 * with its progress stages, pause and resume, detection of BRDX corruption, and calibration of the
 * scheduler's slot count.
 */
using GallaRia.Engine;
using GallaRia.Models;
using GallaRia.Services;
using System.Buffers.Binary;
using System.Text;

namespace GallaRia.Tests;

public static partial class LorvimexEngineSelfTests
{
    /// <summary>
    /// Clones a 96 MiB GPT source whose data ends early onto four 80 MiB targets at the same time,
    /// so the smart copy must fit into a smaller disk.
    /// </summary>
    private static async Task CompactGptFourTargetClone(string root)
    {
        // Passed as the NTFS partition's last LBA. It ends NTFS at 161792 * 512 = 79 MiB, even
        // though the disk geometry reaches 96 MiB.
        const int sourceUsedSectors = 161791;
        var source = NewPath(root, "compact-gpt-source.img");
        var layout = BuildSyntheticGptUefiNtfsDisk(96 * 1024 * 1024, sourceUsedSectors);
        await File.WriteAllBytesAsync(source, layout.Bytes);

        var sourceMetadata = await SmartExtentPlanner.BuildMetadataAsync(
            LorvimexDeviceDescriptor.File(source),
            LorvimexCopyMode.Smart,
            "GPT compacto de laboratório",
            0L,
            CancellationToken.None);
        AssertEqual("GPT", sourceMetadata.PartitionStyle, "origem compacta não foi reconhecida como GPT");
        Assert(sourceMetadata.Partitions.Any(partition =>
                partition.FileSystem == LorvimexFileSystemKind.Fat32 && partition.IsSmartReliable),
            "ESP FAT32 da origem compacta não é confiável");
        Assert(sourceMetadata.Partitions.Any(partition =>
                partition.FileSystem == LorvimexFileSystemKind.Ntfs && partition.IsSmartReliable),
            "NTFS da origem compacta não é confiável");
        const long safeTargetBytes = 80L * 1024 * 1024;
        // For the NTFS entry (LBAs 40960..161791), offset 20 MiB + length 59 MiB + 1 MiB of margin
        // = 80 MiB, so it fits exactly. The ESP at 1 MiB + 16 MiB fits easily.
        Assert(sourceMetadata.Partitions.All(partition => partition.Offset + partition.Length + (1L << 20) <= safeTargetBytes),
            "staging sintético não ficou dentro do destino menor");

        var targets = Enumerable.Range(1, 4)
            .Select(number => NewPath(root, $"compact-gpt-target-{number}.img"))
            .ToArray();
        foreach (var target in targets)
        {
            await using var output = new FileStream(
                target,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None);
            output.SetLength(safeTargetBytes);
        }

        var engine = NewEngine(root);
        var options = new LorvimexCloneOptions
        {
            Mode = LorvimexCopyMode.Smart,
            Compression = LorvimexCompressionAlgorithm.None,
            CoalescingThresholdBytes = 0,
            ChunkSizeBytes = 4 * 1024 * 1024,
            PipelineDepth = 3,
            WriteQueueDepth = 3,
            VerifyAfterCompletion = true,
            UseDirectIo = false,
            UseUsbBusScheduler = false,
            SkipWindowsLayoutRefresh = true
        };
        // All four clones read the same source at once. WaitAsync throws TimeoutException if they
        // take more than 60 s together.
        var results = await Task.WhenAll(targets.Select((target, index) =>
            engine.StartClone(
                LorvimexDeviceDescriptor.File(source),
                LorvimexDeviceDescriptor.File(target, safeTargetBytes, $"CompactTarget{index + 1}") with { IsBlank = true },
                options).Completion))
            .WaitAsync(TimeSpan.FromSeconds(60));
        Assert(results.All(result => result.State == LorvimexOperationState.Completed),
            "um dos quatro clones GPT compactos não concluiu");
        Assert(results.All(result => result.Verified),
            "um dos quatro clones GPT compactos não verificou os extents ocupados");

        foreach (var target in targets)
        {
            AssertEqual(safeTargetBytes, new FileInfo(target).Length,
                "clone compacto alterou o tamanho do destino de laboratório");
            // The four compared ranges are the FAT32 boot sector, the BOOTX64.EFI and BCD data
            // clusters, and the NTFS boot sector. The offsets come from the layout record.
            await AssertRangeEqual(
                source,
                target,
                layout.EfiOffset,
                512,
                "ESP não foi preservada em " + Path.GetFileName(target));
            await AssertRangeEqual(
                source,
                target,
                layout.EfiBootDataOffset,
                4096,
                "BOOTX64.EFI não foi preservado em " + Path.GetFileName(target));
            await AssertRangeEqual(
                source,
                target,
                layout.BcdDataOffset,
                4096,
                "BCD não foi preservado byte a byte em " + Path.GetFileName(target));
            await AssertRangeEqual(
                source,
                target,
                layout.NtfsOffset,
                512,
                "boot NTFS não foi preservado em " + Path.GetFileName(target));
            await VerifyCompactGptHeadersAsync(safeTargetBytes, target);
        }
    }

    /// <summary>
    /// Restores a real BRDX image into a throwaway raw file that is smaller than the image, using a
    /// compact restore session as the clone source.
    /// </summary>
    private static async Task RealCompactImageLab(string root, string imagePath)
    {
        if (!File.Exists(imagePath))
            throw new FileNotFoundException("Imagem BRDX do laboratório não encontrada.", imagePath);

        // A missing or unparsable variable fails TryParse, and so does any size up to 4 GiB
        // (4294967296 bytes). Both cases stop the test before any file is created.
        if (!long.TryParse(
                Environment.GetEnvironmentVariable("LORVIMEX_COMPACT_LAB_TARGET_BYTES"),
                out long targetSize) || targetSize <= 4L * 1024 * 1024 * 1024)
        {
            throw new InvalidOperationException(
                "LORVIMEX_COMPACT_LAB_TARGET_BYTES precisa informar o tamanho seguro do RAW descartável.");
        }

        var progress = new Progress<DiskImageProgress>(_ => { });
        var adapter = new LorvimexEngineAdapter();
        // The session is disposed when the method exits. Its staging descriptor is only used while
        // the session is alive.
        await using var session = await adapter.PrepareCompactRestoreAsync(
            imagePath,
            targetSize,
            progress,
            CancellationToken.None);
        // If the image were not larger than the target, the run would not exercise compaction.
        Assert(session.SourceLength > targetSize,
            "imagem real não é maior que o alvo compacto de laboratório");

        var target = NewPath(root, "real-compact-target.raw");
        await using (var output = new FileStream(
                         target,
                         FileMode.Create,
                         FileAccess.Write,
                         FileShare.None))
        {
            output.SetLength(targetSize);
        }

        var engine = NewEngine(root);
        var operation = engine.StartClone(
            session.StagingDescriptor,
            LorvimexDeviceDescriptor.File(target, targetSize, "RealCompactLab") with { IsBlank = true },
            new LorvimexCloneOptions
            {
                Mode = LorvimexCopyMode.Smart,
                Compression = LorvimexCompressionAlgorithm.None,
                ChunkSizeBytes = 8 * 1024 * 1024,
                PipelineDepth = 4,
                VerifyAfterCompletion = true,
                UseDirectIo = false,
                UseUsbBusScheduler = false,
                SkipWindowsLayoutRefresh = true
            });
        var result = await operation.Completion.WaitAsync(TimeSpan.FromHours(2));
        AssertEqual(LorvimexOperationState.Completed, result.State,
            "clone da imagem real para RAW descartável não concluiu");
        Assert(result.Verified, "extents da imagem real não foram verificados no RAW descartável");
        await VerifyCompactGptHeadersAsync(targetSize, target);
    }

    /// <summary>
    /// Builds a whole GPT disk in a byte array. Worked for 96 MiB: 196608 LBAs, backup header at
    /// LBA 196607, backup entries from LBA 196575, and a default NTFS last LBA of 196574.
    /// </summary>
    private static GptUefiNtfsLayout BuildSyntheticGptUefiNtfsDisk(
        int diskSize,
        int? ntfsLastLbaOverride = null)
    {
        int totalLbas = diskSize / 512;
        int backupHeaderLba = totalLbas - 1;
        int backupEntriesStartLba = backupHeaderLba - 32;
        int ntfsOriginalLastLba = backupEntriesStartLba - 1;
        int ntfsLastLba = ntfsLastLbaOverride ?? ntfsOriginalLastLba;
        // The lower bound is NTFS's first LBA, so the partition is never inverted. The upper bound
        // keeps NTFS clear of the backup entry array.
        if (ntfsLastLba < 40960 || ntfsLastLba > ntfsOriginalLastLba)
            throw new ArgumentOutOfRangeException(nameof(ntfsLastLbaOverride));
        // Uses long arithmetic because multiplying an LBA by 512 can exceed int for large disks.
        long ntfsPartitionLength = (ntfsLastLba + 1) * 512L;
        const int ntfsOffset = 20 * 1024 * 1024;

        var bytes = new byte[diskSize];
        // The NTFS image is sized to end at ntfsLastLba and copied to offset 0. Sector 0 is then
        // overwritten with a protective MBR.
        BuildSyntheticNtfsDisk(
                (int)ntfsPartitionLength,
                ntfsOffset,
                false)
            .CopyTo(bytes.AsSpan(0));
        bytes.AsSpan(0, 512).Clear();
        bytes[510] = 0x55;
        bytes[511] = 0xAA;
        // First MBR partition slot: type 0xEE at +4, start LBA 1 at +8, and size at +12, clamped
        // to uint.MaxValue (196607 for 96 MiB).
        var protectiveMbr = bytes.AsSpan(446, 16);
        protectiveMbr[4] = 0xEE;
        BinaryPrimitives.WriteUInt32LittleEndian(protectiveMbr[8..], 1);
        BinaryPrimitives.WriteUInt32LittleEndian(
            protectiveMbr[12..],
            (uint)Math.Min(uint.MaxValue, totalLbas - 1L));

        // 128 entries of 128 bytes make 16 KiB, which is 32 sectors. This is why the backup array
        // starts 32 LBAs before the backup header and the first usable LBA is 34.
        var entries = new byte[128 * 128];
        const string efiTypeGuid = "C12A7328-F81F-11D2-BA4B-00A0C93EC93B";
        const string windowsDataTypeGuid = "EBD0A0A2-B9E5-4433-87C0-68B6B72699C7";
        // The ESP covers LBAs 2048..34815, which is 32768 sectors (16 MiB) starting at 1 MiB. This
        // matches `efi` and the FAT32 total-sector count below.
        WriteGptEntry(entries.AsSpan(0, 128), Guid.Parse(efiTypeGuid), Guid.NewGuid(),
            2048, 34815, "EFI System Partition");
        WriteGptEntry(entries.AsSpan(128, 128), Guid.Parse(windowsDataTypeGuid), Guid.NewGuid(),
            40960, ntfsLastLba, "Windows Data");
        entries.CopyTo(bytes, 2 * 512);
        entries.CopyTo(bytes, backupEntriesStartLba * 512);
        // The CRC covers the full 16 KiB array, including the 126 all-zero entries.
        uint entriesCrc = ComputeGptCrc32(entries);

        Guid diskGuid = Guid.NewGuid();
        // Both headers use the original last usable LBA, not the override. The GPT therefore still
        // describes a 96 MiB disk even when NTFS ends earlier.
        WriteGptHeader(bytes.AsSpan(512, 512), 1, backupHeaderLba, 34,
            ntfsOriginalLastLba, diskGuid, 2, entriesCrc);
        WriteGptHeader(bytes.AsSpan(backupHeaderLba * 512, 512), backupHeaderLba, 1, 34,
            ntfsOriginalLastLba, diskGuid, backupEntriesStartLba, entriesCrc);

        // FAT32 BPB fields: 512 bytes per sector, 8 sectors per cluster (4 KiB), 32 reserved
        // sectors, 2 FATs, 32768 total sectors, 32 sectors per FAT, and root cluster 2.
        int efi = 1024 * 1024;
        var efiVbr = bytes.AsSpan(efi, 512);
        efiVbr[0] = 0xEB;
        efiVbr[1] = 0x58;
        efiVbr[2] = 0x90;
        "MSWIN4.1"u8.CopyTo(efiVbr[3..]);
        BinaryPrimitives.WriteUInt16LittleEndian(efiVbr[11..], 512);
        efiVbr[13] = 8;
        BinaryPrimitives.WriteUInt16LittleEndian(efiVbr[14..], 32);
        efiVbr[16] = 2;
        BinaryPrimitives.WriteUInt32LittleEndian(efiVbr[32..], 32768);
        BinaryPrimitives.WriteUInt32LittleEndian(efiVbr[36..], 32);
        BinaryPrimitives.WriteUInt32LittleEndian(efiVbr[44..], 2);
        "FAT32   "u8.CopyTo(efiVbr[82..]);
        efiVbr[510] = 0x55;
        efiVbr[511] = 0xAA;
        // The first FAT begins after the 32 reserved sectors (16 KiB). Entries 0..12 are set to
        // end-of-chain, which marks clusters 2..12 as in use.
        int firstFat = efi + (32 * 512);
        for (int entry = 0; entry <= 12; entry++)
            BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(firstFat + (entry * 4)), 0x0FFFFFFF);
        // Copies the 16 KiB first FAT into the second FAT, which immediately follows it.
        bytes.AsSpan(firstFat, 16 * 1024).CopyTo(bytes.AsSpan(firstFat + (16 * 1024), 16 * 1024));

        // Data starts after 16 KiB reserved plus two 16 KiB FATs. Cluster 2 is at dataStart, so
        // +16 KiB is cluster 6 and +32 KiB is cluster 10. Both fall inside the clusters the FAT
        // marks as used.
        int dataStart = efi + (48 * 1024);
        int bootDataOffset = dataStart + (16 * 1024);
        // The path text overwrites the start of the pattern, so each 4 KiB block is distinct and
        // identifiable.
        BuildPattern(4096).CopyTo(bytes.AsSpan(bootDataOffset));
        "EFI/BOOT/BOOTX64.EFI"u8.CopyTo(bytes.AsSpan(bootDataOffset));
        int bcdDataOffset = dataStart + (32 * 1024);
        BuildPattern(4096).CopyTo(bytes.AsSpan(bcdDataOffset));
        "EFI/MICROSOFT/BOOT/BCD"u8.CopyTo(bytes.AsSpan(bcdDataOffset));

        return new GptUefiNtfsLayout(
            bytes,
            efi,
            bootDataOffset,
            bcdDataOffset,
            ntfsOffset,
            (ntfsOriginalLastLba + 1) * 512);
    }

    /// <summary>
    /// Writes one entry in the on-disk layout: type GUID at 0, unique GUID at 16, first and last
    /// LBA at 32 and 40, and the UTF-16 name at 56, truncated to 72 bytes (36 characters). The
    /// attribute field at 48 is not written.
    /// </summary>
    private static void WriteGptEntry(
        Span<byte> entry,
        Guid typeGuid,
        Guid partitionGuid,
        long firstLba,
        long lastLba,
        string name)
    {
        typeGuid.TryWriteBytes(entry);
        partitionGuid.TryWriteBytes(entry[16..]);
        BinaryPrimitives.WriteInt64LittleEndian(entry[32..], firstLba);
        BinaryPrimitives.WriteInt64LittleEndian(entry[40..], lastLba);
        var nameBytes = Encoding.Unicode.GetBytes(name);
        nameBytes.AsSpan(0, Math.Min(72, name.Length * 2)).CopyTo(entry[56..]);
    }

    /// <summary>
    /// Fills the 92-byte header: signature, revision 1.0 at 8, size 92 at 12, LBAs, disk GUID,
    /// entries LBA, and entry count and size (128 each). The header CRC at 16 is written last so
    /// that every other field is already in place when it is computed.
    /// </summary>
    private static void WriteGptHeader(
        Span<byte> header,
        long currentLba,
        long backupLba,
        long firstUsableLba,
        long lastUsableLba,
        Guid diskGuid,
        long entriesLba,
        uint entriesCrc)
    {
        "EFI PART"u8.CopyTo(header);
        BinaryPrimitives.WriteUInt32LittleEndian(header[8..], 0x00010000);
        BinaryPrimitives.WriteUInt32LittleEndian(header[12..], 92);
        BinaryPrimitives.WriteInt64LittleEndian(header[24..], currentLba);
        BinaryPrimitives.WriteInt64LittleEndian(header[32..], backupLba);
        BinaryPrimitives.WriteInt64LittleEndian(header[40..], firstUsableLba);
        BinaryPrimitives.WriteInt64LittleEndian(header[48..], lastUsableLba);
        diskGuid.TryWriteBytes(header[56..]);
        BinaryPrimitives.WriteInt64LittleEndian(header[72..], entriesLba);
        BinaryPrimitives.WriteUInt32LittleEndian(header[80..], 128);
        BinaryPrimitives.WriteUInt32LittleEndian(header[84..], 128);
        BinaryPrimitives.WriteUInt32LittleEndian(header[88..], entriesCrc);
        BinaryPrimitives.WriteUInt32LittleEndian(
            header[16..],
            ComputeGptCrc32(header[..92]));
    }

    /// <summary>
    /// Bitwise reflected CRC-32 with polynomial 0xEDB88320, initial value all ones and a final
    /// inversion. -(crc &amp; 1) is all ones when the low bit is set, so the polynomial is XORed in
    /// only for odd values.
    /// </summary>
    private static uint ComputeGptCrc32(ReadOnlySpan<byte> bytes)
    {
        uint crc = 0xFFFFFFFFu;
        foreach (byte value in bytes)
        {
            crc ^= value;
            for (int bit = 0; bit < 8; bit++)
                crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1));
        }

        return ~crc;
    }

    /// <summary>
    /// Raw-copies a 36 MiB pattern file, then checks hash equality and that progress reports
    /// writing and verification as separate stages.
    /// </summary>
    private static async Task RawClone(string root)
    {
        var source = NewPath(root, "clone-source.img");
        var target = NewPath(root, "clone-target.img");
        await WritePatternAsync(source, 36 * 1024 * 1024);
        long length = new FileInfo(source).Length;

        var options = new LorvimexCloneOptions
        {
            Mode = LorvimexCopyMode.Raw,
            Compression = LorvimexCompressionAlgorithm.None,
            CoalescingThresholdBytes = 0,
            ChunkSizeBytes = 4 * 1024 * 1024,
            PipelineDepth = 3,
            VerifyAfterCompletion = true,
            UseDirectIo = false,
            UseUsbBusScheduler = false
        };
        var engine = NewEngine(root);
        var progressEvents = new List<LorvimexProgress>();
        var operation = engine.StartClone(
            LorvimexDeviceDescriptor.File(source),
            LorvimexDeviceDescriptor.File(target, length),
            options);
        operation.Progress += progressEvents.Add;
        var result = await operation.Completion;
        Assert(result.Verified, "clone não foi verificado");
        string sourceHash = await HashFile(source);
        string targetHash = await HashFile(target);
        AssertEqual(sourceHash, targetHash, "clone RAW difere da origem");
        // Collects the events from the final re-read stage, matched case-insensitively by stage
        // text.
        var verificationProgress = progressEvents
            .Where(progress => progress.Stage.Contains(
                "Verificando dados clonados",
                StringComparison.OrdinalIgnoreCase))
            .ToArray();
        Assert(verificationProgress.Length > 0,
            "clone com verificação não mostrou a releitura final no progresso");
        // At least one writing-stage event must report progress strictly between 0 and the total,
        // which shows that writing alone never reports 100%.
        Assert(progressEvents.Any(progress =>
                !progress.Stage.Contains(
                    "Verificando dados clonados",
                    StringComparison.OrdinalIgnoreCase) &&
                progress.BytesTransferred > 0 &&
                progress.BytesTransferred < progress.TotalBytes),
            "gravação não deve chegar a 100% antes da verificação final");
        // The last verification event must end with transferred equal to total.
        AssertEqual(verificationProgress[^1].TotalBytes,
            verificationProgress[^1].BytesTransferred,
            "verificação do clone deve encerrar o progresso combinado em 100%");
    }

    /// <summary>
    /// Pauses a verified backup on its first progress event and resumes it 80 ms later from a
    /// thread-pool task.
    /// </summary>
    private static async Task PauseResume(string root)
    {
        var source = NewPath(root, "pause-source.img");
        var image = NewPath(root, "pause.brdx");
        await WritePatternAsync(source, 64 * 1024 * 1024);
        var engine = NewEngine(root);
        var operation = engine.StartBackup(
            LorvimexDeviceDescriptor.File(source),
            image,
            BackupOptions(verify: true) with { PipelineDepth = 2 });
        int paused = 0;
        operation.Progress += progress =>
        {
            // Exchange returns 0 only once, so concurrent progress events cannot pause the
            // operation twice.
            if (Interlocked.Exchange(ref paused, 1) == 0)
            {
                operation.Pause();
                _ = Task.Run(async () =>
                {
                    await Task.Delay(80);
                    // Resume runs off the progress callback, so the handler returns while the
                    // operation is paused.
                    operation.Resume();
                });
            }
        };
        var result = await operation.Completion;
        AssertEqual(1, paused, "operação não emitiu progresso para pausa");
        AssertEqual(LorvimexOperationState.Completed, result.State, "operação não retomou");
    }

    /// <summary>
    /// Writes an unverified smart backup, flips one payload byte, and expects StartVerify to fail
    /// with BrdxIntegrityException.
    /// </summary>
    private static async Task CorruptionDetection(string root)
    {
        var source = NewPath(root, "corrupt-source.img");
        var image = NewPath(root, "corrupt.brdx");
        await WritePatternAsync(source, 16 * 1024 * 1024);
        var engine = NewEngine(root);
        await engine.StartBackup(
            LorvimexDeviceDescriptor.File(source),
            image,
            BackupOptions(verify: false) with { Mode = LorvimexCopyMode.Smart }).Completion;

        await using (var stream = new FileStream(image, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            var header = BrdxFormat.ReadHeader(stream);
            var index = BrdxFormat.ReadIndex(stream, header);
            // Picks the first index entry that has stored bytes. The byte offset is at most 31, or
            // the last byte if the payload is shorter.
            var dataEntry = index.First(item => item.StoredLength > 0);
            stream.Position = dataEntry.PayloadOffset + Math.Min(31, dataEntry.StoredLength - 1);
            int original = stream.ReadByte();
            stream.Position -= 1;
            // XOR with 0x5A always changes the byte, so the stored data no longer matches.
            stream.WriteByte((byte)(original ^ 0x5A));
        }

        await AssertThrowsAsync<BrdxIntegrityException>(async () =>
            await engine.StartVerify(image).Completion,
            "corrupção BRDX não foi detectada");
    }

    /// <summary>
    /// Calibrates the adaptive scheduler against a fake measurement whose aggregate throughput
    /// peaks when two disks run together.
    /// </summary>
    private static async Task SchedulerCalibration(string root)
    {
        string cache = NewPath(root, "scheduler-cache.json");
        var scheduler = new LorvimexBusScheduler(new LorvimexBusSchedulerOptions
        {
            Mode = LorvimexBusSchedulerMode.Adaptive,
            MaximumSlots = 4,
            CachePath = cache,
            SampleWindow = TimeSpan.FromMilliseconds(100),
            Cooldown = TimeSpan.FromMilliseconds(100)
        });
        int active = 0;
        int peakActive = 0;
        var result = await scheduler.CalibrateAsync(
            "USB-TEST-DOCK",
            new[] { "D1", "D2", "D3", "D4" },
            async (_, duration, token) =>
            {
                // Counts measurements that are running at the same moment.
                int current = Interlocked.Increment(ref active);
                // A lone measurement resets the peak to 1, so a higher peak from an earlier
                // concurrent phase does not carry over.
                if (current == 1)
                {
                    Volatile.Write(ref peakActive, 1);
                }
                else
                {
                    // CAS loop that only raises the peak. It retries when another thread changed
                    // the value between the read and the swap.
                    while (true)
                    {
                        int observed = Volatile.Read(ref peakActive);
                        if (observed >= current)
                            break;
                        if (Interlocked.CompareExchange(ref peakActive, current, observed) == observed)
                            break;
                    }
                }

                try
                {
                    await Task.Delay(25, token);
                    int observedPeak = Volatile.Read(ref peakActive);
                    // Aggregate MiB/s per concurrency level: 1→100, 2→150, 3→120, 4 or more→90.
                    // Example: a peak of 2 gives 75 MiB/s per disk, times the duration in seconds,
                    // converted to bytes.
                    double aggregate = observedPeak switch
                    {
                        1 => 100,
                        2 => 150,
                        3 => 120,
                        _ => 90
                    };
                    double perDisk = aggregate / observedPeak;
                    await Task.Delay(10, token);
                    return (long)(perDisk * 1024 * 1024 * duration.TotalSeconds);
                }
                finally
                {
                    Interlocked.Decrement(ref active);
                }
            },
            TimeSpan.FromMilliseconds(100));

        // Two slots give the highest aggregate (150 MiB/s), so the scheduler should choose 2
        // rather than the maximum of 4.
        AssertEqual(2, result.OptimalSlots, "scheduler não escolheu o pico agregado de 2 discos");
        Assert(File.Exists(cache), "cache de calibração não foi salvo");
    }
}
