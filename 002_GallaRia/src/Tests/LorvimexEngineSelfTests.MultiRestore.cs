/*
 * Backs up a 96 MiB synthetic GPT/UEFI disk (a FAT32 ESP and an NTFS data partition) in Smart
 * mode. It then restores the image to four targets at once through one bus scheduler and checks
 * what each target received. Every target is first filled with 0xA5, so bytes the restore skips
 * stay 0xA5 while bytes it writes must match the source. After the restores, the BRDX header,
 * metadata and chunk index are read back. They drive per-range comparisons of the GPT structures,
 * the boot sectors and every Data chunk, plus one ZeroRun location that must be left untouched.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using GallaRia.Engine;

namespace GallaRia.Tests;

public static partial class LorvimexEngineSelfTests {
    public static async Task RunMultiRestoreSchedulingTestAsync(string root) {
        var source = NewPath(root, "multi-restore-source.img");
        var image = NewPath(root, "multi-restore.brdx");
        // Three 32 MiB chunks make a 96 MiB (100,663,296-byte) synthetic disk; checked makes an
        // int overflow throw. The layout record supplies the offsets compared later.
        int chunkBytes = checked(32 * 1024 * 1024);
        var layout = BuildSyntheticGptUefiNtfsDisk(checked(3 * chunkBytes));
        await File.WriteAllBytesAsync(source, layout.Bytes);
        // Manual mode with two slots and a ceiling of four, while four restores are started
        // together against it. The scheduler's cache file lives under root.
        var scheduler = new LorvimexBusScheduler(new LorvimexBusSchedulerOptions {
            Mode = LorvimexBusSchedulerMode.Manual,
            ManualSlots = 2,
            MaximumSlots = 4,
            CachePath = NewPath(root, "multi-restore-scheduler.json")
        });
        var engine = new LorvimexEngine(scheduler);
        // Smart backup, whose metadata and index are later expected to carry zero extents and
        // ZeroRun entries. Verification is off here; each restore verifies instead.
        var backupOptions = BackupOptions() with {
            Mode = LorvimexCopyMode.Smart,
            CoalescingThresholdBytes = 0,
            VerifyAfterCompletion = false
        };
        var backup = engine.StartBackup(LorvimexDeviceDescriptor.File(source), image, backupOptions);
        await backup.Completion;
        var length = new FileInfo(source).Length;
        const int restoreCount = 4;
        var targets = Enumerable.Range(1, restoreCount)
            .Select(index => NewPath(root, $"multi-restore-target-{index}.img"))
            .ToArray();
        foreach (var target in targets) {
            // Fills each target with 0xA5 over the full 96 MiB, so regions the restore skips can
            // be told apart from zeros it writes.
            await File.WriteAllBytesAsync(target, Enumerable.Repeat((byte)0xA5, checked(3 * chunkBytes)).ToArray());
        }

        var restoreDevices = targets.Select((target, index) => LorvimexDeviceDescriptor.File(target, length)).ToArray();
        var restoreOptions = RestoreOptions() with {
            VerifyAfterCompletion = true,
            UseUsbBusScheduler = true,
            SkipZeroRunsOnRestore = true
        };
        var restores = restoreDevices
            .Select(device => engine.StartRestore(image, device, restoreOptions))
            .ToArray();
        // Waits for all four restores together. WaitAsync throws TimeoutException after 60
        // seconds, which fails the test if any restore hangs.
        var results = await Task.WhenAll(restores.Select(operation => operation.Completion)).WaitAsync(TimeSpan.FromSeconds(60));
        Assert(results.All(result => result.State == LorvimexOperationState.Completed), "um dos restores simultâneos não concluiu");
        Assert(results.All(result => result.Verified), "um dos quatro restores simultâneos não foi verificado");
        // 48 MiB is half of the 96 MiB source, so each Smart restore must have processed less than
        // half of the disk.
        Assert(results.All(result => result.BytesProcessed < 48L * 1024 * 1024), "um dos quatro restores Smart processou espaço livre demais");
        await using var input = File.OpenRead(image);
        var header = BrdxFormat.ReadHeader(input);
        var metadataBytes = new byte[checked((int)header.MetadataLength)];
        input.Position = header.MetadataOffset;
        await input.ReadExactlyAsync(metadataBytes);
        var metadata = BrdxFormat.DeserializeMetadata(metadataBytes);
        var entries = BrdxFormat.ReadIndex(input, header);
        AssertEqual("GPT", metadata.PartitionStyle, "imagem multi-restore não preservou o layout GPT");
        AssertEqual(2, metadata.Partitions.Count, "layout GPT/UEFI não detectou ESP e partição de dados");
        Assert(metadata.Partitions.Any(partition => partition.FileSystem == LorvimexFileSystemKind.Fat32 && partition.IsSmartReliable), "partição EFI/FAT32 não foi analisada em modo Smart");
        Assert(metadata.Partitions.Any(partition => partition.FileSystem == LorvimexFileSystemKind.Ntfs && partition.IsSmartReliable), "partição de dados NTFS não foi analisada em modo Smart");
        // The last physical sector, at SourceLength − PhysicalSectorSize, must fall entirely
        // inside one of the metadata's zero extents.
        Assert(IsContainedInAny(header.SourceLength - header.PhysicalSectorSize, header.PhysicalSectorSize, metadata.ZeroExtents), "imagem GPT Smart deve sintetizar o último setor físico e reconstruir a GPT no destino");
        var occupiedEntries = entries.Where(entry => entry.Kind == BrdxChunkKind.Data).ToArray();
        // firstOccupied holds the first ZeroRun entry of the index. First throws if the index has
        // no ZeroRun, which fails the test.
        var firstOccupied = entries.First(entry => entry.Kind == BrdxChunkKind.ZeroRun);
        foreach (var target in targets) {
            // 17 KiB covers sector 0 (protective MBR), sector 1 (GPT header) and 32 sectors of
            // partition entries: 512 + 512 + 16,384 = 17,408 bytes.
            await AssertRangeEqual(source, target, 0, 17 * 1024, $"protective MBR/cabeçalho/entradas GPT não foram restaurados em {Path.GetFileName(target)}");
            await AssertRangeEqual(source, target, layout.EfiOffset, 512, $"boot da partição EFI não foi restaurado em {Path.GetFileName(target)}");
            await AssertRangeEqual(source, target, layout.EfiBootDataOffset, 4096, $"dados de boot UEFI não foram restaurados em {Path.GetFileName(target)}");
            await AssertRangeEqual(source, target, layout.BcdDataOffset, 4096, $"BCD UEFI não foi restaurado byte a byte em {Path.GetFileName(target)}");
            await AssertRangeEqual(source, target, layout.NtfsOffset, 512, $"boot NTFS não foi restaurado em {Path.GetFileName(target)}");
            // 33 sectors at BackupGptOffset: the 32 backup entry sectors plus the backup header.
            await AssertRangeEqual(source, target, layout.BackupGptOffset, 33 * 512, $"entradas/cabeçalho GPT de backup não foram restaurados em {Path.GetFileName(target)}");
            // Each Data chunk's original range must match the source byte for byte on every
            // target.
            foreach (var entry in occupiedEntries)
                await AssertRangeEqual(source, target, entry.SourceOffset, entry.OriginalLength, $"extent ocupado difere em {Path.GetFileName(target)}, chunk {entry.Sequence}");
            // Reads the target byte at the start of that ZeroRun's source range. It must still be
            // the 0xA5 fill, which shows the restore skipped the run instead of writing zeros.
            var zeroPrefix = await ReadByteAsync(target, firstOccupied.SourceOffset);
            AssertEqual((byte)0xA5, zeroPrefix, $"espaço livre foi gravado desnecessariamente em {Path.GetFileName(target)}");
        }
    }
}
