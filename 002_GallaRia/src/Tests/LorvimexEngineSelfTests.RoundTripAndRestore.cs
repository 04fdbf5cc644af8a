/*
 * Self-tests for BRDX images made and restored by LorvimexEngine, and for decisions
 * LorvimexEngineAdapter makes about them. The round-trip tests write a source file, back it up,
 * restore it into a new file and compare HashFile results. Others inspect the progress events a
 * restore publishes, check that an operation's progress handlers run off a dedicated STA thread,
 * and check how the compact restore layout is chosen from partition metadata. The last group calls
 * adapter helpers directly with hand-built DiskInfo values: restore options for a USB target,
 * classification of error messages as a removed target, and which offline disks may be written.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using GallaRia.Engine;
using GallaRia.Models;
using GallaRia.Services;

namespace GallaRia.Tests;

public static partial class LorvimexEngineSelfTests
{
    /// <summary>
    /// Valida a compatibilidade BRDX: dois manifestos sintéticos são criados pelo
    /// mesmo motor e cada um é classificado pelo marcador gravado no próprio manifesto.
    /// </summary>
    private static async Task ImageGenerationRoutingAndNoStorageStaging(string root)
    {
        string source = NewPath(root, "generation-source.raw");
        // One 16 MiB patterned source feeds both backups, so the two images differ only in the
        // options used to write them.
        await File.WriteAllBytesAsync(source, BuildPattern(16 * 1024 * 1024));
        string storage = Path.Combine(root, "image-storage");
        Directory.CreateDirectory(storage);
        string legacy = Path.Combine(storage, "legacy.brdx");
        string canonical = Path.Combine(storage, "canonical.brdx");
        LorvimexEngine engine = NewEngine(root);
        // Written with plain compressed options and none of the canonical-layout settings; this is
        // the image expected to be classified Legacy.
        LorvimexOperationResult legacyBackup = await engine.StartBackup(LorvimexDeviceDescriptor.File(source), legacy,
            BackupOptions(useCompression: true) with { VerifyAfterCompletion = true }).Completion;
        AssertEqual(LorvimexOperationState.Completed, legacyBackup.State, "BRDX antiga sintética não foi criada");
        // The same source written with CanonicalCompactLayout and both size overrides set to its
        // own 16 MiB (16,777,216 bytes). The restored length therefore equals the source, and the
        // hash comparison below covers the whole file.
        LorvimexOperationResult canonicalBackup = await engine.StartBackup(LorvimexDeviceDescriptor.File(source), canonical,
            BackupOptions(useCompression: true) with
            {
                VerifyAfterCompletion = true,
                OriginalSourceLengthOverride = 16L * 1024 * 1024,
                MinimumRestoreSizeOverride = 16L * 1024 * 1024,
                CanonicalCompactLayout = true
            }).Completion;
        AssertEqual(LorvimexOperationState.Completed, canonicalBackup.State, "BRDX nova sintética não foi criada");
        LorvimexEngineAdapter adapter = new();
        AssertEqual(BrdxImageGeneration.Legacy, adapter.ReadRestoreProfile(legacy).Generation,
            "imagem sem marcador novo não foi classificada como Legacy");
        AssertEqual(BrdxImageGeneration.Canonical, adapter.ReadRestoreProfile(canonical).Generation,
            "imagem com marcador novo não foi classificada como canônica");
        // The sorted directory listing is taken before the restore. Any file the restore adds next
        // to the stored images changes it.
        string[] filesBefore = Directory.GetFiles(storage).OrderBy(Path.GetFileName).ToArray();
        // Marking the canonical image read-only makes any attempt to open it for writing fail, so
        // the restore has to read it in place.
        File.SetAttributes(canonical,
            File.GetAttributes(canonical) | FileAttributes.ReadOnly);
        try
        {
            string restored = NewPath(root, "canonical-restored.raw");
            // Restores straight from the read-only image into a 16 MiB file with verification on.
            LorvimexOperationResult restore = await engine.StartRestore(canonical,
                LorvimexDeviceDescriptor.File(restored, 16L * 1024 * 1024),
                RestoreOptions() with { VerifyAfterCompletion = true }).Completion;
            AssertEqual(LorvimexOperationState.Completed, restore.State, "restore canônico direto não concluiu");
            string sourceHash = await HashFile(source);
            string restoredHash = await HashFile(restored);
            AssertEqual(sourceHash, restoredHash, "restore canônico direto alterou os dados");
            string[] filesAfter = Directory.GetFiles(storage).OrderBy(Path.GetFileName).ToArray();
            // Compares full paths ignoring case; an added, removed or renamed file fails the
            // assertion.
            Assert(filesBefore.SequenceEqual(filesAfter, StringComparer.OrdinalIgnoreCase),
                "restore criou cache, cópia ou arquivo temporário junto da imagem armazenada");
        }
        finally
        {
            // Cleared in finally, so the image is writable again even when an assertion throws.
            File.SetAttributes(canonical,
                File.GetAttributes(canonical) & ~FileAttributes.ReadOnly);
        }
    }

    /// <summary>
    /// Exercises SelectCompactRestoreLayout against a 120 GiB target (128,849,018,880 = 120 × 1024³
    /// bytes) for sources of about 255 GiB. It uses metadata only and does no disk I/O.
    /// </summary>
    private static Task CompactRestoreLayoutCompatibility(string root)
    {
        // efi here is a 500 MiB NTFS partition at 1 MiB. windows starts right after it, at 501
        // MiB, and its length of 255 GiB − 500 MiB makes it end at 255 GiB + 1 MiB
        // (273,804,165,120 = 255 × 1024³).
        LorvimexPartitionMetadata efi = new()
        {
            Number = 1,
            Offset = 1024L * 1024L,
            Length = 500L * 1024L * 1024L,
            FileSystem = LorvimexFileSystemKind.Ntfs,
            IsSmartReliable = true
        };
        LorvimexPartitionMetadata windows = new()
        {
            Number = 2,
            Offset = efi.Offset + efi.Length,
            Length = 273804165120L - efi.Length,
            FileSystem = LorvimexFileSystemKind.Ntfs,
            IsSmartReliable = true
        };
        // For MBR, the selector must keep the style and pick partition 2, the larger NTFS volume,
        // even though the 500 MiB partition 1 is also Smart-reliable NTFS.
        CompactRestoreLayout mbr = LorvimexEngineAdapter.SelectCompactRestoreLayout(new BrdxMetadata
        {
            Mode = LorvimexCopyMode.Smart,
            PartitionStyle = "MBR",
            Partitions = [efi, windows]
        }, 128849018880L);
        AssertEqual("MBR", mbr.PartitionStyle, "imagem Legacy não manteve o layout MBR");
        AssertEqual(2, mbr.WindowsPartition.Number,
            "imagem Legacy com partição reservada não selecionou o Windows maior");

        // Partition 5 inherits NTFS and IsSmartReliable from windows. It spans 2 GiB to 255 GiB
        // (2,147,483,648 + 271,656,681,472 = 273,804,165,120), far larger than the NTFS partitions
        // 3 and 4.
        LorvimexPartitionMetadata unknownRecovery = windows with
        {
            Number = 5,
            Offset = 2147483648L,
            Length = 271656681472L,
            Type = "ebd0a0a2-b9e5-4433-87c0-68b6b72699c7"
        };
        // Partition offsets in MiB: 1–261 FAT32, 300–316 Unknown, 400–1100 NTFS, 1200–1700 NTFS,
        // then partition 5 from 2048.
        BrdxMetadata gptMetadata = new()
        {
            Mode = LorvimexCopyMode.Smart,
            PartitionStyle = "GPT",
            Partitions =
            [
                new LorvimexPartitionMetadata
                {
                    Number = 1,
                    Offset = 1048576,
                    Length = 272629760,
                    FileSystem = LorvimexFileSystemKind.Fat32,
                    Type = "c12a7328-f81f-11d2-ba4b-00a0c93ec93b",
                    IsSmartReliable = true
                },
                new LorvimexPartitionMetadata
                {
                    Number = 2,
                    Offset = 314572800,
                    Length = 16777216,
                    FileSystem = LorvimexFileSystemKind.Unknown,
                    Type = "e3c9e316-0b5c-4db8-817d-f92df00215ae"
                },
                new LorvimexPartitionMetadata
                {
                    Number = 3,
                    Offset = 419430400,
                    Length = 734003200,
                    FileSystem = LorvimexFileSystemKind.Ntfs,
                    Type = "de94bba4-06d1-4d40-a16a-bfd50179d6ac",
                    IsSmartReliable = true
                },
                new LorvimexPartitionMetadata
                {
                    Number = 4,
                    Offset = 1258291200,
                    Length = 524288000,
                    FileSystem = LorvimexFileSystemKind.Ntfs,
                    Type = "ebd0a0a2-b9e5-4433-87c0-68b6b72699c7",
                    IsSmartReliable = true
                },
                unknownRecovery
            ]
        };
        // Partition 5 must be chosen even though partitions 3 and 4 are also Smart-reliable NTFS.
        CompactRestoreLayout gpt = LorvimexEngineAdapter.SelectCompactRestoreLayout(gptMetadata, 128849018880L);
        AssertEqual("GPT", gpt.PartitionStyle, "imagem antiga não manteve o layout GPT");
        AssertEqual(5, gpt.WindowsPartition.Number,
            "GPT com NTFS auxiliar não selecionou a partição Windows maior");

        // Partition 6 is 512 MiB at 255 GiB, right where partition 5 ends. It is not
        // Smart-reliable and carries a FallbackReason. The selector must still return a layout
        // with partition 5, so this trailing partition does not block compact staging.
        LorvimexPartitionMetadata fallbackRecovery = unknownRecovery with
        {
            Number = 6,
            Offset = 273804165120L,
            Length = 536870912L,
            FileSystem = LorvimexFileSystemKind.Ntfs,
            Type = "de94bba4-06d1-4d40-a16a-bfd50179d6ac",
            IsSmartReliable = false,
            FallbackReason = "volume não desmontado; fallback RAW seguro"
        };
        CompactRestoreLayout fallback = LorvimexEngineAdapter.SelectCompactRestoreLayout(
            gptMetadata with { Partitions = [.. gptMetadata.Partitions, fallbackRecovery] }, 128849018880L);
        AssertEqual(5, fallback.WindowsPartition.Number,
            "WinRE posterior em fallback RAW deve ser removível no staging compacto");

        // The same record moved to 240 GiB with a 10 GiB length, so it ends at 250 GiB. It is made
        // Smart-reliable with no FallbackReason. With it present, the selector must throw
        // InvalidOperationException instead of returning a layout.
        LorvimexPartitionMetadata unsafeDataAfterWindows = fallbackRecovery with
        {
            Offset = 257698037760L,
            Length = 10737418240L,
            Type = "ebd0a0a2-b9e5-4433-87c0-68b6b72699c7",
            IsSmartReliable = true,
            FallbackReason = null
        };
        AssertThrows<InvalidOperationException>(() =>
            LorvimexEngineAdapter.SelectCompactRestoreLayout(
                gptMetadata with { Partitions = [.. gptMetadata.Partitions, unsafeDataAfterWindows] }, 128849018880L),
            "partição de dados posterior não pode ser removida silenciosamente");
        return Task.CompletedTask;
    }

    private static async Task RawRoundTrip(string root)
    {
        string source = NewPath(root, "raw-source.img");
        string image = NewPath(root, "raw-backup.brdx");
        string restored = NewPath(root, "raw-restored.img");
        // 40 MiB + 4 KiB = 41,947,136 bytes, a length that is not a whole number of mebibytes.
        await WritePatternAsync(source, 40 * 1024 * 1024 + 4096);
        LorvimexEngine engine = NewEngine(root);
        // An uncompressed backup with the helper's default options; its result must report
        // Verified. A separate StartVerify pass over the finished image must also complete.
        LorvimexOperationResult backup = await engine.StartBackup(
            LorvimexDeviceDescriptor.File(source), image, BackupOptions(useCompression: false)).Completion;
        AssertEqual(LorvimexOperationState.Completed, backup.State, "backup RAW não concluiu");
        Assert(backup.Verified, "backup RAW não foi verificado");
        LorvimexOperationResult verify = await engine.StartVerify(image).Completion;
        AssertEqual(LorvimexOperationState.Completed, verify.State, "verify BRDX não concluiu");
        LorvimexDeviceDescriptor target = LorvimexDeviceDescriptor.File(restored, new FileInfo(source).Length);
        LorvimexOperation restoreOperation = engine.StartRestore(image, target, RestoreOptions());
        List<LorvimexProgress> restoreProgress = [];
        // Every progress event is collected, so the verification stage can be inspected after
        // completion.
        restoreOperation.Progress += restoreProgress.Add;
        LorvimexOperationResult result = await restoreOperation.Completion;
        Assert(result.Verified, "restore RAW não foi verificado");
        string sourceHash = await HashFile(source);
        string restoredHash = await HashFile(restored);
        AssertEqual(sourceHash, restoredHash, "restore RAW difere da origem");
        // Verification events are those whose Stage contains "teste final", ignoring case. The
        // first must already be at or above half of its TotalBytes, and the last must equal it.
        // With a total of 41,947,136, the first must report at least 20,973,568.
        LorvimexProgress[] verificationProgress = restoreProgress
            .Where(item => item.Stage.Contains("teste final", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        Assert(verificationProgress.Length > 0, "restore com verificação não identificou a etapa de teste final");
        Assert(verificationProgress[0].BytesTransferred >= verificationProgress[0].TotalBytes / 2
               && verificationProgress[^1].BytesTransferred == verificationProgress[^1].TotalBytes,
            "teste final deve ocupar uma fase explícita e terminar em 100%");
    }

    private static async Task BackgroundOperationKeepsDispatcherResponsive(string root)
    {
        // SetApartmentState(STA) is only supported on Windows, so the test returns early
        // elsewhere.
        if (!OperatingSystem.IsWindows())
            return;

        string source = NewPath(root, "background-source.img");
        string image = NewPath(root, "background.brdx");
        byte[] chunk = BuildPattern(8 * 1024 * 1024);
        await using (FileStream stream = new(source, FileMode.Create, FileAccess.Write, FileShare.None, chunk.Length, FileOptions.SequentialScan))
        {
            for (int index = 0; index < 12; index++) await stream.WriteAsync(chunk);
        }
        // Carries the frame count, the progress count and whether any handler ran on the STA
        // thread. RunContinuationsAsynchronously keeps the awaiting test code from resuming inline
        // on whichever thread sets the result.
        var completion = new TaskCompletionSource<(int Frames, int Progress, bool MarshalledToUi)>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // A dedicated STA thread creates the operation and its subscriptions. Its managed thread
        // id is recorded so handlers can tell whether they run on it.
        Thread uiThread = new(() =>
        {
            const int pwmNotification = 0x0118;
            int frames = 0;
            int progress = 0;
            bool marshalledToUi = false;
            int uiThreadId = Environment.CurrentManagedThreadId;
            using LorvimexOperation operation = new();
            // Each call increments progress. A call on the STA thread only sets marshalledToUi.
            // Any other call adds a frame with pwmNotification and reads
            // LorvimexProgressFrames.Count, so frames > 0 shows a handler ran off the STA thread.
            operation.Progress += _ =>
            {
                progress++;
                if (Environment.CurrentManagedThreadId == uiThreadId)
                {
                    marshalledToUi = true;
                    return;
                }
                LorvimexProgressFrames.Add(pwmNotification, 0, 0);
                Thread.SpinWait(1_000);
                frames = LorvimexProgressFrames.Count;
            };
            // ExecuteSynchronously runs this on the thread that finishes Completion. It forwards a
            // fault (unwrapped with GetBaseException), a cancellation or the three counters.
            operation.Completion.ContinueWith(task =>
            {
                if (task.IsFaulted) completion.TrySetException(task.Exception!.GetBaseException());
                else if (task.IsCanceled) completion.TrySetCanceled();
                else completion.TrySetResult((frames, progress, marshalledToUi));
            }, TaskContinuationOptions.ExecuteSynchronously);
            // The work spends about three seconds in two delays around a 4-byte write of the image
            // file. That gives the operation time to publish progress while the work is pending.
            operation.Complete(Task.Run(async () =>
            {
                await Task.Delay(1500);
                await File.WriteAllBytesAsync(image, "BRDX"u8.ToArray());
                await Task.Delay(1500);
            }));
            // Blocks the STA thread for up to 15 seconds until the result is set. Leaving the
            // lambda then disposes the operation through using.
            completion.Task.Wait(TimeSpan.FromSeconds(15));
        });
        uiThread.SetApartmentState(ApartmentState.STA);
        uiThread.Start();
        // The test waits up to 45 seconds for the result, then gives the thread 5 seconds to exit.
        var result = await completion.Task.WaitAsync(TimeSpan.FromSeconds(45));
        uiThread.Join(TimeSpan.FromSeconds(5));
        Assert(result.Frames > 0, "Dispatcher não recebeu frames durante o backup");
        Assert(result.Progress > 0, "motor em segundo plano não publicou progresso");
        Assert(!result.MarshalledToUi, "trabalho do motor voltou para a thread da interface");
    }

    private static async Task CompressedRoundTrip(string root)
    {
        string source = NewPath(root, "compressed-source.img");
        string image = NewPath(root, "compressed.brdx");
        string restored = NewPath(root, "compressed-restored.img");
        await using (FileStream stream = new(source, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            // SetLength produces a 48 MiB file of zeros. The two 8 MiB patterns at 8 MiB and 32
            // MiB add 16 MiB of data, leaving 32 MiB of zeros.
            stream.SetLength(48 * 1024 * 1024);
            byte[] pattern = BuildPattern(8 * 1024 * 1024);
            stream.Position = 8 * 1024 * 1024;
            await stream.WriteAsync(pattern);
            stream.Position = 32 * 1024 * 1024;
            await stream.WriteAsync(pattern);
        }
        LorvimexEngine engine = NewEngine(root);
        LorvimexOperationResult backup = await engine.StartBackup(
            LorvimexDeviceDescriptor.File(source), image, BackupOptions(useCompression: true)).Completion;
        // StoredBytes must be below 24 MiB (25,165,824 bytes), half the source. The 32 MiB of
        // zeros is what makes that reachable.
        Assert(backup.StoredBytes < new FileInfo(source).Length / 2,
            "Zstd/zero-runs não reduziram a imagem de teste");
        // The restore result is not inspected; the hash comparison below catches any difference.
        await engine.StartRestore(image, LorvimexDeviceDescriptor.File(restored, new FileInfo(source).Length),
            RestoreOptions()).Completion;
        AssertEqual(await HashFile(source), await HashFile(restored), "restore Zstd difere da origem");
    }

    private static async Task RestoreProgressStarts(string root)
    {
        string source = NewPath(root, "restore-progress-source.img");
        string image = NewPath(root, "restore-progress.brdx");
        string restored = NewPath(root, "restore-progress-restored.img");
        await WritePatternAsync(source, 24 * 1024 * 1024);
        LorvimexEngine engine = NewEngine(root);
        await engine.StartBackup(
            LorvimexDeviceDescriptor.File(source), image, BackupOptions(useCompression: false) with { VerifyAfterCompletion = false }).Completion;
        List<LorvimexProgress> progressEvents = [];
        LorvimexOperation restoreOperation = engine.StartRestore(
            image,
            LorvimexDeviceDescriptor.File(restored, new FileInfo(source).Length),
            RestoreOptions() with { VerifyAfterCompletion = false });
        // The handler is attached after StartRestore returns, so events published before that are
        // not collected. This is why the preparation-stage check below is conditional.
        restoreOperation.Progress += progressEvents.Add;
        LorvimexOperationResult result = await restoreOperation.Completion;
        AssertEqual(LorvimexOperationState.Completed, result.State, "restore não concluiu");
        Assert(progressEvents.Count > 0, "restore não emitiu progresso");
        LorvimexProgress? first = progressEvents.FirstOrDefault(progress => progress.Stage == "Preparando restauração BRDX");
        // When the "Preparando restauração BRDX" event was captured, it must report zero bytes.
        if (first is not null)
        {
            AssertEqual(0L, first.BytesTransferred, "evento inicial deve começar em 0 bytes");
        }
        Assert(progressEvents.Any(progress => progress.BytesTransferred > 0), "restore não reportou avanço real depois do início");
        // A "Lendo imagem BRDX" event with bytes above zero must appear, as must a stage
        // containing "Gravando dados".
        Assert(progressEvents.Any(progress => progress.Stage.Equals("Lendo imagem BRDX", StringComparison.OrdinalIgnoreCase)
                                              && progress.BytesTransferred > 0),
            "restore não reportou leitura/preparação da imagem antes da primeira gravação visível");
        Assert(progressEvents.Any(progress => progress.Stage.Contains("Gravando dados", StringComparison.OrdinalIgnoreCase)),
            "restore não reportou início da gravação no destino");
        // The last event's TotalBytes must equal the source's 24 MiB (25,165,824 bytes), the
        // logical size of the image.
        AssertEqual(new FileInfo(source).Length, progressEvents[^1].TotalBytes,
            "restore deve usar o total lógico da imagem no progresso");
    }

    private static Task UsbRestoreUsesCompatibleIo(string root)
    {
        // A 256 GiB USB disk (274,877,906,944 = 256 × 1024³) with 512-byte logical and 4096-byte
        // physical sectors.
        DiskInfo disk = new()
        {
            Number = "2",
            Model = "Blueedless-NVME",
            BusType = "USB",
            SizeBytes = 274877906944L,
            LogicalSectorSize = "512",
            PhysicalSectorSize = "4096"
        };
        // Called with 2, verification off and a trailing 4. The options must avoid direct I/O, use
        // the bus scheduler, set a two-minute I/O timeout, leave verification off, skip zero runs
        // and keep the physical target offline after success.
        LorvimexRestoreOptions options = LorvimexEngineAdapter.CreateRestoreOptions(disk, 2, @"PhysicalDrive2", false, 4);
        Assert(!options.UseDirectIo, "restore USB ainda habilitou I/O direto");
        Assert(options.UseUsbBusScheduler, "restore USB não habilitou o scheduler do barramento");
        AssertEqual(TimeSpan.FromMinutes(2), options.IoTimeout, "timeout do restore USB incorreto");
        Assert(!options.VerifyAfterCompletion, "restore BRDX deve iniciar com verificação desligada por padrão no adapter");
        Assert(options.SkipZeroRunsOnRestore, "restore físico Smart deve pular somente zero-runs confirmados como espaço livre");
        Assert(options.KeepPhysicalTargetOfflineAfterSuccess,
            "restore em lote deve manter clones físicos offline para preservar os GUIDs GPT/UEFI");
        // These calls pin what turns on KeepPhysicalTargetOfflineAfterSuccess. With 1 and no
        // trailing value it is off; with 1 and a trailing 4 it is on. In the second case
        // CompressionWorkers must stay equal to the single-target value.
        LorvimexRestoreOptions singleTarget = LorvimexEngineAdapter.CreateRestoreOptions(disk, 1, @"PhysicalDrive2");
        Assert(!singleTarget.KeepPhysicalTargetOfflineAfterSuccess,
            "restore único não deve mudar silenciosamente a política anterior de recolocar o disco online");
        LorvimexRestoreOptions quadRestore = LorvimexEngineAdapter.CreateRestoreOptions(disk, 1, @"PhysicalDrive2", false, 4);
        Assert(quadRestore.KeepPhysicalTargetOfflineAfterSuccess
            && quadRestore.CompressionWorkers == singleTarget.CompressionWorkers,
            "lote sequencial de quatro discos deve preservar GPT/UEFI sem reduzir os workers do disco ativo");
        // The boolean argument switches verification: passing true yields VerifyAfterCompletion.
        Assert(LorvimexEngineAdapter.CreateRestoreOptions(disk, 2, @"PhysicalDrive2", true).VerifyAfterCompletion,
            "restore BRDX deve permitir ligar a verificação manualmente");
        return Task.CompletedTask;
    }

    private static Task UsbRestoreRemovalDetection(string root)
    {
        // The decision rests on the message text. For this USB disk, device-not-ready,
        // disconnected or re-enumerated targets and a write timeout on a PhysicalDrive path count
        // as removal. An image checksum error and a CIM failure while removing a drive letter do
        // not.
        DiskInfo usb = new() { Number = "3", Model = "Blueendless", BusType = "USB" };
        Assert(LorvimexEngineAdapter.IsLikelyRemovedTargetFailure(usb, "O dispositivo não está pronto."),
            "mensagem de dispositivo removido não foi classificada como remoção");
        Assert(LorvimexEngineAdapter.IsLikelyRemovedTargetFailure(usb, "O destino não está mais conectado ou foi reenumerado pelo Windows."),
            "a identidade PnP desaparecida deve ser exibida como destino indisponível");
        Assert(LorvimexEngineAdapter.IsLikelyRemovedTargetFailure(usb, "O destino foi reenumerado com outro número pelo Windows."),
            "a mudança de índice deve impedir escrita e pedir nova seleção");
        Assert(LorvimexEngineAdapter.IsLikelyRemovedTargetFailure(usb, @"Tempo limite gravando em \\.\PhysicalDrive3."),
            "timeout em destino USB deve ser tratado como destino removido/indisponível");
        Assert(!LorvimexEngineAdapter.IsLikelyRemovedTargetFailure(usb, "Checksum BRDX inválido."),
            "falha lógica da imagem não deve ser classificada como remoção do disco");
        Assert(!LorvimexEngineAdapter.IsLikelyRemovedTargetFailure(
                usb, @"Não foi possível remover a letra D:\ do disco 2: Acesso a um recurso CIM não estava disponível para o cliente."),
            "falha ao remover letra no WinPE não pode ser classificada como disco desconectado");

        // For an NVMe disk, CIM and storage-service failures during finalization are not removal.
        // The aggregate "all targets removed or unavailable" message still is.
        DiskInfo internalDisk = new() { Number = "0", Model = "NVMe WinPE", BusType = "NVMe" };
        Assert(!LorvimexEngineAdapter.IsLikelyRemovedTargetFailure(
                internalDisk, "Set-Disk: Acesso a um recurso CIM não estava disponível para o cliente."),
            "falha de finalização do CIM não é remoção do NVMe");
        Assert(!LorvimexEngineAdapter.IsLikelyRemovedTargetFailure(
                internalDisk, "Serviço de armazenamento indisponível ao finalizar a restauração."),
            "serviço indisponível não é remoção do NVMe");
        Assert(LorvimexEngineAdapter.IsLikelyRemovedTargetFailure(
                internalDisk, "Todos os destinos foram removidos ou ficaram indisponíveis durante a restauração."),
            "o erro agregado de remoção deve manter a classificação dos destinos");
        return Task.CompletedTask;
    }

    private static Task OfflineRestoreTargetValidation(string _)
    {
        // Every disk in this test is offline, and only the last is a system disk.
        DiskInfo offline = new()
        {
            Number = "7",
            Model = "Destino offline",
            SizeBytes = 137_438_953_472,
            IsOffline = true
        };

        // The 128 GiB (137,438,953,472-byte) offline disk with no other flags passes both the
        // restore and clone checks; a rejection would throw and fail the test.
        LorvimexEngineAdapter.EnsureSafeRestoreTarget(offline);
        LorvimexEngineAdapter.EnsureSafeCloneTarget(offline);
        // Offline and read-only together are accepted when OperationalStatus is "Offline". The
        // same flags with "WMIOnly" must throw, as must an offline disk with IsSystem set.
        LorvimexEngineAdapter.EnsureSafeRestoreTarget(new DiskInfo
        {
            Number = "8",
            SizeBytes = offline.SizeBytes,
            IsReadOnly = true,
            IsOffline = true,
            OperationalStatus = "Offline"
        });
        AssertThrows<InvalidOperationException>(() => LorvimexEngineAdapter.EnsureSafeRestoreTarget(new DiskInfo
        {
            Number = "9",
            SizeBytes = offline.SizeBytes,
            IsReadOnly = true,
            IsOffline = true,
            OperationalStatus = "WMIOnly"
        }), "inventário incompleto não pode liberar escrita só porque o preparador remove readonly");
        AssertThrows<InvalidOperationException>(() => LorvimexEngineAdapter.EnsureSafeRestoreTarget(new DiskInfo
        {
            Number = "0",
            SizeBytes = offline.SizeBytes,
            IsSystem = true,
            IsOffline = true
        }), "disco de sistema offline deve continuar bloqueado");
        return Task.CompletedTask;
    }
}
