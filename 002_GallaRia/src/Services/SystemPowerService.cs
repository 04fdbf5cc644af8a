/*
 * Starts the operating-system command that shuts down or restarts the computer after an operation
 * finishes. In a Windows PE session it first runs wpeutil and checks its exit code. If that fails
 * it falls back to an immediate, forced shutdown.exe. Outside Windows PE it runs shutdown.exe once
 * with a 20-second countdown and an on-screen message.
 */
using System.Diagnostics;
using System.IO;
using GallaRia.Models;

namespace GallaRia.Services;

internal static class SystemPowerService
{
    /// <summary>
    /// Only Shutdown and Restart are accepted; any other action throws before a command is built.
    /// </summary>
    internal static ProcessStartInfo CreateStartInfo(CompletionAction action, bool winPeSession)
    {
        if (action is not (CompletionAction.Shutdown or CompletionAction.Restart))
        {
            throw new ArgumentOutOfRangeException(nameof(action), action, "Ação de energia inválida.");
        }

        if (winPeSession)
        {
            return new ProcessStartInfo
            {
                FileName = ResolveSystemTool("wpeutil.exe"),
                Arguments = action == CompletionAction.Shutdown ? "shutdown" : "reboot",
                UseShellExecute = false,
                CreateNoWindow = true
            };
        }

        // /t 20 delays the shutdown by 20 seconds, and /c sets the message shown to the user.
        return new ProcessStartInfo
        {
            FileName = ResolveSystemTool("shutdown.exe"),
            Arguments = action == CompletionAction.Shutdown
                ? "/s /t 20 /c \"CloneMaster+ concluiu a operação e vai desligar o computador.\""
                : "/r /t 20 /c \"CloneMaster+ concluiu a operação e vai reiniciar o computador.\"",
            UseShellExecute = false,
            CreateNoWindow = true
        };
    }

    /// <summary>
    /// Outside Windows PE the exit code is not checked. Inside it, any exception, including a
    /// failure to start or a nonzero exit, triggers the fallback. The fallback's /t 0 /f acts at
    /// once and closes running applications by force.
    /// </summary>
    internal static void Execute(CompletionAction action, bool isWindowsPe)
    {
        if (!isWindowsPe)
        {
            StartAndValidate(CreateStartInfo(action, isWindowsPe), requireSuccessfulExit: false);
            return;
        }

        try
        {
            StartAndValidate(CreateStartInfo(action, isWindowsPe), requireSuccessfulExit: true);
        }
        catch
        {
            StartAndValidate(new ProcessStartInfo
            {
                FileName = ResolveSystemTool("shutdown.exe"),
                Arguments = action == CompletionAction.Shutdown ? "/s /t 0 /f" : "/r /t 0 /f",
                UseShellExecute = false,
                CreateNoWindow = true
            }, requireSuccessfulExit: false);
        }
    }

    private static void StartAndValidate(ProcessStartInfo startInfo, bool requireSuccessfulExit)
    {
        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException($"Não foi possível iniciar {startInfo.FileName}.");
        // If the process has not exited within 10 s, WaitForExit returns false and no error is
        // raised.
        if (requireSuccessfulExit && process.WaitForExit(10000) && process.ExitCode != 0)
        {
            throw new InvalidOperationException($"{Path.GetFileName(startInfo.FileName)} retornou o código {process.ExitCode}.");
        }
    }

    private static string ResolveSystemTool(string fileName)
    {
        // The full System32 path is used when it exists; otherwise the bare file name is left for
        // the process-start search to resolve.
        var system32Path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", fileName);
        return File.Exists(system32Path) ? system32Path : fileName;
    }
}
