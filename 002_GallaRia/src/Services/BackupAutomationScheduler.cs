using System.Diagnostics;
using System.Globalization;
using System.Text;
using GallaRia.Models;

namespace GallaRia.Services;

/// <summary>
/// Calcula a próxima execução das rotinas automáticas e as registra no Windows: com o Serviço
/// Lorvimex instalado ele mesmo executa as rotinas vencidas; sem ele, cada rotina vira uma
/// tarefa do Agendador de Tarefas que chama o CloneMaster+ com --run-automation-plan.
/// </summary>
public sealed class BackupAutomationScheduler
{
    internal const string TaskFolder = @"\Lorvimex\";

    public static string Describe(BackupAutomationPlan plan)
    {
        var time = plan.DailyStartTime.ToString(@"hh\:mm", CultureInfo.InvariantCulture);
        return (plan.IntervalUnit, plan.IntervalValue) switch
        {
            (BackupIntervalUnit.Minutes, 1) => "A cada minuto",
            (BackupIntervalUnit.Minutes, var value) => $"A cada {value} minutos",
            (BackupIntervalUnit.Hours, 1) => "A cada hora",
            (BackupIntervalUnit.Hours, var value) => $"A cada {value} horas",
            (BackupIntervalUnit.Days, 1) => $"Todos os dias às {time}",
            (_, var value) => $"A cada {value} dias às {time}"
        };
    }

    /// <summary>Próxima execução depois de <paramref name="nowUtc"/>, contada a partir da última execução.</summary>
    public static DateTimeOffset NextRunAfter(BackupAutomationPlan plan, DateTimeOffset nowUtc)
    {
        if (plan.IntervalValue < 1)
            throw new InvalidOperationException("Intervalo inválido");

        switch (plan.IntervalUnit)
        {
            case BackupIntervalUnit.Minutes:
                return nowUtc.AddMinutes(plan.IntervalValue);
            case BackupIntervalUnit.Hours:
                return nowUtc.AddHours(plan.IntervalValue);
            case BackupIntervalUnit.Days:
                var localNow = nowUtc.ToLocalTime();
                var candidate = new DateTimeOffset(localNow.Date + plan.DailyStartTime, localNow.Offset);
                if (plan.LastRunAtUtc is { } lastRun)
                    candidate = new DateTimeOffset(lastRun.ToLocalTime().Date.AddDays(plan.IntervalValue) + plan.DailyStartTime, localNow.Offset);
                while (candidate <= nowUtc)
                    candidate = candidate.AddDays(1);
                return candidate.ToUniversalTime();
            default:
                throw new InvalidOperationException("Unidade de intervalo inválida.");
        }
    }

    public async Task RegisterAsync(BackupAutomationPlan plan, CancellationToken cancellationToken)
    {
        plan.NextRunAtUtc = NextRunAfter(plan, DateTimeOffset.UtcNow);
        plan.UpcomingNotificationForUtc = null;
        if (!OperatingSystem.IsWindows())
            throw new InvalidOperationException("O agendamento automático requer o Agendador de Tarefas do Windows.");

        if (AutomationServiceStatusService.IsInstalled())
        {
            await RemoveAsync(plan.Id, cancellationToken);
            plan.LastRunMessage = "Proteção ativa no Serviço Lorvimex.";
            return;
        }

        await RunPowerShellAsync(BuildRegistrationScript(plan, plan.NextRunAtUtc.Value), cancellationToken);
        plan.NextRunAtUtc = null;
        plan.LastRunMessage = "Agendamento ativo no Windows.";
    }

    public async Task RemoveAsync(string planId, CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
            return;

        var taskName = PsQuote(TaskName(planId));
        await RunPowerShellAsync(
            "$ErrorActionPreference = 'Stop'\n" +
            $"$task = Get-ScheduledTask -TaskPath '{TaskFolder}' -TaskName {taskName} -ErrorAction SilentlyContinue\n" +
            $"if ($task) {{ Unregister-ScheduledTask -TaskPath '{TaskFolder}' -TaskName {taskName} -Confirm:$false -ErrorAction Stop }}",
            cancellationToken);
    }

    internal static string TaskName(string planId) => "CloneMaster+ Automação " + planId;

    internal static string BuildRegistrationScript(BackupAutomationPlan plan, DateTimeOffset firstRunUtc)
    {
        var exe = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exe))
            throw new InvalidOperationException("Não foi possível localizar o executável do CloneMaster+.");

        var start = PsQuote(firstRunUtc.ToLocalTime().ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
        var trigger = plan.IntervalUnit switch
        {
            BackupIntervalUnit.Days => $"New-ScheduledTaskTrigger -Daily -DaysInterval {plan.IntervalValue} -At ([DateTime]{start})",
            BackupIntervalUnit.Hours => $"New-ScheduledTaskTrigger -Once -At ([DateTime]{start}) -RepetitionInterval (New-TimeSpan -Hours {plan.IntervalValue})",
            _ => $"New-ScheduledTaskTrigger -Once -At ([DateTime]{start}) -RepetitionInterval (New-TimeSpan -Minutes {plan.IntervalValue})"
        };
        var arguments = PsQuote("--run-automation-plan " + plan.Id);
        return "$ErrorActionPreference = 'Stop'\n" +
               $"$action = New-ScheduledTaskAction -Execute {PsQuote(exe)} -Argument {arguments} -WorkingDirectory {PsQuote(Path.GetDirectoryName(exe) ?? AppContext.BaseDirectory)}\n" +
               $"$trigger = {trigger}\n" +
               "$principal = New-ScheduledTaskPrincipal -UserId 'SYSTEM' -LogonType ServiceAccount -RunLevel Highest\n" +
               "$settings = New-ScheduledTaskSettingsSet -AllowStartIfOnBatteries -DontStopIfGoingOnBatteries -ExecutionTimeLimit ([TimeSpan]::Zero) -StartWhenAvailable -MultipleInstances IgnoreNew\n" +
               $"Register-ScheduledTask -TaskPath '{TaskFolder}' -TaskName {PsQuote(TaskName(plan.Id))} -Action $action -Trigger $trigger -Principal $principal -Settings $settings -Description {PsQuote(plan.Name + " — " + Describe(plan))} -Force | Out-Null";
    }

    private static async Task RunPowerShellAsync(string script, CancellationToken cancellationToken)
    {
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = WindowsProcessPaths.PowerShell,
                Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand "
                            + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)),
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            }
        };
        try
        {
            process.Start();
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            throw new InvalidOperationException("Não foi possível iniciar o Agendador de Tarefas.", exception);
        }

        var error = process.StandardError.ReadToEndAsync(cancellationToken);
        await process.StandardOutput.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken);
        if (process.ExitCode != 0)
            throw new InvalidOperationException("O Windows não aceitou o agendamento: " + PowerShellErrorFormatter.Decode(await error));
    }

    private static string PsQuote(string value) => "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";
}
