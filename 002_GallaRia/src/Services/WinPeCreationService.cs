using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using GallaRia.Models;
using Microsoft.Win32;

namespace GallaRia.Services;

/// <summary>A folder of drivers injected into boot.wim (every .inf below it, recursively).</summary>
public sealed record WinPeDriverBundle(string DirectoryPath, int InfCount, long TotalBytes);

/// <summary>
/// Builds the CloneMaster+ boot media with the Windows ADK: copype, DISM (language, optional components, drivers,
/// the program in X:\GallaRia, startnet.cmd), then a USB disk (BRUDWINPE boot + BRUDBACKUPS data, Legacy and UEFI),
/// an ISO or the PXE root. Each media runs as one generated script; its lines LORVIMEX_PROGRESS:n:text report progress.
/// </summary>
public sealed class WinPeCreationService(AppPaths? paths = null)
{
    internal const string AdkDownloadUrl = "https://go.microsoft.com/fwlink/?linkid=2289980";
    internal const string WinPeAddonDownloadUrl = "https://go.microsoft.com/fwlink/?linkid=2289981";
    internal const long MaximumTouchpadDriverBundleBytes = 1024L * 1024;
    private const string ProgressPrefix = "LORVIMEX_PROGRESS:";

    private readonly AppPaths _paths = paths ?? new AppPaths();

    internal sealed record AdkTools(string CopyPe, string MakeWinPeMedia, string BootSect, string DandISetEnv, string WinPeOcs, string BaseWim);

    public static bool IsRunningInWindowsPe()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\MiniNT");
            return key is not null;
        }
        catch
        {
            return false;
        }
    }

    // ---- Windows ADK and its WinPE add-on ----

    internal static string AdkRoot()
    {
        string? kitsRoot = null;
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Windows Kits\Installed Roots");
                kitsRoot = key?.GetValue("KitsRoot10") as string;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        }
        kitsRoot ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Windows Kits", "10");
        return Path.Combine(kitsRoot, "Assessment and Deployment Kit");
    }

    internal static AdkTools LocateAdkTools()
    {
        var adk = AdkRoot();
        var winPe = Path.Combine(adk, "Windows Preinstallation Environment");
        return new AdkTools(
            Path.Combine(winPe, "copype.cmd"),
            Path.Combine(winPe, "MakeWinPEMedia.cmd"),
            Path.Combine(adk, "Deployment Tools", "amd64", "BCDBoot", "bootsect.exe"),
            Path.Combine(adk, "Deployment Tools", "DandISetEnv.bat"),
            Path.Combine(winPe, "amd64", "WinPE_OCs"),
            Path.Combine(winPe, "amd64", "en-us", "winpe.wim"));
    }

    private static bool HasDeploymentTools(AdkTools tools) => File.Exists(tools.DandISetEnv) && File.Exists(tools.BootSect);

    private static bool HasWinPeAddon(AdkTools tools) =>
        File.Exists(tools.CopyPe) && File.Exists(tools.MakeWinPeMedia) && Directory.Exists(tools.WinPeOcs);

    public static bool AreAdkToolsAvailable()
    {
        if (!OperatingSystem.IsWindows()) return false;
        var tools = LocateAdkTools();
        return HasDeploymentTools(tools) && HasWinPeAddon(tools);
    }

    /// <summary>Installs what is missing of the ADK (Deployment Tools) and of its WinPE add-on from Microsoft's official downloads, signature checked.</summary>
    public static async Task<ToolOperationResult> EnsureAdkToolsAvailableAsync(IProgress<string>? progress, CancellationToken cancellationToken)
    {
        if (AreAdkToolsAvailable()) return new ToolOperationResult(true, "Windows ADK e complemento Windows PE disponíveis.");
        if (!OperatingSystem.IsWindows())
            return Failure(SupportErrorCodes.WinPeCreateRequirements, "O Windows ADK só pode ser instalado no Windows.");
        if (!IsCurrentProcessElevated())
            return Failure(SupportErrorCodes.WinPeCreateRequirements, "Abra o CloneMaster+ como administrador para instalar o Windows ADK.");

        var folder = Directory.CreateTempSubdirectory("LorvimexAdk-").FullName;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            var tools = LocateAdkTools();
            (string Url, string File, string Feature, string Name, bool Present)[] parts =
            [
                (AdkDownloadUrl, "adksetup.exe", "OptionId.DeploymentTools", "Windows ADK", HasDeploymentTools(tools)),
                (WinPeAddonDownloadUrl, "adkwinpesetup.exe", "OptionId.WindowsPreinstallationEnvironment", "complemento Windows PE", HasWinPeAddon(tools))
            ];
            foreach (var part in parts.Where(part => !part.Present))
            {
                progress?.Report($"Baixando o {part.Name} do site oficial da Microsoft...");
                var installer = Path.Combine(folder, part.File);
                await using (var download = await http.GetStreamAsync(part.Url, cancellationToken))
                await using (var output = File.Create(installer))
                    await download.CopyToAsync(output, cancellationToken);

                var signature = $"$s=Get-AuthenticodeSignature -LiteralPath '{installer.Replace("'", "''")}'; " +
                                "if ($s.Status -eq 'Valid' -and $s.SignerCertificate.Subject -like '*O=Microsoft Corporation*') { exit 0 } else { exit 1 }";
                if (await RunHiddenAsync(WindowsProcessPaths.PowerShell,
                        ["-NoProfile", "-NonInteractive", "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes(signature))],
                        cancellationToken) != 0)
                    return Failure(SupportErrorCodes.WinPeCreateRequirements, $"O instalador do {part.Name} não tem assinatura válida da Microsoft e não foi executado.");

                progress?.Report($"Instalando o {part.Name}. Isso pode levar alguns minutos...");
                var exitCode = await RunHiddenAsync(installer, ["/quiet", "/norestart", "/ceip", "off", "/features", part.Feature], cancellationToken);
                if (exitCode is not (0 or 3010))
                    return Failure(SupportErrorCodes.WinPeCreateRequirements, $"O instalador do {part.Name} terminou com o código {exitCode}.");
            }
        }
        catch (HttpRequestException ex)
        {
            return Failure(SupportErrorCodes.WinPeCreateRequirements, "Não foi possível baixar o Windows ADK: " + ex.Message);
        }
        finally
        {
            try { Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        return AreAdkToolsAvailable()
            ? new ToolOperationResult(true, "Windows ADK e complemento Windows PE instalados.")
            : Failure(SupportErrorCodes.WinPeCreateRequirements, "O Windows ADK ou o complemento Windows PE não foi encontrado após a instalação.");
    }

    private static async Task<int> RunHiddenAsync(string fileName, IEnumerable<string> arguments, CancellationToken cancellationToken)
    {
        var start = new ProcessStartInfo(fileName) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new InvalidOperationException($"O Windows não iniciou {Path.GetFileName(fileName)}.");
        await process.WaitForExitAsync(cancellationToken);
        return process.ExitCode;
    }

    internal static bool IsCurrentProcessElevated()
    {
        if (!OperatingSystem.IsWindows()) return false;
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    private static ToolOperationResult Failure(string code, string message, int? exitCode = null) =>
        new(false, SupportErrorCodes.Format(code, message), exitCode);

    // ---- The three media ----

    public async Task<ToolOperationResult> CreateAsync(
        DiskInfo disk, IProgress<string>? progress, IProgress<int>? percentProgress, CancellationToken cancellationToken,
        string? theme = null, WinPeManifest? manifest = null, string? language = null, string? accountToken = null)
    {
        if (disk.IsProtectedSystemDisk || IsProtectedBySettings(disk))
            return Failure(SupportErrorCodes.WinPeCreateValidation, "Bloqueado: este disco é protegido e não pode receber o WinPE.");
        if (!int.TryParse(disk.Number, out var diskNumber) || diskNumber < 0)
            return Failure(SupportErrorCodes.WinPeCreateValidation, "Número do disco inválido.");

        var manifestResult = manifest is null
            ? new WinPeManifestService(_paths).CreateManifestForCurrentInstall(disk, theme, language)
            : WinPeManifestCreateResult.Created(manifest);
        var licenseFailure = CheckLicense(manifestResult, accountToken);
        if (licenseFailure is not null) return licenseFailure;

        return await RunMediaAsync(manifestResult.Manifest!, progress, percentProgress, cancellationToken,
            (tools, workspace, drivers, manifestPath) => BuildCreateScript(diskNumber, AppContext.BaseDirectory, workspace,
                tools.CopyPe, tools.MakeWinPeMedia, tools.BootSect, tools.DandISetEnv, tools.WinPeOcs, drivers, manifestPath,
                manifestResult.Manifest!.AppLanguage),
            $"Mídia WinPE criada no Disco {diskNumber} para UEFI e Legacy.");
    }

    public async Task<ToolOperationResult> UpdatePreservingImagesAsync(
        DiskInfo disk, WinPeManifest manifest, IProgress<string>? progress, IProgress<int>? percentProgress,
        CancellationToken cancellationToken, string? accountToken = null)
    {
        if (disk.IsProtectedSystemDisk || IsProtectedBySettings(disk))
            return Failure(SupportErrorCodes.WinPeUpdateValidation, "Bloqueado: este disco é protegido e não pode ser atualizado.");
        if (!int.TryParse(disk.Number, out var diskNumber) || diskNumber < 0)
            return Failure(SupportErrorCodes.WinPeUpdateValidation, "Número do disco inválido.");
        var licenseFailure = CheckLicense(WinPeManifestCreateResult.Created(manifest), accountToken);
        if (licenseFailure is not null) return licenseFailure;

        return await RunMediaAsync(manifest, progress, percentProgress, cancellationToken,
            (tools, workspace, drivers, manifestPath) => BuildUpdateScript(diskNumber, AppContext.BaseDirectory, workspace,
                tools.CopyPe, tools.MakeWinPeMedia, tools.BootSect, tools.DandISetEnv, tools.WinPeOcs, drivers, manifestPath,
                manifest.AppLanguage),
            "WinPE atualizado; imagens e UIDs preservados.");
    }

    public async Task<ToolOperationResult> CreateIsoAsync(
        string isoPath, WinPeManifest manifest, IProgress<string>? progress, IProgress<int>? percentProgress,
        CancellationToken cancellationToken, string? accountToken = null)
    {
        if (!Path.IsPathFullyQualified(isoPath) || !Path.GetExtension(isoPath).Equals(".iso", StringComparison.OrdinalIgnoreCase))
            return Failure(SupportErrorCodes.WinPeCreateValidation, "Escolha onde salvar o arquivo .iso.");
        var licenseFailure = CheckLicense(WinPeManifestCreateResult.Created(manifest), accountToken);
        if (licenseFailure is not null) return licenseFailure;

        return await RunMediaAsync(manifest, progress, percentProgress, cancellationToken,
            (tools, workspace, drivers, manifestPath) => BuildIsoScript(AppContext.BaseDirectory, workspace,
                tools.CopyPe, tools.MakeWinPeMedia, tools.BootSect, tools.DandISetEnv, tools.WinPeOcs, drivers, manifestPath,
                isoPath, manifest.IsoVolumeLabel, manifest.AppLanguage),
            $"ISO WinPE criada em {isoPath}.");
    }

    /// <summary>The WinPE of the PXE server: boot.wim, BCD, boot.sdi and the UEFI loader laid out in <paramref name="outputDirectory"/>.</summary>
    internal async Task<ToolOperationResult> CreatePxeMediaAsync(
        string outputDirectory, WinPeManifest manifest, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        var licenseFailure = CheckLicense(WinPeManifestCreateResult.Created(manifest), null);
        if (licenseFailure is not null) return licenseFailure;
        var parent = Path.GetDirectoryName(Path.GetFullPath(outputDirectory))!;
        var workspace = Path.Combine(parent, "Work");
        var cache = Path.Combine(parent, "BootCache");
        string? baseWim = null;
        var result = await RunMediaAsync(manifest, progress, null, cancellationToken,
            (tools, _, drivers, manifestPath) =>
            {
                baseWim = tools.BaseWim;
                var script = BuildPxeMediaScript(AppContext.BaseDirectory, workspace, outputDirectory, tools.CopyPe,
                    tools.MakeWinPeMedia, tools.BootSect, tools.DandISetEnv, tools.WinPeOcs, drivers, manifestPath, manifest.AppLanguage);
                return ApplyPreparedBaseCache(script, tools.BaseWim,
                    File.Exists(Path.Combine(cache, "EFI", "Boot", "bootx64.efi")) ? cache : null);
            },
            "Imagem WinPE pronta para publicação PXE.", workspace);
        if (!result.Success) return result;
        FinalizePxeMediaRoot(workspace, outputDirectory);
        SavePxeBootMediaTemplate(outputDirectory, cache);
        TryDelete(workspace);
        return result;
    }

    private static ToolOperationResult? CheckLicense(WinPeManifestCreateResult manifestResult, string? accountToken)
    {
        if (!manifestResult.Success || manifestResult.Manifest is null)
            return new ToolOperationResult(false, manifestResult.Message);
        if (manifestResult.Manifest!.OwnerLifetime && string.IsNullOrWhiteSpace(accountToken))
            return Failure(SupportErrorCodes.WinPeCreateLicense, "A mídia vitalícia só pode ser gravada pela conta proprietária autenticada.");
        if (!WinPeManifestService.IsLicenseFresh(manifestResult.Manifest))
            return Failure(SupportErrorCodes.WinPeCreateLicense, "A autorização desta mídia expirou. Valide a licença e tente novamente.");
        return null;
    }

    private bool IsProtectedBySettings(DiskInfo disk) =>
        new ApplicationSettingsStore(_paths).Load().ProtectedDiskIdentities
            .Any(identity => string.Equals(identity, BackupAutomationPlan.IdentityFor(disk), StringComparison.OrdinalIgnoreCase));

    private async Task<ToolOperationResult> RunMediaAsync(
        WinPeManifest manifest, IProgress<string>? progress, IProgress<int>? percentProgress, CancellationToken cancellationToken,
        Func<AdkTools, string, string, string, string> buildScript, string successMessage, string? workspace = null)
    {
        if (!OperatingSystem.IsWindows())
            return Failure(SupportErrorCodes.WinPeCreateRequirements, "A mídia WinPE só pode ser criada no Windows.");
        if (!IsCurrentProcessElevated())
            return Failure(SupportErrorCodes.WinPeCreateRequirements, "Abra o CloneMaster+ como administrador para criar a mídia WinPE.");
        if (!AreAdkToolsAvailable())
            return Failure(SupportErrorCodes.WinPeCreateRequirements, "Instale o Windows ADK e o complemento Windows PE antes de criar a mídia.");

        var session = Directory.CreateTempSubdirectory("LorvimexWinPE-").FullName;
        workspace ??= Path.Combine(session, "workspace");
        try
        {
            var manifestPath = Path.Combine(session, WinPeManifestService.ManifestFileName);
            WinPeManifestService.SaveManifest(manifestPath, manifest);
            var drivers = StageWinPeDriverBundles(Path.Combine(session, "drivers"),
                LocateTouchpadDriverBundle(AppContext.BaseDirectory), LocateIntelStorageDriverBundles());
            var script = buildScript(LocateAdkTools(), workspace, drivers.DirectoryPath, manifestPath);
            return await RunScriptAsync(script, workspace, progress, percentProgress, cancellationToken, successMessage);
        }
        finally
        {
            TryDelete(session);
        }
    }

    private async Task<ToolOperationResult> RunScriptAsync(
        string script, string workspace, IProgress<string>? progress, IProgress<int>? percentProgress,
        CancellationToken cancellationToken, string successMessage)
    {
        Directory.CreateDirectory(_paths.WinPeLogDirectory);
        var scriptPath = Path.Combine(_paths.WinPeLogDirectory, $"winpe-{DateTime.Now:yyyyMMdd-HHmmss}.cmd");
        var logPath = Path.ChangeExtension(scriptPath, ".log");
        File.WriteAllText(scriptPath, script, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

        using var process = Process.Start(WinPeDetachedTaskRunner.CreateStartInfo(WindowsProcessPaths.Cmd, ["/d", "/c", scriptPath]))
            ?? throw new InvalidOperationException("O Windows não iniciou o roteiro do WinPE.");
        await using var log = new StreamWriter(logPath, false, new UTF8Encoding(false));
        var errors = process.StandardError.ReadToEndAsync(CancellationToken.None);
        string? lastMessage = null;
        try
        {
            while (await process.StandardOutput.ReadLineAsync(cancellationToken) is { } line)
            {
                await log.WriteLineAsync(line);
                if (TryParseProgress(line, out var percent, out var message))
                {
                    percentProgress?.Report(percent);
                    progress?.Report(message);
                    lastMessage = message;
                }
                else if (!string.IsNullOrWhiteSpace(line))
                {
                    lastMessage = line.Trim();
                }
            }
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            // A cancelled run must not leave boot.wim mounted.
            await RunHiddenAsync(WindowsProcessPaths.Dism, ["/Unmount-Image", $"/MountDir:{Path.Combine(workspace, "mount")}", "/Discard"], CancellationToken.None);
            return Failure(SupportErrorCodes.WinPeCreateExecution, "Operação cancelada. A mídia não foi concluída.");
        }
        await log.WriteLineAsync(await errors);

        return process.ExitCode == 0
            ? new ToolOperationResult(true, successMessage)
            : new ToolOperationResult(false, SupportErrorCodes.Format(SupportErrorCodes.WinPeProcessCode(process.ExitCode),
                $"{lastMessage ?? "A criação do WinPE falhou."} Processo finalizado com código {process.ExitCode}. Registro: {logPath}"),
                process.ExitCode);
    }

    internal static bool TryParseProgress(string line, out int percent, out string message)
    {
        percent = 0;
        message = "";
        var match = Regex.Match(line, @"^LORVIMEX_PROGRESS:(\d{1,3}):(.*)$");
        if (!match.Success) return false;
        percent = Math.Clamp(int.Parse(match.Groups[1].Value), 0, 100);
        message = match.Groups[2].Value.Trim();
        return true;
    }

    private static void TryDelete(string directory)
    {
        try { if (Directory.Exists(directory)) Directory.Delete(directory, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    // ---- Drivers: the compact GPIO/I2C bundle shipped with the program and Intel RAID/VMD from this machine ----

    public static WinPeDriverBundle? LocateTouchpadDriverBundle(string? applicationDirectory)
    {
        var bundle = MeasureBundle(Path.Combine(applicationDirectory ?? AppContext.BaseDirectory, "assets", "winpe-drivers"));
        return bundle is { InfCount: > 0, TotalBytes: <= MaximumTouchpadDriverBundleBytes } ? bundle : null;
    }

    public static IReadOnlyList<WinPeDriverBundle> LocateIntelStorageDriverBundles(string? driverStore = null)
    {
        driverStore ??= Path.Combine(Environment.SystemDirectory, "DriverStore", "FileRepository");
        if (!Directory.Exists(driverStore)) return [];
        List<WinPeDriverBundle> bundles = [];
        foreach (var package in Directory.EnumerateDirectories(driverStore))
        {
            try
            {
                var isIntelStorage = Directory.EnumerateFiles(package, "*.inf").Any(inf =>
                {
                    var text = File.ReadAllText(inf);
                    return Regex.IsMatch(text, @"^\s*Class\s*=\s*SCSIAdapter\b", RegexOptions.IgnoreCase | RegexOptions.Multiline)
                        && text.Contains("VEN_8086", StringComparison.OrdinalIgnoreCase);
                });
                if (isIntelStorage && MeasureBundle(package) is { } bundle) bundles.Add(bundle);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return bundles;
    }

    public static WinPeDriverBundle StageWinPeDriverBundles(
        string stagingDirectory, WinPeDriverBundle? touchpadBundle, IReadOnlyList<WinPeDriverBundle> storageBundles)
    {
        TryDelete(stagingDirectory);
        Directory.CreateDirectory(stagingDirectory);
        var index = 0;
        foreach (var bundle in touchpadBundle is null ? storageBundles : storageBundles.Prepend(touchpadBundle))
            CopyDirectory(bundle.DirectoryPath, Path.Combine(stagingDirectory,
                $"{index++:00}-{Path.GetFileName(Path.TrimEndingDirectorySeparator(bundle.DirectoryPath))}"));
        return MeasureBundle(stagingDirectory)!;
    }

    private static WinPeDriverBundle? MeasureBundle(string directory)
    {
        if (!Directory.Exists(directory)) return null;
        var files = Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories).Select(path => new FileInfo(path)).ToArray();
        return new WinPeDriverBundle(directory,
            files.Count(file => file.Extension.Equals(".inf", StringComparison.OrdinalIgnoreCase)),
            files.Sum(file => file.Length));
    }

    private static void CopyDirectory(string source, string destination)
    {
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(destination, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
    }

    // ---- PXE media ----

    private static readonly string[] PxeMediaFiles =
    [
        Path.Combine("EFI", "Boot", "bootx64.efi"),
        Path.Combine("sources", "boot.wim"),
        Path.Combine("Boot", "BCD"),
        Path.Combine("Boot", "boot.sdi")
    ];

    /// <summary>Moves the committed media of <paramref name="workspace"/> to the PXE root once it holds every file a network boot needs.</summary>
    public static void FinalizePxeMediaRoot(string workspace, string pxeMediaRoot)
    {
        var media = Path.Combine(workspace, "media");
        var missing = PxeMediaFiles.FirstOrDefault(file => !File.Exists(Path.Combine(media, file)));
        if (missing is not null)
            throw new IOException($"A mídia PXE está incompleta: {missing} não foi gerado.");
        if (Directory.Exists(pxeMediaRoot)) Directory.Delete(pxeMediaRoot, true);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(pxeMediaRoot))!);
        Directory.Move(media, pxeMediaRoot);
    }

    /// <summary>Keeps the static boot files (BCD, boot.sdi, the UEFI loader) for the next publication; boot.wim and the manifest belong to each session.</summary>
    public static void SavePxeBootMediaTemplate(string pxeMediaRoot, string cacheDirectory)
    {
        TryDelete(cacheDirectory);
        foreach (var file in PxeMediaFiles.Where(file => !file.EndsWith("boot.wim", StringComparison.OrdinalIgnoreCase)))
        {
            var target = Path.Combine(cacheDirectory, file);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(Path.Combine(pxeMediaRoot, file), target, true);
        }
    }

    /// <summary>Copies a cached PXE component only when its SHA-256 is the expected one; an absent or altered cache leaves the destination untouched.</summary>
    public static async Task<bool> TryCopyVerifiedPxeComponentAsync(string cachedPath, string destinationPath, string expectedSha256, CancellationToken cancellationToken)
    {
        if (!File.Exists(cachedPath)) return false;
        byte[] content = await File.ReadAllBytesAsync(cachedPath, cancellationToken);
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(content)), expectedSha256, StringComparison.OrdinalIgnoreCase))
            return false;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationPath))!);
        var temporary = destinationPath + ".tmp";
        await File.WriteAllBytesAsync(temporary, content, cancellationToken);
        File.Move(temporary, destinationPath, true);
        return true;
    }

    /// <summary>Starts the PXE media from the ADK base image and the cached static boot files, checked first; copype stays the fallback.</summary>
    public static string ApplyPreparedBaseCache(string script, string baseWim, string? cacheDirectory)
    {
        const string copyPe = "call \"%COPYPE%\" amd64 \"%WORKSPACE%\"";
        var index = script.IndexOf(copyPe, StringComparison.Ordinal);
        if (cacheDirectory is null || index < 0) return script;
        var prepared = $"""
            dism /Get-WimInfo /WimFile:"{baseWim}" /Index:1 >nul 2>&1
            if errorlevel 1 goto :LorvimexPxeCopyPe
            if not exist "{cacheDirectory}\EFI\Boot\bootx64.efi" goto :LorvimexPxeCopyPe
            robocopy "{cacheDirectory}" "%WORKSPACE%\media" /E /R:1 /W:1 /NFL /NDL /NJH /NJS >nul
            if errorlevel 8 goto :LorvimexPxeCopyPe
            mkdir "%WORKSPACE%\media\sources" "%MOUNT%" 2>nul
            copy /Y "{baseWim}" "%WORKSPACE%\media\sources\boot.wim" >nul
            if errorlevel 1 goto :LorvimexPxeCopyPe
            attrib -r "%WORKSPACE%\media\sources\boot.wim"
            goto :LorvimexPxeBaseReady
            :LorvimexPxeCopyPe
            if exist "%WORKSPACE%" rmdir /s /q "%WORKSPACE%"

            """;
        var lineEnd = script.IndexOf('\n', index);
        return (script[..index] + prepared + script[index..(lineEnd + 1)] + ":LorvimexPxeBaseReady\n" + script[(lineEnd + 1)..])
            .ReplaceLineEndings("\r\n");
    }

    // ---- The generated scripts ----

    public static string BuildCreateScript(
        int diskNumber, string appDirectory, string workspace, string copyPe, string makeWinPeMedia, string bootSect,
        string dandISetEnv, string winPeOcs, string driversDirectory, string manifestPath, string language)
    {
        var script = BeginScript(appDirectory, workspace, copyPe, makeWinPeMedia, bootSect, dandISetEnv, winPeOcs,
            driversDirectory, manifestPath, language, WinPeManifestService.SingleImageFeatureProfile);
        script.Append($"""
            set "DISKNUMBER={diskNumber}"
            echo LORVIMEX_PROGRESS:72:Conferindo e particionando o Disco %DISKNUMBER%
            call :LorvimexPowerShell partition
            if errorlevel 1 exit /b
            set /p BOOT=<"%WORKSPACE%\boot-letter.txt"
            echo LORVIMEX_PROGRESS:80:Copiando o WinPE para a partição BRUDWINPE
            robocopy "%WORKSPACE%\media" "%BOOT%\." /E /R:1 /W:1 /NFL /NDL /NJH /NJS >nul
            if errorlevel 8 exit /b 33
            echo LORVIMEX_PROGRESS:90:Gravando a inicialização Legacy e UEFI
            "%BOOTSECT%" /nt60 %BOOT% /force /mbr >nul
            if errorlevel 1 exit /b 34
            mkdir "%BOOT%\LorvimexData" 2>nul
            copy /Y "%MANIFEST%" "%BOOT%\LorvimexData\winpe-manifest.json" >nul
            if errorlevel 1 exit /b 35
            attrib +h +s "%BOOT%\LorvimexData"
            if not exist "%BOOT%\bootmgr" exit /b 36
            if not exist "%BOOT%\EFI\Boot\bootx64.efi" exit /b 36
            if not exist "%BOOT%\sources\boot.wim" exit /b 36
            echo LORVIMEX_PROGRESS:97:Finalizando a mídia sem alterar os arquivos de boot
            call :LorvimexPowerShell cleanup
            echo LORVIMEX_PROGRESS:100:Mídia WinPE criada para UEFI e Legacy

            """);
        return EndScript(script, PartitionSection, CleanupSection);
    }

    public static string BuildUpdateScript(
        int diskNumber, string appDirectory, string workspace, string copyPe, string makeWinPeMedia, string bootSect,
        string dandISetEnv, string winPeOcs, string driversDirectory, string manifestPath, string language)
    {
        var script = BeginScript(appDirectory, workspace, copyPe, makeWinPeMedia, bootSect, dandISetEnv, winPeOcs,
            driversDirectory, manifestPath, language, WinPeManifestService.SingleImageFeatureProfile);
        script.Append($"""
            set "DISKNUMBER={diskNumber}"
            echo LORVIMEX_PROGRESS:72:Conferindo a mídia e listando as imagens
            call :LorvimexPowerShell locate
            if errorlevel 1 exit /b
            set /p BOOT=<"%WORKSPACE%\boot-letter.txt"
            echo LORVIMEX_PROGRESS:80:Atualizando somente a partição BRUDWINPE
            robocopy "%WORKSPACE%\media" "%BOOT%\." /E /R:1 /W:1 /NFL /NDL /NJH /NJS >nul
            if errorlevel 8 exit /b 33
            "%BOOTSECT%" /nt60 %BOOT% /force /mbr >nul
            if errorlevel 1 exit /b 34
            copy /Y "%MANIFEST%" "%BOOT%\LorvimexData\winpe-manifest.json" >nul
            if errorlevel 1 exit /b 35
            echo LORVIMEX_PROGRESS:95:Conferindo as imagens da partição BRUDBACKUPS
            call :LorvimexPowerShell verify
            if errorlevel 1 exit /b
            call :LorvimexPowerShell cleanup
            echo LORVIMEX_PROGRESS:100:WinPE atualizado; imagens e UIDs preservados

            """);
        return EndScript(script, LocateSection, VerifySection, CleanupSection);
    }

    public static string BuildIsoScript(
        string appDirectory, string workspace, string copyPe, string makeWinPeMedia, string bootSect, string dandISetEnv,
        string winPeOcs, string driversDirectory, string manifestPath, string isoPath, string volumeLabel, string language)
    {
        var label = Regex.Replace(volumeLabel, "[^A-Za-z0-9_]", "");
        var script = BeginScript(appDirectory, workspace, copyPe, makeWinPeMedia, bootSect, dandISetEnv, winPeOcs,
            driversDirectory, manifestPath, language, WinPeManifestService.SingleImageFeatureProfile);
        script.Append($"""
            mkdir "%WORKSPACE%\media\LorvimexData" 2>nul
            copy /Y "%MANIFEST%" "%WORKSPACE%\media\LorvimexData\winpe-manifest.json" >nul
            if errorlevel 1 exit /b 35
            echo LORVIMEX_PROGRESS:85:Gerando a ISO com inicialização BIOS e UEFI
            set "ISO={isoPath}"
            if exist "%ISO%" del /f /q "%ISO%"
            oscdimg -m -o -u2 -udfver102 -l{label} -bootdata:2#p0,e,b"%WORKSPACE%\fwfiles\etfsboot.com"#pEF,e,b"%WORKSPACE%\fwfiles\efisys.bin" "%WORKSPACE%\media" "%ISO%"
            if errorlevel 1 exit /b 37
            call :LorvimexPowerShell cleanup
            echo LORVIMEX_PROGRESS:100:ISO WinPE criada

            """);
        return EndScript(script, CleanupSection);
    }

    public static string BuildPxeMediaScript(
        string appDirectory, string workspace, string outputDirectory, string copyPe, string makeWinPeMedia, string bootSect,
        string dandISetEnv, string winPeOcs, string driversDirectory, string manifestPath, string language)
    {
        var script = BeginScript(appDirectory, workspace, copyPe, makeWinPeMedia, bootSect, dandISetEnv, winPeOcs,
            driversDirectory, manifestPath, language, WinPeManifestService.PxeFeatureProfile);
        // The media is moved to the PXE root by FinalizePxeMediaRoot: this script touches no disk.
        script.Append($"""
            echo LORVIMEX_PROGRESS:90:Conferindo a imagem WinPE para {outputDirectory}
            dism /Get-WimInfo /WimFile:"%WORKSPACE%\media\sources\boot.wim" /Index:1 >nul
            if errorlevel 1 exit /b 38
            echo LORVIMEX_PROGRESS:100:Imagem WinPE pronta para publicação PXE

            """);
        return EndScript(script);
    }

    private static StringBuilder BeginScript(
        string appDirectory, string workspace, string copyPe, string makeWinPeMedia, string bootSect, string dandISetEnv,
        string winPeOcs, string driversDirectory, string manifestPath, string language, string featureProfile)
    {
        var script = new StringBuilder();
        script.Append($"""
            @echo off
            chcp 65001 >nul
            setlocal EnableExtensions
            set "SELF=%~f0"
            set "APPDIR={appDirectory.TrimEnd('\\', '/')}"
            set "WORKSPACE={workspace}"
            set "COPYPE={copyPe}"
            set "MAKEWINPEMEDIA={makeWinPeMedia}"
            set "BOOTSECT={bootSect}"
            set "DANDIENV={dandISetEnv}"
            set "WINPEOC={winPeOcs}"
            set "WINPEDRIVERS={driversDirectory}"
            set "MANIFEST={manifestPath}"
            set "WINPELANG={LocalizationService.NormalizeLanguage(language)}"
            set "MOUNT=%WORKSPACE%\mount"
            set "POWERSHELL={WindowsProcessPaths.PowerShell}"
            echo LORVIMEX_PROGRESS:2:Preparando as ferramentas do Windows ADK
            call "%DANDIENV%" >nul
            if exist "%WORKSPACE%" rmdir /s /q "%WORKSPACE%"
            echo LORVIMEX_PROGRESS:5:Copiando a base do WinPE
            call "%COPYPE%" amd64 "%WORKSPACE%" >nul
            if not exist "%WORKSPACE%\media\sources\boot.wim" exit /b 21
            echo LORVIMEX_PROGRESS:12:Montando o boot.wim
            dism /Mount-Image /ImageFile:"%WORKSPACE%\media\sources\boot.wim" /Index:1 /MountDir:"%MOUNT%"
            if errorlevel 1 exit /b 22
            set "FAILCODE=23"
            echo LORVIMEX_PROGRESS:20:Instalando o idioma %WINPELANG% e os componentes opcionais
            if exist "%WINPEOC%\%WINPELANG%\lp.cab" dism /Image:"%MOUNT%" /Add-Package /PackagePath:"%WINPEOC%\%WINPELANG%\lp.cab"
            if errorlevel 1 goto :LorvimexAbort
            call :AddWinPePackage WinPE-WMI || goto :LorvimexAbort
            call :AddWinPePackage WinPE-NetFx || goto :LorvimexAbort
            call :AddWinPePackage WinPE-Scripting || goto :LorvimexAbort
            call :AddWinPePackage WinPE-PowerShell || goto :LorvimexAbort
            call :AddWinPePackage WinPE-StorageWMI || goto :LorvimexAbort
            call :AddWinPePackage WinPE-DismCmdlets || goto :LorvimexAbort
            if not exist "%MOUNT%\Windows\System32\WindowsPowerShell\v1.0\powershell.exe" (
              echo powershell.exe não existe no boot.wim
              dism /Unmount-Image /MountDir:"%MOUNT%" /Discard >nul
              exit /b 31
            )
            set "FAILCODE=24"
            echo LORVIMEX_PROGRESS:40:Adicionando os drivers de armazenamento e touchpad
            if exist "%WINPEDRIVERS%\*" dism /Image:"%MOUNT%" /Add-Driver /Driver:"%WINPEDRIVERS%" /Recurse
            if errorlevel 1 goto :LorvimexAbort
            set "FAILCODE=25"
            dism /Image:"%MOUNT%" /Set-AllIntl:%WINPELANG%
            if errorlevel 1 goto :LorvimexAbort
            dism /Image:"%MOUNT%" /Set-ScratchSpace:512
            if errorlevel 1 goto :LorvimexAbort
            set "FAILCODE=26"
            echo LORVIMEX_PROGRESS:50:Copiando o CloneMaster+ para o WinPE
            robocopy "%APPDIR%" "%MOUNT%\GallaRia" /E /R:1 /W:1 /NFL /NDL /NJH /NJS /XD "%APPDIR%\assets\winpe-drivers" "%APPDIR%\LorvimexData" >nul
            if errorlevel 8 goto :LorvimexAbort
            if not exist "%MOUNT%\GallaRia\Lorvimex.CloneMaster.11.exe" goto :LorvimexAbort
            mkdir "%MOUNT%\GallaRia\LorvimexData" 2>nul
            copy /Y "%MANIFEST%" "%MOUNT%\GallaRia\LorvimexData\winpe-manifest.json" >nul
            if errorlevel 1 goto :LorvimexAbort
            >"%MOUNT%\GallaRia\LorvimexData\winpe-profile.txt" echo {featureProfile}
            >"%MOUNT%\Windows\System32\startnet.cmd" (
              echo @echo off
              echo wpeinit
              echo reg add "HKCU\Control Panel\Colors" /v Background /t REG_SZ /d "0 0 0" /f ^>nul
              echo :LorvimexShell
              echo start "" /wait X:\GallaRia\Lorvimex.CloneMaster.11.exe
              echo goto LorvimexShell
            )
            copy /Y "%MOUNT%\Windows\Boot\EFI\bootmgfw.efi" "%WORKSPACE%\media\EFI\Boot\bootx64.efi" >nul
            set "FAILCODE=27"
            echo LORVIMEX_PROGRESS:62:Gravando o boot.wim
            dism /Unmount-Image /MountDir:"%MOUNT%" /Commit
            if errorlevel 1 goto :LorvimexAbort
            dism /Get-WimInfo /WimFile:"%WORKSPACE%\media\sources\boot.wim" /Index:1 >nul
            if errorlevel 1 exit /b 28

            """);
        return script;
    }

    private static string EndScript(StringBuilder script, params string[] powerShellSections)
    {
        script.Append("""
            exit /b 0

            :AddWinPePackage
            dism /Image:"%MOUNT%" /Add-Package /PackagePath:"%WINPEOC%\%~1.cab"
            if errorlevel 1 exit /b 1
            if exist "%WINPEOC%\%WINPELANG%\%~1_%WINPELANG%.cab" dism /Image:"%MOUNT%" /Add-Package /PackagePath:"%WINPEOC%\%WINPELANG%\%~1_%WINPELANG%.cab"
            exit /b

            :LorvimexAbort
            dism /Unmount-Image /MountDir:"%MOUNT%" /Discard >nul 2>&1
            exit /b %FAILCODE%

            :LorvimexPowerShell
            "%POWERSHELL%" -NoProfile -NonInteractive -ExecutionPolicy Bypass -Command "$t=[IO.File]::ReadAllText($env:SELF); $b=$t.IndexOf('#LORVIMEX_PS_BEGIN %~1'); $e=$t.IndexOf('#LORVIMEX_PS_END %~1'); if ($b -lt 0 -or $e -lt $b) { exit 90 }; & ([scriptblock]::Create($t.Substring($b, $e - $b)))"
            exit /b

            """);
        // The PowerShell steps follow the last exit: cmd never runs them, :LorvimexPowerShell hands each to PowerShell by name.
        foreach (var section in powerShellSections) script.Append(section);
        return script.ToString().ReplaceLineEndings("\r\n");
    }

    // Refuses the boot/system disk and a disk other than the one chosen (its size is in the manifest); sizes BRUDWINPE from the media with 2% headroom.
    private const string PartitionSection = """
        #LORVIMEX_PS_BEGIN partition
        $ErrorActionPreference='Stop'
        [Console]::OutputEncoding=[Text.Encoding]::UTF8
        $number=[int]$env:DISKNUMBER
        $expected=Get-Content -LiteralPath $env:MANIFEST -Raw -Encoding UTF8 | ConvertFrom-Json
        $disk=Get-Disk -Number $number
        if ($disk.IsBoot -or $disk.IsSystem) { Write-Output 'O disco de sistema ou de inicialização é protegido e não recebe o WinPE.'; exit 40 }
        if ([long]$expected.media_disk_size_bytes -gt 0 -and [long]$disk.Size -ne [long]$expected.media_disk_size_bytes) { Write-Output 'O disco selecionado mudou desde a escolha; nada foi gravado.'; exit 43 }
        $bytes=(Get-ChildItem -LiteralPath (Join-Path $env:WORKSPACE 'media') -Recurse -Force -File | Measure-Object -Property Length -Sum).Sum
        $bootMb=[Math]::Ceiling(($bytes/0.98)/1MB)
        if ($disk.Size -lt (($bootMb + 1024) * 1MB)) { Write-Output 'Espaço insuficiente para as partições BRUDWINPE e BRUDBACKUPS.'; exit 41 }
        if ($disk.IsOffline) { Set-Disk -Number $number -IsOffline $false }
        if ($disk.IsReadOnly) { Set-Disk -Number $number -IsReadOnly $false }
        if ($disk.PartitionStyle -ne 'RAW') { Clear-Disk -Number $number -RemoveData -RemoveOEM -Confirm:$false }
        Initialize-Disk -Number $number -PartitionStyle MBR
        if ([uint32]$expected.media_disk_signature -ne 0) { Set-Disk -Number $number -Signature ([uint32]$expected.media_disk_signature) }
        $boot=New-Partition -DiskNumber $number -Size ($bootMb * 1MB) -MbrType 0x0C -IsActive
        $data=New-Partition -DiskNumber $number -UseMaximumSize
        Format-Volume -Partition $boot -FileSystem FAT32 -NewFileSystemLabel 'BRUDWINPE' -Confirm:$false | Out-Null
        Format-Volume -Partition $data -FileSystem NTFS -NewFileSystemLabel 'BRUDBACKUPS' -Confirm:$false | Out-Null
        $boot | Add-PartitionAccessPath -AssignDriveLetter
        $data | Add-PartitionAccessPath -AssignDriveLetter
        $boot=Get-Partition -DiskNumber $number -PartitionNumber $boot.PartitionNumber
        $data=Get-Partition -DiskNumber $number -PartitionNumber $data.PartitionNumber
        if (-not [char]::IsLetter([char]$boot.DriveLetter) -or -not [char]::IsLetter([char]$data.DriveLetter)) { throw 'O Windows não atribuiu letras às partições da mídia.' }
        $bootLetter=[string]$boot.DriveLetter + ':'
        $dataLetter=[string]$data.DriveLetter + ':'
        New-Item -ItemType Directory -Force -Path (Join-Path $dataLetter 'LorvimexBackups') | Out-Null
        [IO.File]::WriteAllText((Join-Path $env:WORKSPACE 'boot-letter.txt'), $bootLetter)
        exit 0
        #LORVIMEX_PS_END partition

        """;

    // Finds BRUDWINPE and BRUDBACKUPS on the chosen disk, checks the media is the one of the manifest, lists the images before the update.
    private const string LocateSection = """
        #LORVIMEX_PS_BEGIN locate
        $ErrorActionPreference='Stop'
        [Console]::OutputEncoding=[Text.Encoding]::UTF8
        $number=[int]$env:DISKNUMBER
        $disk=Get-Disk -Number $number
        if ($disk.IsBoot -or $disk.IsSystem) { Write-Output 'O disco de sistema ou de inicialização é protegido e não recebe o WinPE.'; exit 40 }
        $boot=$null; $data=$null
        foreach ($part in @(Get-Partition -DiskNumber $number)) {
          $volume=$part | Get-Volume -ErrorAction SilentlyContinue
          if ($volume.FileSystemLabel -eq 'BRUDWINPE') { $boot=$part } elseif ($volume.FileSystemLabel -eq 'BRUDBACKUPS') { $data=$part }
        }
        if (-not $boot -or -not $data) { Write-Output 'A mídia selecionada não tem as partições BRUDWINPE e BRUDBACKUPS.'; exit 42 }
        foreach ($part in @($boot, $data)) { if (-not [char]::IsLetter([char]$part.DriveLetter)) { $part | Add-PartitionAccessPath -AssignDriveLetter } }
        $boot=Get-Partition -DiskNumber $number -PartitionNumber $boot.PartitionNumber
        $data=Get-Partition -DiskNumber $number -PartitionNumber $data.PartitionNumber
        $bootLetter=[string]$boot.DriveLetter + ':'
        $dataLetter=[string]$data.DriveLetter + ':'
        $expected=Get-Content -LiteralPath $env:MANIFEST -Raw -Encoding UTF8 | ConvertFrom-Json
        $actual=Get-Content -LiteralPath (Join-Path $bootLetter 'LorvimexData\winpe-manifest.json') -Raw -Encoding UTF8 | ConvertFrom-Json
        if ($actual.media_uid -ne $expected.media_uid -or $actual.instance_id -ne $expected.instance_id -or $actual.media_license_id -ne $expected.media_license_id) { Write-Output 'O manifesto desta mídia não corresponde à mídia selecionada; nada foi alterado.'; exit 42 }
        $bytes=(Get-ChildItem -LiteralPath (Join-Path $env:WORKSPACE 'media') -Recurse -Force -File | Measure-Object -Property Length -Sum).Sum
        if ($bytes -gt ($boot.Size * 0.98)) { Write-Output 'A partição BRUDWINPE não comporta o WinPE atualizado; recrie a mídia.'; exit 41 }
        $listing=@(Get-ChildItem -LiteralPath (Join-Path $dataLetter 'LorvimexBackups') -Recurse -Force -File -ErrorAction SilentlyContinue | Sort-Object FullName | ForEach-Object { '{0}|{1}|{2}' -f $_.FullName, $_.Length, $_.LastWriteTimeUtc.Ticks })
        Set-Content -LiteralPath (Join-Path $env:WORKSPACE 'backup-before.txt') -Value $listing -Encoding UTF8
        [IO.File]::WriteAllText((Join-Path $env:WORKSPACE 'boot-letter.txt'), $bootLetter)
        [IO.File]::WriteAllText((Join-Path $env:WORKSPACE 'data-letter.txt'), $dataLetter)
        exit 0
        #LORVIMEX_PS_END locate

        """;

    private const string VerifySection = """
        #LORVIMEX_PS_BEGIN verify
        $ErrorActionPreference='Stop'
        [Console]::OutputEncoding=[Text.Encoding]::UTF8
        $dataLetter=[IO.File]::ReadAllText((Join-Path $env:WORKSPACE 'data-letter.txt'))
        $listing=@(Get-ChildItem -LiteralPath (Join-Path $dataLetter 'LorvimexBackups') -Recurse -Force -File -ErrorAction SilentlyContinue | Sort-Object FullName | ForEach-Object { '{0}|{1}|{2}' -f $_.FullName, $_.Length, $_.LastWriteTimeUtc.Ticks })
        Set-Content -LiteralPath (Join-Path $env:WORKSPACE 'backup-after.txt') -Value $listing -Encoding UTF8
        if ((Get-FileHash -LiteralPath (Join-Path $env:WORKSPACE 'backup-before.txt')).Hash -ne (Get-FileHash -LiteralPath (Join-Path $env:WORKSPACE 'backup-after.txt')).Hash) { Write-Output 'As imagens da partição BRUDBACKUPS mudaram durante a atualização.'; exit 44 }
        exit 0
        #LORVIMEX_PS_END verify

        """;

    // Runs after the boot files were checked: nothing here may fail the media.
    private const string CleanupSection = """
        #LORVIMEX_PS_BEGIN cleanup
        $ErrorActionPreference='SilentlyContinue'
        Remove-Item -LiteralPath $env:WORKSPACE -Recurse -Force
        exit 0
        #LORVIMEX_PS_END cleanup

        """;
}
