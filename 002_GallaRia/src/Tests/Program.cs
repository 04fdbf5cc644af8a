/*
 * Checks the desktop tool by reading its own source, markup, project, script and installer files
 * as plain text and looking for exact substrings. The first test loads the repository files up
 * front, then runs a chain of Assert calls. Each call combines Contains checks, and negated ones
 * that forbid certain text, with a message naming the required behavior. The second test cuts the
 * backup, restore and clone method bodies out of the view model by their signatures and checks
 * which engine calls each one makes. Every comparison is ordinal, so renaming, reformatting or
 * reordering the checked text fails these tests even when behavior is unchanged.
 */
using GallaRia.Models;
using GallaRia.Services;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;

namespace GallaRia.Tests;

public static partial class OperationProcessSelfTests
{
    /// <summary>
    /// Checks that the tool windows, boot-media creation, network boot, VM boot testing, power
    /// actions and licensing are wired up, by matching literal fragments. The string parameter is
    /// ignored.
    /// </summary>
    private static Task AdvancedToolsWindowContract(string _)
    {
        // Every file is read before any check runs, so a missing or unreadable file ends the test
        // with an exception before the first assertion.
        string application = File.ReadAllText(FindRepositoryFile("App.xaml"));
        string mainWindow = File.ReadAllText(FindRepositoryFile("MainWindow.xaml"));
        string mainCode = File.ReadAllText(FindRepositoryFile("MainWindow.xaml.cs"));
        string viewModel = File.ReadAllText(FindRepositoryFile(Path.Combine("ViewModels", "MainViewModel.cs")));
        string settings = File.ReadAllText(FindRepositoryFile(Path.Combine("Models", "ApplicationSettings.cs")));
        string diskPreparation = File.ReadAllText(FindRepositoryFile(Path.Combine("Services", "DiskPreparationService.cs")));
        string winPeCreation = File.ReadAllText(FindRepositoryFile(Path.Combine("Services", "WinPeCreationService.cs")));
        string winPeManifest = File.ReadAllText(FindRepositoryFile(Path.Combine("Services", "WinPeManifestService.cs")));
        string systemPower = File.ReadAllText(FindRepositoryFile(Path.Combine("Services", "SystemPowerService.cs")));
        string qemuBoot = File.ReadAllText(FindRepositoryFile(Path.Combine("Services", "QemuBootTestService.cs")));
        string prepareWindow = File.ReadAllText(FindRepositoryFile("PrepareDiskWindow.xaml"));
        string winPeWindow = File.ReadAllText(FindRepositoryFile("WinPeCreationWindow.xaml"));
        string qemuWindow = File.ReadAllText(FindRepositoryFile("QemuBootWindow.xaml"));
        string vhdLab = File.ReadAllText(FindRepositoryFile(Path.Combine("scripts", "Test-WinPeVhdLab.ps1")));
        string winPeConsole = File.ReadAllText(FindRepositoryFile(Path.Combine("Services", "WinPeConsoleWindow.cs")));
        string supportCodes = File.ReadAllText(FindRepositoryFile(Path.Combine("Services", "SupportErrorCodes.cs")));
        string processPaths = File.ReadAllText(FindRepositoryFile(Path.Combine("Services", "WindowsProcessPaths.cs")));
        string diskInventory = File.ReadAllText(FindRepositoryFile(Path.Combine("Services", "DiskInventoryService.cs")));
        string appCode = File.ReadAllText(FindRepositoryFile("App.xaml.cs"));
        string project = File.ReadAllText(FindRepositoryFile("Lorvimex.CloneMaster.11.csproj"));
        string pxeService = File.ReadAllText(FindRepositoryFile(Path.Combine("Services", "PxeServerService.cs")));
        string pxeWindow = File.ReadAllText(FindRepositoryFile("PxeServerWindow.xaml"));
        string pxeWorker = File.ReadAllText(FindRepositoryFile(Path.Combine("automation", "ValraVia", "PxeWorker.cs")));
        string proxyDhcp = File.ReadAllText(FindRepositoryFile(Path.Combine("automation", "ValraVia", "ProxyDhcpServer.cs")));
        string pxeHttp = File.ReadAllText(FindRepositoryFile(Path.Combine("automation", "ValraVia", "PxeBootHttpServer.cs")));
        string installerSource = File.ReadAllText(FindRepositoryFile(Path.Combine("installer", "WixBurn", "Lorvimex.ProductMsi", "Product.wxs")));

        // Attribute order and spacing inside each XAML fragment must match exactly, because the
        // whole fragment is one ordinal substring. Three of the entries must bind
        // NonWinPeToolVisibility so they can be hidden when running in the preinstall environment.
        Assert(mainWindow.Contains("AutomationProperties.Name=\"Preparar Disco\" Command=\"{Binding OpenPrepareDiskToolCommand}\"", StringComparison.Ordinal)
               && mainWindow.Contains("AutomationProperties.Name=\"Criador de Mídia Inicializável\" Command=\"{Binding OpenWinPeToolCommand}\" Visibility=\"{Binding NonWinPeToolVisibility}\"", StringComparison.Ordinal)
               && mainWindow.Contains("AutomationProperties.Name=\"QEMU\" Command=\"{Binding OpenQemuToolCommand}\" Visibility=\"{Binding NonWinPeToolVisibility}\"", StringComparison.Ordinal)
               && mainWindow.Contains("AutomationProperties.Name=\"Servidor PXE WinPE\" Command=\"{Binding OpenPxeToolCommand}\"", StringComparison.Ordinal)
               && mainWindow.Contains("Columns=\"{Binding ToolGridColumnCount}\"", StringComparison.Ordinal)
               && mainWindow.Contains("Text=\"{Binding ToolsSubtitle}\"", StringComparison.Ordinal)
               && mainWindow.Contains("CommandParameter=\"Settings\" Visibility=\"{Binding NonWinPeToolVisibility}\"", StringComparison.Ordinal),
            "ferramentas devem estar conectadas e Configurações deve aparecer no Windows normal, mas ficar oculta no WinPE");
        // Only the constructor calls are checked, so the code-behind must create each tool window
        // with a direct `new` expression.
        Assert(mainCode.Contains("new PrepareDiskWindow", StringComparison.Ordinal)
               && mainCode.Contains("new WinPeCreationWindow", StringComparison.Ordinal)
               && mainCode.Contains("new QemuBootWindow", StringComparison.Ordinal)
               && mainCode.Contains("new PxeServerWindow", StringComparison.Ordinal),
            "cada ferramenta avançada deve abrir uma janela própria");
        // Requires the product's own network-boot stack: DHCP, TFTP and HTTP workers, firewall
        // port lists written as literal text, and an installer entry for the service. Any mention
        // of wdsutil, in any letter case, fails the check. The window must also offer no
        // custom-image or browse option.
        Assert(pxeService.Contains("GallaRiaPxe", StringComparison.Ordinal)
               && pxeService.Contains("PreparePxeRootAsync", StringComparison.Ordinal)
               && pxeService.Contains("localport=67,69,4011", StringComparison.Ordinal)
               && pxeService.Contains("localport=8087,8088", StringComparison.Ordinal)
               && !pxeService.Contains("wdsutil", StringComparison.OrdinalIgnoreCase)
               && pxeWorker.Contains("TftpServer", StringComparison.Ordinal)
               && pxeWorker.Contains("ProxyDhcpServer", StringComparison.Ordinal)
               && pxeWorker.Contains("PxeBootHttpServer", StringComparison.Ordinal)
               && proxyDhcp.Contains("SelectLease", StringComparison.Ordinal)
               && proxyDhcp.Contains("IsIpxeClient", StringComparison.Ordinal)
               && pxeHttp.Contains("Accept-Ranges: bytes", StringComparison.Ordinal)
               && pxeHttp.Contains("/boot.ipxe", StringComparison.Ordinal)
               && pxeWindow.Contains("Lorvimex PXE Boot", StringComparison.Ordinal)
               && pxeWindow.Contains("ActivityList", StringComparison.Ordinal)
               && pxeWindow.Contains("Iniciar Serviço", StringComparison.Ordinal)
               && pxeWindow.Contains("Criando WinPE", StringComparison.Ordinal)
               && !pxeWindow.Contains("arquivo de imagem customizado", StringComparison.OrdinalIgnoreCase)
               && !pxeWindow.Contains("Browse", StringComparison.OrdinalIgnoreCase)
               && installerSource.Contains("PxeServiceInstall", StringComparison.Ordinal),
            "PXE deve usar o serviço próprio do Lorvimex com DHCP, TFTP e HTTP, instalado com o produto, sem depender do WDS");
        // The column count must appear as that exact expression, 2 columns in the preinstall
        // environment and 5 otherwise. The theme is taken from saved settings outside that
        // environment and from the runtime manifest inside it.
        Assert(viewModel.Contains("WinPeCreationService.IsRunningInWindowsPe()", StringComparison.Ordinal)
               && viewModel.Contains("NormalizeTheme(_settings.AppTheme)", StringComparison.Ordinal)
               && viewModel.Contains("NonWinPeToolVisibility", StringComparison.Ordinal)
               && viewModel.Contains("ToolGridColumnCount => IsRunningInWindowsPe ? 2 : 5", StringComparison.Ordinal)
               && viewModel.Contains("_runtimeWinPeManifest?.AppTheme", StringComparison.Ordinal)
               && viewModel.Contains("SelectWinPeThemeCommand", StringComparison.Ordinal)
               && viewModel.Contains("PrepareDiskExpectedConfirmation", StringComparison.Ordinal),
            "ViewModel deve respeitar o tema salvo fora do WinPE, carregar o tema da mídia e ocultar ferramentas proibidas");
        // The boot-media window may show the current theme label but must not bind the theme
        // selection command. The view model must copy the active theme into both the selected
        // media theme and the manifest's AppTheme, so media always carries the theme in use.
        Assert(settings.Contains("WinPeTheme", StringComparison.Ordinal)
               && winPeManifest.Contains("JsonPropertyName(\"app_theme\")", StringComparison.Ordinal)
               && winPeWindow.Contains("A mídia seguirá automaticamente o tema em uso no CloneMaster+.", StringComparison.Ordinal)
               && winPeWindow.Contains("Text=\"{Binding CurrentThemeLabel}\"", StringComparison.Ordinal)
               && !winPeWindow.Contains("Command=\"{Binding SelectWinPeThemeCommand}\"", StringComparison.Ordinal)
               && viewModel.Contains("_winPeSelectedTheme = NormalizeWinPeTheme(_currentTheme);", StringComparison.Ordinal)
               && viewModel.Contains("AppTheme = WinPeManifestService.NormalizeTheme(CurrentTheme)", StringComparison.Ordinal),
            "a mídia WinPE deve gravar automaticamente o mesmo tema que está ativo no programa");
        // Both the view model texts and the main window bindings for the license panel are
        // checked. This includes the close command and the label showing time until the next
        // update.
        Assert(mainWindow.Contains("Command=\"{Binding CloseWinPeLicensePanelCommand}\"", StringComparison.Ordinal)
               && mainWindow.Contains("Text=\"{Binding WinPeLicenseRemainingLabel}\"", StringComparison.Ordinal)
               && mainWindow.Contains("Text=\"{Binding WinPeLicenseStatusTitle}\"", StringComparison.Ordinal)
               && viewModel.Contains("Próxima atualização em", StringComparison.Ordinal)
               && viewModel.Contains("IsWinPeLicenseAuthorized", StringComparison.Ordinal)
               && viewModel.Contains("No WinPE o botão de usuário abre somente as informações", StringComparison.Ordinal),
            "painel de licença do WinPE deve ter fechamento seguro e mostrar o prazo da próxima atualização");
        // Looks only for the clear command, the boot/system disk guard expression and the typed
        // confirmation word. It does not check how they are ordered in the script.
        Assert(diskPreparation.Contains("Clear-Disk -Number", StringComparison.Ordinal)
               && diskPreparation.Contains("disk.IsBoot -or $disk.IsSystem", StringComparison.Ordinal)
               && diskPreparation.Contains("LIMPAR DISCO", StringComparison.Ordinal),
            "Preparar Disco deve limpar com confirmação e bloquear disco de sistema");
        // The largest group covers the media-building script text. It requires ADK and WinPE
        // tooling, mounting and unmounting of the image, optional components, driver injection,
        // and startup commands that launch the app from the RAM drive. It also requires both
        // legacy MBR boot (bootsect, active partition) and UEFI boot (the EFI loader copied as
        // bootx64.efi). Several negated checks forbid older forms: one partition type literal,
        // chaining drive-letter assignment with -IsActive, and reading DriveLetter through a
        // pipeline. The boot size formula adds about 2% headroom. For example, 490 MiB of files
        // gives 490/0.98 = 500 MiB, and Ceiling keeps it at 500.
        Assert(winPeCreation.Contains("copype", StringComparison.OrdinalIgnoreCase)
               && winPeCreation.Contains("MakeWinPEMedia", StringComparison.Ordinal)
               && winPeCreation.Contains("DandISetEnv.bat", StringComparison.Ordinal)
               && winPeCreation.Contains("bootsect.exe", StringComparison.OrdinalIgnoreCase)
               && winPeCreation.Contains("/Mount-Image", StringComparison.Ordinal)
               && winPeCreation.Contains("/Unmount-Image", StringComparison.Ordinal)
               && winPeCreation.Contains("WinPE-PowerShell", StringComparison.Ordinal)
               && winPeCreation.Contains("Windows\\System32\\WindowsPowerShell\\v1.0\\powershell.exe", StringComparison.Ordinal)
               && winPeCreation.Contains("exit /b 31", StringComparison.Ordinal)
               && winPeCreation.Contains("WinPE-StorageWMI", StringComparison.Ordinal)
               && winPeCreation.Contains("WinPE-DismCmdlets", StringComparison.Ordinal)
               && winPeCreation.Contains("WinPE-NetFx", StringComparison.Ordinal)
               && winPeCreation.Contains("WinPE-Scripting", StringComparison.Ordinal)
               && winPeCreation.Contains("WinPE-WMI", StringComparison.Ordinal)
               && winPeCreation.Contains("EnsureAdkToolsAvailableAsync", StringComparison.Ordinal)
               && winPeCreation.Contains("Get-AuthenticodeSignature", StringComparison.Ordinal)
               && winPeCreation.Contains("OptionId.DeploymentTools", StringComparison.Ordinal)
               && winPeCreation.Contains("OptionId.WindowsPreinstallationEnvironment", StringComparison.Ordinal)
               && winPeCreation.Contains("/Add-Driver /Driver:\"%WINPEDRIVERS%\" /Recurse", StringComparison.Ordinal)
               && winPeCreation.Contains("MaximumTouchpadDriverBundleBytes", StringComparison.Ordinal)
               && winPeCreation.Contains("LocateIntelStorageDriverBundles", StringComparison.Ordinal)
               && winPeCreation.Contains("SCSIAdapter", StringComparison.Ordinal)
               && winPeCreation.Contains("VEN_8086", StringComparison.Ordinal)
               && winPeCreation.Contains("\"%APPDIR%\\assets\\winpe-drivers\"", StringComparison.Ordinal)
               && winPeCreation.Contains("%WINPEOC%\\%WINPELANG%", StringComparison.Ordinal)
               && winPeCreation.Contains("/Set-AllIntl:%WINPELANG%", StringComparison.Ordinal)
               && winPeCreation.Contains("%MOUNT%\\GallaRia", StringComparison.Ordinal)
               && winPeCreation.Contains("%MOUNT%\\Windows\\System32\\startnet.cmd", StringComparison.Ordinal)
               && winPeCreation.Contains("startnet.cmd", StringComparison.Ordinal)
               && winPeCreation.Contains("start \"\" /wait X:\\GallaRia\\Lorvimex.CloneMaster.11.exe", StringComparison.Ordinal)
               && winPeCreation.Contains("HKCU\\Control Panel\\Colors", StringComparison.Ordinal)
               && winPeCreation.Contains("0 0 0", StringComparison.Ordinal)
               && winPeCreation.Contains(":LorvimexShell", StringComparison.Ordinal)
               && winPeCreation.Contains("goto LorvimexShell", StringComparison.Ordinal)
               && winPeCreation.Contains("PartitionStyle MBR", StringComparison.Ordinal)
               && winPeCreation.Contains("-IsActive", StringComparison.Ordinal)
               && winPeCreation.Contains("bootx64.efi", StringComparison.Ordinal)
               && winPeCreation.Contains("/nt60", StringComparison.Ordinal)
               && winPeCreation.Contains("/mbr", StringComparison.OrdinalIgnoreCase)
               && winPeCreation.Contains("BRUDWINPE", StringComparison.Ordinal)
               && winPeCreation.Contains("BRUDBACKUPS", StringComparison.Ordinal)
               && winPeCreation.Contains("LorvimexBackups", StringComparison.Ordinal)
               && winPeCreation.Contains("%MOUNT%\\GallaRia\\LorvimexData\\winpe-manifest.json", StringComparison.Ordinal)
               && winPeCreation.Contains("winpe-manifest.json", StringComparison.Ordinal)
               && winPeCreation.Contains("IsCurrentProcessElevated", StringComparison.Ordinal)
               && winPeCreation.Contains("ProtectedDiskIdentities", StringComparison.Ordinal)
               && winPeCreation.Contains("WinPeLogDirectory", StringComparison.Ordinal)
               && winPeCreation.Contains("Espaço insuficiente para as partições", StringComparison.Ordinal)
               && winPeCreation.Contains("$bootLetter=[string]$boot.DriveLetter + ':'", StringComparison.Ordinal)
               && winPeCreation.Contains("$dataLetter=[string]$data.DriveLetter + ':'", StringComparison.Ordinal)
               && winPeCreation.Contains("$bootMb=[Math]::Ceiling(($bytes/0.98)/1MB)", StringComparison.Ordinal)
               && winPeCreation.Contains("-MbrType 0x0C", StringComparison.Ordinal)
               && winPeCreation.Contains("%MOUNT%\\Windows\\Boot\\EFI\\bootmgfw.efi", StringComparison.Ordinal)
               && winPeCreation.Contains("%WORKSPACE%\\media\\EFI\\Boot\\bootx64.efi", StringComparison.Ordinal)
               && !winPeCreation.Contains("-MbrType 0x07", StringComparison.Ordinal)
               && winPeCreation.Contains("Format-Volume -Partition $boot", StringComparison.Ordinal)
               && winPeCreation.Contains("Format-Volume -Partition $data", StringComparison.Ordinal)
               && winPeCreation.Contains("Add-PartitionAccessPath", StringComparison.Ordinal)
               && !winPeCreation.Contains("-AssignDriveLetter -IsActive", StringComparison.Ordinal)
               && winPeCreation.Contains("attrib +h +s", StringComparison.Ordinal)
               && winPeCreation.Contains("%BOOT%\\LorvimexData\\winpe-manifest.json", StringComparison.Ordinal)
               && !winPeCreation.Contains("Join-Path $dataLetter 'LorvimexWinPE'", StringComparison.Ordinal)
               && winPeCreation.Contains("\"%BOOT%\\.\" /E", StringComparison.Ordinal)
               && !winPeCreation.Contains("\"%BOOT%\\\" /E", StringComparison.Ordinal)
               && !winPeCreation.Contains("($boot | Get-Partition).DriveLetter", StringComparison.Ordinal)
               && winPeCreation.Contains("new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)", StringComparison.Ordinal)
               && winPeCreation.Contains("Processo finalizado com código {process.ExitCode}", StringComparison.Ordinal)
               && winPeCreation.Contains("LORVIMEX_PROGRESS:100", StringComparison.Ordinal)
               && winPeCreation.Contains("GallaRia", StringComparison.Ordinal),
            "Criação de pendrive deve usar ADK/WinPE, montar o boot.wim, gerar letras de volume escalares, criar partições de boot/dados, suportar Legacy+UEFI, bloquear mídia protegida, registrar falhas, injetar o CloneMaster+ dentro de X: e abrir direto no splash/app");
        // The driver folder must be included as content and copied to the publish output, so
        // published builds and the installer carry it.
        Assert(project.Contains("<Content Include=\"assets\\winpe-drivers\\**\\*\"", StringComparison.Ordinal)
               && project.Contains("CopyToPublishDirectory=\"PreserveNewest\"", StringComparison.Ordinal),
            "publish e instalador devem transportar o pacote compacto de drivers WinPE");
        // Besides literal checks, this enforces order. The first "appLocalManifest" anywhere in
        // the file must come before the first "EnumerateConnectedManifestPaths()" found after the
        // LoadRuntimeManifest signature. For example, offsets 400 and 1200 pass. If the
        // enumeration call is not found after the signature, IndexOf returns -1 and the comparison
        // fails. If the signature itself is missing, the -1 start index makes IndexOf throw
        // instead of failing the assertion.
        Assert(winPeManifest.Contains("UnlimitedWinPeMedia = 0", StringComparison.Ordinal)
               && winPeManifest.Contains("TimeSpan.FromDays(7)", StringComparison.Ordinal)
               && winPeManifest.IndexOf("appLocalManifest", StringComparison.Ordinal) >= 0
               && winPeManifest.IndexOf("appLocalManifest", StringComparison.Ordinal)
                  < winPeManifest.IndexOf("EnumerateConnectedManifestPaths()", winPeManifest.IndexOf("public static WinPeManifest? LoadRuntimeManifest()", StringComparison.Ordinal), StringComparison.Ordinal)
               && !winPeManifest.Contains("RefreshConnectedWinPeLicenses", StringComparison.Ordinal)
               && winPeManifest.Contains("FindWinPeBackupDirectory", StringComparison.Ordinal)
               && winPeManifest.Contains("IsQemuBootTestEnvironment", StringComparison.Ordinal)
               && winPeManifest.Contains("HasMatchingConnectedManifest", StringComparison.Ordinal)
               && viewModel.Contains("qemuBootValidated", StringComparison.Ordinal),
            "WinPE deve liberar a quantidade, exigir atualização semanal e localizar a partição de backups");
        // Both UID labels must be bound with Mode=OneWay, so the cards only display them and never
        // write back.
        Assert(winPeWindow.Contains("{Binding WinPeUidLabel, Mode=OneWay}", StringComparison.Ordinal)
               && winPeWindow.Contains("{Binding MediaUidLabel, Mode=OneWay}", StringComparison.Ordinal),
            "cartões de mídia WinPE devem renderizar UIDs somente leitura sem binding TwoWay");
        // The emulator must run in snapshot mode with software acceleration and a log file, and
        // must wait two seconds for exit. The read-only drive option and multi-threaded
        // acceleration must not appear.
        Assert(qemuBoot.Contains("qemu-system-x86_64.exe", StringComparison.Ordinal)
               && !qemuBoot.Contains("readonly=on", StringComparison.Ordinal)
               && qemuBoot.Contains("-snapshot", StringComparison.Ordinal)
               && qemuBoot.Contains("accel=tcg", StringComparison.Ordinal)
               && qemuBoot.Contains("-cpu max", StringComparison.Ordinal)
               && qemuBoot.Contains("qemu-boot.log", StringComparison.Ordinal)
               && qemuBoot.Contains("WaitForExit(2000)", StringComparison.Ordinal)
               && !qemuBoot.Contains("thread=multi", StringComparison.Ordinal),
            "QEMU deve testar boot em snapshot, cair para TCG quando WHPX falhar e registrar encerramento precoce");
        // Spans five files. The console attaches to the parent and minimizes it, the splash reads
        // the theme from the runtime manifest, and disk inventory starts PowerShell through the
        // shared absolute path, not a bare name.
        Assert(winPeConsole.Contains("AttachConsole(AttachParentProcess)", StringComparison.Ordinal)
               && winPeConsole.Contains("ShowWindowMinimize", StringComparison.Ordinal)
               && appCode.Contains("LoadRuntimeManifest()?.AppTheme", StringComparison.Ordinal)
               && processPaths.Contains("System32\", \"WindowsPowerShell\", \"v1.0\", \"powershell.exe", StringComparison.Ordinal)
               && diskInventory.Contains("FileName = WindowsProcessPaths.PowerShell", StringComparison.Ordinal),
            "WinPE deve minimizar o CMD pai, usar o tema gravado no splash e resolver o PowerShell pelo caminho absoluto");
        // The view model must take one initial disk snapshot and reuse the same disk array, and
        // the support code file must define both listed code prefixes.
        Assert(mainWindow.Contains("ToggleWinPeLanguageCommand", StringComparison.Ordinal)
               && mainWindow.Contains("DesktopNotificationButtonVisibility", StringComparison.Ordinal)
               && viewModel.Contains("WaitForInitialDiskSnapshotAsync", StringComparison.Ordinal)
               && viewModel.Contains("connectedDisks = Disks.ToArray()", StringComparison.Ordinal)
               && supportCodes.Contains("WPE-PROCESS-", StringComparison.Ordinal)
               && supportCodes.Contains("RESTORE-002", StringComparison.Ordinal),
            "WinPE deve compartilhar o inventário inicial, alternar idioma e mostrar códigos de suporte");
        // The view model must reject the clone and settings pages in the preinstall environment
        // and force the single-image backup mode there. The main window must also hide the clone
        // entry.
        Assert(mainWindow.Contains("CommandParameter=\"Clone\" Visibility=\"{Binding NonWinPeToolVisibility}\"", StringComparison.Ordinal)
               && viewModel.Contains("IsRunningInWindowsPe && page is \"Clone\" or \"Settings\"", StringComparison.Ordinal)
               && viewModel.Contains("BackupWorkspaceMode = IsRunningInWindowsPe ? \"Single\" : \"Chooser\"", StringComparison.Ordinal),
            "o WinPE deve ocultar clonagem/configurações e oferecer somente Imagem única na área de backup");
        // All three tool windows must list only WritableTargetDisks, and the view model must carry
        // the protected-disk message. The media window must bind progress OneWay and expose step
        // navigation, license refresh and the two download commands. The service must contain two
        // download link identifiers.
        Assert(prepareWindow.Contains("CleanSelectedDiskCommand", StringComparison.Ordinal)
               && prepareWindow.Contains("ItemsSource=\"{Binding WritableTargetDisks}\"", StringComparison.Ordinal)
               && winPeWindow.Contains("CreateWinPeCommand", StringComparison.Ordinal)
               && winPeWindow.Contains("ItemsSource=\"{Binding WritableTargetDisks}\"", StringComparison.Ordinal)
               && winPeWindow.Contains("WinPeNextStepCommand", StringComparison.Ordinal)
               && winPeWindow.Contains("WinPePreviousStepCommand", StringComparison.Ordinal)
               && winPeWindow.Contains("RefreshWinPeLicenseCommand", StringComparison.Ordinal)
               && winPeWindow.Contains("Value=\"{Binding WinPeProgressPercent, Mode=OneWay}\"", StringComparison.Ordinal)
               && winPeWindow.Contains("WinPeProgressPercentLabel", StringComparison.Ordinal)
               && winPeWindow.Contains("OpenAdkDownloadCommand", StringComparison.Ordinal)
               && winPeWindow.Contains("OpenWinPeAddonDownloadCommand", StringComparison.Ordinal)
               && viewModel.Contains("WinPeAdkDownloadVisibility", StringComparison.Ordinal)
               && winPeCreation.Contains("linkid=2289980", StringComparison.Ordinal)
               && winPeCreation.Contains("linkid=2289981", StringComparison.Ordinal)
               && winPeWindow.Contains("VerticalAlignment=\"Center\" Foreground=\"White\"", StringComparison.Ordinal)
               && !winPeWindow.Contains("Partição 1 · BRUDWINPE", StringComparison.Ordinal)
               && !winPeWindow.Contains("emitir a licença individual com UID", StringComparison.Ordinal)
               && qemuWindow.Contains("StartQemuBootTestCommand", StringComparison.Ordinal)
               && qemuWindow.Contains("ItemsSource=\"{Binding WritableTargetDisks}\"", StringComparison.Ordinal)
               && viewModel.Contains("Bloqueado: este disco foi protegido nas configurações.", StringComparison.Ordinal)
               && viewModel.Contains("RefreshWinPeMediaOverview();", StringComparison.Ordinal)
               && viewModel.Contains("WinPeStatus = result.Message;", StringComparison.Ordinal),
            "janelas devem expor os comandos, excluir discos protegidos e o WinPE deve usar assistente por etapas");
        // Exact width literals are required, so resizing any tool window means updating these
        // numbers.
        Assert(prepareWindow.Contains("Width=\"980\"", StringComparison.Ordinal)
               && winPeWindow.Contains("Width=\"1000\"", StringComparison.Ordinal)
               && qemuWindow.Contains("Width=\"960\"", StringComparison.Ordinal)
               && mainCode.Contains("WindowState = WindowState.Maximized", StringComparison.Ordinal),
            "ferramentas devem usar janelas compactas e o app deve abrir maximizado no WinPE");
        // The shared scroll bar style must be defined in the application resources, and every tool
        // window must use a zero corner radius.
        Assert(application.Contains("LorvimexModernScrollBarStyle", StringComparison.Ordinal)
               && prepareWindow.Contains("CornerRadius=\"0\"", StringComparison.Ordinal)
               && winPeWindow.Contains("CornerRadius=\"0\"", StringComparison.Ordinal)
               && qemuWindow.Contains("CornerRadius=\"0\"", StringComparison.Ordinal),
            "ferramentas devem usar rolagem moderna e moldura externa sem cantos pretos");
        // Tool windows must show in the taskbar and must not be owned by the main window. In WPF
        // an owned window minimizes and closes with its owner. Any Hide(); anywhere in the main
        // code-behind fails this check, not only in the tool path.
        Assert(mainCode.Contains("ShowToolWindow", StringComparison.Ordinal)
               && mainCode.Contains("toolWindow.ShowInTaskbar = true", StringComparison.Ordinal)
               && !mainCode.Contains("toolWindow.Owner = this", StringComparison.Ordinal)
               && !mainCode.Contains("Hide();", StringComparison.Ordinal),
            "ferramentas devem abrir como janelas independentes sem esconder o programa");
        // The lab script must find its disk through the image path and location, refuse boot,
        // system and non-virtual disks, run the boot smoke test, then dismount and delete the
        // VHDX.
        Assert(vhdLab.Contains("Get-DiskImage -ImagePath $vhdPath", StringComparison.Ordinal)
               && vhdLab.Contains("[string]$disk.Location", StringComparison.Ordinal)
               && vhdLab.Contains("create vdisk file=", StringComparison.Ordinal)
               && vhdLab.Contains("Dismount-DiskImage -ImagePath $vhdPath", StringComparison.Ordinal)
               && vhdLab.Contains("$disk.IsBoot -or $disk.IsSystem", StringComparison.Ordinal)
               && vhdLab.Contains("$disk.BusType -notmatch 'Virtual|File'", StringComparison.Ordinal)
               && vhdLab.Contains("lab\\winpe-vhd-validation", StringComparison.Ordinal)
               && vhdLab.Contains("qemu_boot_smoke_seconds", StringComparison.Ordinal)
               && vhdLab.Contains("Remove-Item -LiteralPath $vhdPath -Force", StringComparison.Ordinal),
            "validação de mídia deve operar apenas em VHDX identificado, testar o boot e remover o VHDX descartável");
        // This file is read only at this point, after all earlier checks have run, not with the
        // files loaded at the start.
        string winPeIsoLabScript = File.ReadAllText(FindRepositoryFile(Path.Combine("scripts", "Test-WinPeIsoLab.ps1")));
        // The lab must use the win-x64 publish output and compare product versions, so a stale
        // executable is reported rather than injected.
        Assert(winPeIsoLabScript.Contains("win-x64\\publish", StringComparison.Ordinal)
               && winPeIsoLabScript.Contains("WinPE-PowerShell", StringComparison.Ordinal)
               && winPeIsoLabScript.Contains("powershell.exe não existe no boot.wim", StringComparison.Ordinal)
               && winPeIsoLabScript.Contains("não corresponde ao publish atual", StringComparison.Ordinal)
               && winPeIsoLabScript.Contains("Publish desatualizado", StringComparison.Ordinal)
               && winPeIsoLabScript.Contains("VersionInfo.ProductVersion", StringComparison.Ordinal),
            "laboratório WinPE deve injetar componentes reais e o executável do publish atual");
        // Completion actions must reach the power service. That service uses shutdown.exe with a
        // 20-second delay for power-off (/s) and restart (/r), and wpeutil with a shutdown or
        // reboot argument chosen from the action. The old placeholder text must be gone.
        Assert(viewModel.Contains("CompleteOperationAndRunSelectedAction", StringComparison.Ordinal)
               && viewModel.Contains("RunSelectedCompletionAction", StringComparison.Ordinal)
               && viewModel.Contains("SystemPowerService.Execute", StringComparison.Ordinal)
               && systemPower.Contains("shutdown.exe", StringComparison.Ordinal)
               && systemPower.Contains("wpeutil.exe", StringComparison.Ordinal)
               && systemPower.Contains("/s /t 20", StringComparison.Ordinal)
               && systemPower.Contains("/r /t 20", StringComparison.Ordinal)
               && systemPower.Contains("Arguments = action == CompletionAction.Shutdown ? \"shutdown\" : \"reboot\"", StringComparison.Ordinal)
               && !viewModel.Contains("aguardando implementação segura", StringComparison.Ordinal),
            "Ao concluir deve executar desligamento/reinicialização reais quando selecionados");
        // Signing in with a licensed account must save the active license key, because boot-media
        // creation reads it later.
        Assert(viewModel.Contains("_accountStore.SaveLicenseKey(activeLicense.LicenseKey)", StringComparison.Ordinal),
            "login com conta licenciada deve persistir a licença protegida usada pelo criador do WinPE");
        // All checks run synchronously; the completed task only satisfies the Task-returning
        // signature.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks that backup, restore and clone in the view model call the same production engines
    /// whether or not the app runs in the preinstall environment. It cuts each method body out of
    /// the source text and checks its engine calls, and forbids any environment branch inside those
    /// bodies.
    /// </summary>
    private static Task WinPeUsesProductionDiskEngines(string _)
    {
        string viewModel = File.ReadAllText(FindRepositoryFile(Path.Combine("ViewModels", "MainViewModel.cs")));
        // Returns the text from the start marker up to, but not including, the end marker. For
        // example, in "aXbYc" with start "X" and end "Y", it returns "Xb".
        static string Between(string source, string start, string end)
        {
            int first = source.IndexOf(start, StringComparison.Ordinal);
            // The end is searched only after the start marker. An end marker that appears only
            // before the start gives -1 and triggers the exception below.
            int last = source.IndexOf(end, first + start.Length, StringComparison.Ordinal);
            // Either marker missing counts as a failure, so a renamed signature stops the test
            // with a message instead of checking the wrong text.
            if (first < 0 || last <= first)
            {
                throw new InvalidOperationException($"Não foi possível localizar o fluxo entre {start} e {end}.");
            }

            return source[first..last];
        }
        // Each slice runs from one method's signature to the signature of the method that follows
        // it in the source. Moving methods around changes what the slice holds, so the end markers
        // must stay directly after their flows.
        string backup = Between(viewModel, "private async Task StartDiskBackupAsync()", "private bool TryGetBackupName(out string backupName)");
        string restore = Between(viewModel, "private async Task StartDiskRestoreAsync()", "private void UpdateRestoreQueueState(DiskInfo disk, RestoreQueueState state)");
        string clone = Between(viewModel, "private async Task ExecuteCloneAsync()", "private bool ValidateCloneSelection(out string message)");
        // Only the call prefix with its opening parenthesis is matched; arguments are not checked.
        Assert(backup.Contains("_lorvimexEngine.CreateImageAsync(", StringComparison.Ordinal),
            "backup de disco não está ligado ao Lorvimex Engine de produção");
        Assert(clone.Contains("_lorvimexEngine.CloneAsync(", StringComparison.Ordinal),
            "clone de disco não está ligado ao Lorvimex Engine de produção");
        // Restore must contain both the current and the legacy engine calls, so both image formats
        // stay supported.
        Assert(restore.Contains("_lorvimexEngine.RestoreImageAsync(", StringComparison.Ordinal)
               && restore.Contains("_legacyDiskImageEngine.RestoreImageAsync(", StringComparison.Ordinal),
            "restore não preserva os caminhos BRDX atual e legado usados no Windows");
        // No flow slice may mention IsRunningInWindowsPe at all, which rules out any branch to
        // another engine inside these methods.
        Assert(!backup.Contains("IsRunningInWindowsPe", StringComparison.Ordinal)
               && !clone.Contains("IsRunningInWindowsPe", StringComparison.Ordinal)
               && !restore.Contains("IsRunningInWindowsPe", StringComparison.Ordinal),
            "WinPE não pode desviar para um motor diferente nos fluxos de disco");
        // This check runs against the whole view model, not a slice. The environment may only
        // widen automatic restore-target selection through this exact condition.
        Assert(viewModel.Contains("AutoSelectRestoreTargets || WinPeCreationService.IsRunningInWindowsPe()", StringComparison.Ordinal),
            "WinPE deve manter somente a automação de seleção sobre o mesmo fluxo de restore");
        return Task.CompletedTask;
    }
}
