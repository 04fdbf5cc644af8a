using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using GallaRia.Engine;
using Xunit;

namespace GallaRia.Tests;

/// <summary>
/// G2–G5 through LorvimexEngine as LorvimexEngineAdapter drives it, with files standing for disks:
/// a synthetic 24 MiB GPT disk holding one NTFS volume whose free clusters hold garbage.
/// </summary>
public sealed class EngineTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("engine-tests-").FullName;
    private readonly LorvimexEngine engine = new();

    public void Dispose() => Directory.Delete(root, true);

    // The adapter's options (CreateBackupOptions / CreateRestoreOptions / CreateFastCloneOptions), minus direct I/O and the USB scheduler.
    private static LorvimexBackupOptions Backup(LorvimexCopyMode mode) => new()
    {
        Mode = mode, Compression = LorvimexCompressionAlgorithm.Zstd, CompressionLevel = 1, CompressionWorkers = 2,
        ChunkSizeBytes = 4 << 20, PipelineDepth = 6, CoalescingThresholdBytes = 0, VerifyAfterCompletion = true,
        UseDirectIo = false, UseUsbBusScheduler = false, RequestSnapshot = false
    };

    private static LorvimexRestoreOptions Restore() => new()
    {
        Compression = LorvimexCompressionAlgorithm.Zstd, CompressionWorkers = 2, ChunkSizeBytes = 4 << 20, PipelineDepth = 4,
        VerifyAfterCompletion = true, UseDirectIo = false, UseUsbBusScheduler = false, SkipZeroRunsOnRestore = true,
        AllowPhysicalTargetWrite = true
    };

    private string NewDisk(string name, byte fill = 0)
    {
        string path = Path.Combine(root, name);
        File.WriteAllBytes(path, fill == 0 ? SyntheticDisk.Build() : Enumerable.Repeat(fill, SyntheticDisk.Size).ToArray());
        return path;
    }

    private async Task<string> BackupAsync(LorvimexCopyMode mode)
    {
        string image = Path.Combine(root, mode + ".brdx");
        var result = await engine.StartBackup(LorvimexDeviceDescriptor.File(NewDisk(mode + ".img")), image, Backup(mode)).Completion;
        Assert.Equal(LorvimexOperationState.Completed, result.State);
        Assert.True(result.Verified);
        return image;
    }

    [Fact]
    public async Task RawBackupRestoresTheDiskByteForByte()
    {
        string image = await BackupAsync(LorvimexCopyMode.Raw);
        string target = Path.Combine(root, "raw-target.img");

        var result = await engine.StartRestore(image, LorvimexDeviceDescriptor.File(target, SyntheticDisk.Size), Restore()).Completion;

        Assert.True(result.Verified);
        Assert.Equal(SHA256.HashData(File.ReadAllBytes(Path.Combine(root, "Raw.img"))), SHA256.HashData(File.ReadAllBytes(target)));
    }

    [Fact]
    public async Task SmartBackupRestoresEveryAllocatedExtentAndLeavesFreeSpaceAlone()
    {
        string image = await BackupAsync(LorvimexCopyMode.Smart);
        string target = NewDisk("smart-target.img", 0xA5);

        var result = await engine.StartRestore(image, LorvimexDeviceDescriptor.File(target), Restore()).Completion;

        Assert.True(result.Verified);
        byte[] source = File.ReadAllBytes(Path.Combine(root, "Smart.img")), restored = File.ReadAllBytes(target);
        var metadata = await engine.AnalyzeAsync(LorvimexDeviceDescriptor.File(Path.Combine(root, "Smart.img")), LorvimexCopyMode.Smart, 0);
        Assert.Contains(metadata.Partitions, partition => partition.FileSystem == LorvimexFileSystemKind.Ntfs && partition.IsSmartReliable);
        foreach (var extent in metadata.Extents)
            Assert.True(source.AsSpan((int)extent.Offset, (int)extent.Length).SequenceEqual(restored.AsSpan((int)extent.Offset, (int)extent.Length)), $"extent {extent.Offset}");
        SyntheticDisk.AssertGptMatches(source, restored);
        Assert.Equal(0xA5, restored[SyntheticDisk.NtfsOffset + 60 * 4096]);
        Assert.True(result.BytesProcessed < SyntheticDisk.Size / 4);
    }

    [Fact]
    public async Task SmartRestoreToALargerDiskMovesTheBackupGptToTheNewEnd()
    {
        string image = await BackupAsync(LorvimexCopyMode.Smart);
        string target = Path.Combine(root, "larger-target.img");
        const int larger = SyntheticDisk.Size + (8 << 20);

        var result = await engine.StartRestore(image, LorvimexDeviceDescriptor.File(target, larger), Restore()).Completion;

        Assert.True(result.Verified);
        byte[] restored = File.ReadAllBytes(target);
        Assert.Equal(larger / 512 - 1, BinaryPrimitives.ReadInt64LittleEndian(restored.AsSpan(512 + 32)));
        Assert.True(restored.AsSpan(larger - 512, 8).SequenceEqual("EFI PART"u8));
    }

    [Fact]
    public async Task CloneCopiesTheDiskAndVerifiesIt()
    {
        string source = NewDisk("clone-source.img"), target = Path.Combine(root, "clone-target.img");
        var options = new LorvimexCloneOptions
        {
            Mode = LorvimexCopyMode.Smart, Compression = LorvimexCompressionAlgorithm.None, ChunkSizeBytes = 8 << 20, PipelineDepth = 6,
            WriteQueueDepth = 2, CoalescingThresholdBytes = 0, VerifyAfterCompletion = true, UseDirectIo = false,
            UseUsbBusScheduler = false, SkipVerifiedFreeRangesOnDestination = true, SkipWindowsLayoutRefresh = true
        };

        var result = await engine.StartClone(LorvimexDeviceDescriptor.File(source),
            LorvimexDeviceDescriptor.File(target, SyntheticDisk.Size) with { IsBlank = true }, options).Completion;

        Assert.True(result.Verified);
        byte[] expected = File.ReadAllBytes(source), copied = File.ReadAllBytes(target);
        int volume = SyntheticDisk.NtfsOffset;
        Assert.True(expected.AsSpan(volume, 41 * 4096).SequenceEqual(copied.AsSpan(volume, 41 * 4096)));
        Assert.True(expected.AsSpan(volume + 100 * 4096, 4 * 4096).SequenceEqual(copied.AsSpan(volume + 100 * 4096, 4 * 4096)));
        SyntheticDisk.AssertGptMatches(expected, copied);
        Assert.Equal(0, copied[volume + 60 * 4096]);
    }

    [Fact]
    public async Task VerifyPassesOnAGoodImageAndFailsOnAFlippedByte()
    {
        string image = await BackupAsync(LorvimexCopyMode.Smart);
        Assert.True((await engine.StartVerify(image).Completion).Verified);

        await using (var stream = File.Open(image, FileMode.Open))
        {
            var entry = BrdxFormat.ReadIndex(stream, BrdxFormat.ReadHeader(stream)).First(item => item.StoredLength > 0 && !item.Flags.HasFlag(BrdxChunkFlags.Compressed));
            stream.Position = entry.PayloadOffset + entry.StoredLength / 2;
            int value = stream.ReadByte();
            stream.Position--;
            stream.WriteByte((byte)(value ^ 0x01));
        }

        await Assert.ThrowsAsync<BrdxIntegrityException>(() => engine.StartVerify(image).Completion);
    }

    [Fact]
    public async Task CancelledBackupLeavesNoPartialImage()
    {
        string image = Path.Combine(root, "cancelled.brdx");
        var operation = engine.StartBackup(LorvimexDeviceDescriptor.File(NewDisk("cancel.img")), image, Backup(LorvimexCopyMode.Raw));
        operation.Progress += _ => operation.Cancel();

        var result = await operation.Completion;

        Assert.Equal(LorvimexOperationState.Cancelled, result.State);
        Assert.False(File.Exists(image));
        Assert.False(File.Exists(image + ".partial"));
    }

    [Fact]
    public async Task RestoreToASmallerTargetIsRefusedBeforeWriting()
    {
        string image = await BackupAsync(LorvimexCopyMode.Raw);
        string target = Path.Combine(root, "small-target.img");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            engine.StartRestore(image, LorvimexDeviceDescriptor.File(target, SyntheticDisk.Size - (1 << 20)), Restore()).Completion);

        Assert.Contains("Destino menor", error.Message);
        Assert.False(File.Exists(target));
    }

    [Fact]
    public void HeaderAndIndexRoundTripAndCrcMismatchesAreRejected()
    {
        var index = new List<BrdxIndexEntry>
        {
            new() { Sequence = 0, SourceOffset = 0, PayloadOffset = 600, StoredLength = 100, OriginalLength = 4096, Crc32C = 7, Flags = BrdxChunkFlags.Compressed },
            new() { Sequence = 1, SourceOffset = 4096, PayloadOffset = 700, OriginalLength = 4096, Crc32C = 9, Flags = BrdxChunkFlags.ZeroRun }
        };
        byte[] indexBytes = BrdxFormat.SerializeIndex(index);
        var header = new BrdxHeader
        {
            Flags = BrdxFileFlags.Compressed | BrdxFileFlags.Smart, Compression = LorvimexCompressionAlgorithm.Zstd,
            SourceLength = 8192, PhysicalSectorSize = 4096, LogicalSectorSize = 512, ImageId = Guid.NewGuid(), CreatedUnixSeconds = 1,
            MetadataOffset = 512, MetadataLength = 88, IndexOffset = 700, IndexLength = indexBytes.Length, ChunkCount = 2,
            ChunkSize = 4 << 20, ContentSha256 = SHA256.HashData("x"u8)
        };
        var file = new byte[700 + indexBytes.Length];
        BrdxFormat.CreateHeader(header).CopyTo(file, 0);
        indexBytes.CopyTo(file, 700);

        var read = BrdxFormat.ReadHeader(new MemoryStream(file));
        Assert.Equal(header with { ContentSha256 = read.ContentSha256 }, read);
        Assert.Equal(header.ContentSha256, read.ContentSha256);
        Assert.Equal(index, BrdxFormat.ReadIndex(new MemoryStream(file), read));
        Assert.Equal(BrdxChunkKind.ZeroRun, BrdxFormat.ReadIndex(new MemoryStream(file), read)[1].Kind);

        foreach (int flipped in new[] { 20, 700 + 30 })
        {
            var corrupt = file.ToArray();
            corrupt[flipped] ^= 0x10;
            Assert.Throws<BrdxIntegrityException>(() => BrdxFormat.ReadIndex(new MemoryStream(corrupt), BrdxFormat.ReadHeader(new MemoryStream(corrupt))));
        }
    }

    [Fact]
    public void Crc32CMatchesTheCastagnoliCheckValueAndChains()
    {
        byte[] data = Encoding.ASCII.GetBytes("123456789");
        Assert.Equal(0xE3069283u, Crc32C.Compute(data));
        Assert.Equal(Crc32C.Compute(data), Crc32C.Compute(data.AsSpan(4), Crc32C.Compute(data.AsSpan(0, 4))));
    }

    [Fact]
    public void AllocationRangesCoalesceOnlyWithinTheThresholdAndFreeRangesAreTheComplement()
    {
        var map = new AllocationMap(16, 4096, LorvimexFileSystemKind.Ntfs);
        map[0] = map[1] = map[5] = true;

        Assert.Equal([new(1 << 20, 8192, LorvimexFileSystemKind.Ntfs, 2), new((1 << 20) + 5 * 4096, 4096, LorvimexFileSystemKind.Ntfs, 2)],
            map.GetOccupiedRanges(1 << 20, 0, 2));
        Assert.Equal([new LorvimexExtent(1 << 20, 6 * 4096, LorvimexFileSystemKind.Ntfs, 2)], map.GetOccupiedRanges(1 << 20, 3 * 4096, 2));
        Assert.Equal([new(8192, 3 * 4096, LorvimexFileSystemKind.Ntfs, 0), new LorvimexExtent(6 * 4096, 10 * 4096, LorvimexFileSystemKind.Ntfs, 0)],
            map.GetFreeRanges(0, 0));
    }

    [Fact]
    public async Task ReadsInsideAMappedRangeComeFromTheUnlockedView()
    {
        string disk = Path.Combine(root, "encrypted.img"), view = Path.Combine(root, "unlocked.img");
        File.WriteAllBytes(disk, Enumerable.Repeat((byte)1, 8192).ToArray());
        File.WriteAllBytes(view, [.. Enumerable.Repeat((byte)9, 512), .. Enumerable.Repeat((byte)2, 4096)]);
        var descriptor = LorvimexDeviceDescriptor.File(disk) with
        {
            ReadMappings = [new LorvimexReadMapping { DiskOffset = 4096, Length = 4096, Path = view, SourceOffset = 512, PartitionNumber = 1 }]
        };
        using var device = LorvimexRandomAccessDevice.OpenRead(descriptor);
        var buffer = new byte[8192];

        Assert.Equal(4096, await device.ReadAsync(buffer, 0, default));
        Assert.Equal(4096, await device.ReadAsync(buffer.AsMemory(4096), 4096, default));
        Assert.Equal([.. Enumerable.Repeat((byte)1, 4096), .. Enumerable.Repeat((byte)2, 4096)], buffer);
    }

    [Fact]
    public async Task ChunkSizeMustAlignToThePhysicalSector()
    {
        var options = Backup(LorvimexCopyMode.Raw) with { ChunkSizeBytes = (4 << 20) + 512 };

        await Assert.ThrowsAsync<ArgumentException>(() =>
            engine.StartBackup(LorvimexDeviceDescriptor.File(NewDisk("misaligned.img")), Path.Combine(root, "m.brdx"), options).Completion);
    }

    [Fact]
    public async Task FilesNeedNoWindowsPreparationButTheSystemDiskIsRefused()
    {
        var file = LorvimexDeviceDescriptor.File(Path.Combine(root, "any.img"), 1 << 20);
        var system = LorvimexDeviceDescriptor.PhysicalDisk(3, 1L << 30, 512, 4096, "Sys", "S1", "SATA:3", isSystem: true);

        Assert.False((await WindowsPhysicalDiskPreparer.PrepareForRawWriteAsync(file)).IsActive);
        Assert.Equal(3, WindowsPhysicalDiskPreparer.GetPhysicalDiskNumber(system));
        await Assert.ThrowsAsync<InvalidOperationException>(() => WindowsPhysicalDiskPreparer.PrepareForRawWriteAsync(system));
    }
}
