/*
 * Wraps one saved history record, the current status of its file and an optional automation plan
 * for a history card. Almost every label is derived on read from the record or the plan. Only the
 * path status can change after construction, through UpdateStatus, which raises notifications for
 * the four properties that depend on it.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows.Media;
using GallaRia.Models;

namespace GallaRia.ViewModels;

/// <summary>Card do Histórico: um registro salvo, o estado do arquivo no disco e a rotina automática ligada a ele.</summary>
public sealed class HistoryItemViewModel : INotifyPropertyChanged
{
    private PathStatus _status;

    public HistoryItemViewModel(HistoryItem item, PathStatus status, BackupAutomationPlan? automationPlan)
    {
        Item = item;
        _status = status;
        AutomationPlan = automationPlan;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public HistoryItem Item { get; }
    public BackupAutomationPlan? AutomationPlan { get; }
    public bool HasAutomationPlan => AutomationPlan is not null;
    public string Name => Item.Name;
    public string CheckedPath => Item.CheckedPath;
    public DateTime CreatedAt => Item.CreatedAt;
    public string DetailLabel => Item.DetailLabel;
    public string CreatedAtLabel => Item.CreatedLabel;
    public PathStatusKind StatusKind => _status.Kind;
    public Brush StatusBrush => _status.Foreground;

    /// <summary>Rotina ativa aparece como Sincronizado; imagem avulsa existente não leva etiqueta; as demais mostram o estado do arquivo.</summary>
    public string StatusLabel => AutomationPlan?.State switch
    {
        BackupAutomationState.Active => "Sincronizado",
        BackupAutomationState.Paused => "Pausado",
        BackupAutomationState.Cancelled => "Cancelado",
        _ => StatusKind == PathStatusKind.Synced ? "" : _status.Label
    };

    /// <summary>
    /// Unknown extensions are labeled by the record's Type instead.
    /// </summary>
    public string EngineLabel => Path.GetExtension(Item.ArchivePath).ToLowerInvariant() switch
    {
        ".brdx" => "BRDX",
        ".brudimg" => "Legado",
        ".lorvimex" => "Arquivos",
        _ => Item.Type.Equals("Restauracao", StringComparison.OrdinalIgnoreCase) ? "Restauração" : "Automação"
    };

    /// <summary>
    /// Restoring needs all three: a synced file, a record whose Type is not Restauracao in any
    /// casing, and one of the three image extensions.
    /// </summary>
    public bool CanRestore => StatusKind == PathStatusKind.Synced
        && !Item.Type.Equals("Restauracao", StringComparison.OrdinalIgnoreCase)
        && Path.GetExtension(Item.ArchivePath).ToLowerInvariant() is ".brdx" or ".brudimg" or ".lorvimex";

    public bool HasRecordedDuration => Item.DurationMilliseconds > 0;

    /// <summary>
    /// Empty parts are dropped so no stray separator appears, for example when TotalBytes is 0. The
    /// date always uses a fixed format with the invariant culture.
    /// </summary>
    public string MetadataLabel => string.Join(" · ", new[]
    {
        Item.CreatedAt.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture),
        EngineLabel,
        Item.TotalBytes > 0 ? FormatSize(Item.TotalBytes) : ""
    }.Where(part => part.Length > 0));

    public string AutomationToggleLabel => AutomationPlan?.State == BackupAutomationState.Paused
        ? "Retomar tarefa"
        : "Pausar tarefa";

    public void UpdateStatus(PathStatus status)
    {
        // Only Kind and Label are compared. A status that differs only in its brush is ignored,
        // and the old brush stays.
        if (status.Kind == _status.Kind && status.Label == _status.Label)
        {
            return;
        }

        _status = status;
        foreach (var name in new[] { nameof(StatusKind), nameof(StatusLabel), nameof(StatusBrush), nameof(CanRestore) })
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    private static string FormatSize(long bytes)
    {
        string[] suffixes = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        var index = 0;
        // Divides by 1024 until below 1024 or at TB, so larger sizes stay in TB. For example, 1536
        // becomes 1.5 with index 1, which is KB.
        while (value >= 1024 && index < suffixes.Length - 1)
        {
            value /= 1024;
            index++;
        }

        // Bytes print without decimals and larger units with one. pt-BR uses a comma, so 1536
        // shows as 1,5 KB.
        return value.ToString(index == 0 ? "0" : "0.0", CultureInfo.GetCultureInfo("pt-BR")) + " " + suffixes[index];
    }
}
