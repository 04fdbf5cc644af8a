using System.Diagnostics;
using GallaRia.Models;

namespace GallaRia.Services;

/// <summary>
/// Executa as rotinas automáticas sem a interface: o Serviço Lorvimex chama
/// --run-due-automation-plans periodicamente e o Agendador de Tarefas chama
/// --run-automation-plan &lt;id&gt;. Cada execução usa o mesmo adaptador de produção da
/// interface, grava o histórico e publica início, sucesso ou falha para o monitor de bandeja.
/// </summary>
public static class BackupAutomationRunner
{
    public const string RunDueArgument = "--run-due-automation-plans";
    public const string RunPlanArgument = "--run-automation-plan";
    private static readonly TimeSpan UpcomingWindow = TimeSpan.FromMinutes(5);

    public static bool IsRunDueCommand(string[] args) =>
        args.Length > 0 && args[0].Equals(RunDueArgument, StringComparison.OrdinalIgnoreCase);

    public static bool IsCommand(string[] args) =>
        args.Length > 0 && args[0].Equals(RunPlanArgument, StringComparison.OrdinalIgnoreCase);

    public static bool IsDue(BackupAutomationPlan plan, DateTimeOffset nowUtc) =>
        IsActive(plan) && plan.NextRunAtUtc is { } next && next <= nowUtc;

    public static bool ShouldNotifyUpcoming(BackupAutomationPlan plan, DateTimeOffset nowUtc) =>
        IsActive(plan) &&
        plan.NextRunAtUtc is { } next &&
        next > nowUtc &&
        next - nowUtc <= UpcomingWindow &&
        plan.UpcomingNotificationForUtc != next;

    public static Task<int> RunDueAsync() =>
        RunDueAsync(new AppPaths(), DateTimeOffset.UtcNow, ListConnectedDisksAsync, CancellationToken.None);

    public static Task<int> RunAsync(string[] args) =>
        RunAsync(args, new AppPaths(), ListConnectedDisksAsync, CancellationToken.None);

    private static async Task<IEnumerable<DiskInfo>> ListConnectedDisksAsync(CancellationToken cancellationToken) =>
        await new DiskInventoryService().ListDisksFastAsync(true, cancellationToken);

    /// <param name="listDisks">Inventário dos discos conectados (no programa, o DiskInventoryService do Windows).</param>
    internal static async Task<int> RunDueAsync(
        AppPaths paths,
        DateTimeOffset nowUtc,
        Func<CancellationToken, Task<IEnumerable<DiskInfo>>> listDisks,
        CancellationToken cancellationToken)
    {
        var store = new BackupAutomationPlanStore(paths);
        var exitCode = 0;
        foreach (var plan in store.Load())
        {
            if (ShouldNotifyUpcoming(plan, nowUtc))
            {
                plan.UpcomingNotificationForUtc = plan.NextRunAtUtc;
                store.Save(plan);
                await AutomationNotificationService.ShowUpcomingAsync(plan, cancellationToken, paths);
            }
            else if (IsDue(plan, nowUtc) && !await RunPlanAsync(plan, store, paths, listDisks, cancellationToken))
            {
                exitCode = 1;
            }
        }

        return exitCode;
    }

    internal static async Task<int> RunAsync(
        string[] args,
        AppPaths paths,
        Func<CancellationToken, Task<IEnumerable<DiskInfo>>> listDisks,
        CancellationToken cancellationToken)
    {
        if (args.Length < 2 || string.IsNullOrWhiteSpace(args[1]))
        {
            Console.Error.WriteLine($"Uso: {RunPlanArgument} <id da rotina>");
            return 2;
        }

        var store = new BackupAutomationPlanStore(paths);
        var plan = store.Load().FirstOrDefault(candidate => candidate.Id.Equals(args[1], StringComparison.OrdinalIgnoreCase));
        if (plan is null || !IsActive(plan))
            return 0;
        return await RunPlanAsync(plan, store, paths, listDisks, cancellationToken) ? 0 : 1;
    }

    private static bool IsActive(BackupAutomationPlan plan) =>
        plan.Enabled && plan.State == BackupAutomationState.Active;

    private static async Task<bool> RunPlanAsync(
        BackupAutomationPlan plan,
        BackupAutomationPlanStore store,
        AppPaths paths,
        Func<CancellationToken, Task<IEnumerable<DiskInfo>>> listDisks,
        CancellationToken cancellationToken)
    {
        LocalizationService.Initialize(plan.Language);
        var startedAt = DateTimeOffset.UtcNow;
        plan.LastRunAtUtc = startedAt;
        plan.LastRunStatus = "Em execução";
        plan.LastRunMessage = "Localizando os discos agendados.";
        store.Save(plan);
        await AutomationNotificationService.ShowStartingAsync(plan, cancellationToken, paths);

        var stopwatch = Stopwatch.StartNew();
        try
        {
            var disks = (await listDisks(cancellationToken)).ToList();
            var source = FindDisk(disks, plan.SourceIdentity, "origem");
            var engine = new LorvimexEngineAdapter();
            var progress = new Progress<DiskImageProgress>();
            var history = new HistoryItem
            {
                SourcePath = source.DisplayName,
                OperationStartedAtUtc = startedAt,
                AutomationPlanId = plan.Id
            };
            string detail;
            if (plan.Kind == BackupAutomationKind.ScheduledImage)
            {
                if (string.IsNullOrWhiteSpace(plan.DestinationDirectory))
                    throw new InvalidOperationException("A pasta do backup agendado não foi definida.");
                var imageName = $"{plan.Name} {startedAt.ToLocalTime():yyyy-MM-dd HH-mm-ss}";
                var imagePath = await engine.CreateImageAsync(source, plan.DestinationDirectory, progress, cancellationToken, imageName, plan.VerifyAfterCompletion);
                history.Type = "Backup";
                history.Name = Path.GetFileNameWithoutExtension(imagePath);
                history.ArchivePath = imagePath;
                history.TotalBytes = new FileInfo(imagePath).Length;
                detail = $"Imagem criada: {Path.GetFileName(imagePath)}.";
            }
            else
            {
                var target = FindDisk(disks, plan.TargetIdentity, "destino");
                if (target.IsProtectedSystemDisk)
                    throw new InvalidOperationException("O destino agendado tornou-se um disco protegido. A réplica foi bloqueada.");
                if (target.Number == source.Number)
                    throw new InvalidOperationException("Origem e destino da réplica apontam para o mesmo disco.");
                await engine.CloneAsync(
                    source,
                    target,
                    new DiskCloneOptions { VerifyAfterCompletion = plan.VerifyAfterCompletion },
                    progress,
                    cancellationToken);
                history.Type = "Automacao";
                history.Name = plan.Name;
                history.RestorePath = target.DisplayName;
                history.TotalBytes = source.CloneRequiredBytes;
                detail = $"Réplica atualizada no disco {target.Number}.";
            }

            history.OperationCompletedAtUtc = DateTimeOffset.UtcNow;
            history.DurationMilliseconds = stopwatch.ElapsedMilliseconds;
            new HistoryStore(paths).Add(history);
            plan.LastSuccessAtUtc = history.OperationCompletedAtUtc;
            plan.LastRunStatus = "Concluído";
            plan.LastRunMessage = detail;
            plan.NextRunAtUtc = NextRunAfter(plan);
            store.Save(plan);
            await AutomationNotificationService.ShowCompletedAsync(plan, detail, cancellationToken, paths);
            return true;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine($"Rotina automática “{plan.Name}” falhou: {exception}");
            plan.LastRunStatus = "Falhou";
            plan.LastRunMessage = exception.Message;
            plan.NextRunAtUtc = NextRunAfter(plan);
            store.Save(plan);
            await AutomationNotificationService.ShowFailedAsync(plan, exception.Message, CancellationToken.None, paths);
            return false;
        }
    }

    private static DateTimeOffset? NextRunAfter(BackupAutomationPlan plan) =>
        plan.NextRunAtUtc is null ? null : BackupAutomationScheduler.NextRunAfter(plan, DateTimeOffset.UtcNow);

    private static DiskInfo FindDisk(IEnumerable<DiskInfo> disks, string identity, string role)
    {
        var article = role == "origem" ? "à origem agendada" : "ao destino agendado";
        var matches = disks
            .Where(disk => !string.IsNullOrWhiteSpace(identity) &&
                           BackupAutomationPlan.IdentityFor(disk).Equals(identity, StringComparison.OrdinalIgnoreCase))
            .ToList();
        return matches.Count switch
        {
            1 => matches[0],
            0 => throw new InvalidOperationException($"O disco de {role} agendado não está conectado ou mudou de identidade."),
            _ => throw new InvalidOperationException($"Mais de um disco corresponde {article}; a execução foi bloqueada para evitar selecionar a mídia errada.")
        };
    }
}
