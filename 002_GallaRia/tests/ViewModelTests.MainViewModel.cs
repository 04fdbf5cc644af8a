/*
 * Checks MainViewModel.ShouldIncludeHistoryItem on two rows that differ in age, recorded duration
 * and routine. It passes a fixed clock, so the 2-day and 45-day ages do not depend on when the
 * test runs.
 */
using GallaRia.Models;
using GallaRia.ViewModels;
using Xunit;

namespace GallaRia.Tests.ViewModels;

/// <summary>Rules that live in MainViewModel's first-commit pieces; this file builds once MainViewModel is out of the remove block.</summary>
public sealed partial class ViewModelTests
{
    [Fact]
    public void HistoryFiltersApplyTheRowRules()
    {
        var now = new DateTime(2026, 9, 10, 12, 0, 0);
        var plan = new BackupAutomationPlan { Name = "Notebook", State = BackupAutomationState.Active };
        var recent = new HistoryItemViewModel(new HistoryItem { Name = "Notebook Azul", ArchivePath = Path.Combine(root, "notebook.brdx"), CreatedAt = now.AddDays(-2), DurationMilliseconds = 95_000 }, Status(PathStatusKind.Missing, "Não encontrado"), plan);
        var old = new HistoryItemViewModel(new HistoryItem { Name = "Servidor", ArchivePath = Path.Combine(root, "servidor.brudimg"), CreatedAt = now.AddDays(-45) }, Status(PathStatusKind.Missing, "Não encontrado"), null);
        // This local wrapper lets each assertion name only the switches it turns on; all of them
        // default to off.
        bool Include(HistoryItemViewModel item, string search, string filter, bool restorable = false, bool recentOnly = false, bool duration = false) =>
            MainViewModel.ShouldIncludeHistoryItem(item, search, filter, restorable, recentOnly, duration, now);

        Assert.True(Include(recent, "NOTEBOOK", MainViewModel.HistoryFilterSynced));
        // The old row matches "legado" even though that word is in neither its name nor its path,
        // so the search also covers text derived from the row.
        Assert.True(Include(old, "legado", MainViewModel.HistoryFilterAll));
        Assert.False(Include(old, "notebook", MainViewModel.HistoryFilterAll));
        // Both rows point at missing files, but only the recent one, tied to an active routine,
        // counts as synced.
        Assert.False(Include(old, "", MainViewModel.HistoryFilterSynced));
        // A missing file under an active routine is not listed as lost: the routine writes the next image.
        Assert.True(Include(old, "", MainViewModel.HistoryFilterMissing));
        Assert.False(Include(recent, "", MainViewModel.HistoryFilterMissing));
        // Each switch alone drops the old row, because it is missing, 45 days old and has no
        // recorded duration. The recent row passes the age and duration switches together.
        Assert.False(Include(old, "", MainViewModel.HistoryFilterAll, restorable: true));
        Assert.False(Include(old, "", MainViewModel.HistoryFilterAll, recentOnly: true));
        Assert.False(Include(old, "", MainViewModel.HistoryFilterAll, duration: true));
        Assert.True(Include(recent, "", MainViewModel.HistoryFilterAll, recentOnly: true, duration: true));
    }
}
