/*
 * Self-test routines for the recovery-media services. Each takes a scratch root directory and
 * builds its own uniquely named AppPaths sandbox under it, so runs never share account, manifest
 * or journal state. The first routine follows a media manifest through its life: it issues one for
 * a USB disk, compares hardware identities across different disks and across bridge-changed views
 * of the same disk, and picks the runtime copy. It then stages drivers, inspects the generated
 * create, update and PXE scripts as text, and records an image in the timing journal. The second
 * checks that the owner's permanent manifest requires an explicit confirmed-session flag and that
 * its relaxed hardware match never extends to ordinary manifests. Both also require fixed
 * fragments to be present or absent in project source and XAML files.
 */
using System.IO;
using System.IO.Compression;
using GallaRia.Models;
using GallaRia.Services;
using GallaRia.ViewModels;

namespace GallaRia.Tests;

public static partial class OperationProcessSelfTests
{
    /// <summary>
    /// Runs synchronously and returns a completed Task. Later steps reuse `manifest` and `service`
    /// from the first issue, so the assertions depend on their order.
    /// </summary>
    private static Task WinPeMediaIdentityAndTiming(string root)
    {
        // The "N" format gives 32 hex digits with no hyphens, so every run gets a fresh directory.
        // No licence key, created-media registration or journal from an earlier run can leak into
        // the counts checked below.
        var sandbox = Path.Combine(root, $"winpe-identity-{Guid.NewGuid():N}");
        var paths = new AppPaths(sandbox);
        var store = new AccountLocalStore(paths);
        // The key is saved before the manifest service is built over the same AppPaths, so
        // manifest creation runs with a stored licence present.
        store.SaveLicenseKey("TEST-WINPE-LICENSE");
        var service = new WinPeManifestService(paths);
        // SizeBytes is 32 GiB, that is 32 × 1024³ = 34,359,738,368 bytes. The serial also appears
        // as the last segment of PnpDeviceId, and the bridged disk further down keeps that
        // segment.
        var disk = new DiskInfo
        {
            Number = "90",
            Model = "Pendrive de laboratório",
            BusType = "USB",
            SizeBytes = 32L * 1024 * 1024 * 1024,
            SerialNumber = "LAB-SERIAL-001",
            PnpDeviceId = @"USBSTOR\DISK&VEN_LORVIMEX\LAB-SERIAL-001"
        };

        var create = service.CreateManifestForCurrentInstall(disk);
        Assert(create.Success && create.Manifest is not null, "a gravação deve emitir uma licença individual para a mídia válida");
        var manifest = create.Manifest!;
        // A current-format manifest must carry at least two equivalent hardware hashes besides the
        // primary one. It must also fall back to the "dark-liquid" theme when no theme is passed
        // to creation.
        Assert(WinPeManifestService.IsCurrentManifest(manifest)
               && manifest.ManifestVersion == 6
               && WinPeManifestService.UsesSingleImageFeatureProfile(manifest)
               && !string.IsNullOrWhiteSpace(manifest.InstanceId)
               && !string.IsNullOrWhiteSpace(manifest.MediaUid)
               && !string.IsNullOrWhiteSpace(manifest.MediaLicenseId)
               && !string.IsNullOrWhiteSpace(manifest.MediaHardwareHash)
               && manifest.MediaHardwareHashes is { Count: >= 2 }
               && manifest.AppTheme == "dark-liquid",
            "manifesto atual deve ter UID do WinPE, UID da mídia, licença individual, identidades físicas equivalentes e preservar o tema escuro legado");
        var themedCreate = service.CreateManifestForCurrentInstall(disk, "light", "en-US");
        Assert(themedCreate.Success
               && themedCreate.Manifest?.AppTheme == "light"
               && themedCreate.Manifest.AppLanguage == "en-US",
            "manifesto novo deve registrar tema e idioma escolhidos na ferramenta");
        // The pattern match fails when LicenseExpiresAtUtc is null. Otherwise, expiry minus the
        // last refresh time must equal LicenseRefreshInterval exactly, with no tolerance.
        Assert(manifest.LicenseExpiresAtUtc is { } initialLicenseExpiration
               && initialLicenseExpiration - manifest.LastLicenseRefreshUtc
                   == WinPeManifestService.LicenseRefreshInterval,
            "licença individual da mídia deve nascer com validade exata de 7 dias");

        for (var index = 0; index < 6; index++)
        {
            var extraCreate = service.CreateManifestForCurrentInstall(disk);
            Assert(extraCreate.Success && extraCreate.Manifest is not null,
                "a quantidade de mídias WinPE não pode ser limitada localmente");
            service.RegisterCreatedMedia(extraCreate.Manifest.InstanceId);
        }
        var unlimitedCreate = service.CreateManifestForCurrentInstall(disk);
        // MaxMediaPerInstall must hold zero, which the manifest uses for "no limit" rather than a
        // count of allowed media.
        Assert(unlimitedCreate.Success && unlimitedCreate.Manifest?.MaxMediaPerInstall == 0,
            "o campo legado do manifesto deve representar quantidade livre com zero");

        // Same model, bus and size as the first disk; only Number, SerialNumber and the
        // PnpDeviceId suffix differ. Identity must therefore come from those per-device fields,
        // not from the shared ones.
        var disk2 = new DiskInfo
        {
            Number = "91",
            Model = disk.Model,
            BusType = disk.BusType,
            SizeBytes = disk.SizeBytes,
            SerialNumber = "LAB-SERIAL-002",
            PnpDeviceId = @"USBSTOR\DISK&VEN_LORVIMEX\LAB-SERIAL-002"
        };
        Assert(!WinPeManifestService.ComputeMediaHardwareHash(disk).Equals(
                WinPeManifestService.ComputeMediaHardwareHash(disk2),
                StringComparison.OrdinalIgnoreCase),
            "duas mídias físicas devem produzir identidades diferentes");
        // The same stick as seen through a bridge: the bus becomes SCSI, the model and serial
        // change and the PnpDeviceId prefix changes. Its PnpDeviceId still ends in the original
        // serial plus "&0", and Number and size are unchanged.
        var ocs2013Disk = new DiskInfo
        {
            Number = "90",
            Model = "USB SCSI Disk Device",
            BusType = "SCSI",
            SizeBytes = disk.SizeBytes,
            SerialNumber = "SERIAL-DA-PONTE-WINPE",
            PnpDeviceId = @"SCSI\DISK&VEN_LORVIMEX&PROD_WINPE\LAB-SERIAL-001&0"
        };
        Assert(WinPeManifestService.MatchesMediaHardware(ocs2013Disk, manifest),
            "a mesma mídia deve continuar autorizada quando WinPE expõe outro serial, prefixo PNP e barramento SCSI");
        // The record copy drops to ManifestVersion 2 with no hash list. The same bridged disk must
        // then be rejected, so the wider match depends on the version-6 hash set.
        Assert(!WinPeManifestService.MatchesMediaHardware(
                ocs2013Disk,
                manifest with { ManifestVersion = 2, MediaHardwareHashes = null }),
            "manifesto v2 deve manter a comparação exata legada sem ampliar silenciosamente sua identidade");
        Assert(WinPeManifestService.IsRuntimeMediaDisk(disk, manifest),
            "a mídia física que contém o manifesto deve ser reconhecida como disco do WinPE");
        Assert(!WinPeManifestService.IsRuntimeMediaDisk(disk2, manifest),
            "outro disco não pode ser confundido com a mídia que iniciou o WinPE");
        // The view model's disk filter must agree with the service for both disks, so the WinPE
        // boot stick is excluded from restore targets.
        Assert(MainViewModel.IsRuntimeWinPeMediaDisk(disk, manifest)
               && !MainViewModel.IsRuntimeWinPeMediaDisk(disk2, manifest),
            "o seletor de restauração deve aplicar a identidade do manifesto antes de listar destinos");
        // A `with` copy of a record is shallow, so setting expiry on the copy leaves `manifest`
        // itself unchanged. One second in the past is enough to fail the freshness check.
        var expired = manifest with { };
        expired.LicenseExpiresAtUtc = DateTimeOffset.UtcNow.AddSeconds(-1);
        Assert(!WinPeManifestService.IsLicenseFresh(expired), "manifesto expirado deve falhar fechado");
        // Refresh time and expiry are both moved forward by one minute, keeping the exact refresh
        // interval. This copy stands for a renewed copy of the same media.
        var futureRefresh = manifest with { };
        futureRefresh.LastLicenseRefreshUtc = manifest.LastLicenseRefreshUtc.AddMinutes(1);
        futureRefresh.LicenseExpiresAtUtc =
            manifest.LicenseExpiresAtUtc?.AddMinutes(1);
        var newerSameMedia = futureRefresh;
        var secondMediaCreate = service.CreateManifestForCurrentInstall(disk2);
        Assert(secondMediaCreate.Success && secondMediaCreate.Manifest is not null,
            "a segunda mídia de laboratório deve receber seu próprio manifesto");
        // The other disk's manifest is made the newest, two minutes after the original refresh
        // against one minute for the same-media copy. Newest-wins alone would therefore pick the
        // wrong one.
        var otherMedia = secondMediaCreate.Manifest with { };
        otherMedia.LastLicenseRefreshUtc = manifest.LastLicenseRefreshUtc.AddMinutes(2);
        // ReferenceEquals requires SelectRuntimeManifest to return the very same candidate
        // instance, not an equal copy. The other media is listed first, so list order cannot
        // explain the result either.
        Assert(ReferenceEquals(WinPeManifestService.SelectRuntimeManifest(
                   manifest,
                   [otherMedia, newerSameMedia]),
                newerSameMedia),
            "o WinPE deve preferir a cópia renovada da própria mídia e ignorar manifesto mais novo de outra mídia conectada");
        // The repository root is the directory holding the project file, and the driver bundle is
        // found relative to it.
        var repositoryRoot = Path.GetDirectoryName(FindRepositoryFile("Lorvimex.CloneMaster.11.csproj"));
        var touchpadBundle = WinPeCreationService.LocateTouchpadDriverBundle(repositoryRoot);
        // The bundle must hold exactly two INF files and at most 1,048,576 bytes (1024 × 1024) in
        // total.
        Assert(touchpadBundle is not null && touchpadBundle.InfCount == 2
               && touchpadBundle.TotalBytes <= 1024L * 1024,
            "pacote WinPE deve conter somente GPIO/I2C e permanecer abaixo de 1 MiB");
        // The fixture builds a fake DriverStore FileRepository with one storage package and one
        // unrelated package.
        var driverStore = Path.Combine(root, "DriverStore", "FileRepository");
        var raidDirectory = Path.Combine(driverStore, "iastorav.inf_amd64_lab");
        var unrelatedDirectory = Path.Combine(driverStore, "unrelated.inf_amd64_lab");
        Directory.CreateDirectory(raidDirectory);
        Directory.CreateDirectory(unrelatedDirectory);
        // The storage INF declares class SCSIAdapter and a PCI model line, and it ships a
        // three-byte .sys file beside it. The unrelated INF declares class Net and must be
        // skipped.
        File.WriteAllText(Path.Combine(raidDirectory, "iastorav.inf"),
            "[Version]\r\nClass=SCSIAdapter\r\n[Models]\r\nPCI\\VEN_8086&DEV_2822=Install");
        File.WriteAllBytes(Path.Combine(raidDirectory, "iaStorAVC.sys"), [1, 2, 3]);
        File.WriteAllText(Path.Combine(unrelatedDirectory, "unrelated.inf"),
            "[Version]\r\nClass=Net");
        var intelBundles = WinPeCreationService.LocateIntelStorageDriverBundles(driverStore);
        AssertEqual(1, intelBundles.Count,
            "localizador deve colher somente pacotes Intel RAID/VMD assináveis do DriverStore");
        // Staging merges the touchpad bundle with the harvested storage bundle. The INF count must
        // grow by one, from 2 to 3, and iastorav.inf must appear somewhere under the staging
        // directory.
        var stagedWinPeDrivers = WinPeCreationService.StageWinPeDriverBundles(
            Path.Combine(root, "staged-winpe-drivers"), touchpadBundle, intelBundles);
        AssertEqual(touchpadBundle.InfCount + 1, stagedWinPeDrivers.InfCount,
            "staging WinPE deve combinar touchpad e armazenamento RAID/VMD");
        Assert(Directory.EnumerateFiles(
                    stagedWinPeDrivers.DirectoryPath,
                    "iastorav.inf",
                    SearchOption.AllDirectories)
                .Any(),
            "driver Intel RAID não foi copiado para o staging temporário do WinPE");
        // The arguments are the disk number, then the app, workspace and tool paths, the driver
        // folder, the manifest path and the language. The script is only inspected as text and
        // never run.
        var script = WinPeCreationService.BuildCreateScript(
            90,
            @"C:\Lorvimex\App",
            @"C:\Lorvimex\Lab\workspace",
            @"C:\ADK\copype.cmd",
            @"C:\ADK\MakeWinPEMedia.cmd",
            @"C:\ADK\bootsect.exe",
            @"C:\ADK\DandISetEnv.bat",
            @"C:\ADK\WinPE_OCs",
            @"C:\Lorvimex\App\assets\winpe-drivers",
            @"C:\Lorvimex\Lab\manifest.json",
            "en-US");
        var updateScript = WinPeCreationService.BuildUpdateScript(
            90,
            @"C:\Lorvimex\App",
            @"C:\Lorvimex\Lab\workspace",
            @"C:\ADK\copype.cmd",
            @"C:\ADK\MakeWinPEMedia.cmd",
            @"C:\ADK\bootsect.exe",
            @"C:\ADK\DandISetEnv.bat",
            @"C:\ADK\WinPE_OCs",
            @"C:\Lorvimex\App\assets\winpe-drivers",
            @"C:\Lorvimex\Lab\manifest.json",
            "en-US");
        var pxeMediaScript = WinPeCreationService.BuildPxeMediaScript(
            @"C:\Lorvimex\App", @"C:\Lorvimex\Lab\workspace",
            @"C:\ProgramData\Lorvimex\CloneMaster\PXE\media-test",
            @"C:\ADK\copype.cmd", @"C:\ADK\MakeWinPEMedia.cmd",
            @"C:\ADK\bootsect.exe", @"C:\ADK\DandISetEnv.bat",
            @"C:\ADK\WinPE_OCs", @"C:\Lorvimex\App\assets\winpe-drivers",
            @"C:\Lorvimex\Lab\manifest.json", "pt-BR");
        // PXE publishing must contain no disk-wiping or volume-formatting commands and no robocopy
        // of the workspace media folder. It must end with the ready message and exit with code 38
        // when a step reports errorlevel 1.
        Assert(!pxeMediaScript.Contains("Clear-Disk", StringComparison.OrdinalIgnoreCase)
               && !pxeMediaScript.Contains("Format-Volume", StringComparison.OrdinalIgnoreCase)
               && !pxeMediaScript.Contains("robocopy \"%WORKSPACE%\\media\"", StringComparison.OrdinalIgnoreCase)
               && pxeMediaScript.Contains("Imagem WinPE pronta para publicação PXE", StringComparison.Ordinal)
               && pxeMediaScript.Contains("if errorlevel 1 exit /b 38", StringComparison.Ordinal),
            "publicação PXE deve preparar arquivos UEFI/TFTP sem executar operações de disco");
        // The four files a network boot needs are laid out under workspace\media, each holding a
        // short text marker.
        var capturedFinalize = Path.Combine(root, "pxe-finalize");
        var capturedWorkspace = Path.Combine(root, "pxe-workspace");
        foreach (var relative in new[]
        {
            Path.Combine("EFI", "Boot", "bootx64.efi"),
            Path.Combine("sources", "boot.wim"),
            Path.Combine("Boot", "BCD"),
            Path.Combine("Boot", "boot.sdi")
        })
        {
            var path = Path.Combine(capturedWorkspace, "media", relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, "lorvimex-pxe-test");
        }
        WinPeCreationService.FinalizePxeMediaRoot(capturedWorkspace, capturedFinalize);
        // After finalizing, boot.wim must exist in the target and the source media folder must be
        // gone, so the files are moved rather than copied.
        Assert(File.Exists(Path.Combine(capturedFinalize, "sources", "boot.wim"))
               && !Directory.Exists(Path.Combine(capturedWorkspace, "media")),
            "finalização PXE deve mover e validar a mídia sem depender do cmd.exe");
        // The update script must never clear, initialize, format or partition the disk. It must
        // write a pre-update listing and hash files, copy the app folder onto the mounted media,
        // and compare media_uid, instance_id and media_license_id between the expected and actual
        // manifests.
        Assert(!updateScript.Contains("Clear-Disk", StringComparison.OrdinalIgnoreCase)
               && !updateScript.Contains("Initialize-Disk", StringComparison.OrdinalIgnoreCase)
               && !updateScript.Contains("Format-Volume", StringComparison.OrdinalIgnoreCase)
               && !updateScript.Contains("New-Partition", StringComparison.OrdinalIgnoreCase)
               && updateScript.Contains("backup-before.txt", StringComparison.Ordinal)
               && updateScript.Contains("LORVIMEX_PROGRESS:100:WinPE atualizado; imagens e UIDs preservados", StringComparison.Ordinal)
               && updateScript.Contains("Get-FileHash", StringComparison.Ordinal)
               && updateScript.Contains("LorvimexBackups", StringComparison.Ordinal)
               && updateScript.Contains("robocopy \"%APPDIR%\" \"%MOUNT%\\GallaRia\"", StringComparison.Ordinal)
               && updateScript.Contains("Lorvimex.CloneMaster.11.exe", StringComparison.Ordinal)
               && updateScript.Contains("$actual.media_uid -ne $expected.media_uid", StringComparison.Ordinal)
               && updateScript.Contains("$actual.instance_id -ne $expected.instance_id", StringComparison.Ordinal)
               && updateScript.Contains("$actual.media_license_id -ne $expected.media_license_id", StringComparison.Ordinal),
            "o roteiro de atualização deve transportar o motor atual e preservar imagens e UIDs sem limpar, formatar ou reparticionar");
        var ocs2013Script = WinPeCreationService.BuildCreateScript(
            90, @"C:\Lorvimex\App", @"C:\Lorvimex\Lab\workspace",
            @"C:\ADK\copype.cmd", @"C:\ADK\MakeWinPEMedia.cmd", @"C:\ADK\bootsect.exe",
            @"C:\ADK\DandISetEnv.bat", @"C:\ADK\WinPE_OCs", @"C:\Lorvimex\App\assets\winpe-drivers",
            @"C:\Lorvimex\Lab\manifest.json", "pt-BR");
        // IndexOf is checked for >= 0 before the ordering test. A missing lp.cab line would
        // otherwise give -1, which is always less than the WMI package position and would pass.
        Assert(ocs2013Script.Contains("set \"WINPELANG=pt-BR\"", StringComparison.Ordinal)
               && ocs2013Script.Contains("%WINPEOC%\\%WINPELANG%\\lp.cab", StringComparison.Ordinal)
               && ocs2013Script.IndexOf("/PackagePath:\"%WINPEOC%\\%WINPELANG%\\lp.cab\"", StringComparison.Ordinal) >= 0
               && ocs2013Script.IndexOf("/PackagePath:\"%WINPEOC%\\%WINPELANG%\\lp.cab\"", StringComparison.Ordinal)
                  < ocs2013Script.IndexOf("call :AddWinPePackage WinPE-WMI", StringComparison.Ordinal),
            "WinPE em português deve instalar o pacote base de idioma antes dos componentes opcionais");
        // The scratch space of 512 and the single-image-v1 profile marker are fixed text.
        // SilentlyContinue keeps cleanup that runs after the boot check from failing the script.
        Assert(script.Contains("set \"WINPELANG=en-US\"", StringComparison.Ordinal)
               && script.Contains("/Set-AllIntl:%WINPELANG%", StringComparison.Ordinal)
               && script.Contains("/Set-ScratchSpace:512", StringComparison.Ordinal)
               && script.Contains("winpe-profile.txt\" echo single-image-v1", StringComparison.Ordinal)
               && script.Contains("/Get-WimInfo", StringComparison.Ordinal)
               && script.Contains("LORVIMEX_PROGRESS:97:Finalizando a mídia sem alterar os arquivos de boot", StringComparison.Ordinal)
               && script.Contains("$ErrorActionPreference='SilentlyContinue'", StringComparison.Ordinal)
               && updateScript.Contains("set \"WINPELANG=en-US\"", StringComparison.Ordinal),
            "roteiro WinPE deve aplicar o idioma escolhido e não falhar após validar o boot por uma limpeza cosmética");

        // The mounted layout has a backups folder for images and a data folder for the manifest,
        // both under one media root.
        var mountedMedia = Path.Combine(sandbox, "mounted-media");
        var backups = Path.Combine(mountedMedia, "LorvimexBackups");
        var appData = Path.Combine(mountedMedia, "LorvimexData");
        var manifestPath = Path.Combine(appData, "winpe-manifest.json");
        Directory.CreateDirectory(backups);
        WinPeManifestService.SaveManifest(manifestPath, manifest);
        var imagePath = Path.Combine(backups, "imagem-laboratorio.brdx");
        File.WriteAllBytes(imagePath, new byte[4096]);
        var startedAt = DateTimeOffset.UtcNow.AddMinutes(-3);
        // The start time is three minutes ago and the end is 87 seconds later, so the recorded
        // duration must be 87 × 1000 = 87,000 ms.
        var finishedAt = startedAt.AddSeconds(87);

        var created = service.RecordImageCreated(imagePath, startedAt, finishedAt, 4096);
        // FindImageRecord receives only the image path, yet it must return the record with the
        // same ImageUid. That record must carry the MediaUid and InstanceId of the manifest saved
        // under the same media root.
        var loaded = WinPeManifestService.FindImageRecord(imagePath);
        var journalPath = Path.Combine(backups, ".lorvimex", "image-journal.json");
        var legacyJournalPath = Path.Combine(appData, "image-journal.json");
        Assert(created is not null
               && loaded is not null
               && created.ImageUid == loaded.ImageUid
               && loaded.DurationMilliseconds == 87_000
               && loaded.MediaUid == manifest.MediaUid
               && loaded.WinPeInstanceId == manifest.InstanceId,
            "diário persistente deve manter UID, duração, mídia e WinPE de cada imagem");
        // The journal must be in a hidden .lorvimex folder beside the images. No journal may appear
        // in the data folder next to the manifest.
        Assert(File.Exists(journalPath) && !File.Exists(legacyJournalPath),
            "salvar imagem no WinPE deve manter o diário na partição de backups sem escrever na partição de boot");
        var manifestSource = File.ReadAllText(FindRepositoryFile(Path.Combine(
            "Services", "WinPeManifestService.cs")));
        var windowSource = File.ReadAllText(FindRepositoryFile("WinPeCreationWindow.xaml"));
        var mainWindowSource = File.ReadAllText(FindRepositoryFile("MainWindow.xaml"));
        var mainViewModelSource = File.ReadAllText(FindRepositoryFile(Path.Combine(
            "ViewModels", "MainViewModel.cs")));
        // These are text checks on the service source. Refresh must not call manifest creation and
        // must compare the current InstanceId and MediaUid against the expected ones.
        Assert(!manifestSource.Contains("var local = CreateManifestForCurrentInstall()", StringComparison.Ordinal)
               && manifestSource.Contains("ApplyServerLicenseRefresh", StringComparison.Ordinal)
               && manifestSource.Contains("current.InstanceId, expected.InstanceId", StringComparison.Ordinal)
               && manifestSource.Contains("current.MediaUid, expected.MediaUid", StringComparison.Ordinal),
            "Atualizar licença não pode emitir outro manifesto nem consumir nova UID");
        Assert(windowSource.Contains("WinPeMediaItems", StringComparison.Ordinal)
               && windowSource.Contains("DurationLabel", StringComparison.Ordinal)
               && windowSource.Contains("Mídias licenciadas e tempo das imagens", StringComparison.Ordinal)
               && windowSource.Contains("AutomationProperties.Name=\"Atualizar WinPE preservando imagens\"", StringComparison.Ordinal)
               && windowSource.Contains("UpdateWinPeCommand", StringComparison.Ordinal),
            "assistente deve mostrar UID, expiração e duração, além da atualização não destrutiva");
        // The view model must check authorization against the connected disks and stop the licence
        // recheck timer. The manifest service must grant lifetime status only through
        // HasMatchingConnectedManifest.
        Assert(mainViewModelSource.Contains("Validando a licença antes de emitir a autorização individual da mídia", StringComparison.Ordinal)
               && mainViewModelSource.Contains("Validando a licença, a máquina e o usuário", StringComparison.Ordinal)
               && mainViewModelSource.Contains("WinPE validado offline para esta mídia até", StringComparison.Ordinal)
               && mainViewModelSource.Contains("A renovação exige a máquina autorizada e o usuário autenticado", StringComparison.Ordinal)
               && mainViewModelSource.Contains("IsRuntimeMediaAuthorized(manifest, connectedDisks)", StringComparison.Ordinal)
               && manifestSource.Contains("Any(disk => MatchesMediaHardware(disk, manifest))", StringComparison.Ordinal)
               && manifestSource.Contains("manifest.OwnerLifetime &&", StringComparison.Ordinal)
               && manifestSource.Contains("HasMatchingConnectedManifest(manifest)", StringComparison.Ordinal)
               && mainViewModelSource.Contains("StopLicenseRecheckTimer();", StringComparison.Ordinal),
            "criação/renovação devem validar online na máquina original e o WinPE deve funcionar offline até expirar");
        Assert(mainViewModelSource.Contains("WinPeLicenseGateVisibility", StringComparison.Ordinal)
               && mainWindowSource.Contains("O WinPE não usa login", StringComparison.Ordinal)
               && mainWindowSource.Contains("{Binding WinPeLicenseStatusTitle}", StringComparison.Ordinal)
               && mainViewModelSource.Contains("\"Mídia não autorizada\"", StringComparison.Ordinal),
            "WinPE inválido deve bloquear por licença da mídia, sem expor formulário de e-mail ou senha");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs synchronously and returns a completed Task. The email checks come first because later
    /// steps depend on the owner key being stored.
    /// </summary>
    private static Task OwnerLifetimeLicensePolicy(string root)
    {
        // Leading and trailing spaces and mixed case in the address must still be recognised as
        // the owner account.
        Assert(OwnerLicensePolicy.IsOwnerEmail("  OWNER.ACCOUNT@mail.example "),
            "a conta proprietária deve ser reconhecida sem depender de caixa ou espaços");
        Assert(!OwnerLicensePolicy.IsOwnerEmail("cliente@example.com"),
            "a regra vitalícia não pode atingir contas de clientes");

        var paths = new AppPaths(Path.Combine(root, $"owner-lifetime-{Guid.NewGuid():N}"));
        var store = new AccountLocalStore(paths);
        // The licence key is derived from a hardware string. The store must then report
        // owner-lifetime status and return that same key.
        var ownerLicense = OwnerLicensePolicy.CreateDeviceBoundLicenseKey("hw2:OWNER-QEMU-LAB");
        store.SaveOwnerLifetimeLicense(ownerLicense, "Owner.account@mail.example");
        Assert(store.IsOwnerLifetimeLicense() && store.LoadLicenseKey() == ownerLicense,
            "a autorização vitalícia local deve ficar protegida no armazenamento da conta");

        var service = new WinPeManifestService(paths);
        var disk = new DiskInfo
        {
            Number = "92",
            Model = "Mídia WinPE proprietária",
            BusType = "USB",
            SizeBytes = 32L * 1024 * 1024 * 1024,
            SerialNumber = "OWNER-LAB-001",
            PnpDeviceId = @"USBSTOR\DISK&VEN_LORVIMEX\OWNER-LAB-001"
        };
        // Even with the owner key stored, creating the manifest without the ownerLifetime flag
        // must produce OwnerLifetime false. A stored key alone never grants the permanent scope.
        var localCreate = service.CreateManifestForCurrentInstall(disk);
        Assert(localCreate.Success
               && localCreate.Manifest is { OwnerLifetime: false },
            "estado proprietário local não pode emitir WinPE vitalício sem sessão confirmada");

        var create = service.CreateManifestForCurrentInstall(
            disk, ownerLifetime: true);
        Assert(create.Success
               && create.Manifest is { OwnerLifetime: true },
            "WinPE criado durante sessão proprietária confirmada deve registrar o escopo vitalício");
        var manifest = create.Manifest!;
        // Expiry must equal LifetimeExpirationUtc exactly and must still count as fresh without
        // any refresh.
        Assert(manifest.LicenseExpiresAtUtc
               == OwnerLicensePolicy.LifetimeExpirationUtc
               && WinPeManifestService.IsLicenseFresh(manifest),
            "o manifesto vitalício deve permanecer válido sem renovação periódica");

        var changedHardwareDisk = new DiskInfo
        {
            Number = "92",
            Model = "Controladora SCSI genérica",
            BusType = "SCSI",
            SizeBytes = disk.SizeBytes,
            SerialNumber = "SERIAL-ALTERADO-PE",
            PnpDeviceId = @"SCSI\DISK&VEN_GENERIC\SERIAL-ALTERADO-PE"
        };
        // This precondition confirms the changed disk really fails the normal hardware match, so
        // the next assertion exercises the lifetime path and not an ordinary match.
        Assert(!WinPeManifestService.MatchesMediaHardware(
                changedHardwareDisk, manifest),
            "o cenário de regressão precisa reproduzir a identidade diferente exposta pelo WinPE");
        // The authorization needs both a manifest marked OwnerLifetime and the
        // ownerLifetimeAuthorized argument. The next assertion clears the manifest flag and must
        // then be refused.
        Assert(WinPeManifestService.IsRuntimeMediaAuthorized(
                   manifest, [changedHardwareDisk], ownerLifetimeAuthorized: true),
            "WinPE vitalício deve reconhecer o mesmo manifesto externo " +
            "quando a ponte muda a identidade física");
        Assert(!WinPeManifestService.IsRuntimeMediaAuthorized(
                   manifest with { OwnerLifetime = false }, [changedHardwareDisk],
                   ownerLifetimeAuthorized: true),
            "a tolerância da mídia proprietária não pode liberar licenças de clientes");

        // This exercises a server refresh of a lifetime manifest without owner authorization. The
        // result is not inspected, so the step only requires the call to return without throwing.
        service.ApplyServerLicenseRefresh(
            manifest,
            DateTimeOffset.UtcNow.AddDays(7),
            [disk],
            ownerLifetimeAuthorized: false);

        var mainViewModelSource = File.ReadAllText(FindRepositoryFile(Path.Combine(
            "ViewModels", "MainViewModel.cs")));
        var winPeServiceSource = File.ReadAllText(FindRepositoryFile(Path.Combine(
            "Services", "WinPeCreationService.cs")));
        var manifestSource = File.ReadAllText(FindRepositoryFile(Path.Combine(
            "Services", "WinPeManifestService.cs")));
        var ownerPolicySource = File.ReadAllText(FindRepositoryFile(Path.Combine(
            "Services", "OwnerLicensePolicy.cs")));
        // These are text checks. Lifetime status must come from the account GetMeAsync email
        // check, the service must refuse a lifetime manifest without an account token, and no
        // local recovery-password or stored-key activation names may exist.
        Assert(manifestSource.Contains("expected.OwnerLifetime", StringComparison.Ordinal)
               && manifestSource.Contains("ownerLifetimeAuthorized &&", StringComparison.Ordinal)
               && mainViewModelSource.Contains("GetMeAsync(session.Token", StringComparison.Ordinal)
               && mainViewModelSource.Contains("ownerLifetimeAuthorized: ownerLifetime", StringComparison.Ordinal)
               && mainViewModelSource.Contains("if (OwnerLicensePolicy.IsOwnerEmail(me.User.Email))", StringComparison.Ordinal)
               && mainViewModelSource.Contains("AccountLicenseTimeRemaining = \"Vitalícia\"", StringComparison.Ordinal)
               && !mainViewModelSource.Contains("TryActivateStoredOwnerLifetimeLicense", StringComparison.Ordinal)
               && !mainViewModelSource.Contains("VerifyRecoveryPassword", StringComparison.Ordinal)
               && winPeServiceSource.Contains("manifestResult.Manifest!.OwnerLifetime && string.IsNullOrWhiteSpace(accountToken)",
                   StringComparison.Ordinal)
               && mainViewModelSource.Contains("IsRuntimeMediaAuthorized(manifest, connectedDisks)",
                   StringComparison.Ordinal)
               && !ownerPolicySource.Contains("RecoveryPassword", StringComparison.Ordinal),
            "a licença completa e o WinPE vitalício devem depender da conta proprietária autenticada, sem atalho local");
        return Task.CompletedTask;
    }
}
