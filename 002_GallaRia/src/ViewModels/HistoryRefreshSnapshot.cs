using GallaRia.Models;

namespace GallaRia.ViewModels;

/// <summary>Rows and storage summary of one history load, built off the UI thread and applied on it.</summary>
internal sealed record HistoryRefreshSnapshot(IReadOnlyList<HistoryItemViewModel> Items, ImageStorageSummary StorageSummary);
