/*
 * Exercises view-model rules without starting WPF: disk-target checks, deploy cards and their
 * selection callbacks, progress routing, slow-target notices, history rows, protection options and
 * file-picker items. Disk builds DiskInfo values with defaults that each case overrides, and
 * Status builds PathStatus values without running its constructor. Each test instance gets its own
 * temporary folder, removed in Dispose, for the tests that need real paths or files.
 */
using System.Runtime.CompilerServices;
using GallaRia.Models;
using GallaRia.ViewModels;
using Xunit;

namespace GallaRia.Tests.ViewModels;

/// <summary>The view-model rules that run without WPF: restore/clone target safety, deploy cards, history rows and the file picker.</summary>
public sealed partial class ViewModelTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets a fresh folder.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("viewmodel-tests-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    private const long Gib = 1024L * 1024 * 1024;

    /// <summary>
    /// The defaults describe a 64 GiB USB disk that is online, writable and not the system disk;
    /// each case changes one or two of these.
    /// </summary>
    private static DiskInfo Disk(string number, long size = 64 * Gib, bool offline = false, bool readOnly = false, bool system = false, string status = "") =>
        new() { Number = number, Model = "Disco " + number, SizeBytes = size, IsOffline = offline, IsReadOnly = readOnly, IsSystem = system, OperationalStatus = status, BusType = "USB" };

    /// <summary>PathStatus carries WPF brushes; it is built here without its constructor, so no WPF type loads.</summary>
    private static PathStatus Status(PathStatusKind kind, string label)
    {
        // Only Kind and Label are set; every other member keeps its default, so a test may read
        // only these two. Both properties need setters for SetValue to work.
        var status = (PathStatus)RuntimeHelpers.GetUninitializedObject(typeof(PathStatus));
        typeof(PathStatus).GetProperty(nameof(PathStatus.Kind))!.SetValue(status, kind);
        typeof(PathStatus).GetProperty(nameof(PathStatus.Label))!.SetValue(status, label);
        return status;
    }

    [Fact]
    public void CloneAndRestoreTargetsRefuseUnsafeDisks()
    {
        // Offline disks stay usable for both; read-only blocks a clone but the restore preparation lifts it.
        Assert.True(MainViewModel.CanUseAsCloneTarget(Disk("4", offline: true)));
        Assert.True(MainViewModel.CanUseAsRestoreTarget(Disk("4", offline: true)));
        Assert.False(MainViewModel.CanUseAsCloneTarget(Disk("5", readOnly: true)));
        Assert.True(MainViewModel.CanUseAsRestoreTarget(Disk("5", readOnly: true)));
        // Each of these disks fails for its own reason: the system disk, zero size, a "Detected"
        // status, a read-only disk still in the "WMIOnly" state, and the disk the app runs from.
        // The restore path lifts none of these.
        foreach (var unsafeDisk in new[] { Disk("0", system: true), Disk("6", size: 0), Disk("7", status: "Detected"), Disk("8", readOnly: true, status: "WMIOnly"), new DiskInfo { Number = "9", SizeBytes = Gib, IsAppHostDisk = true } })
        {
            Assert.False(MainViewModel.CanUseAsCloneTarget(unsafeDisk));
            Assert.False(MainViewModel.CanUseAsRestoreTarget(unsafeDisk));
        }
    }

    [Fact]
    public void DeployCardSelectionFollowsTheDiskAndUserProtection()
    {
        // The second argument asks for an initial selection; it is honoured only when the disk itself can be a target.
        Assert.True(new DeployTargetViewModel(Disk("2"), true, null).IsSelected);
        Assert.False(new DeployTargetViewModel(Disk("2"), false, null).IsSelected);
        // A "WMIOnly" status means the disk is still being checked, so even a requested initial
        // selection is dropped.
        var pending = new DeployTargetViewModel(Disk("3", status: "WMIOnly"), true, null);
        Assert.False(pending.CanSelect || pending.IsSelected);
        Assert.StartsWith("Verificando disco", pending.SelectionFootnote);
        var protectedCard = new DeployTargetViewModel(Disk("4"), true, null, isUserProtected: true);
        Assert.False(protectedCard.CanSelect || protectedCard.IsSelected);
        Assert.Contains("somente origem", protectedCard.SelectionFootnote);
        Assert.Equal("Protegido: sistema/aplicativo", new DeployTargetViewModel(Disk("0", system: true), true, null).SelectionFootnote);

        // Although built unselected, the offline card still accepts a later selection and says it
        // is available for restore.
        var offline = new DeployTargetViewModel(Disk("5", offline: true), false, null);
        offline.IsSelected = true;
        Assert.True(offline.IsSelected);
        Assert.Equal("Offline · disponível para restauração", offline.SelectionFootnote);
        Assert.Equal("Offline", offline.SmartHealthStatusLabel);

        // A refused selection is announced again, so a bound check box falls back to the real state.
        var raised = new List<string?>();
        protectedCard.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        protectedCard.IsSelected = true;
        Assert.False(protectedCard.IsSelected);
        // Exactly one notification is raised, for IsSelected itself.
        Assert.Equal([nameof(DeployTargetViewModel.IsSelected)], raised);
    }

    [Fact]
    public void DeployCardAsksBeforeEveryChangeAndKeepsItsLastResult()
    {
        var allowed = false;
        // The callback sees the card before the change, so candidate.IsSelected is the current
        // state. With allowed false it refuses to select an unselected card but lets a selected
        // one be cleared, as the last step shows.
        var card = new DeployTargetViewModel(Disk("1"), false, candidate => allowed || candidate.IsSelected);
        card.IsSelected = true;
        Assert.False(card.IsSelected);
        allowed = true;
        card.IsSelected = true;
        allowed = false;
        card.IsSelected = false;
        Assert.False(card.IsSelected);

        var completedAt = new DateTimeOffset(2026, 8, 31, 18, 30, 0, TimeSpan.Zero);
        // 140 is clamped, so Progress reads 100.
        card.ApplyPersistentResult("Concluído", 140d, "ok", completedAt);
        Assert.True(card.HasPersistentResult);
        Assert.Equal(100d, card.Progress);
        Assert.StartsWith("Último resultado: Concluído · ", card.PersistentResultLabel);
        // HasPersistentResult depends on the completion time; clearing that alone hides the
        // result.
        card.ResultCompletedAtUtc = null;
        Assert.False(card.HasPersistentResult);
    }

    [Fact]
    public void NoMoreThanFourRestoreTargetsAndNoChangeDuringAnOperation()
    {
        var cards = new List<DeployTargetViewModel>();
        var running = false;
        for (var index = 1; index <= 5; index++)
        {
            // The lambda captures the variables cards and running, not their values, so toggling
            // running below changes what each card's later check sees. The list is complete before
            // any selection is tried.
            cards.Add(new DeployTargetViewModel(Disk(index.ToString()), false, candidate => MainViewModel.CanChangeDeploySelection(candidate, cards, running, 4)));
        }

        cards.Take(4).ToList().ForEach(card => card.IsSelected = true);
        // The fifth selection is refused because four are already selected.
        cards[4].IsSelected = true;
        Assert.Equal(4, cards.Count(card => card.IsSelected));
        // While an operation runs, even clearing a selection is refused.
        running = true;
        cards[0].IsSelected = false;
        Assert.True(cards[0].IsSelected);
        running = false;
        cards[0].IsSelected = false;
        // Freeing one slot lets the fifth card in.
        cards[4].IsSelected = true;
        Assert.True(cards[4].IsSelected && !cards[0].IsSelected);
    }

    [Fact]
    public void ProgressReachesOnlyTheCardOfItsDisk()
    {
        var one = new DeployTargetViewModel(Disk("1"), false, null);
        var ten = new DeployTargetViewModel(Disk("10"), false, null);
        Assert.True(MainViewModel.IsProgressForTarget(ten.Disk.DisplayName, ten));
        Assert.False(MainViewModel.IsProgressForTarget(ten.Disk.DisplayName, one));
        Assert.True(MainViewModel.IsProgressForTarget("Disco 1 · restaurando", one));
        // Disk names are compared whole. "Disco 10" begins with "Disco 1" yet is not taken as disk
        // 1's progress, while a label with text after the name still matches.
        Assert.False(MainViewModel.IsProgressForTarget("Disco 10", one));
        Assert.False(MainViewModel.IsProgressForTarget(null, one));
    }

    /// <summary>
    /// The first row is the case that announces: parallel mode, three of four targets done, still
    /// restoring at 72% with 8 minutes left, started 4 minutes ago and never announced. Each other
    /// row changes that case. 3.9 minutes is below the threshold. An announcement 0.9 minutes ago
    /// blocks a repeat until a full minute has passed. Sequential mode, only two completed, a
    /// finished target, or 99% with half a minute left each suppress the notice.
    /// </summary>
    [Theory]
    [InlineData(4.0, null, RestoreExecutionMode.Parallel, 3, "Restaurando agora", 72, 8.0, true)]
    [InlineData(3.9, null, RestoreExecutionMode.Parallel, 3, "Restaurando agora", 72, 8.0, false)]
    [InlineData(10.0, 0.9, RestoreExecutionMode.Parallel, 3, "Restaurando agora", 72, 8.0, false)]
    [InlineData(10.0, 1.0, RestoreExecutionMode.Parallel, 3, "Restaurando agora", 72, 8.0, true)]
    [InlineData(10.0, null, RestoreExecutionMode.Sequential, 3, "Restaurando agora", 72, 8.0, false)]
    [InlineData(10.0, null, RestoreExecutionMode.Parallel, 2, "Restaurando agora", 72, 8.0, false)]
    [InlineData(10.0, null, RestoreExecutionMode.Parallel, 3, "Concluído", 100, 8.0, false)]
    [InlineData(10.0, null, RestoreExecutionMode.Parallel, 3, "Restaurando agora", 99, 0.5, false)]
    public void SlowParallelTargetIsAnnouncedAfterFourMinutesAndOncePerMinute(
        double startedMinutesAgo, double? announcedMinutesAgo, RestoreExecutionMode mode, int completed, string status, double progress, double etaMinutes, bool expected)
    {
        var now = DateTimeOffset.UtcNow;
        // The 4 between mode and completed is the number of targets; a null announcedMinutesAgo
        // means never announced.
        Assert.Equal(expected, MainViewModel.ShouldAnnounceSlowRestoreTarget(
            now, now - TimeSpan.FromMinutes(startedMinutesAgo), announcedMinutesAgo is { } ago ? now - TimeSpan.FromMinutes(ago) : null,
            mode, 4, completed, status, progress, TimeSpan.FromMinutes(etaMinutes)));
    }

    [Fact]
    public void HistoryRowStatusAndRestoreRules()
    {
        var plan = new BackupAutomationPlan { Name = "Diária", State = BackupAutomationState.Active };
        var image = new HistoryItem { Name = "Notebook", ArchivePath = Path.Combine(root, "notebook.brdx"), CreatedAt = new DateTime(2026, 7, 3, 17, 53, 0), TotalBytes = 7_838_315_315, DurationMilliseconds = 95_000 };
        // A synced row without a routine shows no status text.
        var synced = new HistoryItemViewModel(image, Status(PathStatusKind.Synced, "Sincronizado"), null);
        Assert.Equal("", synced.StatusLabel);
        Assert.True(synced.CanRestore && synced.HasRecordedDuration);
        // 7,838,315,315 bytes / 1024³ ≈ 7.30, shown with a comma as 7,3 GB; the format tag comes
        // from the .brdx extension.
        Assert.Equal("03/07/2026 17:53 · BRDX · 7,3 GB", synced.MetadataLabel);
        // A missing file under an active routine is still labelled synced. A paused routine shows
        // "Pausado" even when the file is present.
        Assert.Equal("Sincronizado", new HistoryItemViewModel(image, Status(PathStatusKind.Missing, "Não encontrado"), plan).StatusLabel);
        plan.State = BackupAutomationState.Paused;
        Assert.Equal("Pausado", new HistoryItemViewModel(image, Status(PathStatusKind.Synced, "Sincronizado"), plan).StatusLabel);

        var missing = new HistoryItemViewModel(image, Status(PathStatusKind.Missing, "Não encontrado"), null);
        Assert.Equal("Não encontrado", missing.StatusLabel);
        Assert.False(missing.CanRestore);
        // Once the drive comes back the row becomes restorable again, and the change is announced.
        var raised = new List<string?>();
        missing.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        // UpdateStatus re-evaluates CanRestore on the existing row, so no new row is needed.
        missing.UpdateStatus(Status(PathStatusKind.Synced, "Sincronizado"));
        Assert.True(missing.CanRestore);
        Assert.Contains(nameof(HistoryItemViewModel.CanRestore), raised);

        // A restore record and an automation entry are not restorable, even with a synced status.
        var restoreRecord = new HistoryItem { Type = "Restauracao", ArchivePath = image.ArchivePath, RestorePath = root };
        Assert.False(new HistoryItemViewModel(restoreRecord, Status(PathStatusKind.Synced, "Sincronizado"), null).CanRestore);
        var pendingPlan = new HistoryItem { Id = "automation:1", Type = "Automacao", Name = "Espelho" };
        Assert.False(new HistoryItemViewModel(pendingPlan, Status(PathStatusKind.Synced, "Sincronizado"), null).CanRestore);
    }

    [Fact]
    public void ProtectionOfSystemDisksCannotBeLifted()
    {
        var changes = new List<(string, bool)>();
        // The callback receives the option and its new value.
        var system = new ProtectedDiskOptionViewModel(Disk("0", system: true), false, (option, value) => changes.Add((option.Disk.Number, value)));
        system.IsUserProtected = true;
        // The system disk ignores the request: its protection stays fixed and no callback is made.
        Assert.False(system.CanChangeProtection || system.IsUserProtected);
        Assert.True(system.IsProtected);
        var external = new ProtectedDiskOptionViewModel(Disk("3"), true, (option, value) => changes.Add((option.Disk.Number, value)));
        external.IsUserProtected = true;
        // Setting the starting value true again reports nothing; only the real change to false
        // reaches the callback.
        external.IsUserProtected = false;
        Assert.Equal([("3", false)], changes);
        Assert.Equal("Pode ser destino", external.ProtectionLabel);
    }

    [Fact]
    public void FilePickerItemsTellFoldersFromImagesAndRenameInPlace()
    {
        var folder = Directory.CreateDirectory(Path.Combine(root, "Imagens")).FullName;
        var image = Path.Combine(folder, "servidor.brdx");
        // The file is 2048 bytes, so the detail starts with "2,0 KB".
        File.WriteAllBytes(image, new byte[2048]);
        var folderItem = new FilePickerItemViewModel(folder, true);
        var imageItem = new FilePickerItemViewModel(image, false);
        // The kind comes from the folder flag and the extension: .brdx gets the image label and
        // .txt the generic file label. The .txt file is never created.
        Assert.Equal(("Imagens", "Pasta"), (folderItem.Name, folderItem.KindLabel));
        Assert.Equal("Imagem Lorvimex", imageItem.KindLabel);
        Assert.StartsWith("2,0 KB · ", imageItem.Detail);
        Assert.Equal("Arquivo", new FilePickerItemViewModel(Path.Combine(folder, "notas.txt"), false).KindLabel);

        imageItem.BeginRename();
        Assert.True(imageItem.IsRenaming);
        imageItem.EditableName = "novo.brdx";
        // EditableName reads "servidor.brdx" again after EndRename; the test does not look at the
        // file on disk.
        imageItem.EndRename();
        Assert.False(imageItem.IsRenaming);
        Assert.Equal("servidor.brdx", imageItem.EditableName);
    }
}
