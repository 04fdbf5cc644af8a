/*
 * Builds a disposable 6 GiB VHDX with an MBR layout whose third NTFS partition sits just before
 * the end of the disk, then takes it through analysis, image creation and restore. Analysis of the
 * offline disk must find three Smart-reliable partitions. The BRDX made by the adapter must keep
 * the full 6 GiB logical size and every partition's offset and length. A restore into a raw file
 * must complete verified, with its first 512-byte sector identical to the source's. The test runs
 * only on Windows.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO.Compression;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using GallaRia.Engine;
using GallaRia.Services;

namespace GallaRia.Tests;

public static partial class LorvimexEngineSelfTests
{
    public static async Task SmartGptCopyAndMbrRecoveryHaveEndToEndIntegrityAsync(string root)
    {
        if (!OperatingSystem.IsWindows()) return;
        // The first argument is 6 GiB (6 × 1024³ = 6,442,450,944 bytes), the same value used below
        // for SizeBytes, the expected logical size and the restore target. await using disposes
        // the image when the test ends.
        await using var image = await CompactNtfsCloneStager.CreateAsync(6L * 1024 * 1024 * 1024, 128L * 1024 * 1024,
                CancellationToken.None)
            .ConfigureAwait(false);
        // RECOVERY starts at 6 GB − 513 MB and is 512 MB long, so it ends 1 MB before the end of
        // the disk and leaves a large unallocated gap after the 3 GB WINDOWS volume. The
        // logical-size assertion below guards this trailing partition.
        await RunOwnedVhdPowerShellAsync(image, @"Initialize-Disk -Number $disk.Number -PartitionStyle MBR -ErrorAction Stop | Out-Null
$system = New-Partition -DiskNumber $disk.Number -Size 50MB -AssignDriveLetter -IsActive -ErrorAction Stop
Format-Volume -Partition $system -FileSystem NTFS -NewFileSystemLabel 'SYSTEM' -Confirm:$false -Force -ErrorAction Stop | Out-Null
$windows = New-Partition -DiskNumber $disk.Number -Size 3GB -AssignDriveLetter -ErrorAction Stop
Format-Volume -Partition $windows -FileSystem NTFS -NewFileSystemLabel 'WINDOWS' -Confirm:$false -Force -ErrorAction Stop | Out-Null
$recovery = New-Partition -DiskNumber $disk.Number -Offset (6GB - 513MB) -Size 512MB -AssignDriveLetter -ErrorAction Stop
Format-Volume -Partition $recovery -FileSystem NTFS -NewFileSystemLabel 'RECOVERY' -Confirm:$false -Force -ErrorAction Stop | Out-Null
Set-Content -LiteralPath (([string]$windows.DriveLetter) + ':\windows-marker.txt') -Value 'WINDOWS-PRESERVADO' -Encoding Ascii
Set-Content -LiteralPath (([string]$recovery.DriveLetter) + ':\recovery-marker.txt') -Value 'RECOVERY-PRESERVADA' -Encoding Ascii
'OK'", CancellationToken.None).ConfigureAwait(false);
        // The disk is taken offline only after the volumes are formatted and the marker files are
        // written through their drive letters.
        await image.SetOfflineForCloneAsync(CancellationToken.None).ConfigureAwait(false);

        var engine = NewEngine(root);
        var metadata = await engine.AnalyzeAsync(image.Descriptor, LorvimexCopyMode.Smart, CancellationToken.None).ConfigureAwait(false);
        AssertEqual(3, metadata.Partitions.Count, "o laboratório MBR não criou as três partições");
        Assert(metadata.Partitions.All(partition => partition.IsSmartReliable), "o NTFS do laboratório não é confiável");
        // Keeps the original sector 0, the MBR with its partition table, so it can be compared
        // byte for byte after the restore.
        var leadingSector = new byte[512];
        await using (var source = LorvimexRandomAccessDevice.OpenRead(image.Descriptor, false))
        {
            var read = await source.ReadAsync(leadingSector, 0, CancellationToken.None).ConfigureAwait(false);
            AssertEqual(512, read, "MBR original incompleto");
        }

        var adapter = new GallaRia.Services.LorvimexEngineAdapter();
        // A hand-built DiskInfo: its PnpDeviceId comes from the staged image's descriptor, and the
        // disk number is stored as a string.
        var disk = new GallaRia.Models.DiskInfo
        {
            Number = image.DiskNumber.ToString(),
            Model = "MBR com recuperação em VHDX descartável",
            BusType = "VHD",
            SizeBytes = 6L * 1024 * 1024 * 1024,
            SizeLabel = "6 GB",
            PartitionStyle = "MBR",
            PnpDeviceId = image.Descriptor.PnpDeviceId
        };
        var imagePath = await adapter.CreateImageAsync(
            disk, root, new Progress<GallaRia.Models.DiskImageProgress>(_ => { }),
            CancellationToken.None, imageName: "mbr-trailing-recovery").ConfigureAwait(false);
        var logicalSize = adapter.TryReadImageLogicalSize(imagePath);
        // A missing logical size fails the test outright instead of being compared against a
        // default.
        if (logicalSize is null) throw new InvalidOperationException("BRDX sem tamanho lógico");
        AssertEqual(6L * 1024 * 1024 * 1024, logicalSize.Value,
            "a recuperação posterior não pode ser cortada pelo tamanho mínimo do Windows");
        // Reads the stored metadata straight from the file at the offset and length given by the
        // header. checked throws OverflowException if the length does not fit in an int.
        await using (var saved = File.OpenRead(imagePath))
        {
            var header = BrdxFormat.ReadHeader(saved);
            saved.Position = header.MetadataOffset;
            var metadataBytes = new byte[checked((int)header.MetadataLength)];
            await saved.ReadExactlyAsync(metadataBytes).ConfigureAwait(false);
            var stored = BrdxFormat.DeserializeMetadata(metadataBytes);
            AssertEqual(3, stored.Partitions.Count, "o backup perdeu uma partição MBR");
            // Each partition found by the first analysis must appear exactly once (Single throws
            // on none or duplicates), with the same offset and length. It must also end within the
            // logical size, which for RECOVERY means at or before 6 GiB.
            foreach (var partition in metadata.Partitions)
            {
                var restored = stored.Partitions.Single(item => item.Number == partition.Number);
                AssertEqual(partition.Offset, restored.Offset, "o backup moveu uma partição MBR");
                AssertEqual(partition.Length, restored.Length, "o backup truncou uma partição MBR");
                Assert(restored.Offset + restored.Length <= logicalSize.Value, "partição fora dos limites da BRDX");
            }
        }

        var target = NewPath(root, "mbr-recovery-restored.raw");
        // Restores into a raw file sized to the full 6 GiB. WaitAsync throws TimeoutException if
        // the restore takes longer than five minutes.
        var result = await engine.StartRestore(imagePath, LorvimexDeviceDescriptor.File(target, 6L * 1024 * 1024 * 1024),
            RestoreOptions()).Completion.WaitAsync(TimeSpan.FromMinutes(5)).ConfigureAwait(false);
        AssertEqual(LorvimexOperationState.Completed, result.State, "a restauração MBR descartável falhou");
        Assert(result.Verified, "os blocos restaurados não foram verificados");
        var restoredLeadingSector = new byte[512];
        await using (var restoredRaw = File.OpenRead(target))
        {
            await restoredRaw.ReadExactlyAsync(restoredLeadingSector).ConfigureAwait(false);
            Assert(leadingSector.AsSpan().SequenceEqual(restoredLeadingSector),
                "a restauração não preservou o MBR original");
        }
    }
}
