/*
 * Tests batch restore to several file-backed disks, folder backup and restore, the block
 * repository self-tests, and scheduling. One image is made by the real engine in raw mode from a 4
 * MiB file. Each target's restore goes through the production adapter, wrapped in a delegate that
 * the batch coordinator calls per disk. The coordinator reports each disk's queue state through a
 * callback, and the tests check those states, the counts in the result, and the target bytes by
 * SHA-256.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using GallaRia.Engine;
using GallaRia.Models;
using GallaRia.Services;
using GallaRia.Tests;
using Xunit;

namespace GallaRia.Tests.Jobs;

/// <summary>Multi-target restore, file backup, the block repository and automation, with files standing for disks.</summary>
public sealed class JobsTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("jobs-tests-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    /// <summary>
    /// Uppercase hex SHA-256 of the whole file, used to compare a source and a target byte for
    /// byte.
    /// </summary>
    private static string Hash(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    // A file stands for each disk; the image is a raw BRDX of a 4 MiB source made by the engine.
    private async Task<(string Source, string Image)> CreateImageAsync()
    {
        var source = Path.Combine(root, "source.img");
        var data = new byte[4 << 20];
        // Only the first MiB is random and the remaining 3 MiB stay zero.
        Random.Shared.NextBytes(data.AsSpan(0, 1 << 20));
        await File.WriteAllBytesAsync(source, data);
        var image = Path.Combine(root, "source.brdx");
        // Raw mode with direct I/O and the USB bus scheduler off, so the engine copies a plain
        // file. The backup must end in the Completed state.
        var backup = await new LorvimexEngine().StartBackup(LorvimexDeviceDescriptor.File(source), image,
            new LorvimexBackupOptions { Mode = LorvimexCopyMode.Raw, UseDirectIo = false, UseUsbBusScheduler = false }).Completion;
        Assert.Equal(LorvimexOperationState.Completed, backup.State);
        return (source, image);
    }

    /// <summary>
    /// A zero-filled file of the given size, addressed by its path like a disk.
    /// </summary>
    private DiskInfo FileDisk(string name, long size)
    {
        var path = Path.Combine(root, name);
        File.WriteAllBytes(path, new byte[size]);
        return new DiskInfo { Number = path, Model = name, SizeBytes = size };
    }

    // The restore of one target as the restore page runs it: the production adapter on that one disk.
    private static Func<DiskInfo, CancellationToken, Task<RestoreTargetResult>> RestoreWith(string image)
    {
        var adapter = new LorvimexEngineAdapter();
        return async (disk, token) =>
        {
            await adapter.RestoreImageAsync(image, [disk], new Progress<DiskImageProgress>(), token);
            return new RestoreTargetResult(disk);
        };
    }

    [Fact]
    public async Task ParallelRestoreWritesEveryTargetAndRefusesARepeatedDisk()
    {
        var (source, image) = await CreateImageAsync();
        DiskInfo[] targets = [FileDisk("target1.img", 4 << 20), FileDisk("target2.img", 4 << 20)];
        // A concurrent queue, because state callbacks from parallel restores may arrive on
        // different threads.
        var states = new System.Collections.Concurrent.ConcurrentQueue<RestoreQueueState>();

        var result = await new RestoreBatchCoordinator().RestoreParallelAsync(
            targets, RestoreWith(image), (_, state) => states.Enqueue(state), CancellationToken.None);

        // Both targets completed, with nothing failed, removed or skipped, and no stop.
        Assert.Equal((2, 0, 0, 0, false), (result.CompletedTargets, result.FailedTargets, result.RemovedTargets, result.SkippedTargets, result.StoppedOnError));
        Assert.All(targets, target => Assert.Equal(Hash(source), Hash(target.Number)));
        Assert.Equal(2, states.Count(state => state == RestoreQueueState.Completed));
        // Listing the same disk twice is rejected with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => new RestoreBatchCoordinator().RestoreParallelAsync(
            [targets[0], targets[0]], RestoreWith(image), (_, _) => { }, CancellationToken.None));
    }

    [Fact]
    public async Task SequentialRestoreStopsOnErrorAndSkipsTheRestOfTheQueue()
    {
        var (source, image) = await CreateImageAsync();
        // The middle target is 1 MiB, smaller than the 4 MiB image, so its restore fails.
        DiskInfo[] targets = [FileDisk("target1.img", 4 << 20), FileDisk("small.img", 1 << 20), FileDisk("target3.img", 4 << 20)];
        var states = new List<(DiskInfo, RestoreQueueState)>();

        var stopped = await new RestoreBatchCoordinator().RestoreSequentialAsync(
            targets, RestoreWith(image), (disk, state) => states.Add((disk, state)), stopOnError: true, CancellationToken.None);

        // With stopOnError, the first disk completes, the second fails and the third is skipped.
        Assert.Equal((1, 1, 1, true), (stopped.CompletedTargets, stopped.FailedTargets, stopped.SkippedTargets, stopped.StoppedOnError));
        // The failure message starts with the failed disk's Number, which here is its path.
        Assert.StartsWith($"Disco {targets[1].Number}: ", stopped.FirstFailureMessage);
        Assert.Equal(Hash(source), Hash(targets[0].Number));
        // The skipped third target is still all zeros.
        Assert.Equal(0, File.ReadAllBytes(targets[2].Number).Max());
        Assert.Contains((targets[2], RestoreQueueState.Skipped), states);

        // Without stopOnError the queue runs to the end: the small disk fails again, while disks 1
        // and 3 complete.
        var continued = await new RestoreBatchCoordinator().RestoreSequentialAsync(
            targets, RestoreWith(image), (_, _) => { }, stopOnError: false, CancellationToken.None);
        Assert.Equal((2, 1, 0, false), (continued.CompletedTargets, continued.FailedTargets, continued.SkippedTargets, continued.StoppedOnError));
        Assert.Equal(Hash(source), Hash(targets[2].Number));
    }

    [Fact]
    public async Task FileBackupOfAFolderRestoresItAndRefusesAnEscapingEntry()
    {
        var folder = Directory.CreateDirectory(Path.Combine(root, "Documentos"));
        Directory.CreateDirectory(Path.Combine(folder.FullName, "sub"));
        File.WriteAllText(Path.Combine(folder.FullName, "a.txt"), "primeiro");
        // 200,000 random bytes in a subfolder, so the archive must hold nested paths.
        File.WriteAllBytes(Path.Combine(folder.FullName, "sub", "b.bin"), RandomNumberGenerator.GetBytes(200_000));
        var engine = new BackupEngine();

        var backup = await engine.CreateBackupAsync(folder.FullName, Path.Combine(root, "backups"));
        await engine.RestoreAsync(backup.ArchivePath, Path.Combine(root, "restored"));

        Assert.Equal(2, backup.FileCount);
        foreach (var relative in new[] { "a.txt", Path.Combine("sub", "b.bin") })
            Assert.Equal(Hash(Path.Combine(folder.FullName, relative)), Hash(Path.Combine(root, "restored", "Documentos", relative)));

        var evil = Path.Combine(root, "evil.lorvimex");
        using (var zip = ZipFile.Open(evil, ZipArchiveMode.Create))
            zip.CreateEntry("payload/../../fora.txt");
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => engine.RestoreAsync(evil, Path.Combine(root, "restored2")));
        // The restore must fail with this exact message.
        Assert.Equal("O pacote contém um caminho inválido.", error.Message);
    }

    [Fact]
    public async Task BlockRepositoryDeduplicatesRestoresEachVersionAndCompacts()
    {
        using var output = new StringWriter();
        // The captured output is used as the failure message when the self-tests return non-zero.
        Assert.True(await BlockRepositoryEngineSelfTests.RunAllAsync(output) == 0, output.ToString());
    }

    [Fact]
    public void ScheduleIsDescribedAndTheNextRunFollowsTheInterval()
    {
        var plan = new BackupAutomationPlan { IntervalValue = 2, IntervalUnit = BackupIntervalUnit.Days, DailyStartTime = new TimeSpan(20, 30, 0) };
        Assert.Equal("A cada 2 dias às 20:30", BackupAutomationScheduler.Describe(plan));
        Assert.Equal("A cada hora", BackupAutomationScheduler.Describe(new BackupAutomationPlan { IntervalUnit = BackupIntervalUnit.Hours }));

        // Today at 20:30 local time, converted to UTC.
        var lastRun = new DateTimeOffset(DateTime.Today.AddHours(20.5)).ToUniversalTime();
        plan.LastRunAtUtc = lastRun;
        // With a last run set, the next run is that run plus 2 days, even though "now" is 10
        // minutes later.
        Assert.Equal(lastRun.AddDays(2), BackupAutomationScheduler.NextRunAfter(plan, lastRun.AddMinutes(10)));
        plan.LastRunAtUtc = null;
        // Without a last run, the next run is the next 20:30 after now. Now is 20:40 today, so the
        // result is tomorrow at 20:30.
        var next = BackupAutomationScheduler.NextRunAfter(plan, lastRun.AddMinutes(10)).ToLocalTime();
        Assert.Equal((DateTime.Today.AddDays(1), new TimeSpan(20, 30, 0)), (next.Date, next.TimeOfDay));

        plan.IntervalValue = 0;
        // An interval of 0 has no next run and is rejected.
        Assert.Throws<InvalidOperationException>(() => BackupAutomationScheduler.NextRunAfter(plan, lastRun));
    }
}
