/*
 * Builds synthetic disk images byte by byte, runs them through the engine's backup, restore, clone
 * and analysis paths, and checks the bytes and metadata that come out. The FAT32 test checks that
 * Smart mode copies only clusters the FAT marks as used, and that a compact clone resizes the
 * partition tables. The BitLocker test checks that an encrypted volume is refused for Smart
 * copying until a decrypted NTFS view is mapped over it. The adapter checks on WinRE partitions
 * are also covered, and RAW copying must still reproduce every encrypted byte. The NTFS tests feed
 * hand-built boot sectors, run lists and MFT records straight to the parser.
 */
using System.Buffers.Binary;
using GallaRia.Engine;

namespace GallaRia.Tests;

public static partial class LorvimexEngineSelfTests
{
    /// <summary>
    /// Lays out a 64 MiB MBR disk holding one FAT32 partition whose FAT marks clusters 2 to 12 as
    /// used. It then expects Smart backup and restore, and a Smart clone onto a smaller 32 MiB
    /// target, to carry only those clusters.
    /// </summary>
    private static async Task SmartFat32(string root)
    {
        string source = NewPath(root, "fat32-source.img");
        string image = NewPath(root, "fat32-smart.brdx");
        string restored = NewPath(root, "fat32-restored.img");
        string compactClone = NewPath(root, "fat32-compact-clone.img");
        // 64 MiB image; the 0x55AA boot signature at bytes 510 and 511 makes sector 0 a valid MBR.
        byte[] bytes = new byte[67108864];
        bytes[510] = 0x55;
        bytes[511] = 0xAA;
        // The first partition entry: type 0x0C at entry offset 4, start LBA 2048 (2048 × 512 = 1
        // MiB, which is bootOffset) and 129024 sectors, so the partition runs to the end of the 64
        // MiB image.
        Span<byte> mbr = bytes.AsSpan(446, 16);
        mbr[4] = 0x0C;
        BinaryPrimitives.WriteUInt32LittleEndian(mbr[8..], 2048);
        BinaryPrimitives.WriteUInt32LittleEndian(mbr[12..], 129024);

        const int bootOffset = 1048576;
        Span<byte> boot = bytes.AsSpan(bootOffset, 512);
        // BPB fields: 512-byte sectors and 8 sectors per cluster (4096-byte clusters). There are
        // 32 reserved sectors (16384 bytes), two FATs and 129024 total sectors, and each FAT is
        // 128 sectors (65536 bytes).
        BinaryPrimitives.WriteUInt16LittleEndian(boot[11..], 512);
        boot[13] = 8;
        BinaryPrimitives.WriteUInt16LittleEndian(boot[14..], 32);
        boot[16] = 2;
        BinaryPrimitives.WriteUInt32LittleEndian(boot[32..], 129024);
        BinaryPrimitives.WriteUInt32LittleEndian(boot[36..], 128);
        "FAT32"u8.CopyTo(boot[82..]);
        // The first FAT starts after the 16384 reserved bytes. Entries 0 to 12 are set to
        // end-of-chain, so entries 0 and 1 are reserved and clusters 2 to 12 (11 clusters) read as
        // used.
        int fatOffset = bootOffset + 16384;
        for (int index = 0; index <= 12; index++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(fatOffset + (index * 4)), 0x0FFFFFFF);
        }
        // The second FAT is a copy of the first, because the BPB declares two FATs.
        Span<byte> firstFat = bytes.AsSpan(fatOffset, 65536);
        firstFat.CopyTo(bytes.AsSpan(fatOffset + 65536));
        // Data starts at 16384 + 2 × 65536 = 147456 bytes into the partition. Cluster 2 sits
        // there, so the 11 used clusters cover 45056 bytes.
        int dataOffset = bootOffset + 147456;
        BuildPattern(45056).CopyTo(bytes, dataOffset);
        // 122880 / 4096 = 30 clusters past cluster 2, which is cluster 32. Its FAT entry stays
        // zero, and the 0xA7 fill shows whether a free cluster is ever read.
        int freeClusterOffset = dataOffset + 122880;
        bytes.AsSpan(freeClusterOffset, 4096).Fill(0xA7);
        await File.WriteAllBytesAsync(source, bytes);

        var smartBackupOptions = BackupOptions(true) with { Mode = LorvimexCopyMode.Smart };
        LorvimexOperationResult smartBackup = await NewEngine(root).StartBackup(LorvimexDeviceDescriptor.File(source), image, smartBackupOptions).Completion;
        // 22369621 is about a third of the 64 MiB image, so reading every byte fails this check.
        Assert(smartBackup.BytesProcessed < 22369621L, "Smart FAT32 leu dados demais");
        await NewEngine(root).StartRestore(image, LorvimexDeviceDescriptor.File(restored, 67108864), RestoreOptions()).Completion;

        byte[] restoredBytes = await File.ReadAllBytesAsync(restored);
        Assert(restoredBytes.AsSpan(dataOffset, 45056).SequenceEqual(bytes.AsSpan(dataOffset, 45056)), "clusters FAT32 ocupados diferem");
        // A free cluster is not stored, so restore must write zeros in its place instead of the
        // 0xA7 fill.
        Assert(restoredBytes.AsSpan(freeClusterOffset, 4096).IndexOfAnyExcept((byte)0) < 0, "cluster FAT32 livre não virou zero-run");

        // The clone target is 32 MiB of 0xCC. Any free cluster the clone wrote would lose this
        // fill, which the last assertion checks.
        await File.WriteAllBytesAsync(compactClone, Enumerable.Repeat((byte)0xCC, 33554432).ToArray());
        var cloneOptions = new LorvimexCloneOptions
        {
            Mode = LorvimexCopyMode.Smart,
            Compression = LorvimexCompressionAlgorithm.None,
            ChunkSizeBytes = 4194304,
            PipelineDepth = 3,
            VerifyAfterCompletion = true,
            UseDirectIo = false,
            UseUsbBusScheduler = false,
            SkipVerifiedFreeRangesOnDestination = true
        };
        // Progress is subscribed to before the Completion await, so every stage the clone reports
        // lands in the list.
        LorvimexOperation cloneOperation = NewEngine(root).StartClone(LorvimexDeviceDescriptor.File(source), LorvimexDeviceDescriptor.File(compactClone, 33554432), cloneOptions);
        var cloneProgress = new List<LorvimexProgress>();
        cloneOperation.Progress += cloneProgress.Add;
        LorvimexOperationResult cloneResult = await cloneOperation.Completion;
        Assert(cloneResult.Verified, "clone compacto FAT32 não foi verificado");
        // 11184810 is about a third of the 32 MiB target.
        Assert(cloneResult.BytesProcessed < 11184810L, "clone smart escreveu espaço livre desnecessariamente");
        LorvimexProgress? smartProgress = cloneProgress.LastOrDefault(value => value.Stage.Contains("inteligente ativa", StringComparison.OrdinalIgnoreCase));
        Assert(smartProgress != null && smartProgress.TotalBytes < 11184810L, "progresso smart não refletiu o trabalho real de gravação e verificação");
        Assert(smartProgress != null, "indicador de clonagem inteligente não foi emitido");
        // The last progress event must belong to the verification stage and show it complete, so
        // progress cannot end before verifying is done.
        Assert(cloneProgress[^1].Stage.Contains("Verificando dados clonados", StringComparison.OrdinalIgnoreCase)
            && cloneProgress[^1].BytesTransferred == cloneProgress[^1].TotalBytes,
            "clone compacto deve encerrar o progresso somente após a verificação");

        byte[] cloneBytes = await File.ReadAllBytesAsync(compactClone);
        // 63488 sectors × 512 = 31 MiB, which is the 32 MiB target less the 1 MiB before the
        // partition. Both the MBR sector count (446 + 12 = 458) and the BPB total sectors at
        // offset 32 must be cut down to that.
        AssertEqual<uint>(63488, BinaryPrimitives.ReadUInt32LittleEndian(cloneBytes.AsSpan(458)), "MBR compacto não foi ajustado");
        AssertEqual<uint>(63488, BinaryPrimitives.ReadUInt32LittleEndian(cloneBytes.AsSpan(bootOffset + 32)), "BPB FAT32 compacto não foi ajustado");
        Assert(cloneBytes.AsSpan(dataOffset, 45056).SequenceEqual(bytes.AsSpan(dataOffset, 45056)), "dados usados do clone compacto diferem");
        Assert(cloneBytes.AsSpan(freeClusterOffset, 4096).IndexOfAnyExcept((byte)0xCC) < 0,
            "clone Smart rápido sobrescreveu cluster livre já validado no destino reutilizado");
    }

    /// <summary>
    /// Puts a BitLocker signature on an MBR partition and checks what analysis refuses and what the
    /// adapter refuses. A mapped decrypted NTFS view must then allow a Smart backup, while RAW mode
    /// still copies the encrypted bytes exactly.
    /// </summary>
    private static async Task SmartBitLockerDetection(string root)
    {
        string source = NewPath(root, "bitlocker-source.raw");
        string image = NewPath(root, "bitlocker-explicit-raw.brdx");
        string restored = NewPath(root, "bitlocker-restored.raw");
        const int volumeOffset = 1048576;
        byte[] bytes = new byte[8388608];
        BuildPattern(7 * 1048576).CopyTo(bytes, volumeOffset);
        bytes[510] = 0x55;
        bytes[511] = 0xAA;
        // Partition entry at 446: type byte at 450 set to 7, start LBA 2048 at 454, and 14336
        // sectors at 458 (7 MiB, the whole volume).
        bytes[450] = 7;
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(454), 2048u);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(458), 14336u);

        // The volume boot sector is cleared first so that only the "-FVE-FS-" OEM ID at offset 3
        // and the decoy fields below set its contents.
        Span<byte> bitLockerBoot = bytes.AsSpan(volumeOffset, 512);
        bitLockerBoot.Clear();
        "-FVE-FS-"u8.CopyTo(bitLockerBoot[3..]);
        // Deliberately include data that resembles an OEM FAT32 BPB behind
        // BitLocker. The container must still be refused before any free space
        // is inferred from unintelligible bytes.
        BinaryPrimitives.WriteUInt16LittleEndian(bitLockerBoot[11..], 512);
        bitLockerBoot[13] = 8;
        "FAT32   "u8.CopyTo(bitLockerBoot[82..]);
        bitLockerBoot[510] = 0x55;
        bitLockerBoot[511] = 0xAA;
        await File.WriteAllBytesAsync(source, bytes);

        var engine = NewEngine(root);
        var descriptor = LorvimexDeviceDescriptor.File(source);
        var metadata = await engine.AnalyzeAsync(descriptor, LorvimexCopyMode.Smart);
        LorvimexPartitionMetadata partition = metadata.Partitions.Single();
        AssertEqual(LorvimexFileSystemKind.BitLocker, partition.FileSystem,
            "o rótulo FAT32 do BitLocker não pode ser interpretado como um BPB FAT32");
        Assert(!partition.IsSmartReliable && partition.FallbackReason.Contains("BitLocker", StringComparison.Ordinal),
            "o motivo real do bloqueio deve identificar a criptografia");
        // All 7340032 bytes of the partition must stay allocated, because no free space can be
        // told apart in ciphertext.
        AssertEqual(7340032L, partition.AllocatedExtents.Sum(extent => extent.Length),
            "setores cifrados não podem ser descartados como espaço livre");

        LorvimexPartitionMetadata? blocked = GallaRia.Services.LorvimexEngineAdapter.FindBitLockerPartitionRequiringUnlockedMapping(metadata);
        Assert(blocked is not null && blocked.Number == partition.Number, "adaptador não identificou a partição BitLocker para mapeamento lógico");
        AssertThrows<InvalidOperationException>(() => GallaRia.Services.LorvimexEngineAdapter.EnsureSmartImageDoesNotRequireRawFallback(metadata),
            "validação Smart isolada deve recusar BitLocker ainda não desbloqueado");

        // The unlocked view is a synthetic NTFS disk sliced from volumeOffset on, so the file
        // holds only the volume. That is why SourceOffset is 0 while DiskOffset is volumeOffset.
        string decryptedVolume = NewPath(root, "bitlocker-unlocked-volume.raw");
        byte[] unlockedVolume = BuildSyntheticNtfsDisk(8388608, volumeOffset, false);
        await File.WriteAllBytesAsync(decryptedVolume, unlockedVolume.AsSpan(volumeOffset).ToArray());
        var mappedDescriptor = descriptor with
        {
            ReadMappings = new[]
            {
                new LorvimexReadMapping
                {
                    DiskOffset = volumeOffset,
                    Length = 7340032,
                    Path = decryptedVolume,
                    SourceOffset = 0,
                    PartitionNumber = partition.Number
                }
            }
        };
        // Planning again with the read mapping reads the partition through the decrypted file. The
        // NTFS bitmap then has to bring the work under 3670016 bytes, half the volume.
        var mapped = await SmartExtentPlanner.BuildMetadataAsync(mappedDescriptor, LorvimexCopyMode.Smart, "BitLocker desbloqueado");
        LorvimexPartitionMetadata restoredPartition = mapped.Partitions.Single();
        AssertEqual(LorvimexFileSystemKind.Ntfs, restoredPartition.FileSystem, "a visão desbloqueada do BitLocker não foi reconhecida como NTFS");
        Assert(restoredPartition.IsSmartReliable, "o bitmap da visão NTFS desbloqueada caiu em fallback RAW");
        Assert(mapped.BytesToProcess < 3670016, "o BitLocker desbloqueado ainda planejou a leitura integral da partição");
        GallaRia.Services.LorvimexEngineAdapter.EnsureBitLockerMappingBecameReliableNtfs(mapped, partition.Number);
        // Adds a dirty NTFS partition of 661651456 bytes that carries the WinRE partition type
        // GUID. The adapter's raw-fallback check must accept this one without throwing.
        BrdxMetadata windowsPreparedMetadata = mapped with
        {
            Partitions = new[]
            {
                restoredPartition,
                new LorvimexPartitionMetadata
                {
                    Number = 4,
                    Offset = volumeOffset + (7 * 1048576),
                    Length = 661651456,
                    FileSystem = LorvimexFileSystemKind.Ntfs,
                    Type = "de94bba4-06d1-4d40-a16a-bfd50179d6ac",
                    IsSmartReliable = false,
                    FallbackReason = "dirty flag em $VOLUME_INFORMATION",
                    AllocatedExtents = new[] { new LorvimexExtent(volumeOffset + (7 * 1048576), 661651456, LorvimexFileSystemKind.Ntfs, 4) }
                }
            }
        };
        GallaRia.Services.LorvimexEngineAdapter.EnsureSmartImageDoesNotRequireRawFallback(windowsPreparedMetadata);
        // The same dirty partition under the basic data GUID must be refused, so the exception is
        // tied to the WinRE type.
        BrdxMetadata dirtyDataMetadata = windowsPreparedMetadata with
        {
            Partitions = new[]
            {
                restoredPartition,
                windowsPreparedMetadata.Partitions[1] with
                {
                    Type = "ebd0a0a2-b9e5-4433-87c0-68b6b72699c7"
                }
            }
        };
        AssertThrows<InvalidOperationException>(() => GallaRia.Services.LorvimexEngineAdapter.EnsureSmartImageDoesNotRequireRawFallback(dirtyDataMetadata),
            "uma partição de dados NTFS dirty não pode ser liberada como se fosse WinRE");
        // A 3 GiB WinRE-typed partition must also be refused, so the exception depends on size as
        // well as on the type GUID.
        BrdxMetadata oversizedRecoveryMetadata = windowsPreparedMetadata with
        {
            Partitions = new[]
            {
                restoredPartition,
                windowsPreparedMetadata.Partitions[1] with
                {
                    Length = 3221225472
                }
            }
        };
        AssertThrows<InvalidOperationException>(() => GallaRia.Services.LorvimexEngineAdapter.EnsureSmartImageDoesNotRequireRawFallback(oversizedRecoveryMetadata),
            "uma partição grande não pode contornar a proteção apenas usando o GUID WinRE");
        // Matches an unlocked-volume candidate whose single extent lies on disk 4 at volumeOffset
        // for 7340032 bytes against the BitLocker partition of physical disk 4. Exactly one
        // mapping is expected back.
        var rawMappings = GallaRia.Services.WindowsBitLockerReadMapper.MatchMappings(
            LorvimexDeviceDescriptor.PhysicalDisk(4, 8388608, 512, 4096, "BitLocker test", "TEST"),
            4,
            new[] { partition },
            new[]
            {
                new GallaRia.Services.WindowsBitLockerReadMapper.UnlockedVolumeCandidate(
                    @"\\?\Volume{TEST}",
                    true,
                    new[] { new GallaRia.Services.WindowsBitLockerReadMapper.VolumeDiskExtent(4, volumeOffset, 7340032) })
            });
        AssertEqual(1, rawMappings.Count, "o volume NTFS desbloqueado não foi associado ao disco/offset físicos corretos");
        string smartBitLockerImage = NewPath(root, "bitlocker-smart.brdx");
        string smartBitLockerRestored = NewPath(root, "bitlocker-smart-restored.raw");
        // With CoalescingThresholdBytes set to 0, the stored data stays within the allocated
        // ranges reported through the mapping.
        var smartBitLocker = await engine.StartBackup(mappedDescriptor, smartBitLockerImage, BackupOptions(true) with { Mode = LorvimexCopyMode.Smart, CoalescingThresholdBytes = 0 }).Completion;
        Assert(smartBitLocker.Verified && smartBitLocker.BytesProcessed < 3670016, "backup BitLocker Smart não preservou a economia de blocos usados");
        await engine.StartRestore(smartBitLockerImage, LorvimexDeviceDescriptor.File(smartBitLockerRestored, 8388608), RestoreOptions()).Completion;
        byte[] restoredBoot = new byte[512];
        await using (var restoredStream = File.OpenRead(smartBitLockerRestored))
        {
            restoredStream.Position = volumeOffset;
            await restoredStream.ReadExactlyAsync(restoredBoot);
        }
        // The restored boot sector must carry the NTFS OEM ID, which shows the image stored
        // decrypted data and not the source ciphertext.
        Assert(restoredBoot.AsSpan(3, 8).SequenceEqual("NTFS    "u8.ToArray()), "restore do backup BitLocker Smart não contém a visão NTFS descriptografada");

        // RAW mode on the unmapped descriptor reuses the image path. It must reproduce the
        // encrypted source exactly, which the file hashes confirm.
        LorvimexOperationResult rawResult = await engine.StartBackup(descriptor, image, BackupOptions(true) with { Mode = LorvimexCopyMode.Raw }).Completion;
        Assert(rawResult.Verified, "backup RAW explícito do volume cifrado não foi verificado");
        LorvimexOperationResult restoreResult = await engine.StartRestore(image, LorvimexDeviceDescriptor.File(restored, 8388608), RestoreOptions()).Completion;
        Assert(restoreResult.Verified, "restauração RAW do volume cifrado não foi verificada");
        string sourceHash = await HashFile(source);
        string restoredHash = await HashFile(restored);
        AssertEqual(sourceHash, restoredHash, "cópia RAW deve preservar todos os bytes do volume cifrado");
    }

    /// <summary>
    /// Runs the NTFS parser directly on hand-built structures, without going through the engine.
    /// </summary>
    private static Task NtfsParserUnits(string root)
    {
        // 98304 sectors × 512 bytes = 50331648, so the volume length given to ParseBootSector
        // matches the sector count in the boot sector.
        byte[] boot = BuildNtfsBootSector(98304, 4, 8);
        NtfsBootSector parsed = NtfsAllocationParser.ParseBootSector(boot, 50331648);
        AssertEqual(512, parsed.BytesPerSector, "bytes por setor NTFS incorreto");
        AssertEqual(8, parsed.SectorsPerCluster, "setores por cluster NTFS incorreto");
        AssertEqual(4096, parsed.ClusterSizeBytes, "cluster NTFS incorreto");
        AssertEqual(4L, parsed.MftLcn, "LCN do $MFT incorreto");
        AssertEqual(8L, parsed.MftMirrorLcn, "LCN do $MFTMirr incorreto");
        AssertEqual(1024, parsed.MftRecordSize, "tamanho do registro MFT incorreto");

        // Each 0x11 header means 1 length byte and 1 offset byte. Run 1 is 3 clusters at 0x64 =
        // 100, and run 2 is 2 clusters at 100 + 0x14 = 120. Run 3 is 1 cluster at 120 + (signed
        // 0xF6 = −10) = 110, and 0x00 ends the list.
        IReadOnlyList<NtfsDataRun> runs = NtfsAllocationParser.DecodeRunList([0x11, 0x03, 0x64, 0x11, 0x02, 0x14, 0x11, 0x01, 0xF6, 0x00]);
        AssertEqual(new NtfsDataRun(100, 3), runs[0], "primeiro run NTFS incorreto");
        AssertEqual(new NtfsDataRun(120, 2), runs[1], "offset relativo positivo incorreto");
        AssertEqual(new NtfsDataRun(110, 1), runs[2], "offset relativo negativo incorreto");

        byte[] cleanRecord = BuildNtfsVolumeRecord(false);
        // The update-sequence fixup has to run before attributes are read. Type 112 (0x70) is
        // $VOLUME_INFORMATION, which holds the dirty flag.
        NtfsAllocationParser.ApplyUpdateSequenceFixup(cleanRecord, 512);
        Assert(!NtfsAllocationParser.IsVolumeDirty(NtfsAllocationParser.FindRequiredAttribute(cleanRecord, 112)), "volume limpo foi marcado como dirty");
        byte[] dirtyRecord = BuildNtfsVolumeRecord(true);
        NtfsAllocationParser.ApplyUpdateSequenceFixup(dirtyRecord, 512);
        Assert(NtfsAllocationParser.IsVolumeDirty(NtfsAllocationParser.FindRequiredAttribute(dirtyRecord, 112)), "dirty flag NTFS não foi detectada");

        byte[] transientFileRecord = BuildNtfsRootTransientFileRecord("hiberfil.sys", dataLcn: 100, dataClusters: 3);
        NtfsAllocationParser.ApplyUpdateSequenceFixup(transientFileRecord, 512);
        Assert(NtfsAllocationParser.TryGetRootFileName(transientFileRecord, out string transientName), "nome de arquivo transitório na raiz não foi detectado");
        AssertEqual("hiberfil.sys", transientName, "nome transitório NTFS incorreto");
        IReadOnlyList<NtfsDataRun> transientRuns = NtfsAllocationParser.GetUnnamedNonResidentDataRuns(transientFileRecord);
        AssertEqual(1, transientRuns.Count, "quantidade de runs do arquivo transitório incorreta");
        AssertEqual(new NtfsDataRun(100, 3), transientRuns[0], "run de dados transitórios incorreto");

        // 256 clusters of 4096 bytes; 32 bytes of 0xFF set all 256 bitmap bits to allocated.
        var transactionalMap = new AllocationMap(256, 4096, LorvimexFileSystemKind.Ntfs);
        transactionalMap.SetAllocatedFromBitmap(Enumerable.Repeat((byte)0xFF, 32).ToArray());
        // The second run has LCN −1, so the exclusion must throw.
        AssertThrows<InvalidDataException>(
            () => transactionalMap.ExcludeTransientFile("pagefile.sys", new[] { new NtfsDataRun(100, 3), new NtfsDataRun(-1, 2) }),
            "run transitório inválido foi aceito");
        // Clusters 100 to 102 of the first, valid run must still be allocated, so a rejected run
        // list changes nothing in the map.
        Assert(transactionalMap[100] && transactionalMap[101] && transactionalMap[102],
            "falha ao validar runs deixou exclusão transitória parcial");

        // Zeroing byte 510 breaks the 0x55AA signature on a copy, leaving the boot array used
        // above unchanged.
        byte[] invalidBoot = boot.ToArray();
        invalidBoot[510] = 0;
        AssertThrows<InvalidDataException>(() => NtfsAllocationParser.ParseBootSector(invalidBoot, invalidBoot.Length), "boot NTFS sem 55AA foi aceito");
        return Task.CompletedTask;
    }
}
