using GallaRia.Models;

namespace GallaRia.ViewModels;

public sealed partial class MainViewModel
{
    private static readonly TimeSpan SlowRestoreFirstAnnouncement = TimeSpan.FromMinutes(4);
    private static readonly TimeSpan SlowRestoreRepeatInterval = TimeSpan.FromMinutes(1);

    /// <summary>Destino de clonagem: nunca sistema/aplicativo, somente leitura, inventário não confirmado ou capacidade desconhecida; offline é aceito.</summary>
    internal static bool CanUseAsCloneTarget(DiskInfo disk) =>
        !disk.IsProtectedSystemDisk
        && !disk.IsReadOnly
        && !disk.IsSafetyAssessmentPending
        && disk.SizeBytes > 0;

    /// <summary>Destino de restauração: como o clone, mas a proteção lógica de escrita é removida durante a preparação.</summary>
    internal static bool CanUseAsRestoreTarget(DiskInfo disk) =>
        !disk.IsProtectedSystemDisk
        && !disk.IsSafetyAssessmentPending
        && disk.SizeBytes > 0;

    /// <summary>Troca de seleção de um card: nada muda durante uma operação, desmarcar é livre e marcar respeita o limite de destinos.</summary>
    internal static bool CanChangeDeploySelection(DeployTargetViewModel candidate, IEnumerable<DeployTargetViewModel> targets, bool operationRunning, int maximumTargets) =>
        !operationRunning
        && (candidate.IsSelected || targets.Count(target => target.IsSelected && target.CanSelect) < maximumTargets);

    /// <summary>Liga um evento de progresso ao card do disco que o produziu, sem confundir o disco 1 com o disco 10.</summary>
    internal static bool IsProgressForTarget(string? currentTarget, DeployTargetViewModel target)
    {
        var label = currentTarget?.Trim();
        if (string.IsNullOrEmpty(label))
        {
            return false;
        }

        if (label.Equals(target.Disk.DisplayName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var prefix = "Disco " + target.Disk.Number;
        return label.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            && (label.Length == prefix.Length || !char.IsDigit(label[prefix.Length]));
    }

    /// <summary>
    /// Na restauração paralela, anuncia o disco que ainda restaura quando todos os outros já concluíram, depois de
    /// quatro minutos de operação e no máximo uma vez por minuto.
    /// </summary>
    internal static bool ShouldAnnounceSlowRestoreTarget(
        DateTimeOffset now,
        DateTimeOffset restoreStartedAt,
        DateTimeOffset? lastAnnouncedAt,
        RestoreExecutionMode executionMode,
        int selectedTargetCount,
        int completedTargetCount,
        string targetStatus,
        double targetProgress,
        TimeSpan? targetEta)
    {
        return executionMode == RestoreExecutionMode.Parallel
            && selectedTargetCount > 1
            && completedTargetCount >= selectedTargetCount - 1
            && targetStatus == "Restaurando agora"
            && targetProgress < 100d
            && (targetEta is null || targetEta > SlowRestoreRepeatInterval)
            && now - restoreStartedAt >= SlowRestoreFirstAnnouncement
            && (lastAnnouncedAt is null || now - lastAnnouncedAt.Value >= SlowRestoreRepeatInterval);
    }
}
