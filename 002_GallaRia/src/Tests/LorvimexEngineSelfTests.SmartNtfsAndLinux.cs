/*
 * Builds synthetic disk images in memory (an NTFS volume, an ext4 volume, signature-only Btrfs,
 * XFS and swap volumes, and an NTFS plus ext4 dual-boot layout), writes them under root, and runs
 * SmartExtentPlanner and the engine's backup and restore against them. Each test first checks what
 * the planner decided for each partition: the file system, whether its allocation bitmap is
 * trusted, and the fallback reason. It then backs up, restores and compares hashes or byte ranges
 * with the source. The builders place MBR entries, boot sectors, superblocks and bitmaps at fixed
 * offsets, and the assertions depend on those exact layouts, so builder numbers and test
 * thresholds must change together.
 */
using System.Buffers.Binary;
using System.Text;
using GallaRia.Engine;

namespace GallaRia.Tests;

public static partial class LorvimexEngineSelfTests
{
    /// <summary>
    /// Runs the NTFS path end to end: a verified Smart backup with progress, a full restore, a
    /// restore that skips zero runs, and a RAW backup for comparison. It then checks that a dirty
    /// flag and a broken boot sector each make the planner fall back.
    /// </summary>
    private static async Task SmartNtfsRoundTrip(string root)
    {
        var source = NewPath(root, "ntfs-source.img");
        var smartImage = NewPath(root, "ntfs-smart.brdx");
        var rawImage = NewPath(root, "ntfs-raw.brdx");
        var smartRestored = NewPath(root, "ntfs-smart-restored.img");
        var rawRestored = NewPath(root, "ntfs-raw-restored.img");

        // Builds a 64 MiB disk with the partition at 1 MiB. The default layout marks clusters 0-40
        // and 100-103 as used: 45 clusters of 4096 bytes, or 184,320 bytes. That is why the
        // planner and backup totals must stay under 1 MiB.
        var disk = BuildSyntheticNtfsDisk(diskSize: 64 * 1024 * 1024, partitionOffset: 1024 * 1024, dirty: false);
        await File.WriteAllBytesAsync(source, disk);
        var descriptor = LorvimexDeviceDescriptor.File(source);
        var metadata = await SmartExtentPlanner.BuildMetadataAsync(descriptor, LorvimexCopyMode.Smart, "teste NTFS");

        AssertEqual(LorvimexFileSystemKind.Ntfs, metadata.Partitions.Single().FileSystem, "NTFS não foi detectado");
        Assert(metadata.Partitions.Single().IsSmartReliable, "bitmap NTFS confiável caiu em RAW");
        Assert(metadata.BytesToProcess < 1024 * 1024, "mapa NTFS incluiu espaço livre demais");

        var engine = NewEngine(root);
        var progressEvents = new List<LorvimexProgress>();
        var operation = engine.StartBackup(descriptor, smartImage, BackupOptions(verify: true) with
        {
            Mode = LorvimexCopyMode.Smart,
            CoalescingThresholdBytes = 0
        });
        // Every event from this subscription on is collected into the list. The checks below find
        // the Smart, finalising and verifying stages by substring, ignoring case.
        operation.Progress += progressEvents.Add;
        var smartBackup = await operation.Completion;
        Assert(smartBackup.Verified, "backup Smart NTFS não foi verificado");
        Assert(smartBackup.BytesProcessed < 1024 * 1024,
            "backup Smart NTFS leu o volume inteiro");

        // The last Smart-stage event must report TotalBytes equal to the bytes the backup actually
        // processed, not the 64 MiB disk size.
        var smartProgress = progressEvents.LastOrDefault(value =>
            value.Stage.Contains("Backup inteligente ativo", StringComparison.OrdinalIgnoreCase));
        Assert(smartProgress is not null && smartProgress.TotalBytes == smartBackup.BytesProcessed,
            "progresso Smart NTFS não usou o total real ocupado");
        Assert(progressEvents.Any(value =>
                value.Stage.Contains("Finalizando", StringComparison.OrdinalIgnoreCase))
            && progressEvents.Any(value =>
                value.Stage.Contains("Verificando", StringComparison.OrdinalIgnoreCase)),
            "backup Smart NTFS não reportou finalização/verificação visível");
        Assert(smartProgress!.Stage.Contains("Backup inteligente ativo", StringComparison.OrdinalIgnoreCase),
            "indicador de Smart Backup NTFS não foi emitido");

        using (var smartArchive = File.OpenRead(smartImage))
        {
            var header = BrdxFormat.ReadHeader(smartArchive);
            var entries = BrdxFormat.ReadIndex(smartArchive, header);
            // Free NTFS clusters must appear in the index as ZeroRun entries with StoredLength 0,
            // so no payload bytes are stored for them.
            Assert(entries.Any(entry => entry.Flags.HasFlag(BrdxChunkFlags.ZeroRun)
                && entry.StoredLength == 0),
                "espaço livre NTFS não virou metadado ZeroRun");
        }

        // The restore target is prefilled with 0xA5, not zeros, while the source's free space is
        // zero. The hash can only match if the plain restore writes zeros over every zero run.
        await File.WriteAllBytesAsync(smartRestored, Enumerable.Repeat<byte>(0xA5, 64 * 1024 * 1024).ToArray());
        await engine.StartRestore(smartImage, LorvimexDeviceDescriptor.File(smartRestored, 64 * 1024 * 1024), RestoreOptions()).Completion;
        var sourceHash = await HashFile(source);
        var smartHash = await HashFile(smartRestored);
        AssertEqual(sourceHash, smartHash, "restore Smart NTFS difere da origem");

        var skipRestored = NewPath(root, "ntfs-smart-skip-free-restored.img");
        await File.WriteAllBytesAsync(skipRestored, Enumerable.Repeat<byte>(0xA5, 64 * 1024 * 1024).ToArray());
        // A second 0xA5-filled target is restored with SkipZeroRunsOnRestore. This restore must
        // still be verified, yet process under 32 MiB of the 64 MiB image.
        var fastRestore = await engine.StartRestore(
            smartImage,
            LorvimexDeviceDescriptor.File(skipRestored, 64 * 1024 * 1024),
            RestoreOptions() with { SkipZeroRunsOnRestore = true }).Completion;
        Assert(fastRestore.Verified, "restore Smart NTFS pulando espaço livre não verificou os dados reais");
        Assert(fastRestore.BytesProcessed < 32 * 1024 * 1024,
            "restore Smart NTFS ainda processou espaço vazio demais");
        using (var archive = File.OpenRead(smartImage))
        {
            var header = BrdxFormat.ReadHeader(archive);
            // The metadata block is read from the offset and length stored in the header. The
            // checked cast throws OverflowException if the length exceeds int range, instead of
            // allocating a truncated buffer.
            var metadataBytes = new byte[checked((int)header.MetadataLength)];
            archive.Position = header.MetadataOffset;
            await archive.ReadExactlyAsync(metadataBytes);
            var restoreMetadata = BrdxFormat.DeserializeMetadata(metadataBytes);
            var index = BrdxFormat.ReadIndex(archive, header);
            // Entries count as occupied when they do not lie wholly inside any ZeroExtents range.
            // Each one must match the source byte for byte, even though free space was skipped.
            var occupiedEntries = index
                .Where(entry => !IsContainedInAny(entry.SourceOffset, entry.OriginalLength, restoreMetadata.ZeroExtents))
                .ToArray();
            Assert(occupiedEntries.Length > 0,
                "imagem Smart NTFS não possui dados ocupados para comparar");
            foreach (var entry in occupiedEntries)
                await AssertRangeEqual(source, skipRestored, entry.SourceOffset,
                    entry.OriginalLength,
                    $"dados ocupados diferem após restore Smart pulando vazios no chunk {entry.Sequence}");

            // First throws if no ZeroRun entry lies inside the zero extents, which fails the test.
            // Otherwise the first byte of that range must still hold the 0xA5 fill, proving the
            // skipped range was never written.
            var emptyEntry = index.First(entry => entry.Flags.HasFlag(BrdxChunkFlags.ZeroRun)
                && IsContainedInAny(entry.SourceOffset, entry.OriginalLength, restoreMetadata.ZeroExtents));
            AssertEqual<byte>(0xA5, await ReadByteAsync(skipRestored, emptyEntry.SourceOffset),
                "restore Smart escreveu espaço livre que deveria ter sido pulado");
        }

        // RAW mode must process exactly 64 MiB, the whole file. Its restore is compared with the
        // Smart restore, and both must already equal the source.
        var rawBackup = await engine.StartBackup(descriptor, rawImage, BackupOptions(verify: false) with { Mode = LorvimexCopyMode.Raw }).Completion;
        AssertEqual(64L * 1024 * 1024, rawBackup.BytesProcessed, "backup RAW não processou o disco completo");
        await engine.StartRestore(rawImage, LorvimexDeviceDescriptor.File(rawRestored, 64 * 1024 * 1024), RestoreOptions()).Completion;
        smartHash = await HashFile(smartRestored);
        var rawHash = await HashFile(rawRestored);
        AssertEqual(smartHash, rawHash, "restores Smart e RAW não são equivalentes byte a byte");

        var dirtyPath = NewPath(root, "ntfs-dirty.img");
        // Uses the same layout but sets the dirty flag in the $Volume record. The planner must
        // then distrust the bitmap and name the dirty flag in FallbackReason.
        await File.WriteAllBytesAsync(dirtyPath, BuildSyntheticNtfsDisk(diskSize: 64 * 1024 * 1024, partitionOffset: 1024 * 1024, dirty: true));
        var dirtyMetadata = await SmartExtentPlanner.BuildMetadataAsync(
            LorvimexDeviceDescriptor.File(dirtyPath), LorvimexCopyMode.Smart, "dirty");
        Assert(!dirtyMetadata.Partitions.Single().IsSmartReliable, "volume dirty não caiu em RAW");
        Assert(dirtyMetadata.Partitions.Single().FallbackReason.Contains("dirty flag", StringComparison.OrdinalIgnoreCase),
            "fallback dirty não registrou motivo explícito");

        var corruptPath = NewPath(root, "ntfs-corrupt.img");
        var corruptDisk = BuildSyntheticNtfsDisk(diskSize: 64 * 1024 * 1024, partitionOffset: 1024 * 1024, dirty: false);
        // Zeroes byte 510 of the partition's boot sector, breaking its 0x55 0xAA end signature, so
        // the partition must fall back to RAW.
        corruptDisk[(1024 * 1024) + 510] = 0;
        await File.WriteAllBytesAsync(corruptPath, corruptDisk);
        var corruptMetadata = await SmartExtentPlanner.BuildMetadataAsync(
            LorvimexDeviceDescriptor.File(corruptPath), LorvimexCopyMode.Smart, "corrupt");
        Assert(!corruptMetadata.Partitions.Single().IsSmartReliable, "boot NTFS corrompido não caiu em RAW");
    }

    /// <summary>
    /// For occupancies of 10, 50 and 90 percent, backs up a 32 MiB disk in Smart and RAW mode, each
    /// with a fresh engine. Smart must read fewer bytes, and both totals are written to output.
    /// </summary>
    private static async Task SmartNtfsOccupancyProfiles(string root, TextWriter output)
    {
        foreach (var percent in new[] { 10, 50, 90 })
        {
            var source = NewPath(root, $"ntfs-{percent}.img");
            // A 32 MiB disk with a 1 MiB offset has 7,936 clusters. At 10 percent the builder
            // marks ceil(793.6) = 794 clusters from cluster 0; at 90 percent it marks 7,143.
            await File.WriteAllBytesAsync(source, BuildSyntheticNtfsDisk(
                diskSize: 32 * 1024 * 1024,
                partitionOffset: 1024 * 1024,
                dirty: false,
                occupiedPercent: percent));
            var descriptor = LorvimexDeviceDescriptor.File(source);
            var smart = await NewEngine(root).StartBackup(
                descriptor,
                NewPath(root, $"ntfs-{percent}-smart.brdx"),
                BackupOptions(verify: false) with
                {
                    Mode = LorvimexCopyMode.Smart,
                    CoalescingThresholdBytes = 0,
                    VerifyAfterCompletion = false
                }).Completion;
            var raw = await NewEngine(root).StartBackup(
                descriptor,
                NewPath(root, $"ntfs-{percent}-raw.brdx"),
                BackupOptions(verify: false) with { Mode = LorvimexCopyMode.Raw, VerifyAfterCompletion = false }).Completion;
            Assert(smart.BytesProcessed < raw.BytesProcessed,
                $"perfil {percent}% não economizou leitura");
            // Totals are printed in MiB with one decimal, e.g. the RAW side of a 32 MiB disk
            // prints as 32.0 MB. Profiles are separated by "; " on the same line.
            await output.WriteAsync($"{percent}%: smart {smart.BytesProcessed / 1024.0 / 1024.0:0.0} MB / RAW {raw.BytesProcessed / 1024.0 / 1024.0:0.0} MB; ");
        }
    }

    private static async Task LinuxFileSystemsRoundTrip(string root)
    {
        // An 18 MiB disk with one 16 MiB partition at 1 MiB, leaving 1 MiB unpartitioned at the
        // end.
        const int diskSize = 18 * 1024 * 1024;
        const int partitionOffset = 1024 * 1024;
        const int partitionLength = 16 * 1024 * 1024;

        var ext4Source = NewPath(root, "linux-ext4.raw");
        var ext4Disk = BuildSyntheticLinuxDisk(
            LorvimexFileSystemKind.Ext4, diskSize, partitionOffset, partitionLength);
        await File.WriteAllBytesAsync(ext4Source, ext4Disk);
        var ext4Metadata = await SmartExtentPlanner.BuildMetadataAsync(
            LorvimexDeviceDescriptor.File(ext4Source), LorvimexCopyMode.Smart, "EXT4 laboratório", 0, CancellationToken.None);
        var ext4 = ext4Metadata.Partitions.Single();
        AssertEqual(LorvimexFileSystemKind.Ext4, ext4.FileSystem, "EXT4 não foi detectado");
        Assert(ext4.IsSmartReliable, "bitmap EXT4 válido caiu em fallback RAW");
        // The synthetic ext4 bitmap marks 33 of 16,384 one-KiB blocks, so the plan must stay well
        // below a third of the partition.
        Assert(ext4Metadata.BytesToProcess < (long)partitionLength / 3,
            "EXT4 Smart processou a partição inteira apesar do bitmap válido");
        await AssertLinuxRoundTrip(root, "ext4", ext4Source, ext4Metadata.BytesToProcess,
            expectSmartSaving: true);

        // Each of these file systems gets only a signature and a 4 KiB pattern. The planner must
        // identify it but keep it on RAW, with a reason that mentions RAW. The round trip must
        // still reproduce every byte.
        foreach (var fileSystem in new[]
        {
            LorvimexFileSystemKind.Btrfs,
            LorvimexFileSystemKind.Xfs,
            LorvimexFileSystemKind.LinuxSwap
        })
        {
            var name = fileSystem.ToString().ToLowerInvariant();
            var source = NewPath(root, "linux-" + name + ".raw");
            await File.WriteAllBytesAsync(source, BuildSyntheticLinuxDisk(
                fileSystem, diskSize, partitionOffset, partitionLength));
            var metadata = await SmartExtentPlanner.BuildMetadataAsync(
                LorvimexDeviceDescriptor.File(source), LorvimexCopyMode.Smart, fileSystem + " laboratório", 0, CancellationToken.None);
            var partition = metadata.Partitions.Single();
            AssertEqual(fileSystem, partition.FileSystem, fileSystem + " não foi identificado");
            Assert(!partition.IsSmartReliable,
                fileSystem + " foi tratado como Smart sem parser confiável");
            Assert(partition.FallbackReason.Contains("RAW", StringComparison.OrdinalIgnoreCase),
                "fallback " + fileSystem + " não foi explicado nos metadados");
            await AssertLinuxRoundTrip(root, name, source, metadata.BytesToProcess,
                expectSmartSaving: false);
        }

        // Copies a 25 MiB NTFS image (partition from 1 MiB to 25 MiB in MBR slot 0) to the start
        // of a 48 MiB buffer. A 16 MiB ext4 partition is then added in slot 1 at 25 MiB, leaving 7
        // MiB unpartitioned, and both partitions must be trusted.
        var dual = new byte[48 * 1024 * 1024];
        BuildSyntheticNtfsDisk(25 * 1024 * 1024, 1024 * 1024, false).CopyTo(dual, 0);
        WriteMbrPartition(dual, 1, 0x83, 25 * 1024 * 1024, 16 * 1024 * 1024);
        WriteSyntheticExt4(dual, 25 * 1024 * 1024, 16 * 1024 * 1024);
        var dualSource = NewPath(root, "linux-dual-boot-ntfs-ext4.raw");
        await File.WriteAllBytesAsync(dualSource, dual);
        var dualMetadata = await SmartExtentPlanner.BuildMetadataAsync(
            LorvimexDeviceDescriptor.File(dualSource), LorvimexCopyMode.Smart, "dual boot NTFS/EXT4", 0, CancellationToken.None);
        AssertEqual(2, dualMetadata.Partitions.Count, "dual boot não preservou as duas partições");
        Assert(dualMetadata.Partitions.Any(partition =>
                partition.FileSystem == LorvimexFileSystemKind.Ntfs && partition.IsSmartReliable)
            && dualMetadata.Partitions.Any(partition =>
                partition.FileSystem == LorvimexFileSystemKind.Ext4 && partition.IsSmartReliable),
            "dual boot não reconheceu NTFS e EXT4 como confiáveis");
        await AssertLinuxRoundTrip(root, "dual", dualSource, dualMetadata.BytesToProcess,
            expectSmartSaving: true);
    }

    /// <summary>
    /// Backs up source in verified Smart mode, then restores into a new file of the same length,
    /// using a fresh engine for each step. Processed bytes must equal plannedBytes exactly, and the
    /// restored hash must match the source. Savings of under half the source length are required
    /// only when expectSmartSaving is set.
    /// </summary>
    private static async Task AssertLinuxRoundTrip(
        string root,
        string name,
        string source,
        long plannedBytes,
        bool expectSmartSaving)
    {
        var image = NewPath(root, "linux-" + name + ".brdx");
        var restored = NewPath(root, "linux-" + name + "-restored.raw");
        var sourceLength = new FileInfo(source).Length;
        var backup = await NewEngine(root).StartBackup(
            LorvimexDeviceDescriptor.File(source),
            image,
            BackupOptions(verify: true) with { Mode = LorvimexCopyMode.Smart, CoalescingThresholdBytes = 0, VerifyAfterCompletion = true }).Completion;
        Assert(backup.Verified, "backup Linux " + name + " não foi verificado");
        AssertEqual(plannedBytes, backup.BytesProcessed,
            "plano e backup Linux " + name + " divergiram");
        if (expectSmartSaving)
            Assert(backup.BytesProcessed < sourceLength / 2,
                "backup Smart Linux " + name + " não economizou leitura");

        var restore = await NewEngine(root).StartRestore(
            image,
            LorvimexDeviceDescriptor.File(restored, sourceLength),
            RestoreOptions() with { VerifyAfterCompletion = true }).Completion;
        Assert(restore.Verified, "restore Linux " + name + " não foi verificado");
        var sourceHash = await HashFile(source);
        var restoredHash = await HashFile(restored);
        AssertEqual(sourceHash, restoredHash, "round-trip Linux " + name + " não preservou os bytes");
    }

    /// <summary>
    /// Writes the 0x55 0xAA MBR signature and one partition in slot 0, typed 0x82 for swap and 0x83
    /// otherwise. Only Ext4 gets a real bitmap; the other kinds get a signature plus a 4096-byte
    /// pattern 2 MiB into the partition. The disk must therefore reach past partitionOffset + 2 MiB
    /// + 4 KiB, and any other kind throws ArgumentOutOfRangeException.
    /// </summary>
    private static byte[] BuildSyntheticLinuxDisk(
        LorvimexFileSystemKind fileSystem,
        int diskSize,
        int partitionOffset,
        int partitionLength)
    {
        var disk = new byte[diskSize];
        disk[510] = 0x55;
        disk[511] = 0xAA;
        WriteMbrPartition(disk, 0, fileSystem == LorvimexFileSystemKind.LinuxSwap ? (byte)0x82 : (byte)0x83,
            partitionOffset, partitionLength);

        switch (fileSystem)
        {
            case LorvimexFileSystemKind.Ext4:
                WriteSyntheticExt4(disk, partitionOffset, partitionLength);
                break;
            case LorvimexFileSystemKind.Btrfs:
                // The signature goes 0x10040 bytes into the partition, which is 0x40 into the
                // block at 64 KiB.
                Encoding.ASCII.GetBytes("_BHRfS_M")
                    .CopyTo(disk.AsSpan(partitionOffset + 0x10040));
                BuildPattern(4096).CopyTo(disk, partitionOffset + 0x200000);
                break;
            case LorvimexFileSystemKind.Xfs:
                Encoding.ASCII.GetBytes("XFSB").CopyTo(disk.AsSpan(partitionOffset));
                BuildPattern(4096).CopyTo(disk, partitionOffset + 0x200000);
                break;
            case LorvimexFileSystemKind.LinuxSwap:
                // The 10-byte signature ends exactly at the end of the partition's first 4096-byte
                // page, at offset 4086.
                Encoding.ASCII.GetBytes("SWAPSPACE2")
                    .CopyTo(disk.AsSpan(partitionOffset + 4096 - 10));
                BuildPattern(4096).CopyTo(disk, partitionOffset + 0x200000);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(fileSystem));
        }

        return disk;
    }

    /// <summary>
    /// Fills MBR slot index at 446 + index × 16 (slots 0 and 1 are used here). The type goes at
    /// byte 4, and the first LBA and sector count go at 8 and 12, little-endian in 512-byte
    /// sectors; the remaining fields, including CHS, are cleared. Offsets are truncated to whole
    /// sectors, and the checked casts throw OverflowException for negative values.
    /// </summary>
    private static void WriteMbrPartition(
        byte[] disk,
        int index,
        byte type,
        int partitionOffset,
        int partitionLength)
    {
        var entry = disk.AsSpan(446 + (index * 16), 16);
        entry.Clear();
        entry[4] = type;
        BinaryPrimitives.WriteUInt32LittleEndian(entry[8..], checked((uint)(partitionOffset / 512)));
        BinaryPrimitives.WriteUInt32LittleEndian(entry[12..], checked((uint)(partitionLength / 512)));
    }

    /// <summary>
    /// Writes a minimal ext4 layout with 1024-byte blocks: a 16 MiB partition gives 16,384 blocks
    /// in (16,384 + 8,191) / 8,192 = 2 groups. The superblock sits 1024 bytes into the partition
    /// and the descriptor table in block 2. Group g's bitmap is at block g × 8192 + 3 (blocks 3 and
    /// 8195), within the 16 blocks its group marks as used.
    /// </summary>
    private static void WriteSyntheticExt4(byte[] disk, int partitionOffset, int partitionLength)
    {
        var blockSize = 1024;
        var totalBlocks = partitionLength / blockSize;
        const int blocksPerGroup = 8 * 1024;
        var groups = (totalBlocks + blocksPerGroup - 1) / blocksPerGroup;
        var superblock = disk.AsSpan(partitionOffset + 1024, 1024);
        // Superblock fields: block count at 4, log block size at 24, blocks per group at 32, magic
        // 0xEF53 at 56 and incompatible-feature flags at 96.
        BinaryPrimitives.WriteUInt32LittleEndian(superblock[4..], checked((uint)totalBlocks));
        BinaryPrimitives.WriteUInt32LittleEndian(superblock[24..], 0); // block_size = 1024 << 0.
        BinaryPrimitives.WriteUInt32LittleEndian(superblock[32..], blocksPerGroup);
        BinaryPrimitives.WriteUInt16LittleEndian(superblock[56..], 0xEF53);
        BinaryPrimitives.WriteUInt32LittleEndian(superblock[96..], 0); // no 64-bit group descriptors.

        // 32-byte group descriptors start at block 2.
        var descriptors = disk.AsSpan(partitionOffset + (2 * blockSize), groups * 32);
        for (var group = 0; group < groups; group++)
        {
            var baseBlock = (group * blocksPerGroup) + 3;
            BinaryPrimitives.WriteUInt32LittleEndian(descriptors[(group * 32)..], checked((uint)baseBlock));
            var bitmapOffset = partitionOffset + (baseBlock * blockSize);
            var bitmap = disk.AsSpan(bitmapOffset, blockSize);
            // Math.Min bounds the loop by the blocks left in a possibly shorter last group. A
            // group with fewer than 16 blocks therefore only gets as many bits as it has blocks.
            for (var local = 0; local < Math.Min(blocksPerGroup, totalBlocks - (group * blocksPerGroup)); local++)
            {
                // Mark the first 16 blocks of each group as used.
                if (local < 16) SetBitmapBit(bitmap, local);
            }
        }

        // Add a non-contiguous extent holding payload data.
        var trailingBlock = 100;
        // Bit 100 is set in group 0's bitmap (block 3), and the pattern is written at block 100.
        // This brings the total for a 16 MiB partition to 33 used blocks.
        SetBitmapBit(disk.AsSpan(partitionOffset + (3 * blockSize), blockSize), trailingBlock);
        BuildPattern(blockSize).CopyTo(disk, partitionOffset + (trailingBlock * blockSize));
    }
    /// <summary>
    /// Lays out one NTFS partition from partitionOffset to the end of the disk, with 512-byte
    /// sectors and 4096-byte clusters. The MFT starts at cluster 4 with 1024-byte records, so
    /// record 3 lands at cluster 4 + 3 KiB and record 6 at cluster 4 + 6 KiB. Cluster 4 and the
    /// bitmap's cluster 32 both fall inside the always-marked clusters 0-40.
    /// </summary>
    private static byte[] BuildSyntheticNtfsDisk(
        int diskSize,
        int partitionOffset,
        bool dirty,
        int? occupiedPercent = null)
    {
        var disk = new byte[diskSize];
        disk[510] = 0x55;
        disk[511] = 0xAA;

        // One primary NTFS partition, starting at the supplied offset and extending to EOF.
        var partitionLength = diskSize - partitionOffset;
        // For 64 MiB with a 1 MiB offset this gives 129,024 sectors from LBA 2,048, 16,128
        // clusters and a 2,016-byte bitmap.
        var totalSectors = partitionLength / 512;
        var partitionFirstLba = partitionOffset / 512;
        var entry = disk.AsSpan(446, 16);
        entry[4] = 0x07; // NTFS partition type.
        BinaryPrimitives.WriteUInt32LittleEndian(entry[8..], (uint)partitionFirstLba);
        BinaryPrimitives.WriteUInt32LittleEndian(entry[12..], (uint)totalSectors);

        BuildNtfsBootSector(totalSectors, mftLcn: 4, mftMirrorLcn: 8).CopyTo(disk, partitionOffset);

        // $MFT record 3 lives at cluster 4 and contains the volume-dirty flag.
        var volume = BuildNtfsVolumeRecord(dirty);
        volume.CopyTo(disk, partitionOffset + 4 * 4096 + 3 * 1024);

        var totalClusters = partitionLength / 4096;
        var bitmapBytes = (totalClusters + 7) / 8;

        // $MFT record 6, also in the MFT at cluster 4, describes the $Bitmap stored at cluster 32.
        var bitmapRecord = BuildNtfsBitmapRecord(32, bitmapBytes);
        bitmapRecord.CopyTo(disk, partitionOffset + 4 * 4096 + 6 * 1024);

        // Put used data inside $Bitmap cluster 32: one contiguous metadata run plus one separate payload.
        var bitmap = disk.AsSpan(partitionOffset + 32 * 4096, bitmapBytes);
        if (occupiedPercent is { } percent)
        {
            // The lower clamp of 41 keeps clusters 0-40 marked at any percentage, so the boot
            // sector, MFT and bitmap clusters always count as used. The upper clamp stops at the
            // last cluster.
            var occupied = Math.Clamp((int)Math.Ceiling(totalClusters * percent / 100.0), 41, totalClusters);
            for (var cluster = 0; cluster < occupied; cluster++)
                SetBitmapBit(bitmap, cluster);
        }
        else
        {
            for (var cluster = 0; cluster <= 40; cluster++)
                SetBitmapBit(bitmap, cluster);
            for (var cluster = 100; cluster <= 103; cluster++)
                SetBitmapBit(bitmap, cluster);
            // The 16 KiB pattern exactly fills the four clusters 100-103 marked above. Free
            // clusters 41-99 separate it from the first run.
            BuildPattern(16 * 1024).CopyTo(disk, partitionOffset + 100 * 4096);
        }
        return disk;
    }

    /// <summary>
    /// 512 bytes per sector and 8 sectors per cluster give 4096-byte clusters. Total sectors, the
    /// MFT cluster and the mirror cluster are 64-bit little-endian at offsets 40, 48 and 56, and
    /// the sector ends with 0x55 0xAA.
    /// </summary>
    private static byte[] BuildNtfsBootSector(long totalSectors, long mftLcn, long mftMirrorLcn)
    {
        var sector = new byte[512];
        sector[0] = 0xEB;
        sector[1] = 0x52;
        sector[2] = 0x90;
        Encoding.ASCII.GetBytes("NTFS    ").CopyTo(sector, 3);
        BinaryPrimitives.WriteUInt16LittleEndian(sector.AsSpan(11), 512);
        sector[13] = 8;
        BinaryPrimitives.WriteInt64LittleEndian(sector.AsSpan(40), totalSectors);
        BinaryPrimitives.WriteInt64LittleEndian(sector.AsSpan(48), mftLcn);
        BinaryPrimitives.WriteInt64LittleEndian(sector.AsSpan(56), mftMirrorLcn);
        sector[64] = 0xF6; // signed -10: 1024-byte MFT records.
        sector[510] = 0x55;
        sector[511] = 0xAA;
        return sector;
    }

    /// <summary>
    /// Builds a 40-byte resident attribute of type 0x70 (value length 12 at offset 16, value offset
    /// 24 at offset 20) and wraps it in an MFT record. The value's flags word lands at 24 + 10 =
    /// 34, where 0x0001 is the volume dirty flag.
    /// </summary>
    private static byte[] BuildNtfsVolumeRecord(bool dirty)
    {
        var attribute = new byte[40];
        BinaryPrimitives.WriteUInt32LittleEndian(attribute, 0x70);
        BinaryPrimitives.WriteUInt32LittleEndian(attribute.AsSpan(4), (uint)attribute.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(attribute.AsSpan(16), 12);
        BinaryPrimitives.WriteUInt16LittleEndian(attribute.AsSpan(20), 24);
        BinaryPrimitives.WriteUInt16LittleEndian(attribute.AsSpan(34), dirty ? (ushort)0x0001 : (ushort)0x0000);
        return BuildMftRecord(attribute);
    }
}
