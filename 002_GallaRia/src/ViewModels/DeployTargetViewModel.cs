/*
 * Holds the selection and restore progress of one target disk card, and raises PropertyChanged so
 * bound controls update. Selection is allowed only when CanSelect passes, which needs both the
 * user protection and a static check in MainViewModel to allow the disk. An optional callback can
 * also refuse any change, whether selecting or clearing. Status, progress, detail and completion
 * time can be set one at a time or together through ApplyPersistentResult. Setters whose values
 * feed display strings also raise changes for those strings. RefreshLanguage re-raises the text
 * properties so bindings read them again after a language switch.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using GallaRia.Models;
using GallaRia.Services;

namespace GallaRia.ViewModels;

/// <summary>
/// Card de um disco de destino na restauração. A seleção é decidida pelo estado do próprio disco e pela
/// proteção do usuário; <paramref name="canSelect"/> pede que o card já nasça marcado quando o disco permite.
/// </summary>
public sealed class DeployTargetViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Asked before each selection change that passes CanSelect; returning false refuses the
    /// change. When null, CanSelect is the only gate.
    /// </summary>
    private readonly Func<DeployTargetViewModel, bool>? _onSelectionRequested;
    private bool _isSelected;
    private string _status = "";
    private double _progress;
    private string _resultDetail = "";
    private DateTimeOffset? _resultCompletedAtUtc;

    public DeployTargetViewModel(DiskInfo disk, bool canSelect, Func<DeployTargetViewModel, bool>? onSelectionRequested, bool isUserProtected = false)
    {
        Disk = disk;
        IsUserProtected = isUserProtected;
        _onSelectionRequested = onSelectionRequested;
        // The setter is bypassed here, so the callback is not asked and no event is raised. A card
        // asked to start selected still starts unselected when CanSelect is false.
        _isSelected = canSelect && CanSelect;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public DiskInfo Disk { get; }
    public bool IsUserProtected { get; }
    public string Model => Disk.Model;
    public string DiskNumberLabel => "Disco " + Disk.Number;
    public string SelectionSummary => $"{Disk.SizeLabel} · {(string.IsNullOrWhiteSpace(Disk.BusType) ? "Conexão não informada" : Disk.BusType)}";
    /// <summary>
    /// User protection wins over the disk check, and both must allow it for the card to be
    /// selectable.
    /// </summary>
    public bool CanSelect => !IsUserProtected && MainViewModel.CanUseAsRestoreTarget(Disk);

    /// <summary>
    /// The first matching case wins. A protected system disk shows its system label even when it is
    /// also pending or user protected. The offline and read-only labels appear only for selectable
    /// disks, so an offline disk that CanSelect rejects shows the unavailable label.
    /// </summary>
    public string SelectionFootnote =>
        Disk.IsProtectedSystemDisk ? "Protegido: sistema/aplicativo"
        : Disk.IsSafetyAssessmentPending ? "Verificando disco…"
        : IsUserProtected ? "Protegido: somente origem"
        : !CanSelect ? "Indisponível para restauração"
        : Disk.IsOffline ? "Offline · disponível para restauração"
        : Disk.IsReadOnly ? "Proteção de escrita será removida ao restaurar"
        : "Disponível para restauração";

    public bool HasSmartHealthPercentage => Disk.HasSmartHealthPercentage;
    /// <summary>
    /// A missing percentage reads as 0, so use HasSmartHealthPercentage to tell it apart from a
    /// real zero.
    /// </summary>
    public double SmartHealthPercent => Disk.SmartHealthPercent ?? 0;
    public string SmartHealthPercentLabel => Disk.PickerHealthPercentLabel;
    public string SmartHealthStatusLabel => Disk.IsOffline ? "Offline" : Disk.SmartHealthLabel;
    public string SmartHealthBrush => Disk.PickerHealthBrush;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value)
            {
                // Setting the same value returns early, so the callback is not asked for it.
                return;
            }

            // Only selecting needs CanSelect, but both selecting and clearing ask the callback.
            // Because of short-circuiting, the callback is skipped when CanSelect already refuses.
            if ((value && !CanSelect) || (_onSelectionRequested is not null && !_onSelectionRequested(this)))
            {
                // Recusa: avisa a interface para a caixa de seleção voltar ao estado real.
                OnPropertyChanged();
                return;
            }

            _isSelected = value;
            OnPropertyChanged();
        }
    }

    public string Status
    {
        get => _status;
        set
        {
            // The derived labels are re-raised only when Status really changed.
            if (SetField(ref _status, value))
            {
                OnPropertyChanged(nameof(DisplayStatus));
                OnPropertyChanged(nameof(PersistentResultLabel));
            }
        }
    }

    public string DisplayStatus => LocalizationService.Translate(Status);

    public double Progress
    {
        get => _progress;
        // The value is clamped before it is compared. For example, 150 stores 100, and a later 120
        // raises nothing because it also clamps to 100.
        set => SetField(ref _progress, Math.Clamp(value, 0d, 100d));
    }

    public string ResultDetail
    {
        get => _resultDetail;
        set
        {
            if (SetField(ref _resultDetail, value))
            {
                OnPropertyChanged(nameof(DisplayResultDetail));
            }
        }
    }

    public string DisplayResultDetail => LocalizationService.Translate(ResultDetail);

    public DateTimeOffset? ResultCompletedAtUtc
    {
        get => _resultCompletedAtUtc;
        set
        {
            if (SetField(ref _resultCompletedAtUtc, value))
            {
                // PersistentResultLabel depends on both this value and Status, so both setters
                // re-raise it.
                OnPropertyChanged(nameof(HasPersistentResult));
                OnPropertyChanged(nameof(PersistentResultLabel));
            }
        }
    }

    public bool HasPersistentResult => ResultCompletedAtUtc is not null;

    /// <summary>
    /// Converted to local time for display. The label is empty while no result time is set.
    /// </summary>
    public string PersistentResultLabel => ResultCompletedAtUtc is { } completedAt
        ? $"{LocalizationService.Translate("Último resultado")}: {DisplayStatus} · {completedAt.ToLocalTime():dd/MM/yyyy HH:mm}"
        : "";

    /// <summary>Repõe no card o último resultado final guardado para este disco.</summary>
    public void ApplyPersistentResult(string status, double progress, string detail, DateTimeOffset completedAtUtc)
    {
        Status = status;
        Progress = progress;
        ResultDetail = detail;
        // Each assignment raises its own notifications, and values that did not change raise none.
        ResultCompletedAtUtc = completedAtUtc;
    }

    public void RefreshLanguage()
    {
        // Model, size and health percentage are not re-raised here. Only the listed text
        // properties are refreshed after a language change.
        foreach (var name in new[] { nameof(DisplayStatus), nameof(DisplayResultDetail), nameof(PersistentResultLabel), nameof(SelectionFootnote), nameof(SmartHealthStatusLabel) })
        {
            OnPropertyChanged(name);
        }
    }

    /// <summary>
    /// Returns whether the field changed, so callers can raise notifications for dependent
    /// properties only in that case.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
