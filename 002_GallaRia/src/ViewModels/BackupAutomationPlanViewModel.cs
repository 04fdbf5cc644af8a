/*
 * Turns a backup automation plan into display strings for one row of the automation list. Every
 * property reads the wrapped plan each time it is accessed, and the class raises no change
 * notifications, so bindings only show new plan values when they read again. Mirror plans show the
 * target model as their target, and any other kind shows the destination directory.
 */
using GallaRia.Models;
using GallaRia.Services;

namespace GallaRia.ViewModels;

/// <summary>Projeção imutável do plano para a lista de automação.</summary>
public sealed class BackupAutomationPlanViewModel
{
    public BackupAutomationPlanViewModel(BackupAutomationPlan plan)
    {
        Plan = plan;
    }

    public BackupAutomationPlan Plan { get; }

    public string Name => Plan.Name;

    public string KindLabel => Plan.Kind switch
    {
        BackupAutomationKind.ScheduledMirror => "ESPELHAMENTO AGENDADO",
        _ => "BACKUP AGENDADO"
    };

    public string KindGlyph => Plan.Kind switch
    {
        BackupAutomationKind.ScheduledMirror => "\uE8B7",
        _ => "\uE823"
    };

    public string SourceLabel => Plan.SourceModel;

    public string TargetLabel => Plan.Kind switch
    {
        BackupAutomationKind.ScheduledMirror => Plan.TargetModel,
        _ => Plan.DestinationDirectory
    };

    /// <summary>
    /// Schedule text comes from BackupAutomationScheduler.Describe for the whole plan.
    /// </summary>
    public string ScheduleLabel => BackupAutomationScheduler.Describe(Plan);

    /// <summary>
    /// The Paused and Cancelled states override the last run status. Any other state, Active
    /// included, shows the plan's LastRunStatus text.
    /// </summary>
    public string StatusLabel => Plan.State switch
    {
        BackupAutomationState.Paused => "Pausado",
        BackupAutomationState.Cancelled => "Cancelado",
        _ => Plan.LastRunStatus
    };

    public string StatusDetail => Plan.LastRunMessage;

    /// <summary>
    /// Any state other than Active, Cancelled included, gets the resume label.
    /// </summary>
    public string ToggleActionLabel => Plan.State == BackupAutomationState.Active
        ? "Pausar tarefa"
        : "Retomar tarefa";

    public string RouteLabel => Plan.Kind switch
    {
        BackupAutomationKind.ScheduledMirror => $"{Plan.SourceModel}  →  {Plan.TargetModel}",
        _ => $"{Plan.SourceModel}  →  {Plan.DestinationDirectory}"
    };

    /// <summary>
    /// Case order matters here: the guarded Active case has to come first. For example, an Active
    /// plan with NextRunAtUtc 14:30 UTC shows 11:30 on a UTC-3 machine. An Active plan without that
    /// value falls back to the Windows message.
    /// </summary>
    public string NextRunLabel => Plan.State switch
    {
        BackupAutomationState.Active when Plan.NextRunAtUtc is { } n => $"Próxima: {n.ToLocalTime():dd/MM/yyyy HH:mm}",
        BackupAutomationState.Active => "Próxima execução calculada pelo Windows",
        BackupAutomationState.Paused => "Tarefa pausada",
        _ => "Execução automática cancelada"
    };
}
