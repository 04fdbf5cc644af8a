/*
 * Feeds fixed JSON, byte buffers and flags to the inventory, SMART, health, online and preparation
 * services. It checks the parsed disks, the health classifications and the generated PowerShell
 * text. Row builds inventory entries and AtaTable builds raw ATA attribute tables. DiskInfo
 * objects pass through ApplySmart to show how a reading, a snapshot and the thresholds combine
 * into one status. The script tests check both which commands appear and that the guards precede
 * the commands that change a disk.
 */
using System.Text;
using GallaRia.Models;
using GallaRia.Services;
using Xunit;

namespace GallaRia.Tests.Disks;

/// <summary>Disk inventory, SMART, benchmark and prepare disk: the parsing and script building that run here.</summary>
public sealed class DiskTests
{
    /// <summary>
    /// This suffix is appended to interface paths, and the parsers drop it, as the expected PnP ids
    /// show.
    /// </summary>
    private const string DiskInterface = "#{53f56307-b6bf-11d0-94f2-00a0c91efb8b}";

    /// <summary>
    /// Each row is a USB disk whose path differs only in the bay segment. The serial defaults to
    /// one shared value, so rows collide on serial and must be told apart by PnP instance.
    /// </summary>
    private static string Row(int number, string bay, string serial = "DUPLICADO01") =>
        $$"""{"Number":{{number}},"Model":"JMicron Generic","BusType":"USB","SizeBytes":500107862016,"UsedBytes":1073741824,"PartitionStyle":"GPT","SerialNumber":"{{serial}}","Path":"\\\\?\\usbstor#disk&ven_jmicron&prod_generic#{{bay}}&0{{DiskInterface}}","OperationalStatus":"Online","HealthStatus":"Healthy","FileSystemSummary":"NTFS"}""";

    [Fact]
    public void StorageInventoryBecomesDisksWithPnpIdentityAndWmiFallbackStaysBlocked()
    {
        var disks = DiskInventoryService.ParseInventory($$"""
            [{{Row(2, "bay1")}},{{Row(1, "bay2")}},
             {"Number":0,"Model":"WDC WD10","BusType":"SCSI","SizeBytes":1000204886016,"IsBoot":true,"IsSystem":true,
              "PnpDeviceId":"SCSI\\DISK&VEN_WDC\\4&1&0","OperationalStatus":"WMIOnly","IsReadOnly":true}]
            """);

        // The rows arrive as 2, 1, 0 and come back sorted by number, so disks[2] below is disk 2
        // in bay1.
        Assert.Equal(["0", "1", "2"], disks.Select(disk => disk.Number));
        var bay1 = disks[2];
        // From the path, the \\?\ prefix and the interface suffix are removed, '#' becomes '\' and
        // letters are upper-cased.
        Assert.Equal(@"USBSTOR\DISK&VEN_JMICRON&PROD_GENERIC\BAY1&0", bay1.PnpDeviceId);
        // 500,107,862,016 / 1024³ ≈ 465.76, shown with one decimal and a comma separator;
        // 1,073,741,824 bytes is exactly 1,0 GB.
        Assert.Equal("465,8 GB", bay1.SizeLabel);
        Assert.Equal("1,0 GB", bay1.UsedLabel);
        Assert.Equal("NTFS", bay1.FileSystemSummary);
        Assert.Equal("Disponível", bay1.PickerStatusLabel);
        // Two docks' bays report the same serial: the PnP instance keeps them apart, and survives renumbering.
        Assert.NotEqual(bay1.StableIdentity, disks[1].StableIdentity);
        var renumbered = DiskInventoryService.ParseInventory($"[{Row(5, "bay1")}]")[0];
        Assert.Equal(bay1.StableIdentity, renumbered.StableIdentity);

        var wmiOnly = disks[0];
        Assert.Equal(@"SCSI\DISK&VEN_WDC\4&1&0", wmiOnly.PnpDeviceId);
        // The WMI-only disk is marked pending while keeping its read-only and boot/system flags,
        // so CanUseAsCloneTarget and CanUseAsRestoreTarget in MainViewModel both reject it.
        Assert.True(wmiOnly.IsSafetyAssessmentPending && wmiOnly.IsReadOnly && wmiOnly.IsProtectedSystemDisk);
        Assert.Equal("Verificando disco…", wmiOnly.PickerStatusLabel);
    }

    [Fact]
    public void FallbackScriptClearsOfflineWindowsFlagsInWinPeAndRefreshesStorageOnlyWhenForced()
    {
        // From the assertions, the second argument requests the storage refresh and the third
        // marks WinPE. In WinPE the boot and system flags are forced to false in the script.
        var winPe = DiskInventoryService.BuildFallbackInventoryScript("X", false, true);
        Assert.Contains("$isWinPe = $true", winPe);
        Assert.Contains("IsBoot = if ($isWinPe) { $false }", winPe);
        Assert.Contains("IsSystem = if ($isWinPe) { $false }", winPe);
        Assert.Contains("$appLetter = 'X'", winPe);
        Assert.Contains("OperationalStatus = 'WMIOnly'", winPe);
        Assert.DoesNotContain("Update-Disk", winPe);

        // The application path c:\ is reduced to its upper-case drive letter C.
        var forced = DiskInventoryService.BuildFallbackInventoryScript(@"c:\", true, false);
        Assert.Contains("$isWinPe = $false", forced);
        Assert.Contains("$appLetter = 'C'", forced);
        // Update-HostStorageCache must run before Get-Disk, so the listing reflects the refreshed
        // cache.
        Assert.True(forced.IndexOf("Update-HostStorageCache", StringComparison.Ordinal) < forced.IndexOf("Get-Disk -ErrorAction Stop", StringComparison.Ordinal));
        Assert.Contains("Update-Disk -Number $_.Number", forced);
    }

    [Fact]
    public void NativeDescriptorAndInterfacePathGiveModelBusSerialAndPnpId()
    {
        // Offsets 12, 16 and 24 hold where the vendor, product and serial strings start (36, 48,
        // 72). Offset 28 holds the bus value 11, which ConvertBusType maps to "SATA".
        var buffer = new byte[96];
        BitConverter.GetBytes(36).CopyTo(buffer, 12);
        BitConverter.GetBytes(48).CopyTo(buffer, 16);
        BitConverter.GetBytes(72).CopyTo(buffer, 24);
        BitConverter.GetBytes(11).CopyTo(buffer, 28);
        Encoding.ASCII.GetBytes("ATA     ").CopyTo(buffer, 36);
        Encoding.ASCII.GetBytes("Samsung SSD 870").CopyTo(buffer, 48);
        Encoding.ASCII.GetBytes("  S6PNNS0T1234  ").CopyTo(buffer, 72);

        var descriptor = WindowsNativeDiskInventory.ParseDeviceDescriptor(buffer)!;
        // The padded "ATA" vendor comes back empty, and the serial loses its surrounding spaces.
        Assert.Equal(("", "Samsung SSD 870", "S6PNNS0T1234"), (descriptor.Vendor, descriptor.Product, descriptor.Serial));
        Assert.Equal("SATA", WindowsNativeDiskInventory.ConvertBusType(descriptor.BusType));
        // A 20-byte buffer yields null instead of throwing.
        Assert.Null(WindowsNativeDiskInventory.ParseDeviceDescriptor(new byte[20]));
        // The lower-case path comes back upper-cased, with '#' turned into '\' and the interface
        // suffix dropped.
        Assert.Equal(@"SCSI\DISK&VEN_NVME&PROD_WD\5&2A&0&000000",
            WindowsNativeDiskInventory.InstanceIdFromInterfacePath(@"\\?\scsi#disk&ven_nvme&prod_wd#5&2a&0&000000" + DiskInterface));

        // Only the case with both flags false and a count of zero asks for protection. Setting
        // either flag, or a count of one, turns it off.
        Assert.True(WindowsNativeDiskInventory.ShouldProtectUnmappedSystemDisk(false, false, 0));
        Assert.False(WindowsNativeDiskInventory.ShouldProtectUnmappedSystemDisk(true, false, 0));
        Assert.False(WindowsNativeDiskInventory.ShouldProtectUnmappedSystemDisk(false, true, 0));
        Assert.False(WindowsNativeDiskInventory.ShouldProtectUnmappedSystemDisk(false, false, 1));
    }

    /// <summary>
    /// The drive is addressed as /dev/pd plus its number. NVMe uses -d nvme. USB bridges named
    /// JMicron, ASMedia or Realtek get their snt type, other USB falls back to sat, and SATA gets
    /// no -d.
    /// </summary>
    [Theory]
    [InlineData("NVMe", "WD Black SN770", "-a -j -d nvme /dev/pd1")]
    [InlineData("USB", "JMicron JMS583 NVMe", "-a -j -d sntjmicron /dev/pd1")]
    [InlineData("USB", "ASMedia ASM2362", "-a -j -d sntasmedia /dev/pd1")]
    [InlineData("USB", "Realtek RTL9210B NVME", "-a -j -d sntrealtek /dev/pd1")]
    [InlineData("USB", "Blueendless USB3.0", "-a -j -d sat /dev/pd1")]
    [InlineData("SATA", "Samsung SSD 870", "-a -j /dev/pd1")]
    public void SmartCtlUsesThePhysicalDriveAliasAndTheBridgeType(string bus, string model, string expected)
        => Assert.Equal(expected, DiskInventoryService.BuildSmartCtlArguments(1, bus, model));

    [Fact]
    public void SmartCtlNvmeOutputKeepsTheDrivesOwnHealthAndTemperatureLimits()
    {
        // Life 97 is 100 minus percentage_used 3; the warning and critical limits come from
        // op_limit_max 84 and critical_limit_max 88.
        var reading = DiskInventoryService.ParseSmartCtlJson("""
            {"smart_support":{"available":true},"smart_status":{"passed":true},
             "nvme_smart_health_information_log":{"critical_warning":0,"temperature":58,"available_spare":100,"available_spare_threshold":10,"percentage_used":3,"power_on_hours":1234},
             "temperature":{"current":58,"op_limit_max":84,"critical_limit_max":88},"power_on_time":{"hours":1234}}
            """);
        var data = reading.Data;
        Assert.Equal(SmartDiskKind.Nvme, data.Kind);
        Assert.Equal((97, 3, 100, 10, 0u), (data.LifeRemainingPercent, data.WearPercent, data.AvailableSparePercent, data.AvailableSpareThresholdPercent, data.CriticalWarning));
        Assert.Equal((58, 84, 88), (data.TemperatureCelsius, data.WarningTemperatureCelsius, data.CriticalTemperatureCelsius));
        Assert.Equal(1234, reading.PowerOnHours);

        var disk = new DiskInventoryService()
            .ApplySmart(new DiskInfo { Number = "1", BusType = "NVMe" }, reading, DiskInventoryService.SmartSnapshot.Empty);
        // 58 °C is above the default 50 °C zone but under the drive's own 84 °C warning limit.
        Assert.Equal(DiskHealthStatus.Healthy, disk.HealthClassification!.OverallStatus);
        Assert.Equal("Vida: 97%", disk.PickerHealthPercentLabel);
    }

    [Fact]
    public void SmartCtlAtaOutputFindsLifeByNameSectorsAndCrcButNotLifeOnHardDisks()
    {
        // rotation_rate 0 marks an SSD. Life 64 comes from Wear_Leveling_Count's normalized value,
        // not its raw 900. Reallocated 3 and CRC errors 7 come from raw values.
        var ssd = DiskInventoryService.ParseSmartCtlJson("""
            {"smart_support":{"available":true},"smart_status":{"passed":true},"rotation_rate":0,"temperature":{"current":38},"power_on_time":{"hours":9000},
             "ata_smart_attributes":{"table":[
               {"id":5,"name":"Reallocated_Sector_Ct","value":100,"raw":{"value":3}},
               {"id":177,"name":"Wear_Leveling_Count","value":64,"raw":{"value":900}},
               {"id":199,"name":"UDMA_CRC_Error_Count","value":100,"raw":{"value":7}}]}}
            """);
        Assert.Equal(SmartDiskKind.SataSsd, ssd.Data.Kind);
        Assert.Equal(64, ssd.Data.LifeRemainingPercent);
        Assert.Equal((3L, 7L, 9000L), (ssd.Data.ReallocatedSectorCount, ssd.UdmaCrcErrorCount, ssd.PowerOnHours));

        var disk = new DiskInventoryService()
            .ApplySmart(new DiskInfo { Number = "2", BusType = "USB" }, ssd, DiskInventoryService.SmartSnapshot.Empty);
        // Once applied, the ATA readings appear on the DiskInfo properties, and the disk
        // classifies as Warning.
        Assert.Equal(DiskHealthStatus.Warning, disk.HealthClassification!.OverallStatus);
        Assert.Equal((64, 3L, 7L), (disk.SmartLifeRemainingPercent, disk.SmartReallocatedSectorCount, disk.SmartUdmaCrcErrorCount));

        // rotation_rate 7200 makes this a hard disk, and the classifier then reports no life
        // percentage at all.
        var hdd = DiskInventoryService.ParseSmartCtlJson("""
            {"smart_support":{"available":true},"rotation_rate":7200,"ata_smart_attributes":{"table":[{"id":202,"name":"Data_Address_Mark_Errs","value":100,"raw":{"value":0}}]}}
            """);
        Assert.Equal(SmartDiskKind.HardDisk, hdd.Data.Kind);
        Assert.Null(new DiskHealthClassifier(new DiskHealthThresholds()).Classify(hdd.Data).RawMetrics.LifeRemainingPercent);
    }

    [Fact]
    public void NvmeHealthLogGivesLifeSpareWarningBitsAndHours()
    {
        // Bytes 1–2 hold 318, read back below as 45 °C (318 − 273). Bytes 3, 4 and 5 hold spare
        // 100, threshold 10 and percentage used 120. Offset 128 holds 5000 power-on hours.
        var log = new byte[512];
        log[0] = 0x04;
        BitConverter.GetBytes((ushort)318).CopyTo(log, 1);
        (log[3], log[4], log[5]) = (100, 10, 120);
        BitConverter.GetBytes(5000UL).CopyTo(log, 128);

        var reading = DiskInventoryService.ParseNvmeHealthLog(log);
        var disk = new DiskInventoryService()
            .ApplySmart(new DiskInfo { Number = "0", BusType = "NVMe" }, reading, DiskInventoryService.SmartSnapshot.Empty);

        // Percentage used 120 is capped, so wear reads 100 and life reads 0.
        Assert.Equal((0, 100, 45, 5000L), (disk.SmartLifeRemainingPercent, disk.SmartWearPercent, disk.SmartTemperatureCelsius, disk.SmartPowerOnHours));
        Assert.Equal(DiskHealthStatus.Critical, disk.HealthClassification!.OverallStatus);
        // A log shorter than 512 bytes, here 100, is rejected with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => DiskInventoryService.ParseNvmeHealthLog(new byte[100]));
    }

    private static byte[] AtaTable(params (int Id, int Value, long Raw)[] attributes)
    {
        // Each attribute takes a 12-byte slot starting at offset 2, so the second one starts at
        // 14. The id sits at +0, the normalized value at +3, and the low six raw bytes at +5.
        var data = new byte[512];
        for (var index = 0; index < attributes.Length; index++)
        {
            var offset = 2 + (index * 12);
            data[offset] = (byte)attributes[index].Id;
            data[offset + 3] = (byte)attributes[index].Value;
            BitConverter.GetBytes(attributes[index].Raw).AsSpan(0, 6).CopyTo(data.AsSpan(offset + 5));
        }

        return data;
    }

    [Fact]
    public void SatTableCreatesNoPercentageWithoutALifeAttribute()
    {
        // The raw 0x1_0000_0010 of attribute 9 reads back as 16 hours, so only its lower bytes
        // count. The raw 0x2D_0021 of attribute 194 gives 33 °C from its low byte 0x21.
        var plain = DiskInventoryService.ParseAtaSmartData(AtaTable((5, 100, 0), (9, 99, 0x1_0000_0010), (194, 67, 0x2D_0021)), SmartDiskKind.SataSsd);
        Assert.True(plain.Data.IsSmartAvailable);
        Assert.Equal((33, 0L, 16L), (plain.Data.TemperatureCelsius, plain.Data.ReallocatedSectorCount, plain.PowerOnHours));
        var disk = new DiskInventoryService()
            .ApplySmart(new DiskInfo { Number = "3" }, plain, DiskInventoryService.SmartSnapshot.Empty);
        // With no life attribute, no percentage is made up and the disk stays Healthy.
        Assert.Null(disk.SmartHealthPercent);
        Assert.False(disk.HasSmartHealthPercentage);
        Assert.Equal(DiskHealthStatus.Healthy, disk.HealthClassification!.OverallStatus);

        // Attribute 231, value 55, supplies life and is reported as the selected attribute.
        // Attribute 197, raw 2, is a pending-sector count, and the theory below makes even one
        // such sector Critical.
        var worn = DiskInventoryService.ParseAtaSmartData(AtaTable((231, 55, 0), (197, 100, 2)), SmartDiskKind.SataSsd);
        var result = new DiskHealthClassifier(new DiskHealthThresholds()).Classify(worn.Data);
        Assert.Equal((55, 231), (result.RawMetrics.LifeRemainingPercent, result.RawMetrics.SelectedAtaLifeAttributeId));
        Assert.Equal(DiskHealthStatus.Critical, result.OverallStatus);
    }

    [Fact]
    public void StorageCountersAndFailurePredictionJoinTheDiskByNumberAndPnpInstance()
    {
        // Counter rows carry a disk number, while Predict rows carry an instance name, so each
        // source joins the disk by a different key.
        var snapshot = DiskInventoryService.ParseSmartSnapshot("""
            {"Counters":[{"Number":4,"MediaType":"HDD","Temperature":36,"TemperatureMax":49,"Wear":null,"PowerOnHours":20000,
                          "ReadErrorsTotal":12,"ReadErrorsUncorrected":1,"WriteErrorsTotal":0,"WriteErrorsUncorrected":0}],
             "Predict":[{"InstanceName":"IDE\\DiskST1000\\5&2b&0&0.0.0_0","PredictFailure":true,"Reason":5}],
             "AtaData":[]}
            """);
        var service = new DiskInventoryService();
        // The Predict row matches despite differing case and its trailing "_0". PredictFailure
        // true classifies Critical and fills the reason.
        var disk = service.ApplySmart(new DiskInfo { Number = "4", PnpDeviceId = @"IDE\DISKST1000\5&2B&0&0.0.0" }, null, snapshot);

        Assert.Equal((true, 36, 49, 20000L, 12L, 1L), (disk.SmartPredictFailure, disk.SmartTemperatureCelsius,
            disk.SmartTemperatureMaxCelsius, disk.SmartPowerOnHours, disk.SmartReadErrorsTotal, disk.SmartReadErrorsUncorrected));
        Assert.Equal(DiskHealthStatus.Critical, disk.HealthClassification!.OverallStatus);
        Assert.NotEmpty(disk.SmartFailureReason);

        // Disk 7 has neither a counter row nor a matching instance, so its status is Unavailable
        // and PredictFailure stays null.
        var unknown = service.ApplySmart(new DiskInfo { Number = "7", PnpDeviceId = @"USBSTOR\OTHER" }, null, snapshot);
        Assert.Equal(DiskHealthStatus.Unavailable, unknown.HealthClassification!.OverallStatus);
        Assert.Equal("SMART: indisponível", unknown.PickerHealthPercentLabel);
        Assert.Null(unknown.SmartPredictFailure);
    }

    [Fact]
    public void HealthChangeOfTheSameDiskIsAnnouncedOnce()
    {
        var service = new DiskInventoryService();
        var events = new List<DiskHealthStatusChangedEventArgs>();
        service.HealthStatusChanged += (_, args) => events.Add(args);
        var disk = new DiskInfo { Number = "1", PnpDeviceId = @"SCSI\DISK&VEN_X\1" };
        DiskInventoryService.SmartReading Life(int life) => new(new SmartDiskData { IsSmartAvailable = true, LifeRemainingPercent = life });

        // The first reading sets Healthy without an event, 95 stays Healthy, and 40 moves to
        // Warning. That gives exactly one event, keyed by the stable identity.
        service.ApplySmart(disk, Life(90), DiskInventoryService.SmartSnapshot.Empty);
        service.ApplySmart(disk, Life(95), DiskInventoryService.SmartSnapshot.Empty);
        service.ApplySmart(disk, Life(40), DiskInventoryService.SmartSnapshot.Empty);

        var change = Assert.Single(events);
        Assert.Equal((disk.StableIdentity, DiskHealthStatus.Healthy, DiskHealthStatus.Warning),
            (change.DiskIdentity, change.PreviousStatus, change.Current.OverallStatus));
    }

    /// <summary>
    /// Spare 8 under the drive's threshold 10 is Critical, and 15, just above it, is too. Spare 40
    /// with no threshold is Warning. Two reallocated sectors give Warning, eleven give Critical,
    /// and one pending sector gives Critical.
    /// </summary>
    [Theory]
    [InlineData(8, 10, null, null, DiskHealthStatus.Critical)]
    [InlineData(15, 10, null, null, DiskHealthStatus.Critical)]
    [InlineData(40, null, null, null, DiskHealthStatus.Warning)]
    [InlineData(100, 10, 0L, 0L, DiskHealthStatus.Healthy)]
    [InlineData(null, null, 2L, 0L, DiskHealthStatus.Warning)]
    [InlineData(null, null, 11L, 0L, DiskHealthStatus.Critical)]
    [InlineData(null, null, 0L, 1L, DiskHealthStatus.Critical)]
    public void SpareAndSectorsTakeTheWorstZone(int? spare, int? driveThreshold, long? reallocated, long? pending, DiskHealthStatus expected)
    {
        var result = new DiskHealthClassifier(new DiskHealthThresholds()).Classify(new SmartDiskData
        {
            IsSmartAvailable = true,
            AvailableSparePercent = spare,
            AvailableSpareThresholdPercent = driveThreshold,
            ReallocatedSectorCount = reallocated,
            CurrentPendingSectorCount = pending
        });
        Assert.Equal(expected, result.OverallStatus);
    }

    [Fact]
    public void ThresholdsComeFromAppSettingsAndFallBackWhenUnreadable()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("disk-thresholds-").FullName, "appsettings.json");
        // healthyLifeMinimumPercent 90 turns life 85 into Warning, and WarningColorHex replaces
        // the colour; both keys take effect despite their different casing.
        File.WriteAllText(path, """{"DiskHealthThresholds":{"healthyLifeMinimumPercent":90,"WarningColorHex":"#ffaa00"}}""");
        var life85 = new SmartDiskData { IsSmartAvailable = true, LifeRemainingPercent = 85 };

        var configured = new DiskHealthClassifier(DiskHealthThresholds.LoadFromAppSettings(path)).Classify(life85);
        Assert.Equal((DiskHealthStatus.Warning, "#ffaa00"), (configured.OverallStatus, configured.OverallColorHex));

        // An unparsable file falls back to the default thresholds, under which life 85 is Healthy.
        File.WriteAllText(path, "{ não é json");
        Assert.Equal(DiskHealthStatus.Healthy, new DiskHealthClassifier(DiskHealthThresholds.LoadFromAppSettings(path)).Classify(life85).OverallStatus);
        Directory.Delete(Path.GetDirectoryName(path)!, recursive: true);
    }

    [Fact]
    public void OnlineScriptSparesBootAndSystemDisksAndTheSummaryCountsEachOutcome()
    {
        var script = WindowsDiskOnlineService.BuildOnlineScript();
        // Only offline disks are brought online, the boot/system check comes before Set-Disk, and
        // read-only is never cleared.
        Assert.Contains("Where-Object { $_.IsOffline }", script);
        Assert.True(script.IndexOf("$disk.IsBoot -or $disk.IsSystem", StringComparison.Ordinal)
            < script.IndexOf("Set-Disk -Number $disk.Number -IsOffline $false", StringComparison.Ordinal));
        Assert.DoesNotContain("-IsReadOnly $false", script);

        // The USB script assigns drive letters to partitions, and neither script contains a
        // command that wipes, formats or initializes a disk.
        var usb = WindowsDiskOnlineService.BuildRemovableStorageScript();
        Assert.Contains("$_.BusType -eq 'USB'", usb);
        Assert.Contains("Add-PartitionAccessPath -AssignDriveLetter", usb);
        foreach (var destructive in new[] { "Clear-Disk", "Format-", "Initialize-Disk" })
        {
            Assert.DoesNotContain(destructive, script + usb);
        }

        // Four results, two Online, one Protected and one Failed, give DiskOnlineSummary(4, 2, 1,
        // 1).
        var summary = WindowsDiskOnlineService.ParseSummary("""
            {"Results":[{"Number":2,"Status":"Online"},{"Number":0,"Status":"Protected"},{"Number":4,"Status":"Failed","Error":"negado"},{"Number":5,"Status":"Online"}]}
            """);
        Assert.Equal(new DiskOnlineSummary(4, 2, 1, 1), summary);
    }

    [Fact]
    public async Task PrepareAndBenchmarkRefuseTheSystemDiskBeforeTouchingIt()
    {
        // The clean script reads disk 3 and checks boot/system before its Clear-Disk line.
        var clean = DiskPreparationService.BuildCleanScript(3);
        Assert.Contains("Get-Disk -Number 3", clean);
        Assert.True(clean.IndexOf("$disk.IsBoot -or $disk.IsSystem", StringComparison.Ordinal)
            < clean.IndexOf("Clear-Disk -Number 3", StringComparison.Ordinal));
        // A null disk fails even when the typed confirmation is given.
        Assert.False((await new DiskPreparationService().CleanDiskAsync(null, "LIMPAR DISCO 3")).Success);

        var system = new DiskInfo { Number = "0", IsSystem = true, SizeBytes = 1 << 30 };
        // The system disk is refused with an InvalidOperationException whose message names boot
        // and system.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => DiskPerformanceTestService.PrepareWritableVolumeAsync(system));
        Assert.Contains("boot, sistema", refused.Message);
        // A non-numeric disk number and a read-only disk are refused the same way.
        await Assert.ThrowsAsync<InvalidOperationException>(() => DiskPerformanceTestService.PrepareWritableVolumeAsync(new DiskInfo { Number = "x" }));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            DiskPerformanceTestService.PrepareWritableVolumeAsync(new DiskInfo { Number = "4", IsReadOnly = true }));
        // A 1 MiB test size is rejected as out of range.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => DiskPerformanceTestService.RunAsync(new DiskInfo { Number = "4" }, 1 << 20));
    }
}
