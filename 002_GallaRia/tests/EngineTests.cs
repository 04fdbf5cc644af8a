/*
 * Backs up, restores and clones a synthetic disk through the adapter, using plain files as disks,
 * and compares the resulting bytes with the source. Each test gets a fresh temp root from the
 * field initializer, because xUnit builds a new instance per test, and Dispose deletes that root.
 * The helpers create disk files, run a verified backup or restore, and check that allocated
 * clusters and the GPT were copied while a free cluster kept the target's own fill. The remaining
 * tests check the image container directly: header and index round trips, corruption detection,
 * CRC-32C, allocation-map ranges, mapped reads and the refusal of a system disk.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using GallaRia.Engine;
using GallaRia.Models;
using GallaRia.Services;
using Xunit;

namespace GallaRia.Tests;

/// <summary>
/// Backup, restore, clone and verify through LorvimexEngineAdapter as MainViewModel calls it, with files standing for disks:
/// a synthetic 24 MiB GPT disk holding one NTFS volume whose free clusters hold garbage.
/// </summary>
public sealed class EngineTests : IDisposable
{
    /// <summary>
    /// Every disk file, image and view file a test creates goes under this directory, so the single
    /// recursive delete in Dispose removes them all.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("engine-tests-").FullName;
    private readonly LorvimexEngineAdapter adapter = new();

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Calls the delegate synchronously inside Report. Progress&lt;T&gt; would post each report
    /// elsewhere instead, so the Cancel in CancelledBackupLeavesNoPartialImage runs while the
    /// engine is still reporting.
    /// </summary>
    private sealed class OnProgress(Action<DiskImageProgress> report) : IProgress<DiskImageProgress>
    {
        public void Report(DiskImageProgress value) => report(value);
    }

    /// <summary>
    /// The adapter addresses a disk by DiskInfo.Number, so here that field holds the file path.
    /// SizeBytes is the exact byte length written.
    /// </summary>
    private DiskInfo NewDisk(string name, byte[] bytes)
    {
        string path = Path.Combine(root, name);
        File.WriteAllBytes(path, bytes);
        return new DiskInfo { Number = path, Model = name, SizeBytes = bytes.Length };
    }

    /// <summary>
    /// Writes the synthetic disk as source.img and images it into root under the name "source",
    /// with verification after completion. It returns the image path the adapter reports.
    /// </summary>
    private async Task<(DiskInfo Source, string Image)> BackupAsync()
    {
        var source = NewDisk("source.img", SyntheticDisk.Build());
        return (source, await adapter.CreateImageAsync(source, root, new OnProgress(_ => { }), default, "source", verifyAfterCompletion: true));
    }

    /// <summary>
    /// Restores to exactly one target with verification on and no cancellation token.
    /// </summary>
    private Task RestoreAsync(string image, DiskInfo target) =>
        adapter.RestoreImageAsync(image, [target], new OnProgress(_ => { }), default, verifyAfterCompletion: true);

    // The allocated clusters and the GPT are copied; a free cluster keeps what the target held.
    private static void AssertSmartCopy(DiskInfo source, DiskInfo target, byte free)
    {
        byte[] expected = File.ReadAllBytes(source.Number), copied = File.ReadAllBytes(target.Number);
        int volume = SyntheticDisk.NtfsOffset;
        // The first 41 clusters of 4096 bytes from the volume start, 167,936 bytes in all, must
        // match the source.
        Assert.True(expected.AsSpan(volume, 41 * 4096).SequenceEqual(copied.AsSpan(volume, 41 * 4096)));
        // Clusters 100 to 103, the 16,384 bytes starting 409,600 bytes into the volume, must also
        // match.
        Assert.True(expected.AsSpan(volume + 100 * 4096, 4 * 4096).SequenceEqual(copied.AsSpan(volume + 100 * 4096, 4 * 4096)));
        SyntheticDisk.AssertGptMatches(expected, copied);
        // The test treats cluster 2000, at 8,192,000 bytes into the volume, as free. One byte
        // there must still equal the target's original fill, which shows the copy skipped it.
        Assert.Equal(free, copied[volume + 2000 * 4096]);
    }

    [Fact]
    public async Task BackupRestoresEveryAllocatedClusterAndLeavesFreeSpaceAlone()
    {
        var (source, image) = await BackupAsync();
        // The target is pre-filled with 0xA5 rather than zeros. An untouched free cluster can then
        // be told apart from one the restore wrote.
        var target = NewDisk("target.img", Enumerable.Repeat((byte)0xA5, SyntheticDisk.Size).ToArray());

        await RestoreAsync(image, target);

        AssertSmartCopy(source, target, 0xA5);
    }

    [Fact]
    public async Task RestoreToALargerDiskMovesTheBackupGptToTheNewEnd()
    {
        var (_, image) = await BackupAsync();
        // With the 24 MiB synthetic disk this is 24 + 8 = 32 MiB, or 33,554,432 bytes.
        const int larger = SyntheticDisk.Size + (8 << 20);
        var target = NewDisk("larger.img", new byte[larger]);

        await RestoreAsync(image, target);

        byte[] restored = File.ReadAllBytes(target.Number);
        // The primary GPT header is at LBA 1 (byte 512), and offset 32 in it holds the LBA of the
        // backup header. For 32 MiB, 33,554,432 / 512 - 1 = 65,535, which is the new last sector.
        Assert.Equal(larger / 512 - 1, BinaryPrimitives.ReadInt64LittleEndian(restored.AsSpan(512 + 32)));
        // The backup header must sit in the last 512-byte sector and begin with the GPT signature.
        Assert.True(restored.AsSpan(larger - 512, 8).SequenceEqual("EFI PART"u8));
    }

    [Fact]
    public async Task CloneCopiesTheDiskAndRefusesAShorterTarget()
    {
        var source = NewDisk("source.img", SyntheticDisk.Build());
        var target = NewDisk("target.img", new byte[SyntheticDisk.Size]);
        var shorter = NewDisk("short.img", new byte[SyntheticDisk.Size - (1 << 20)]);
        // Keeps the source layout and turns on verification after the clone.
        var options = new DiskCloneOptions(CloneLayoutMode.KeepOriginal, 0, verifyAfterCompletion: true);

        await adapter.CloneAsync(source, target, options, new OnProgress(_ => { }), default);

        // The target started zero-filled, so the free cluster is expected to read 0.
        AssertSmartCopy(source, target, 0);
        // The shorter target is 1 MiB smaller than the source and must be refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => adapter.CloneAsync(source, shorter, options, new OnProgress(_ => { }), default));
        // A maximum of zero means not a single byte of the refused target was changed.
        Assert.Equal(0, File.ReadAllBytes(shorter.Number).Max());
    }

    [Fact]
    public async Task RestoreOfAnImageWithAFlippedByteFails()
    {
        var (_, image) = await BackupAsync();
        await using (var stream = File.Open(image, FileMode.Open))
        {
            // Picks a chunk that has a stored payload and is not compressed, so the flipped byte
            // lands directly in stored disk data.
            var entry = BrdxFormat.ReadIndex(stream, BrdxFormat.ReadHeader(stream)).First(item => item.StoredLength > 0 && !item.Flags.HasFlag(BrdxChunkFlags.Compressed));
            // Targets the middle of that payload.
            stream.Position = entry.PayloadOffset + entry.StoredLength / 2;
            int value = stream.ReadByte();
            // ReadByte advanced the position by one, so it steps back to rewrite the same byte.
            // XOR with 0x01 flips its lowest bit.
            stream.Position--;
            stream.WriteByte((byte)(value ^ 0x01));
        }

        // A restore with verification from the damaged image must end in
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => RestoreAsync(image, NewDisk("target.img", new byte[SyntheticDisk.Size])));
    }

    [Fact]
    public async Task CancelledBackupLeavesNoPartialImage()
    {
        var source = NewDisk("source.img", SyntheticDisk.Build());
        using var cancellation = new CancellationTokenSource();
        // Cancels on the first report with a positive percent, that is, once the backup has made
        // progress.
        var progress = new OnProgress(value => { if (value.Percent > 0) cancellation.Cancel(); });

        // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => adapter.CreateImageAsync(source, root, progress, cancellation.Token, "cancelled"));

        // Only the source file may remain in root: the cancelled run leaves no image or temporary
        // file behind.
        Assert.Equal(["source.img"], Directory.GetFiles(root).Select(Path.GetFileName));
    }

    [Fact]
    public void HeaderAndIndexRoundTripAndCrcMismatchesAreRejected()
    {
        // One compressed chunk, and one zero run with StoredLength left at its default. The second
        // entry's PayloadOffset of 700 equals the index offset.
        var index = new List<BrdxIndexEntry>
        {
            new() { Sequence = 0, SourceOffset = 0, PayloadOffset = 600, StoredLength = 100, OriginalLength = 4096, Crc32C = 7, Flags = BrdxChunkFlags.Compressed },
            new() { Sequence = 1, SourceOffset = 4096, PayloadOffset = 700, OriginalLength = 4096, Crc32C = 9, Flags = BrdxChunkFlags.ZeroRun }
        };
        byte[] indexBytes = BrdxFormat.SerializeIndex(index);
        // IndexOffset and IndexLength must match where and how many index bytes are copied into
        // the file below. ChunkCount matches the two entries.
        var header = new BrdxHeader
        {
            Flags = BrdxFileFlags.Compressed | BrdxFileFlags.Smart, Compression = LorvimexCompressionAlgorithm.Zstd,
            SourceLength = 8192, PhysicalSectorSize = 4096, LogicalSectorSize = 512, ImageId = Guid.NewGuid(), CreatedUnixSeconds = 1,
            MetadataOffset = 512, MetadataLength = 88, IndexOffset = 700, IndexLength = indexBytes.Length, ChunkCount = 2,
            ChunkSize = 4 << 20, ContentSha256 = SHA256.HashData("x"u8)
        };
        // The buffer is just large enough for the header at byte 0 and the index at byte 700. The
        // gap between them stays zero.
        var file = new byte[700 + indexBytes.Length];
        BrdxFormat.CreateHeader(header).CopyTo(file, 0);
        indexBytes.CopyTo(file, 700);

        var read = BrdxFormat.ReadHeader(new MemoryStream(file));
        // Record equality compares the byte[] hash by reference, so the hash is swapped in for the
        // record comparison. The next line then compares it element by element.
        Assert.Equal(header with { ContentSha256 = read.ContentSha256 }, read);
        Assert.Equal(header.ContentSha256, read.ContentSha256);
        Assert.Equal(index, BrdxFormat.ReadIndex(new MemoryStream(file), read));
        // The ZeroRun flag must surface as the ZeroRun kind when the index is read.
        Assert.Equal(BrdxChunkKind.ZeroRun, BrdxFormat.ReadIndex(new MemoryStream(file), read)[1].Kind);

        // Byte 20 lies in the header and byte 730 inside the index. Either flip must raise
        // BrdxIntegrityException, whether ReadHeader or ReadIndex detects it.
        foreach (int flipped in new[] { 20, 700 + 30 })
        {
            // Copies the file so each pass corrupts exactly one byte of an intact file.
            var corrupt = file.ToArray();
            corrupt[flipped] ^= 0x10;
            Assert.Throws<BrdxIntegrityException>(() => BrdxFormat.ReadIndex(new MemoryStream(corrupt), BrdxFormat.ReadHeader(new MemoryStream(corrupt))));
        }
    }

    [Fact]
    public void Crc32CMatchesTheCastagnoliCheckValueAndChains()
    {
        byte[] data = Encoding.ASCII.GetBytes("123456789");
        // 0xE3069283 is the standard CRC-32C check value for the ASCII digits 1 to 9.
        Assert.Equal(0xE3069283u, Crc32C.Compute(data));
        // Chaining: the CRC of the first 4 bytes is passed as the seed for the remaining 5, and
        // the result must equal the one-shot CRC.
        Assert.Equal(Crc32C.Compute(data), Crc32C.Compute(data.AsSpan(4), Crc32C.Compute(data.AsSpan(0, 4))));
    }

    [Fact]
    public void AllocationRangesCoalesceOnlyWithinTheThresholdAndFreeRangesAreTheComplement()
    {
        // 16 clusters of 4096 bytes, 65,536 bytes in all.
        var map = new AllocationMap(16, 4096, LorvimexFileSystemKind.Ntfs);
        // Allocates clusters 0, 1 and 5, leaving a gap of three clusters between them.
        map[0] = map[1] = map[5] = true;

        // With threshold 0 and base 1 MiB, clusters 0 and 1 give 8192 bytes at 1,048,576, and
        // cluster 5 stays separate at 1,048,576 + 20,480. The last argument shows up as each
        // extent's fourth value.
        Assert.Equal([new(1 << 20, 8192, LorvimexFileSystemKind.Ntfs, 2), new((1 << 20) + 5 * 4096, 4096, LorvimexFileSystemKind.Ntfs, 2)],
            map.GetOccupiedRanges(1 << 20, 0, 2));
        // A threshold of 12,288 bytes equals the three-cluster gap, so the gap is bridged: one
        // range covering clusters 0 to 5, 24,576 bytes.
        Assert.Equal([new LorvimexExtent(1 << 20, 6 * 4096, LorvimexFileSystemKind.Ntfs, 2)], map.GetOccupiedRanges(1 << 20, 3 * 4096, 2));
        // The free ranges are the complement at base 0: clusters 2 to 4 (8192 bytes in, 12,288
        // long) and 6 to 15 (24,576 bytes in, 40,960 long).
        Assert.Equal([new(8192, 3 * 4096, LorvimexFileSystemKind.Ntfs, 0), new LorvimexExtent(6 * 4096, 10 * 4096, LorvimexFileSystemKind.Ntfs, 0)],
            map.GetFreeRanges(0, 0));
    }

    [Fact]
    public async Task ReadsInsideAMappedRangeComeFromTheUnlockedView()
    {
        string disk = Path.Combine(root, "encrypted.img"), view = Path.Combine(root, "unlocked.img");
        File.WriteAllBytes(disk, Enumerable.Repeat((byte)1, 8192).ToArray());
        // The view starts with 512 bytes of 9 that the mapping's SourceOffset must skip, followed
        // by 4096 bytes of 2.
        File.WriteAllBytes(view, [.. Enumerable.Repeat((byte)9, 512), .. Enumerable.Repeat((byte)2, 4096)]);
        // Disk offsets 4096 to 8191 are redirected to the view file starting at its byte 512.
        var descriptor = LorvimexDeviceDescriptor.File(disk) with
        {
            ReadMappings = [new LorvimexReadMapping { DiskOffset = 4096, Length = 4096, Path = view, SourceOffset = 512, PartitionNumber = 1 }]
        };
        using var device = LorvimexRandomAccessDevice.OpenRead(descriptor);
        var buffer = new byte[8192];

        // A read starting at 0 stops at the 4096-byte mapping boundary, even though the buffer
        // holds 8192 bytes.
        Assert.Equal(4096, await device.ReadAsync(buffer, 0, default));
        Assert.Equal(4096, await device.ReadAsync(buffer.AsMemory(4096), 4096, default));
        // No byte 9 appears, so the SourceOffset was applied. No byte 1 appears in the second
        // half, so the mapping replaced the disk's data.
        Assert.Equal([.. Enumerable.Repeat((byte)1, 4096), .. Enumerable.Repeat((byte)2, 4096)], buffer);
    }

    [Fact]
    public async Task FilesNeedNoWindowsPreparationButTheSystemDiskIsRefused()
    {
        var file = LorvimexDeviceDescriptor.File(Path.Combine(root, "any.img"), 1 << 20);
        var system = LorvimexDeviceDescriptor.PhysicalDisk(3, 1L << 30, 512, 4096, "Sys", "S1", "SATA:3", isSystem: true);

        // A file target needs no preparation, so the result is inactive.
        Assert.False((await WindowsPhysicalDiskPreparer.PrepareForRawWriteAsync(file)).IsActive);
        // The disk number given when the descriptor was built is read back from it.
        Assert.Equal(3, WindowsPhysicalDiskPreparer.GetPhysicalDiskNumber(system));
        // A descriptor flagged as the system disk is refused with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => WindowsPhysicalDiskPreparer.PrepareForRawWriteAsync(system));
    }
}
