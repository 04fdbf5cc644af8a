/*
 * Wipes every partition from a chosen non-system disk by running a generated PowerShell script.
 * CleanDiskAsync validates the disk and a typed confirmation phrase. BuildCleanScript produces the
 * script for that disk number. RunPowerShellAsync runs it in a hidden process, streams each output
 * line to progress, and turns the exit code, timeout, cancellation or errors into a
 * ToolOperationResult instead of throwing.
 */
using System.Diagnostics;
using System.Text;
using GallaRia.Models;

namespace GallaRia.Services;

public sealed class DiskPreparationService
{
    /// <summary>
    /// Checks run in order: no disk, not Windows, protected disk, bad number, wrong phrase. Each
    /// failure returns a result instead of throwing, and the disk is erased only after all checks
    /// pass.
    /// </summary>
    public async Task<ToolOperationResult> CleanDiskAsync(DiskInfo? disk, string confirmation, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        if (disk is null)
        {
            return new ToolOperationResult(false, "Selecione um disco para preparar.", null);
        }

        if (!OperatingSystem.IsWindows())
        {
            return new ToolOperationResult(false, "Preparar disco exige Windows.", null);
        }

        if (disk.IsProtectedSystemDisk)
        {
            return new ToolOperationResult(false, "Bloqueado: o disco do sistema/aplicativo não pode ser limpo.", null);
        }

        if (!int.TryParse(disk.Number, out var diskNumber) || diskNumber < 0)
        {
            return new ToolOperationResult(false, "Número do disco inválido.", null);
        }

        var expected = $"LIMPAR DISCO {diskNumber}";
        // For disk 3 the phrase is "LIMPAR DISCO 3". Case and surrounding spaces are ignored, so "
        // limpar disco 3 " passes while "LIMPAR DISCO 4" does not.
        if (!string.Equals(confirmation.Trim(), expected, StringComparison.OrdinalIgnoreCase))
        {
            return new ToolOperationResult(false, "Digite exatamente: " + expected, null);
        }

        progress?.Report($"Preparando Disco {diskNumber}: removendo somente leitura/offline...");

        var script = BuildCleanScript(diskNumber);

        var result = await RunPowerShellAsync(script, TimeSpan.FromMinutes(3), progress, cancellationToken);
        // On success the script's output is replaced by a fixed message; on failure the collected
        // output or error text is returned unchanged.
        return result.Success
            ? new ToolOperationResult(true, $"Disco {diskNumber} limpo. Ele ficou sem partições.", null)
            : result;
    }

    /// <summary>
    /// The script refuses boot and system disks based on the live disk state. It clears the
    /// read-only and offline flags before Clear-Disk runs, removes all data including OEM
    /// partitions, and prints "OK". Errors from Update-Disk are ignored.
    /// </summary>
    internal static string BuildCleanScript(int diskNumber)
    {
        return $$"""
$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
$disk = Get-Disk -Number {{diskNumber}} -ErrorAction Stop
if ($disk.IsBoot -or $disk.IsSystem) {
  throw 'Bloqueado: o disco de boot/sistema não pode ser limpo.'
}
if ($disk.IsReadOnly) {
  Set-Disk -Number {{diskNumber}} -IsReadOnly $false -ErrorAction Stop
}
if ($disk.IsOffline) {
  Set-Disk -Number {{diskNumber}} -IsOffline $false -ErrorAction Stop
}
Clear-Disk -Number {{diskNumber}} -RemoveData -RemoveOEM -Confirm:$false -ErrorAction Stop
Update-Disk -Number {{diskNumber}} -ErrorAction SilentlyContinue
"OK"
""";
    }

    internal static async Task<ToolOperationResult> RunPowerShellAsync(string script, TimeSpan timeout, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = WindowsProcessPaths.PowerShell,
                Arguments = "-NoProfile -ExecutionPolicy Bypass -EncodedCommand " + encoded,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            },
            EnableRaisingEvents = true
        };

        var output = new StringBuilder();
        // Stdout and stderr lines go into the same buffer and to progress in arrival order; blank
        // lines are dropped.
        process.OutputDataReceived += (_, e) =>
        {
            if (!string.IsNullOrWhiteSpace(e.Data))
            {
                output.AppendLine(e.Data);
                progress?.Report(e.Data);
            }
        };
        process.ErrorDataReceived += (_, e) =>
        {
            if (!string.IsNullOrWhiteSpace(e.Data))
            {
                output.AppendLine(e.Data);
                progress?.Report(e.Data);
            }
        };

        try
        {
            if (!process.Start())
            {
                return new ToolOperationResult(false, "Não foi possível iniciar o PowerShell.", null);
            }

            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Cancellation and the timeout share one linked token, so either one ends the wait in
            // the same catch branch with the same message.
            using var timeoutCts = new CancellationTokenSource(timeout);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
            await process.WaitForExitAsync(linked.Token);

            return process.ExitCode == 0
                ? new ToolOperationResult(true, output.ToString().Trim(), null)
                : new ToolOperationResult(false, output.ToString().Trim(), null);
        }
        catch (OperationCanceledException)
        {
            TryKill(process);
            return new ToolOperationResult(false, "Operação cancelada ou tempo limite atingido.", null);
        }
        catch (Exception exception)
        {
            // Any other exception, such as a failure to launch the executable, is reported as a
            // failed result carrying its message.
            return new ToolOperationResult(false, exception.Message, null);
        }
    }

    private static void TryKill(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
        }
        catch
        {
        }
    }
}
