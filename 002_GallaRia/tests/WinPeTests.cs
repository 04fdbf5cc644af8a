/*
 * Tests the WinPE manifest service and the media creation service. Issue stores a licence key for
 * a throwaway install in a temporary folder, then asks for a manifest bound to a simulated USB
 * stick. Most tests start from that manifest and make variants with record with-expressions. The
 * manifest tests cover licence freshness, hardware and portable-media binding, runtime selection
 * and the image journal. The script tests search the generated batch text for markers and compare
 * their positions.
 */
using GallaRia.Models;
using GallaRia.Services;
using Xunit;

namespace GallaRia.Tests.WinPe;

/// <summary>The WinPE media licence (manifest), the runtime's choice of manifest, the image journal and the generated media scripts.</summary>
public sealed class WinPeTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("winpe-tests-").FullName;
    private readonly AppPaths paths;

    /// <summary>
    /// Each test gets its own app folder, so a stored licence or settings never carry over between
    /// tests.
    /// </summary>
    public WinPeTests() => paths = new AppPaths(Path.Combine(root, "app"));

    public void Dispose() => Directory.Delete(root, recursive: true);

    /// <summary>
    /// The serial forms the last part of the PnP device ID. reportedSerial replaces only
    /// SerialNumber, which lets a disk report a different serial behind a bridge.
    /// </summary>
    private static DiskInfo Stick(string number, string serial, string pnpPrefix = @"USBSTOR\DISK&VEN_LAB", string bus = "USB",
        string? reportedSerial = null, bool system = false) => new()
    {
        Number = number, Model = "Pendrive", BusType = bus, SizeBytes = 32L << 30, IsSystem = system,
        SerialNumber = reportedSerial ?? serial, PnpDeviceId = $@"{pnpPrefix}\{serial}"
    };

    private WinPeManifest Issue(DiskInfo disk, bool ownerLifetime = false)
    {
        // The key must be stored before the manifest is requested; without it creation is refused,
        // as the next test shows.
        new AccountLocalStore(paths).SaveLicenseKey("TEST-WINPE-LICENSE");
        var result = new WinPeManifestService(paths).CreateManifestForCurrentInstall(disk, "light", "en-US", ownerLifetime);
        // If creation fails, the assertion shows the failure message.
        Assert.True(result.Success, result.Message);
        return result.Manifest!;
    }

    [Fact]
    public void UsbMediaManifestNeedsTheStoredLicenceAndLivesOneRefreshInterval()
    {
        var disk = Stick("7", "LAB-001");
        // No key has been stored yet in this test's folder.
        var refused = new WinPeManifestService(paths).CreateManifestForCurrentInstall(disk);
        Assert.False(refused.Success);
        Assert.Contains(SupportErrorCodes.WinPeCreateLicense, refused.Message);

        var manifest = Issue(disk);
        Assert.True(WinPeManifestService.IsCurrentManifest(manifest) && WinPeManifestService.UsesSingleImageFeatureProfile(manifest));
        // MaxMediaPerInstall is 0 for this manifest.
        Assert.Equal(("light", "en-US", 0, "TEST-WINPE-LICENSE"), (manifest.AppTheme, manifest.AppLanguage, manifest.MaxMediaPerInstall, manifest.LicenseKey));
        // The expiry is exactly one refresh interval, seven days, after the last refresh.
        Assert.Equal(WinPeManifestService.LicenseRefreshInterval, manifest.LicenseExpiresAtUtc - manifest.LastLicenseRefreshUtc);
        Assert.Equal(TimeSpan.FromDays(7), WinPeManifestService.LicenseRefreshInterval);
        Assert.True(WinPeManifestService.IsLicenseFresh(manifest));
        // A manifest matches the signature and size it was issued for.
        Assert.True(WinPeManifestService.MatchesPortableMedia(manifest, manifest.MediaDiskSignature, disk.SizeBytes));
    }

    [Fact]
    public void LicenceExpiresAtItsDateOrOneIntervalAfterTheLastRefreshWhicheverComesFirst()
    {
        var manifest = Issue(Stick("7", "LAB-001"));
        var now = manifest.LastLicenseRefreshUtc;
        // A server renewal pushes the expiry to 90 days, but freshness still ends seven days after
        // the last refresh: day 6 passes, and 7 days plus a minute fails.
        var renewedByServer = manifest with { LicenseExpiresAtUtc = now.AddDays(90) };

        Assert.True(WinPeManifestService.IsLicenseFresh(renewedByServer, now.AddDays(6)));
        Assert.False(WinPeManifestService.IsLicenseFresh(renewedByServer, now.AddDays(7).AddMinutes(1)));
        // An earlier expiry wins, so an expiry at day 1 fails at day 2. A missing expiry or an
        // empty key fails at once.
        Assert.False(WinPeManifestService.IsLicenseFresh(manifest with { LicenseExpiresAtUtc = now.AddDays(1) }, now.AddDays(2)));
        Assert.False(WinPeManifestService.IsLicenseFresh(manifest with { LicenseExpiresAtUtc = null }, now));
        Assert.False(WinPeManifestService.IsLicenseFresh(manifest with { LicenseKey = "" }, now));

        var lifetime = Issue(Stick("8", "OWNER-001"), ownerLifetime: true);
        // An owner lifetime manifest takes the fixed lifetime expiry and stays fresh five years
        // later, so the seven-day rule does not apply to it.
        Assert.Equal(OwnerLicensePolicy.LifetimeExpirationUtc, lifetime.LicenseExpiresAtUtc);
        Assert.True(WinPeManifestService.IsLicenseFresh(lifetime, now.AddYears(5)));
    }

    [Fact]
    public void MediaBindingFollowsTheSameStickBehindABridgeButNoOtherDisk()
    {
        var disk = Stick("7", "LAB-001");
        var manifest = Issue(disk);
        // This is the same stick seen through a bridge: SCSI bus, a different PnP prefix, a
        // different reported serial and "&0" appended to the instance part.
        var bridged = Stick("7", "LAB-001&0", @"SCSI\DISK&VEN_LAB&PROD_BRIDGE", "SCSI", "BRIDGE-SERIAL");
        var other = Stick("9", "LAB-002");

        Assert.True(WinPeManifestService.MatchesMediaHardware(bridged, manifest));
        Assert.False(WinPeManifestService.MatchesMediaHardware(other, manifest));
        // With ManifestVersion 2 and no hardware hashes, only the identical disk matches and the
        // bridged view is refused.
        Assert.False(WinPeManifestService.MatchesMediaHardware(bridged, manifest with { ManifestVersion = 2, MediaHardwareHashes = null }));
        Assert.True(WinPeManifestService.MatchesMediaHardware(disk, manifest with { ManifestVersion = 2, MediaHardwareHashes = null }));
        Assert.NotEqual(WinPeManifestService.ComputeMediaHardwareHash(disk), WinPeManifestService.ComputeMediaHardwareHash(other));

        // Portable matching needs both signature and size. A signature one off, or 512 bytes less
        // in size, fails. A zero signature fails even against zero.
        Assert.False(WinPeManifestService.MatchesPortableMedia(manifest, manifest.MediaDiskSignature + 1, disk.SizeBytes));
        Assert.False(WinPeManifestService.MatchesPortableMedia(manifest, manifest.MediaDiskSignature, disk.SizeBytes - 512));
        Assert.False(WinPeManifestService.MatchesPortableMedia(manifest with { MediaDiskSignature = 0 }, 0, disk.SizeBytes));
    }

    [Fact]
    public void RuntimeKeepsItsOwnMediaAndAuthorizesOnlyAFreshLicenceOnThatMedia()
    {
        var disk = Stick("7", "LAB-001");
        var manifest = Issue(disk);
        // with { } makes a new instance, so Assert.Same below can tell the copies apart.
        var renewed = manifest with { };
        renewed.LastLicenseRefreshUtc = manifest.LastLicenseRefreshUtc.AddMinutes(1);
        var otherMedia = Issue(Stick("9", "LAB-002"));
        otherMedia.LastLicenseRefreshUtc = manifest.LastLicenseRefreshUtc.AddMinutes(2);
        var oldCopy = manifest with { };
        oldCopy.LastLicenseRefreshUtc = manifest.LastLicenseRefreshUtc.AddDays(-1);

        // otherMedia is the newest but bound to another stick, and oldCopy is older, so renewed
        // wins. Without renewed, the current manifest is kept. With no current manifest, nothing
        // is chosen.
        Assert.Same(renewed, WinPeManifestService.SelectRuntimeManifest(manifest, [otherMedia, renewed, oldCopy]));
        Assert.Same(manifest, WinPeManifestService.SelectRuntimeManifest(manifest, [otherMedia, oldCopy]));
        Assert.Null(WinPeManifestService.SelectRuntimeManifest(null, [otherMedia]));

        // Authorization needs the manifest's disk among the attached disks, even when it is not
        // first in the list.
        Assert.True(WinPeManifestService.IsRuntimeMediaAuthorized(manifest, [Stick("9", "LAB-002"), disk]));
        Assert.False(WinPeManifestService.IsRuntimeMediaAuthorized(manifest, [Stick("9", "LAB-002")]));
        var expired = manifest with { };
        // An expiry one second in the past refuses even the right disk.
        expired.LicenseExpiresAtUtc = DateTimeOffset.UtcNow.AddSeconds(-1);
        Assert.False(WinPeManifestService.IsRuntimeMediaAuthorized(expired, [disk]));

        var lifetime = Issue(Stick("8", "OWNER-001"), ownerLifetime: true);
        // A lifetime manifest accepts a stick whose serial changed only when the caller passes
        // ownerLifetimeAuthorized and the manifest itself has OwnerLifetime set.
        Assert.True(WinPeManifestService.IsRuntimeMediaAuthorized(lifetime, [Stick("8", "CHANGED")], ownerLifetimeAuthorized: true));
        Assert.False(WinPeManifestService.IsRuntimeMediaAuthorized(lifetime, [Stick("8", "CHANGED")]));
        Assert.False(WinPeManifestService.IsRuntimeMediaAuthorized(lifetime with { OwnerLifetime = false }, [Stick("8", "CHANGED")], ownerLifetimeAuthorized: true));
    }

    [Fact]
    public void ImageJournalStandsBesideTheImagesAndNamesTheMediaThatMadeThem()
    {
        var manifest = Issue(Stick("7", "LAB-001"));
        var media = Path.Combine(root, "media");
        // The manifest goes in the media's data folder, and the image sits in the backups folder
        // beside it.
        WinPeManifestService.SaveManifest(Path.Combine(media, "LorvimexData", "winpe-manifest.json"), manifest);
        var image = Path.Combine(media, "LorvimexBackups", "pc.brdx");
        Directory.CreateDirectory(Path.GetDirectoryName(image)!);
        File.WriteAllBytes(image, new byte[64]);
        var service = new WinPeManifestService(paths);
        var started = DateTimeOffset.UtcNow.AddMinutes(-5);

        // The same image is recorded twice. The journal keeps one entry, the later one, whose 87
        // seconds give 87,000 ms.
        service.RecordImageCreated(image, started, started.AddSeconds(10), 64);
        var record = service.RecordImageCreated(image, started, started.AddSeconds(87), 64);
        var found = WinPeManifestService.FindImageRecord(image);

        Assert.NotNull(found);
        // The record carries the media and instance IDs from the manifest on the media, and the
        // image name without its extension.
        Assert.Equal((record!.ImageUid, 87_000L, manifest.MediaUid, manifest.InstanceId, "pc"),
            (found.ImageUid, found.DurationMilliseconds, found.MediaUid, found.WinPeInstanceId, found.ImageName));
        // The journal is in a subfolder of the backups folder, not in the data folder that holds
        // the manifest.
        Assert.Single(System.Text.Json.JsonSerializer.Deserialize<WinPeImageRecord[]>(
            File.ReadAllText(Path.Combine(media, "LorvimexBackups", ".lorvimex", "image-journal.json")))!);
        Assert.False(File.Exists(Path.Combine(media, "LorvimexData", "image-journal.json")));

        var elsewhere = Path.Combine(root, "plain", "Backups", "x.brdx");
        Directory.CreateDirectory(Path.GetDirectoryName(elsewhere)!);
        File.WriteAllBytes(elsewhere, [1]);
        // An image outside that media layout gets no record and no lookup result.
        Assert.Null(service.RecordImageCreated(elsewhere, started, started, 1));
        Assert.Null(WinPeManifestService.FindImageRecord(elsewhere));
    }

    /// <summary>
    /// Builds the USB create script for disk 5 with fixed tool paths and pt-BR.
    /// </summary>
    private static string Create(int disk = 5) => WinPeCreationService.BuildCreateScript(disk, @"C:\App", @"C:\W", @"C:\ADK\copype.cmd",
        @"C:\ADK\MakeWinPEMedia.cmd", @"C:\ADK\bootsect.exe", @"C:\ADK\DandISetEnv.bat", @"C:\ADK\OC", @"C:\D", @"C:\M\m.json", "pt-BR");

    [Fact]
    public void CreateScriptRefusesTheSystemDiskAndSizesThePartitionsBeforeWipingAnything()
    {
        var script = Create();
        // InRange(index, 0, wipe) also fails when a marker is missing, because IndexOf then
        // returns -1.
        int wipe = script.IndexOf("Clear-Disk", StringComparison.Ordinal);
        Assert.Contains("set \"DISKNUMBER=5\"", script);
        Assert.InRange(script.IndexOf("if ($disk.IsBoot -or $disk.IsSystem) {", StringComparison.Ordinal), 0, wipe);
        Assert.InRange(script.IndexOf("$disk.Size -ne [long]$expected.media_disk_size_bytes", StringComparison.Ordinal), 0, wipe);
        // The boot partition size leaves 2% headroom, rounded up to whole MB. For example, 490 MiB
        // of files gives 490 / 0.98 = 500 MB, and the disk must then hold that plus 1024 MB.
        Assert.InRange(script.IndexOf("$bootMb=[Math]::Ceiling(($bytes/0.98)/1MB)", StringComparison.Ordinal), 0, wipe);
        Assert.InRange(script.IndexOf("if ($disk.Size -lt (($bootMb + 1024) * 1MB))", StringComparison.Ordinal), 0, wipe);
        Assert.Contains("-Size ($bootMb * 1MB) -MbrType 0x0C -IsActive", script);
        // The signature set on the disk is the one recorded in the manifest's expected values.
        Assert.Contains("Set-Disk -Number $number -Signature ([uint32]$expected.media_disk_signature)", script);
        // The image is committed and unmounted before the partition step runs.
        Assert.True(script.IndexOf("/Unmount-Image /MountDir:\"%MOUNT%\" /Commit", StringComparison.Ordinal) < script.IndexOf("call :LorvimexPowerShell partition", StringComparison.Ordinal));
    }

    [Fact]
    public void EveryPowerShellStepThatAScriptCallsStandsInThatScriptAndOnlyTheUsbCreateWipesADisk()
    {
        string[] scripts =
        [
            Create(),
            WinPeCreationService.BuildUpdateScript(5, @"C:\App", @"C:\W", "c", "m", "b", "d", "o", @"C:\D", @"C:\M\m.json", "en-US"),
            WinPeCreationService.BuildIsoScript(@"C:\App", @"C:\W", "c", "m", "b", "d", "o", @"C:\D", @"C:\M\m.json", @"C:\x.iso", "BRUDISO_1", "pt-BR"),
            WinPeCreationService.BuildPxeMediaScript(@"C:\App", @"C:\W", @"C:\P", "c", "m", "b", "d", "o", @"C:\D", @"C:\M\m.json", "pt-BR")
        ];
        foreach (var script in scripts)
        {
            // Each PowerShell step called through the shared subroutine needs its begin marker,
            // followed by CRLF, after the subroutine label and before its own end marker. A call
            // to a step the script lacks fails here.
            foreach (System.Text.RegularExpressions.Match call in System.Text.RegularExpressions.Regex.Matches(script, @"call :LorvimexPowerShell (\w+)"))
            {
                var name = call.Groups[1].Value;
                Assert.InRange(script.IndexOf("#LORVIMEX_PS_BEGIN " + name + "\r\n", StringComparison.Ordinal), script.IndexOf(":LorvimexPowerShell\r\n", StringComparison.Ordinal), script.IndexOf("#LORVIMEX_PS_END " + name, StringComparison.Ordinal));
            }
            // All four scripts copy the manifest into the mounted image and exclude the drivers
            // folder and the app's data folder from the app copy.
            Assert.Contains("copy /Y \"%MANIFEST%\" \"%MOUNT%\\GallaRia\\LorvimexData\\winpe-manifest.json\"", script);
            Assert.Contains("/XD \"%APPDIR%\\assets\\winpe-drivers\" \"%APPDIR%\\LorvimexData\"", script);
        }
        Assert.Contains("Clear-Disk", scripts[0]);
        // Only the USB create script may wipe; the update, ISO and PXE scripts must contain none
        // of these disk-changing cmdlets.
        foreach (var script in scripts.Skip(1))
            foreach (var forbidden in new[] { "Clear-Disk", "Initialize-Disk", "New-Partition", "Format-Volume" })
                Assert.DoesNotContain(forbidden, script);
        // The update script compares the media UID on the media with the expected one. The ISO
        // script passes the volume label together with the boot data.
        Assert.Contains("$actual.media_uid -ne $expected.media_uid", scripts[1]);
        Assert.Contains("-lBRUDISO_1 -bootdata:2#p0", scripts[2]);
    }

    [Fact]
    public async Task CreationRefusesProtectedDisksBeforeAnyToolRuns()
    {
        var store = new ApplicationSettingsStore(paths);
        var settings = store.Load();
        var protectedStick = Stick("6", "PROTECTED-1");
        // The stick is protected through a stored settings identity, not through IsSystem.
        settings.ProtectedDiskIdentities.Add(BackupAutomationPlan.IdentityFor(protectedStick));
        store.Save(settings);
        var service = new WinPeCreationService(paths);
        var manifest = Issue(protectedStick);

        foreach (var disk in new[] { protectedStick, Stick("7", "SYS-1", system: true) })
        {
            // Both the user-protected stick and a system disk fail validation; the code is the
            // bracketed prefix of the message.
            var result = await service.CreateAsync(disk, null, null, CancellationToken.None, null, manifest);
            Assert.False(result.Success);
            Assert.StartsWith("[" + SupportErrorCodes.WinPeCreateValidation + "]", result.Message);
        }
        // For a free stick, a manifest flagged for owner lifetime fails with the licence code
        // instead.
        var lifetime = await service.CreateAsync(Stick("9", "FREE-1"), null, null, CancellationToken.None, null, manifest with { OwnerLifetime = true });
        Assert.StartsWith("[" + SupportErrorCodes.WinPeCreateLicense + "]", lifetime.Message);
    }

    [Fact]
    public void PxeMediaIsMovedOnlyWhenCompleteAndTheStaticBootFilesAreReused()
    {
        var workspace = Path.Combine(root, "work");
        var target = Path.Combine(root, "pxe-root");
        string[] files = [Path.Combine("EFI", "Boot", "bootx64.efi"), Path.Combine("sources", "boot.wim"), Path.Combine("Boot", "BCD"), Path.Combine("Boot", "boot.sdi")];
        // Every file except bootx64.efi is written, so the media is incomplete.
        foreach (var file in files.Skip(1))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(workspace, "media", file))!);
            File.WriteAllText(Path.Combine(workspace, "media", file), file);
        }
        // An incomplete media folder throws, and nothing is created at the target.
        Assert.Throws<IOException>(() => WinPeCreationService.FinalizePxeMediaRoot(workspace, target));
        Assert.False(Directory.Exists(target));

        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(workspace, "media", files[0]))!);
        File.WriteAllText(Path.Combine(workspace, "media", files[0]), "efi");
        // Once the media is complete, all four files are moved and the workspace media folder is
        // gone.
        WinPeCreationService.FinalizePxeMediaRoot(workspace, target);
        Assert.All(files, file => Assert.True(File.Exists(Path.Combine(target, file))));
        Assert.False(Directory.Exists(Path.Combine(workspace, "media")));

        var cache = Path.Combine(root, "cache");
        // The template keeps the three boot files and leaves out boot.wim.
        WinPeCreationService.SavePxeBootMediaTemplate(target, cache);
        Assert.Equal(3, Directory.GetFiles(cache, "*", SearchOption.AllDirectories).Length);
        Assert.False(File.Exists(Path.Combine(cache, files[1])));

        var script = WinPeCreationService.BuildPxeMediaScript(@"C:\App", @"C:\W", @"C:\P", "c", "m", "b", "d", "o", @"C:\D", @"C:\M\m.json", "pt-BR");
        // With a cache, the WIM check comes before the jump to the copy label, the copy label
        // before the copype call, and the base-ready label before the mount. Without a cache the
        // script is returned unchanged.
        var applied = WinPeCreationService.ApplyPreparedBaseCache(script, @"C:\ADK\winpe.wim", cache);
        Assert.True(applied.IndexOf("/Get-WimInfo /WimFile:\"C:\\ADK\\winpe.wim\"", StringComparison.Ordinal) < applied.IndexOf("goto :LorvimexPxeCopyPe", StringComparison.Ordinal));
        Assert.True(applied.IndexOf(":LorvimexPxeCopyPe", StringComparison.Ordinal) < applied.IndexOf("call \"%COPYPE%\" amd64", StringComparison.Ordinal));
        Assert.True(applied.IndexOf(":LorvimexPxeBaseReady", StringComparison.Ordinal) < applied.IndexOf("/Mount-Image", StringComparison.Ordinal));
        Assert.Equal(script, WinPeCreationService.ApplyPreparedBaseCache(script, @"C:\ADK\winpe.wim", null));
    }

    [Fact]
    public void DriverStagingTakesIntelStorageFromTheDriverStoreAndRefusesAnOversizedBundle()
    {
        var store = Path.Combine(root, "FileRepository");
        var raid = Directory.CreateDirectory(Path.Combine(store, "iastor.inf_amd64")).FullName;
        // Only this folder holds a SCSIAdapter-class inf listing vendor 8086. The Net-class inf of
        // the same vendor and the SCSIAdapter inf of vendor 1022 are left out.
        File.WriteAllText(Path.Combine(raid, "iastor.inf"), "[Version]\r\nClass=SCSIAdapter\r\n[Models]\r\nPCI\\VEN_8086&DEV_2822=Install");
        var net = Directory.CreateDirectory(Path.Combine(store, "net.inf_amd64")).FullName;
        File.WriteAllText(Path.Combine(net, "net.inf"), "[Version]\r\nClass=Net\r\nPCI\\VEN_8086&DEV_15B8");
        var amd = Directory.CreateDirectory(Path.Combine(store, "amd.inf_amd64")).FullName;
        File.WriteAllText(Path.Combine(amd, "amd.inf"), "[Version]\r\nClass=SCSIAdapter\r\nPCI\\VEN_1022&DEV_7905");

        var storage = WinPeCreationService.LocateIntelStorageDriverBundles(store);
        Assert.Equal(raid, Assert.Single(storage).DirectoryPath);

        var app = Path.Combine(root, "app-dir");
        var touchpad = Directory.CreateDirectory(Path.Combine(app, "assets", "winpe-drivers", "gpio")).FullName;
        File.WriteAllText(Path.Combine(touchpad, "gpio.inf"), "[Version]");
        File.WriteAllText(Path.Combine(touchpad, "i2c.inf"), "[Version]");
        // Two touchpad infs plus the one storage inf make three staged infs.
        var bundle = WinPeCreationService.LocateTouchpadDriverBundle(app);
        var staged = WinPeCreationService.StageWinPeDriverBundles(Path.Combine(root, "staged"), bundle, storage);
        Assert.Equal(3, staged.InfCount);

        // A file of exactly the maximum size plus the two 9-byte infs puts the bundle over the
        // limit, so no bundle is returned.
        File.WriteAllBytes(Path.Combine(touchpad, "big.sys"), new byte[WinPeCreationService.MaximumTouchpadDriverBundleBytes]);
        Assert.Null(WinPeCreationService.LocateTouchpadDriverBundle(app));
    }
}
