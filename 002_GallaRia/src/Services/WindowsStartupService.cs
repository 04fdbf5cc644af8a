/*
 * Turns automatic start at Windows logon on or off. It first removes an older per-user Run
 * registry value, then runs a generated PowerShell script that registers or unregisters a
 * scheduled task. SetEnabled drives the flow: BuildRegistrationScript produces the script text,
 * PsQuote turns each interpolated value into a single-quoted PowerShell literal, and RunPowerShell
 * runs it hidden with a timeout. A nonzero exit becomes an IOException.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace GallaRia.Services
{
    /// <summary>
    /// Inicialização automática do Windows.
    /// Fluxo robusto: a Tarefa Agendada garante privilégios elevados automáticos no logon.
    /// </summary>
    public static class WindowsStartupService
    {
        private const string RunKeyPath  = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string LegacyValueName = "GallaRia";
        internal const string ScheduledTaskName = "Lorvimex CloneMaster+ Startup";

        public static void SetEnabled(bool enabled)
        {
            if (!OperatingSystem.IsWindows()) return;
            // The legacy Run value is removed whether enabling or disabling, so the scheduled task
            // is left as the only startup entry.
            RemoveLegacyRunValue();
            RunPowerShell(BuildRegistrationScript(enabled), TimeSpan.FromSeconds(20));
        }

        internal static string BuildRegistrationScript(bool enabled)
        {
            var taskName = PsQuote(ScheduledTaskName);
            if (!enabled)
            {
                // A missing task is not an error: Get-ScheduledTask suppresses the not-found
                // failure, and Unregister runs only when a task was returned.
                return $"$ErrorActionPreference = 'Stop'\n" +
                       $"$task = Get-ScheduledTask -TaskName {taskName} -ErrorAction SilentlyContinue\n" +
                       $"if ($task) {{ Unregister-ScheduledTask -TaskName {taskName} -Confirm:$false -ErrorAction Stop }}";
            }

            var exe = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(exe))
                throw new InvalidOperationException("Não foi possível localizar o executável do Lorvimex.");

            var workingDirectory = Path.GetDirectoryName(exe) ?? AppContext.BaseDirectory;
            // The same account name is used for both trigger and principal, so the task fires only
            // at this user's logon and runs as that user at the highest run level; -Force
            // overwrites an existing task with the same name.
            var user = WindowsIdentity.GetCurrent().Name;

            return $"$ErrorActionPreference = 'Stop'\n" +
                   $"$action = New-ScheduledTaskAction -Execute {PsQuote(exe)} -Argument '--startup' -WorkingDirectory {PsQuote(workingDirectory)}\n" +
                   $"$trigger = New-ScheduledTaskTrigger -AtLogOn -User {PsQuote(user)}\n" +
                   $"$principal = New-ScheduledTaskPrincipal -UserId {PsQuote(user)} -LogonType Interactive -RunLevel Highest\n" +
                   "$settings = New-ScheduledTaskSettingsSet -AllowStartIfOnBatteries -DontStopIfGoingOnBatteries -ExecutionTimeLimit ([TimeSpan]::Zero) -StartWhenAvailable\n" +
                   $"Register-ScheduledTask -TaskName {taskName} -Action $action -Trigger $trigger -Principal $principal -Settings $settings -Description 'Abre o Lorvimex CloneMaster+ automaticamente após o logon.' -Force | Out-Null";
        }

        private static void RemoveLegacyRunValue()
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
            // DeleteValue with throwOnMissingValue false makes this a no-op when the value is
            // absent.
            key?.DeleteValue(LegacyValueName, throwOnMissingValue: false);
        }

        private static void RunPowerShell(string script, TimeSpan timeout)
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

            process.Start();
            // Both streams are drained asynchronously before waiting, so a full pipe buffer cannot
            // stall the child process.
            var output = process.StandardOutput.ReadToEndAsync();
            var error  = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit((int)timeout.TotalMilliseconds))
            {
                // A failed kill is swallowed so the timeout exception is still thrown.
                try { process.Kill(entireProcessTree: true); } catch { }
                throw new IOException("Tempo limite ao configurar a inicialização automática do Windows.");
            }

            Task.WaitAll(output, error);
            if (process.ExitCode != 0)
            {
                // The standard error text becomes the exception message, with a fixed message used
                // when it is blank.
                var detail = error.Result.Trim();
                throw new IOException(string.IsNullOrWhiteSpace(detail)
                    ? "O Agendador de Tarefas recusou a inicialização automática."
                    : detail);
            }
        }

        /// <summary>
        /// Embedded quotes are doubled: O'Neil becomes 'O''Neil'.
        /// </summary>
        private static string PsQuote(string value)
            => "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";
    }

    /// <summary>
    /// Every reading is nullable, but Source is always required.
    /// </summary>
    internal sealed record StorageSmartProbeResult(
        string? Model,
        string? SerialNumber,
        int? LifeRemainingPercent,
        int? WearPercent,
        int? TemperatureCelsius,
        bool? PredictFailure,
        string Source);
}
