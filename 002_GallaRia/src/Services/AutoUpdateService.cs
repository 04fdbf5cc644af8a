/*
 * Checks a published JSON release manifest for a newer installer and falls back to a Velopack
 * update source only when the manifest address answers 404. The three public entry points load
 * settings and all lead into the internal CheckForUpdatesAsync. It runs one check at a time behind
 * a semaphore and keeps a static flag, set once an installer has been scheduled, that makes later
 * calls return early. The manifest path validates the manifest and may ask the user through a WPF
 * dialog. It then streams the installer to a temporary file, checks its size and SHA-256, and
 * hands it to a hidden PowerShell process that starts it after this process exits. Failures are
 * logged to a startup log and returned as result messages rather than thrown.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using GallaRia.Models;
using Velopack;

namespace GallaRia.Services;

/// <summary>
/// Updates the application through the complete WiX installer described by the release manifest.
/// It keeps a legacy Velopack fallback for builds still distributed through the old channel.
/// </summary>
public static class AutoUpdateService
{
    /// <summary>
    /// Handed to the Velopack UpdateManager in the legacy path only; the manifest path never reads
    /// it.
    /// </summary>
    public const string UpdateSourceUrl = "https://updates.example/updates";
    /// <summary>Setting that points the release manifest elsewhere (a mirror, or this machine).</summary>
    public const string ManifestUrlVariable = "LORVIMEX_UPDATE_MANIFEST_URL";
    /// <summary>
    /// Default manifest location. A 404 here is the only response that sends the flow to the legacy
    /// path; other failures end the check as an error.
    /// </summary>
    public const string WixManifestUrl = "https://www.dropbox.com/scl/fi/FILE_ID/wix-release.json?rlkey=LINK_KEY&dl=1";

    /// <summary>
    /// Compared case-insensitively against the parsed Uri.Host, which excludes the port, so only an
    /// exact host name passes and subdomains do not.
    /// </summary>
    private static readonly HashSet<string> AllowedInstallerHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "updates.example",
        "www.dropbox.com"
    };
    /// <summary>
    /// One client is shared by the manifest and installer requests, with a 20-minute timeout
    /// instead of the 100-second default.
    /// </summary>
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromMinutes(20) };
    /// <summary>
    /// Web defaults match property names case-insensitively with camelCase naming, so keys such as
    /// "version" or "sha256" bind to the record's properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Admits one update run at a time across every entry point; a second caller waits, or cancels,
    /// instead of starting a parallel download.
    /// </summary>
    private static readonly SemaphoreSlim UpdateOperationGate = new(1, 1);
    /// <summary>
    /// Goes from false to true once an installer or Velopack restart has started and is never
    /// reset; read and written only while UpdateOperationGate is held.
    /// </summary>
    private static bool _installerScheduled;

    /// <summary>
    /// The returned task completes with the startup check but exposes no result.
    /// </summary>
    public static Task CheckForUpdatesAsync(CancellationToken cancellationToken = default)
        => CheckForUpdatesOnStartupAsync(cancellationToken);

    /// <summary>
    /// The check is not manual, so with automatic updates disabled it stops after announcing an
    /// available version. Exceptions from loading settings are logged and turned into a non-error
    /// result, so startup never sees a throw from here.
    /// </summary>
    public static async Task<UpdateCheckResult> CheckForUpdatesOnStartupAsync(
        CancellationToken cancellationToken = default,
        IProgress<UpdateProgress>? progress = null)
    {
        try
        {
            var settings = new ApplicationSettingsStore(new AppPaths()).Load();
            return await CheckForUpdatesAsync(settings, isManual: false, cancellationToken, progress: progress);
        }
        catch (Exception ex)
        {
            Log($"Auto-update ignorado: {ex}");
            return new UpdateCheckResult("Não foi possível consultar as atualizações. Verifique sua conexão.", IsError: false, InstallerStarted: false);
        }
    }


    /// <summary>
    /// Performs an explicit update check requested by the user.
    /// Unlike the startup check, this always consults the update server even
    /// when automatic updates are disabled in the operational settings.
    /// </summary>
    public static async Task<UpdateCheckResult> CheckForUpdatesManuallyAsync(
        CancellationToken cancellationToken = default,
        IProgress<UpdateProgress>? progress = null)
    {
        try
        {
            var settings = new ApplicationSettingsStore(new AppPaths()).Load();
            return await CheckForUpdatesAsync(settings, isManual: true, cancellationToken, progress: progress);
        }
        catch (OperationCanceledException)
        {
            return new UpdateCheckResult("Verificação cancelada.", IsError: false, InstallerStarted: false);
        }
        catch (Exception ex)
        {
            Log($"Falha na verificação manual de atualização: {ex}");
            return new UpdateCheckResult("Não foi possível consultar as atualizações. Verifique sua conexão.", IsError: false, InstallerStarted: false);
        }
    }

    /// <summary>
    /// Starts the update flow from a notification button without opening a second
    /// modal confirmation window. The notification itself is the user's confirmation.
    /// </summary>
    public static async Task<UpdateCheckResult> InstallUpdateFromNotificationAsync(
        CancellationToken cancellationToken = default,
        IProgress<UpdateProgress>? progress = null)
    {
        try
        {
            var settings = new ApplicationSettingsStore(new AppPaths()).Load();
            // Passing isManual true bypasses the AutoUpdateEnabled setting, and
            // skipInstallationPrompt true bypasses ConfirmInstallationAsync.
            return await CheckForUpdatesAsync(
                settings,
                isManual: true,
                cancellationToken,
                skipInstallationPrompt: true,
                progress: progress);
        }
        catch (OperationCanceledException)
        {
            return new UpdateCheckResult("Atualização cancelada.", IsError: false, InstallerStarted: false);
        }
        catch (Exception ex)
        {
            Log($"Falha ao iniciar atualização pela notificação: {ex}");
            return new UpdateCheckResult("Não foi possível iniciar a atualização. Verifique sua conexão.", IsError: false, InstallerStarted: false);
        }
    }

    /// <summary>
    /// Tries the manifest path first and uses the Velopack path only when that returns null.
    /// InstallerStarted on the result feeds _installerScheduled, so after any run starts an
    /// installer, every later call returns at once with InstallerStarted true. Cancellation and
    /// other exceptions become results, and the gate is released in finally.
    /// </summary>
    internal static async Task<UpdateCheckResult> CheckForUpdatesAsync(
        ApplicationSettings settings,
        bool isManual,
        CancellationToken cancellationToken = default,
        bool skipInstallationPrompt = false,
        IProgress<UpdateProgress>? progress = null)
    {
        // Records whether WaitAsync succeeded. If the token cancels while waiting, releasing a
        // slot this call never took would either admit a second concurrent run or throw
        // SemaphoreFullException.
        var gateEntered = false;
        try
        {
            await UpdateOperationGate.WaitAsync(cancellationToken);
            gateEntered = true;

            // Checked after the gate is acquired, so a call that waited behind the run that
            // scheduled the installer sees the flag and does not download again.
            if (_installerScheduled)
                return new UpdateCheckResult("A atualização já foi validada e o instalador está sendo iniciado.", IsError: true, InstallerStarted: true);

            var wixResult = await CheckForWixUpdateAsync(settings, isManual, skipInstallationPrompt, cancellationToken, progress);
            if (wixResult is not null)
            {
                _installerScheduled |= wixResult.InstallerStarted;
                return wixResult;
            }

            // Legacy compatibility for builds that still point to the old update source.
            var legacyResult = await CheckForLegacyVelopackUpdateAsync(settings, isManual, skipInstallationPrompt, cancellationToken);
            _installerScheduled |= legacyResult.InstallerStarted;
            return legacyResult;
        }
        catch (OperationCanceledException)
        {
            Log("Auto-update cancelado.");
            return new UpdateCheckResult("Verificação cancelada.", IsError: false, InstallerStarted: false);
        }
        catch (Exception ex)
        {
            Log($"Falha no auto-update: {ex}");
            return new UpdateCheckResult("Não foi possível consultar as atualizações. Verifique sua conexão.", IsError: false, InstallerStarted: false);
        }
        finally
        {
            if (gateEntered)
                UpdateOperationGate.Release();
        }
    }

    /// <summary>
    /// Rejects any manifest with an unparseable version, a URL that is not absolute HTTPS to an
    /// allowed host with a path ending in .exe, a non-positive size, or a hash that is not exactly
    /// 64 hex characters. AbsolutePath excludes the query string, so ".../setup.exe?dl=1" passes
    /// the .exe test.
    /// </summary>
    internal static WixUpdateManifest ParseWixManifest(string json)
    {
        var manifest = JsonSerializer.Deserialize<WixUpdateManifest>(json, JsonOptions)
            ?? throw new InvalidDataException("O manifesto de atualização está vazio.");

        if (!Version.TryParse(manifest.Version, out _))
            throw new InvalidDataException("A versão do manifesto de atualização é inválida.");

        if (!Uri.TryCreate(manifest.Url, UriKind.Absolute, out var installerUri)
            || installerUri.Scheme != Uri.UriSchemeHttps
            || !AllowedInstallerHosts.Contains(installerUri.Host)
            || !installerUri.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("A URL do instalador não pertence a um servidor oficial permitido.");
        }

        if (manifest.Size <= 0
            || string.IsNullOrWhiteSpace(manifest.Sha256)
            || manifest.Sha256.Length != 64
            || !manifest.Sha256.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException("A integridade do instalador não foi informada corretamente.");
        }

        // Upper-cases the hash to the form Convert.ToHexString produces; the later comparison
        // ignores case as well.
        return manifest with { Sha256 = manifest.Sha256.ToUpperInvariant() };
    }

    internal static bool IsNewerVersion(string candidate, Version current)
        => Version.TryParse(candidate, out var parsed) && parsed > current;

    /// <summary>
    /// Returns null only on 404; any other non-success status throws from EnsureSuccessStatusCode.
    /// Otherwise it compares versions, announces the update, honours AutoUpdateEnabled for
    /// non-manual runs, asks unless told not to, then downloads, verifies and schedules the
    /// installer.
    /// </summary>
    private static async Task<UpdateCheckResult?> CheckForWixUpdateAsync(
        ApplicationSettings settings,
        bool isManual,
        bool skipInstallationPrompt,
        CancellationToken cancellationToken,
        IProgress<UpdateProgress>? progress)
    {
        progress?.Report(new UpdateProgress("Consultando atualização", "Verificando a versão publicada...", 0, true));
        var manifestUrl = Environment.GetEnvironmentVariable(ManifestUrlVariable) is { Length: > 0 } configured ? configured : WixManifestUrl;
        Log($"Verificando atualização completa em {manifestUrl}.");
        using var response = await HttpClient.GetAsync(manifestUrl, cancellationToken);

        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            Log("Manifesto do instalador ainda não publicado; tentando compatibilidade legada.");
            return null;
        }

        response.EnsureSuccessStatusCode();
        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        var manifest = ParseWixManifest(json);
        // A missing assembly version becomes 0.0.0, so any published version with a component
        // above zero counts as newer.
        var current = typeof(AutoUpdateService).Assembly.GetName().Version ?? new Version(0, 0, 0);
        if (!IsNewerVersion(manifest.Version, current))
        {
            // Clears every notification whose id starts with "update-", which covers the available
            // and pending ids this class publishes.
            AppNotificationCenter.DismissByPrefix("update-");
            Log($"Nenhuma atualização disponível. Atual: {current.ToString(3)}; publicada: {manifest.Version}.");
            return new UpdateCheckResult($"Você já está usando a versão mais recente ({ProductVersion.ToDisplay(current.ToString(3))}). ", IsError: false, InstallerStarted: false);
        }

        // Published before the settings and confirmation checks, so the notice appears even when
        // installation is disabled or postponed.
        PublishAvailableNotification(manifest.Version);

        // Manual and notification-triggered runs skip this check; only the startup run respects a
        // disabled AutoUpdateEnabled.
        if (!isManual && !settings.AutoUpdateEnabled)
        {
            Log($"Atualização {manifest.Version} encontrada; instalação automática está desativada.");
            return new UpdateCheckResult($"A versão {ProductVersion.ToDisplay(manifest.Version)} está disponível.", IsError: true, InstallerStarted: false);
        }

        bool install = skipInstallationPrompt;
        if (!install)
            install = await ConfirmInstallationAsync(manifest.Version);

        if (!install)
        {
            Log($"Atualização {manifest.Version} adiada pelo usuário.");
            return new UpdateCheckResult($"A versão {ProductVersion.ToDisplay(manifest.Version)} está disponível e foi adiada.", IsError: true, InstallerStarted: false);
        }

        // Throws on an HTTP failure, a size mismatch or a hash mismatch. The exception reaches
        // CheckForUpdatesAsync, which logs it and returns the generic failure result, so
        // _installerScheduled stays false.
        var installerPath = await DownloadAndValidateWixInstallerAsync(manifest, cancellationToken, progress);
        progress?.Report(new UpdateProgress("Instalador pronto", "Fechando o CloneMaster+ para aplicar a atualização...", 100, false));
        Log($"Agendando instalador validado após encerrar o aplicativo: {installerPath}");

        // Nothing in this method ends the current process; the installer starts only once it has
        // exited.
        LaunchInstallerAfterCurrentProcessExit(installerPath);
        AppNotificationCenter.DismissByPrefix("update-");

        return new UpdateCheckResult($"Instalador completo {ProductVersion.ToDisplay(manifest.Version)} iniciado.", IsError: true, InstallerStarted: true);
    }

    private static async Task<string> DownloadAndValidateWixInstallerAsync(
        WixUpdateManifest manifest,
        CancellationToken cancellationToken,
        IProgress<UpdateProgress>? progress)
    {
        // The final name carries the version, so each version gets its own file, and a repeat
        // download of the same version replaces it.
        var updateDirectory = Path.Combine(Path.GetTempPath(), "GallaRiaPlus", "updates");
        Directory.CreateDirectory(updateDirectory);

        var installerPath = Path.Combine(updateDirectory, $"GallaRiaPlus-{manifest.Version}.exe");
        // Process id plus a fresh GUID keeps two processes or two attempts from writing the same
        // file, and the real installer name appears only after validation passes.
        var partialPath = $"{installerPath}.{Environment.ProcessId}.{Guid.NewGuid():N}.download";
        try
        {
            progress?.Report(new UpdateProgress(
                $"Baixando CloneMaster+ {ProductVersion.ToDisplay(manifest.Version)}",
                "Preparando o download seguro...",
                0,
                false));

            // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk in
            // 1 MiB chunks instead of being buffered in memory.
            using (var response = await HttpClient.GetAsync(
                       manifest.Url,
                       HttpCompletionOption.ResponseHeadersRead,
                       cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
                // FileShare.None keeps other handles off the partial file while it is written; the
                // block closes it before the size and hash checks reopen it.
                await using (var destination = new FileStream(
                                 partialPath,
                                 FileMode.Create,
                                 FileAccess.Write,
                                 FileShare.None,
                                 1024 * 1024,
                                 FileOptions.Asynchronous | FileOptions.SequentialScan))
                {
                    var buffer = new byte[1024 * 1024];
                    long downloaded = 0;
                    var lastPercent = -1;

                    while (true)
                    {
                        var read = await source.ReadAsync(buffer, cancellationToken);
                        if (read == 0) break;

                        await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                        downloaded += read;

                        // Size is above zero, as ParseWixManifest requires, so the division cannot
                        // be by zero. Example: 10,485,760 bytes downloaded of 52,428,800 gives
                        // 1,048,576,000 / 52,428,800 = 20%. If the body runs past Size, the clamp
                        // holds the value at 100.
                        var percent = (int)Math.Clamp(downloaded * 100 / manifest.Size, 0, 100);
                        // Reports only when the integer percentage changes, so there are at most
                        // 101 reports however many chunks arrive.
                        if (percent != lastPercent)
                        {
                            lastPercent = percent;
                            progress?.Report(new UpdateProgress(
                                $"Baixando CloneMaster+ {ProductVersion.ToDisplay(manifest.Version)}",
                                $"{percent}% · {FormatMegabytes(downloaded)} de {FormatMegabytes(manifest.Size)}",
                                percent,
                                false));
                        }
                    }
                }
            }

            var downloadedFile = new FileInfo(partialPath);
            // Catches a truncated or oversized body before hashing; an oversized one shows 100%
            // during the download and fails here.
            if (downloadedFile.Length != manifest.Size)
                throw new InvalidDataException(
                    $"O instalador baixado tem {downloadedFile.Length} bytes, mas eram esperados {manifest.Size} bytes.");

            progress?.Report(new UpdateProgress(
                "Verificando instalador",
                "Conferindo tamanho e assinatura SHA-256...",
                100,
                true));

            await using (var validationStream = File.OpenRead(partialPath))
            {
                var hashBytes = await SHA256.HashDataAsync(validationStream, cancellationToken);
                var actualHash = Convert.ToHexString(hashBytes);
                if (!actualHash.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("O SHA-256 do instalador não confere.");
            }

            // Only a file that passed both checks reaches the final name.
            File.Move(partialPath, installerPath, overwrite: true);
            return installerPath;
        }
        finally
        {
            // After a successful Move the partial path no longer exists, so this deletes only the
            // leftovers of a failed or cancelled download.
            if (File.Exists(partialPath))
                File.Delete(partialPath);
        }
    }

    /// <summary>
    /// Starts a hidden PowerShell process that polls every 200 ms until this process id is gone and
    /// then starts the installer, so the installer runs only after the app has exited.
    /// </summary>
    private static void LaunchInstallerAfterCurrentProcessExit(string installerPath)
    {
        // Doubling single quotes is the escape inside a PowerShell single-quoted string, so a path
        // segment a'b becomes a''b.
        var escapedPath = installerPath.Replace("'", "''", StringComparison.Ordinal);
        var currentProcessId = Environment.ProcessId;
        // With the $$ raw string, single braces stay literal for the PowerShell blocks and double
        // braces mark the C# interpolation holes.
        var script = $$"""
$ErrorActionPreference = 'Stop'
while (Get-Process -Id {{currentProcessId}} -ErrorAction SilentlyContinue) {
  Start-Sleep -Milliseconds 200
}
Start-Process -FilePath '{{escapedPath}}'
""";
        // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces, and it
        // avoids quoting the script on the command line.
        var encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));
        var startInfo = new System.Diagnostics.ProcessStartInfo
        {
            FileName = WindowsProcessPaths.PowerShell,
            Arguments = $"-NoProfile -NonInteractive -WindowStyle Hidden -EncodedCommand {encoded}",
            UseShellExecute = false,
            CreateNoWindow = true
        };

        // A null return means no process was started; the exception ends the run as a failure,
        // with _installerScheduled left false.
        if (System.Diagnostics.Process.Start(startInfo) is null)
            throw new InvalidOperationException("O Windows não iniciou o assistente de atualização.");
    }

    // App.Log lives on the WPF Application; the update check appends to the same startup.log without it,
    // so that it also runs where WPF does not.
    private static void Log(string message)
    {
        // Every failure is swallowed so that logging can never turn an update result into an
        // exception.
        try
        {
            var directory = Path.Combine(AppContext.BaseDirectory, "LorvimexData");
            Directory.CreateDirectory(directory);
            File.AppendAllText(Path.Combine(directory, "startup.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Divides by 1024 twice and keeps one decimal: 52,428,800 bytes prints as 50.0 MB, with the
    /// decimal separator taken from the current culture.
    /// </summary>
    private static string FormatMegabytes(long bytes)
        => $"{bytes / 1024d / 1024d:0.0} MB";

    /// <summary>
    /// A non-Velopack installation gets a message that the server is unavailable. An update already
    /// downloaded and waiting for a restart is applied without a prompt, unless this is the startup
    /// run with automatic updates off. Otherwise the method checks, announces, confirms, downloads
    /// and applies, like the manifest path.
    /// </summary>
    private static async Task<UpdateCheckResult> CheckForLegacyVelopackUpdateAsync(
        ApplicationSettings settings,
        bool isManual,
        bool skipInstallationPrompt,
        CancellationToken cancellationToken)
    {
        var manager = new UpdateManager(UpdateSourceUrl);

        if (!manager.IsInstalled)
        {
            Log("Compatibilidade legada não se aplica a esta instalação.");
            return new UpdateCheckResult("O servidor de atualizações ainda não está disponível.", IsError: false, InstallerStarted: false);
        }

        if (manager.UpdatePendingRestart is not null)
        {
            if (!isManual && !settings.AutoUpdateEnabled)
            {
                // The "update-pending:" prefix keeps this notification within the "update-" family
                // that DismissByPrefix clears.
                AppNotificationCenter.Publish(new AppNotificationMessage(
                    $"update-pending:{manager.UpdatePendingRestart.Version}",
                    "Atualização pronta para instalar",
                    $"A versão {manager.UpdatePendingRestart.Version} será aplicada quando você ativar as atualizações automáticas.",
                    "info"));
                return new UpdateCheckResult($"A versão {manager.UpdatePendingRestart.Version} está pronta.", IsError: true, InstallerStarted: false);
            }

            manager.ApplyUpdatesAndRestart(manager.UpdatePendingRestart);
            return new UpdateCheckResult("Atualização Velopack iniciada.", IsError: true, InstallerStarted: true);
        }

        var update = await manager.CheckForUpdatesAsync();
        if (update is null)
            return new UpdateCheckResult("Você já está usando a versão mais recente.", IsError: false, InstallerStarted: false);

        var version = update.TargetFullRelease.Version.ToString();
        PublishAvailableNotification(version);

        if (!isManual && !settings.AutoUpdateEnabled)
        {
            Log($"Atualização {version} encontrada; instalação automática está desativada.");
            return new UpdateCheckResult($"A versão {version} está disponível.", IsError: true, InstallerStarted: false);
        }

        bool install = skipInstallationPrompt ? true : await ConfirmInstallationAsync(version);
        if (!install)
        {
            Log($"Atualização {version} adiada pelo usuário.");
            return new UpdateCheckResult($"A versão {version} está disponível e foi adiada.", IsError: true, InstallerStarted: false);
        }

        // Velopack's percentages go only to the log, not to any IProgress reporter.
        await manager.DownloadUpdatesAsync(update, p => Log($"Download da atualização: {p}%"), cancellationToken);
        manager.ApplyUpdatesAndRestart(update.TargetFullRelease);
        return new UpdateCheckResult($"Atualização {version} iniciada.", IsError: true, InstallerStarted: true);
    }

    /// <summary>
    /// The dialog is created and shown on the WPF dispatcher thread. A null or false from
    /// ShowDialog counts as declining.
    /// </summary>
    private static async Task<bool> ConfirmInstallationAsync(string version)
        => await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            var window = new UpdatePromptWindow(ProductVersion.ToDisplay(version));
            return window.ShowDialog() == true;
        });

    private static void PublishAvailableNotification(string version)
    {
        // The notification id embeds the version, so each published version gets its own
        // "update-available:" id.
        AppNotificationCenter.Publish(new AppNotificationMessage(
            $"update-available:{version}",
            "Atualização disponível",
            $"A versão {ProductVersion.ToDisplay(version)} do Lorvimex CloneMaster+ está disponível para baixar e instalar.",
            "info"));
    }
}
