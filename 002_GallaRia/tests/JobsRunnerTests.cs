/*
 * Runs the due-plan runner over a temp app root with a disk lookup that returns no disks. Plans
 * that are not yet due must not run, and a plan close to its time produces only a single
 * notification event. An overdue plan must be attempted, fail because its source is missing, be
 * rescheduled past now, and add start and failure events.
 */
using GallaRia.Models;
using GallaRia.Services;
using Xunit;

namespace GallaRia.Tests.Jobs;

/// <summary>The automation runner as the service starts it (--run-due-automation-plans), over a test AppPaths root.</summary>
public sealed class JobsRunnerTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("jobs-runner-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    [Fact]
    public async Task AutomationRunnerRunsOnlyDuePlansAndTellsTheMonitor()
    {
        var paths = new AppPaths(Path.Combine(root, "app"));
        var store = new BackupAutomationPlanStore(paths);
        var events = new AutomationNotificationEventStore(paths);
        var now = DateTimeOffset.UtcNow;
        BackupAutomationPlan Plan(string id, DateTimeOffset next) => new()
        {
            Id = id, Name = id, Kind = BackupAutomationKind.ScheduledImage, SourceIdentity = "MEDIA:LAB|SIZE:1024", SourceModel = "Disco de laboratório",
            DestinationDirectory = Path.Combine(root, "images"), IntervalUnit = BackupIntervalUnit.Hours, NextRunAtUtc = next
        };
        // The disk enumerator returns nothing, so any due plan cannot find its source disk.
        Task<int> RunDue() => BackupAutomationRunner.RunDueAsync(paths, now, _ => Task.FromResult(Enumerable.Empty<DiskInfo>()), CancellationToken.None);

        store.Save(Plan("futura", now.AddHours(1)));
        store.Save(Plan("em-breve", now.AddMinutes(3)));
        // Running twice checks that the plan due in 3 minutes is announced only once and never
        // run.
        Assert.Equal(0, await RunDue());
        Assert.Equal(0, await RunDue());
        Assert.Equal(["Backup agendado em breve"], events.Load().Select(item => item.Title));
        Assert.All(store.Load(), plan => Assert.Null(plan.LastRunAtUtc));

        store.Save(Plan("vencida", now.AddMinutes(-1)));
        // Only the overdue plan counts as run.
        Assert.Equal(1, await RunDue());
        var due = store.Load().Single(plan => plan.Id == "vencida");
        Assert.Equal(("Falhou", "O disco de origem agendado não está conectado ou mudou de identidade."), (due.LastRunStatus, due.LastRunMessage));
        Assert.True(due.NextRunAtUtc > now);
        Assert.Equal(["Backup agendado em breve", "Backup agendado", "Falha no backup agendado"], events.Load().Select(item => item.Title));
        // The failed run adds no history entry.
        Assert.Empty(new HistoryStore(paths).Load());
        Assert.Null(store.Load().Single(plan => plan.Id == "futura").LastRunAtUtc);
    }
}
