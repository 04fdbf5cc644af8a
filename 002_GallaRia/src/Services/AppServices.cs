/*
 * Works out where the application keeps its data, backups and logs, and then handles
 * background-automation notifications and service status. AppPaths computes every path once in its
 * constructor and creates the directories. With the default root it also copies older files into
 * their newer locations. Notifications become a tray balloon when running interactively on
 * Windows. Otherwise they are appended to a JSON event file under a machine-wide named mutex.
 * Other helpers start the automation monitor executable, ask sc.exe whether the automation service
 * is running, and hold update-check data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GallaRia.Models;

namespace GallaRia.Services;

/// <summary>
/// Every path is fixed at construction and exposed through getters only, so the other services in
/// this file get a consistent layout by sharing one instance.
/// </summary>
public sealed class AppPaths
{
    /// <summary>
    /// A null or blank root selects the default layout, which spreads data over the executable
    /// folder, the user profile and the common application-data folder. Any other root keeps
    /// everything inside that root.
    /// </summary>
    public AppPaths(string? root = null)
    {
        var useDefaultRoot = string.IsNullOrWhiteSpace(root);
        var roamingRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "GallaRia");
        // A supplied root is made absolute, so a relative root resolves against the current
        // directory at construction time.
        Root = useDefaultRoot
            ? Path.Combine(AppContext.BaseDirectory, "LorvimexData")
            : Path.GetFullPath(root!);
        BackupDirectory = Path.Combine(Root, "Backups");
        // Backups default to the system drive only with the default root and outside Windows PE.
        // In every other case they stay under Root.
        var useSystemDriveDefaultBackups =
            useDefaultRoot && !WinPeCreationService.IsRunningInWindowsPe();
        // For example, a Windows folder of C:\Windows gives C:\Imagens Lorvimex.
        DefaultBackupDirectory = useSystemDriveDefaultBackups
            ? ResolveDefaultBackupDirectory(
                Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                BackupDirectory)
            : BackupDirectory;
        LegacyHistoryFile = Path.Combine(Root, "history.json");
        LegacySettingsFile = Path.Combine(Root, "settings.json");
        AppDataRoot = useDefaultRoot
            ? ResolveCanonicalAppDataRoot(roamingRoot)
            : Path.Combine(Root, "UserData");
        MachineDataRoot = useDefaultRoot
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Lorvimex",
                "CloneMaster")
            : Path.Combine(Root, "MachineData");
        // History follows the same condition as the system-drive backups. It moves into machine
        // data when that layout is active and otherwise stays as history.json in Root.
        HistoryFile = useSystemDriveDefaultBackups
            ? Path.Combine(MachineDataRoot, "history.json")
            : LegacyHistoryFile;
        SettingsFile = Path.Combine(AppDataRoot, "settings.json");
        DeployTargetResultsFile = Path.Combine(AppDataRoot, "deploy-target-results.json");
        BackupAutomationPlansFile =
            Path.Combine(MachineDataRoot, "backup-automation-plans.json");
        AutomationNotificationsFile =
            Path.Combine(MachineDataRoot, "automation-notifications.json");
        SessionFile = Path.Combine(AppDataRoot, "session.dat");
        DeviceFingerprintFile = Path.Combine(AppDataRoot, "device_fingerprint.txt");
        LicenseFile = Path.Combine(AppDataRoot, "license.dat");
        WinPeLogDirectory = Path.Combine(AppDataRoot, "logs", "winpe");
        // These directories must exist before the migrations below, because File.Copy does not
        // create missing destination folders.
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(BackupDirectory);
        Directory.CreateDirectory(AppDataRoot);
        Directory.CreateDirectory(MachineDataRoot);
        // Order matters here: user files are first copied into AppDataRoot, then the automation
        // plans are copied from AppDataRoot on to MachineDataRoot. A plans file found only in the
        // roaming folder therefore reaches machine data in a single run.
        if (useDefaultRoot)
        {
            MigrateRedirectedUserData(roamingRoot, AppDataRoot);
            MigrateAutomationPlans(AppDataRoot, MachineDataRoot);
        }

        Directory.CreateDirectory(WinPeLogDirectory);
    }

    /// <summary>
    /// GetPathRoot of C:\Windows is C:\. An empty or null root, such as for a bare relative path,
    /// returns the fallback unchanged.
    /// </summary>
    internal static string ResolveDefaultBackupDirectory(
        string windowsDirectory,
        string fallback)
    {
        var systemRoot = Path.GetPathRoot(windowsDirectory);
        return string.IsNullOrEmpty(systemRoot)
            ? fallback
            : Path.Combine(systemRoot, "Imagens Lorvimex");
    }

    /// <summary>
    /// Copies only when the destination is absent. An existing machine-wide plans file is never
    /// overwritten, and the source file is left in place.
    /// </summary>
    private static void MigrateAutomationPlans(string sourceRoot, string destinationRoot)
    {
        var sourcePath = Path.Combine(sourceRoot, "backup-automation-plans.json");
        var destinationPath = Path.Combine(destinationRoot, "backup-automation-plans.json");
        if (File.Exists(sourcePath) && !File.Exists(destinationPath))
        {
            File.Copy(sourcePath, destinationPath);
        }
    }

    /// <summary>
    /// Builds the Roaming folder from the user profile instead of trusting ApplicationData. When
    /// ApplicationData points somewhere else, the two locations differ and the migration below
    /// copies across.
    /// </summary>
    private static string ResolveCanonicalAppDataRoot(string fallback)
    {
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return string.IsNullOrWhiteSpace(userProfile)
            ? fallback
            : Path.Combine(userProfile, "AppData", "Roaming", "GallaRia");
    }

    private static void MigrateRedirectedUserData(string sourceRoot, string destinationRoot)
    {
        // Comparison is case-insensitive on full paths, so the same folder written with different
        // casing or relative segments is skipped.
        if (Path.GetFullPath(sourceRoot)
                .Equals(Path.GetFullPath(destinationRoot), StringComparison.OrdinalIgnoreCase) ||
            !Directory.Exists(sourceRoot))
        {
            return;
        }

        // Each file is copied only if it is missing at the destination. Files already present in
        // the new location always win, and nothing is deleted from the source.
        foreach (var fileName in new[]
        {
            "device_fingerprint.txt",
            "session.dat",
            "license.dat",
            "settings.json",
            "deploy-target-results.json",
            "backup-automation-plans.json"
        })
        {
            var sourcePath = Path.Combine(sourceRoot, fileName);
            var destinationPath = Path.Combine(destinationRoot, fileName);
            if (File.Exists(sourcePath) && !File.Exists(destinationPath))
            {
                File.Copy(sourcePath, destinationPath);
            }
        }
    }

    public string Root { get; }
    public string BackupDirectory { get; }
    public string DefaultBackupDirectory { get; }
    public string HistoryFile { get; }
    public string LegacyHistoryFile { get; }
    public string SettingsFile { get; }
    public string DeployTargetResultsFile { get; }
    public string BackupAutomationPlansFile { get; }
    public string AutomationNotificationsFile { get; }
    public string LegacySettingsFile { get; }
    public string AppDataRoot { get; }
    public string MachineDataRoot { get; }
    public string SessionFile { get; }
    public string DeviceFingerprintFile { get; }
    public string LicenseFile { get; }
    public string WinPeLogDirectory { get; }
}

/// <summary>
/// Starts the tray monitor at most when no process with that name is already running, and only if
/// its executable ships beside the application.
/// </summary>
public static class AutomationMonitorLauncher
{
    public static void EnsureRunning()
    {
        if (!OperatingSystem.IsWindows() ||
            Process.GetProcessesByName("SoltaNex").Length > 0)
        {
            return;
        }

        var monitorPath = Path.Combine(
            AppContext.BaseDirectory,
            "automation-monitor",
            "SoltaNex.exe");
        if (!File.Exists(monitorPath))
        {
            return;
        }

        // Launch failures are swallowed, so callers cannot tell whether the monitor started.
        try
        {
            Process.Start(new ProcessStartInfo(monitorPath)
            {
                UseShellExecute = true
            });
        }
        catch
        {
        }
    }
}

public sealed class AutomationNotificationEvent
{
    /// <summary>
    /// The "N" format yields 32 hex digits without hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public string Title { get; set; } = "Lorvimex Automation";
    public string Message { get; set; } = "";
    public string Tone { get; set; } = "info";
}

/// <summary>
/// Keeps a rolling JSON list of notification events that several processes may append to.
/// </summary>
public sealed class AutomationNotificationEventStore
{
    /// <summary>
    /// The Global\ prefix makes the mutex visible across sessions, so a session-0 service and
    /// desktop processes serialize their writes to the same file.
    /// </summary>
    private static readonly Mutex Gate = new(false, @"Global\GallaRiaAutomationEvents");
    private readonly string _filePath;

    public AutomationNotificationEventStore(AppPaths paths)
    {
        _filePath = paths.AutomationNotificationsFile;
    }

    public void Publish(string title, string message, string tone)
    {
        var hasLock = false;
        try
        {
            try
            {
                // If the lock is not obtained within three seconds, the event is dropped silently.
                hasLock = Gate.WaitOne(TimeSpan.FromSeconds(3));
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex still passes ownership to this thread, so writing proceeds.
                hasLock = true;
            }
            if (!hasLock)
            {
                return;
            }

            // Keeps the newest 99 stored events plus the new one, capping the file at 100. For
            // example, 150 stored events become 99 + 1 = 100.
            var events = LoadInternal().TakeLast(99).ToList();
            events.Add(new AutomationNotificationEvent
            {
                Title = title,
                Message = message,
                Tone = tone
            });
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            // Writing a temporary file and then moving it over the target replaces the file in one
            // step instead of rewriting it in place.
            var temp = _filePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(events, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, _filePath, overwrite: true);
        }
        finally
        {
            // ReleaseMutex is called only when ownership was taken; calling it otherwise would
            // throw.
            if (hasLock)
            {
                Gate.ReleaseMutex();
            }
        }
    }

    public IReadOnlyList<AutomationNotificationEvent> Load()
    {
        return LoadInternal();
    }

    /// <summary>
    /// A missing, unreadable or malformed file, or a JSON null, yields an empty list. The next
    /// Publish then replaces a corrupt file with only the new event.
    /// </summary>
    private List<AutomationNotificationEvent> LoadInternal()
    {
        try
        {
            return File.Exists(_filePath)
                ? JsonSerializer.Deserialize<List<AutomationNotificationEvent>>(File.ReadAllText(_filePath)) ?? []
                : [];
        }
        catch (IOException)
        {
            return [];
        }
        catch (JsonException)
        {
            return [];
        }
    }
}

/// <summary>
/// Each public method picks a title by plan kind, builds a message with the plan name, and hands
/// both to ShowAsync with a tone and display time.
/// </summary>
public static class AutomationNotificationService
{
    public static Task ShowUpcomingAsync(
        BackupAutomationPlan plan,
        CancellationToken cancellationToken,
        AppPaths? paths = null)
    {
        return ShowAsync(
            plan.Kind == BackupAutomationKind.ScheduledImage
                ? "Backup agendado em breve"
                : "Espelhamento agendado em breve",
            $"A rotina “{plan.Name}” iniciará em até 5 minutos. Origem: {plan.SourceModel}.",
            "info",
            TimeSpan.FromSeconds(4),
            cancellationToken,
            paths);
    }

    public static Task ShowStartingAsync(
        BackupAutomationPlan plan,
        CancellationToken cancellationToken,
        AppPaths? paths = null)
    {
        return ShowAsync(
            plan.Kind == BackupAutomationKind.ScheduledImage
                ? "Backup agendado"
                : "Espelhamento agendado",
            $"A rotina “{plan.Name}” iniciará agora. Origem: {plan.SourceModel}.",
            "info",
            TimeSpan.FromSeconds(4),
            cancellationToken,
            paths);
    }

    public static Task ShowCompletedAsync(
        BackupAutomationPlan plan,
        string detail,
        CancellationToken cancellationToken,
        AppPaths? paths = null)
    {
        return ShowAsync(
            plan.Kind == BackupAutomationKind.ScheduledImage
                ? "Backup agendado concluído"
                : "Espelhamento concluído",
            $"A rotina “{plan.Name}” terminou com sucesso. {detail}",
            "info",
            TimeSpan.FromSeconds(3),
            cancellationToken,
            paths);
    }

    /// <summary>
    /// This is the only path that passes the "error" tone, which selects the error balloon icon.
    /// </summary>
    public static Task ShowFailedAsync(
        BackupAutomationPlan plan,
        string detail,
        CancellationToken cancellationToken,
        AppPaths? paths = null)
    {
        return ShowAsync(
            plan.Kind == BackupAutomationKind.ScheduledImage
                ? "Falha no backup agendado"
                : "Falha no espelhamento",
            $"A rotina “{plan.Name}” não foi concluída. {detail}",
            "error",
            TimeSpan.FromSeconds(4),
            cancellationToken,
            paths);
    }

    /// <summary>
    /// Title and message are translated before routing, so both the balloon and the event file
    /// receive localized text.
    /// </summary>
    private static async Task ShowAsync(
        string title,
        string message,
        string tone,
        TimeSpan visibleFor,
        CancellationToken cancellationToken,
        AppPaths? paths)
    {
        var localizedTitle = LocalizationService.Translate(title);
        var localizedMessage = LocalizationService.Translate(message);

        // Sem área de notificação do Windows (serviço na sessão 0 ou outro sistema), o evento vai
        // para o arquivo que o monitor de bandeja lê.
        if (!OperatingSystem.IsWindows() || !Environment.UserInteractive || Process.GetCurrentProcess().SessionId == 0)
        {
            // Without supplied paths, this creates a default AppPaths, which creates directories
            // and may run migrations as a side effect.
            new AutomationNotificationEventStore(paths ?? new AppPaths())
                .Publish(localizedTitle, localizedMessage, tone);
            return;
        }

        await ShowBalloonAsync(localizedTitle, localizedMessage, tone, visibleFor, cancellationToken);
    }

    // Windows Forms is touched only here, so the event path runs where it is not installed.
    private static async Task ShowBalloonAsync(
        string localizedTitle,
        string localizedMessage,
        string tone,
        TimeSpan visibleFor,
        CancellationToken cancellationToken)
    {
        // The extracted icon is owned and disposed here. The shared SystemIcons.Application
        // instance is excluded, because disposing it would affect every other user of that icon.
        var applicationIcon = LoadApplicationIcon();
        using var ownedIcon = ReferenceEquals(applicationIcon, SystemIcons.Application)
            ? null
            : applicationIcon;
        using var notifyIcon = new NotifyIcon
        {
            Icon = applicationIcon,
            Text = "Lorvimex CloneMaster+",
            BalloonTipTitle = localizedTitle,
            BalloonTipText = localizedMessage,
            BalloonTipIcon = tone == "error" ? ToolTipIcon.Error : ToolTipIcon.Info,
            Visible = true
        };

        // The balloon timeout is clamped to 1 to 30 seconds. For example, four seconds becomes
        // 4000 ms.
        notifyIcon.ShowBalloonTip((int)Math.Clamp(visibleFor.TotalMilliseconds, 1000, 30000));
        // Cancellation throws from the delay and skips hiding the icon, but the using declarations
        // still dispose it.
        await Task.Delay(visibleFor, cancellationToken);
        notifyIcon.Visible = false;
    }

    /// <summary>
    /// Takes the icon associated with the running executable. Any failure or null result gives the
    /// stock icon.
    /// </summary>
    private static System.Drawing.Icon LoadApplicationIcon()
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(Environment.ProcessPath))
            {
                return System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath)
                    ?? SystemIcons.Application;
            }
        }
        catch
        {
            // Fall back to the stock application icon.
        }

        return SystemIcons.Application;
    }
}

public sealed record AutomationServiceStatus(
    bool Installed,
    bool Running,
    string Label,
    string Detail);

/// <summary>
/// Derives installed and running state from the text printed by sc query for the service name
/// below.
/// </summary>
public static class AutomationServiceStatusService
{
    public const string ServiceName = "GallaRiaAutomation";

    public static AutomationServiceStatus GetStatus()
    {
        if (!OperatingSystem.IsWindows())
        {
            return new AutomationServiceStatus(
                false,
                false,
                "Serviço Lorvimex indisponível",
                "A automação em segundo plano requer o Windows.");
        }

        try
        {
            // Output is redirected and no window is created, so the query runs invisibly inside
            // the application.
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.SystemDirectory, "sc.exe"),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                ArgumentList = { "query", ServiceName }
            });
            if (process is null)
            {
                return NotInstalled();
            }

            // Standard output is read to its end before waiting, so the wait below starts only
            // after sc has closed its output.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit(1200);
            // A non-zero exit code, such as the one for a missing service, or a process still
            // running after 1.2 seconds, counts as not installed. A still-running process is
            // killed first.
            if (!process.HasExited || process.ExitCode != 0)
            {
                try
                {
                    if (!process.HasExited)
                    {
                        process.Kill();
                    }
                }
                catch
                {
                    // A consulta não deve impedir o uso do aplicativo.
                }

                return NotInstalled();
            }

            // Matches either the English or the Portuguese state text, since sc prints in the
            // system language.
            return output.Contains("RUNNING", StringComparison.OrdinalIgnoreCase) ||
                   output.Contains("EM EXECUÇÃO", StringComparison.OrdinalIgnoreCase)
                ? new AutomationServiceStatus(
                    true,
                    true,
                    "Serviço Lorvimex ativo",
                    "Proteção automática em segundo plano, mesmo com o aplicativo fechado.")
                : new AutomationServiceStatus(
                    true,
                    false,
                    "Serviço Lorvimex parado",
                    "Inicie o serviço do Lorvimex para executar as rotinas automaticamente.");
        }
        catch
        {
            return NotInstalled();
        }
    }

    /// <summary>
    /// Runs a fresh sc query on every call; no result is cached.
    /// </summary>
    public static bool IsInstalled()
    {
        return GetStatus().Installed;
    }

    /// <summary>
    /// Every failure path, including exceptions and a null process, reports the same not-installed
    /// status.
    /// </summary>
    private static AutomationServiceStatus NotInstalled()
    {
        return new AutomationServiceStatus(
            false,
            false,
            "Serviço Lorvimex disponível na instalação",
            "Nesta build de desenvolvimento, as rotinas usam o Agendador do Windows.");
    }
}

public sealed record UpdateCheckResult(
    string Message,
    bool IsError = false,
    bool InstallerStarted = false);

public sealed record UpdateProgress(
    string Stage,
    string Message,
    int Percent,
    bool IsIndeterminate = false);

/// <summary>
/// Holds only the fields an update manifest supplies; nothing in this type checks the hash or the
/// size.
/// </summary>
internal sealed record WixUpdateManifest(
    string Version,
    string Url,
    string Sha256,
    long Size);
