using System.IO.Compression;
using System.Security.Cryptography;
using GallaRia.Models;
using GallaRia.Services;
using GallaRia.Tests;
using Xunit;

namespace GallaRia.Tests.Jobs;

/// <summary>G4 multi-target restore, G6 file backup, the block repository and G8 scheduling, on files in a temporary folder.</summary>
public sealed class JobsTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("jobs-tests-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    private static DiskInfo Disk(string number) => new() { Number = number, Model = "Destino " + number };

    private static string Hash(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    private async Task<(string Source, string Archive)> CreateBlockImageAsync()
    {
        var source = Path.Combine(root, "source.img");
        var data = new byte[3 * 1024 * 1024 + 77];
        Random.Shared.NextBytes(data.AsSpan(0, data.Length / 2));
        await File.WriteAllBytesAsync(source, data);
        var archive = Path.Combine(root, "source.brudblk");
        await new BlockImageEngine().BackupAsync(source, archive, new BlockImageOptions { ChunkSize = 1024 * 1024 });
        return (source, archive);
    }

    [Fact]
    public async Task ParallelRestoreWritesEveryTargetAndRefusesARepeatedDisk()
    {
        var (source, archive) = await CreateBlockImageAsync();
        var engine = new BlockImageEngine();
        var states = new System.Collections.Concurrent.ConcurrentQueue<(string, RestoreQueueState)>();
        var result = await new RestoreBatchCoordinator().RestoreParallelAsync(
            [Disk("1"), Disk("2")],
            async (disk, token) =>
            {
                await engine.RestoreAsync(archive, Path.Combine(root, $"target{disk.Number}.img"), true, null, token);
                return new RestoreTargetResult(disk);
            },
            (disk, state) => states.Enqueue((disk.Number, state)),
            CancellationToken.None);

        Assert.Equal((2, 0, 0, 0, false), (result.CompletedTargets, result.FailedTargets, result.RemovedTargets, result.SkippedTargets, result.StoppedOnError));
        Assert.All(["1", "2"], number => Assert.Equal(Hash(source), Hash(Path.Combine(root, $"target{number}.img"))));
        Assert.Equal(2, states.Count(entry => entry.Item2 == RestoreQueueState.Completed));
        await Assert.ThrowsAsync<ArgumentException>(() => new RestoreBatchCoordinator().RestoreParallelAsync(
            [Disk("1"), Disk("1")],
            (disk, _) => Task.FromResult(new RestoreTargetResult(disk)),
            (_, _) => { },
            CancellationToken.None));
    }

    [Fact]
    public async Task SequentialRestoreStopsOnErrorAndSkipsTheRestOfTheQueue()
    {
        var (source, archive) = await CreateBlockImageAsync();
        var blocker = Path.Combine(root, "not-a-folder");
        File.WriteAllText(blocker, "");
        var paths = new Dictionary<string, string>
        {
            ["1"] = Path.Combine(root, "target1.img"),
            ["2"] = Path.Combine(blocker, "target2.img"),
            ["3"] = Path.Combine(root, "target3.img")
        };
        var engine = new BlockImageEngine();
        var states = new List<(string, RestoreQueueState)>();
        async Task<RestoreTargetResult> Restore(DiskInfo disk, CancellationToken token)
        {
            await engine.RestoreAsync(archive, paths[disk.Number], true, null, token);
            return new RestoreTargetResult(disk);
        }

        var stopped = await new RestoreBatchCoordinator().RestoreSequentialAsync(
            [Disk("1"), Disk("2"), Disk("3")], Restore, (disk, state) => states.Add((disk.Number, state)), stopOnError: true, CancellationToken.None);

        Assert.Equal((1, 1, 1, true), (stopped.CompletedTargets, stopped.FailedTargets, stopped.SkippedTargets, stopped.StoppedOnError));
        Assert.StartsWith("Disco 2: ", stopped.FirstFailureMessage);
        Assert.Equal(Hash(source), Hash(paths["1"]));
        Assert.False(File.Exists(paths["3"]));
        Assert.Contains(("3", RestoreQueueState.Skipped), states);

        File.Delete(paths["1"]);
        var continued = await new RestoreBatchCoordinator().RestoreSequentialAsync(
            [Disk("1"), Disk("2"), Disk("3")], Restore, (_, _) => { }, stopOnError: false, CancellationToken.None);
        Assert.Equal((2, 1, 0, false), (continued.CompletedTargets, continued.FailedTargets, continued.SkippedTargets, continued.StoppedOnError));
        Assert.Equal(Hash(source), Hash(paths["3"]));
    }

    [Fact]
    public async Task FileBackupOfAFolderRestoresItAndRefusesAnEscapingEntry()
    {
        var folder = Directory.CreateDirectory(Path.Combine(root, "Documentos"));
        Directory.CreateDirectory(Path.Combine(folder.FullName, "sub"));
        File.WriteAllText(Path.Combine(folder.FullName, "a.txt"), "primeiro");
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
        Assert.Equal("O pacote contém um caminho inválido.", error.Message);
    }

    [Fact]
    public async Task BlockRepositoryDeduplicatesRestoresEachVersionAndCompacts()
    {
        using var output = new StringWriter();
        Assert.True(await BlockRepositoryEngineSelfTests.RunAllAsync(output) == 0, output.ToString());
    }

    [Fact]
    public void ScheduleIsDescribedAndTheNextRunFollowsTheInterval()
    {
        var plan = new BackupAutomationPlan { IntervalValue = 2, IntervalUnit = BackupIntervalUnit.Days, DailyStartTime = new TimeSpan(20, 30, 0) };
        Assert.Equal("A cada 2 dias às 20:30", BackupAutomationScheduler.Describe(plan));
        Assert.Equal("A cada hora", BackupAutomationScheduler.Describe(new BackupAutomationPlan { IntervalUnit = BackupIntervalUnit.Hours }));

        var lastRun = new DateTimeOffset(DateTime.Today.AddHours(20.5)).ToUniversalTime();
        plan.LastRunAtUtc = lastRun;
        Assert.Equal(lastRun.AddDays(2), BackupAutomationScheduler.NextRunAfter(plan, lastRun.AddMinutes(10)));
        plan.LastRunAtUtc = null;
        var next = BackupAutomationScheduler.NextRunAfter(plan, lastRun.AddMinutes(10)).ToLocalTime();
        Assert.Equal((DateTime.Today.AddDays(1), new TimeSpan(20, 30, 0)), (next.Date, next.TimeOfDay));

        plan.IntervalValue = 0;
        Assert.Throws<InvalidOperationException>(() => BackupAutomationScheduler.NextRunAfter(plan, lastRun));
    }
}
