/*
 * Windows-only laboratory tests that build throwaway VHDX disks, lay out partitions with
 * PowerShell, capture BRDX images and restore them to check how the partition layout is reshaped.
 * RestoreUsesAllLargerVhdx captures a small GPT disk once and restores that one image to three
 * larger disks: once in the default mode, once with KeepOriginal and once with LeaveFreeSpace.
 * LegacyCompactRestoreVhdLab captures an MBR disk straight through the engine, which yields a
 * Legacy image, and restores it through a compact session into a smaller raw file. Every
 * PowerShell step goes through RunOwnedVhdPowerShellAsync, whose prefix throws unless the disk
 * number still matches the owned VHDX and is neither boot nor system. StagingVolumeSelection
 * checks the staging volume choice with in-memory candidates only.
 */
#nullable enable
using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using GallaRia.Engine;
using GallaRia.Models;
using GallaRia.Services;

namespace GallaRia.Tests;

public static partial class LorvimexEngineSelfTests
{
  /// <summary>
  /// The parameter named _ is still used: it is passed as the second argument of CreateImageAsync
  /// below.
  /// </summary>
  private static async Task RestoreUsesAllLargerVhdx(string _)
  {
    // On other platforms the test returns at once and counts as passed, because it needs the
    // Windows Storage cmdlets and VHDX attach.
    if (!OperatingSystem.IsWindows()) { return; }

    // 6L * 1024 * 1024 * 1024 is 6442450944 bytes. The long suffix keeps the product from
    // overflowing Int32, and await using disposes the disk when the method ends.
    await using var sourceVhd = await CompactNtfsCloneStager.CreateAsync(
      6L * 1024 * 1024 * 1024);
    // The Windows partition is 2 GB and holds the marker file that every restore below must keep.
    // The 512 MB partition is created after it, with the GPT type that the default restore check
    // later requires to be gone. The statements before the final object either pipe to Out-Null or
    // assign, so the compressed JSON is the only output.
    const string layoutScript =
      "Initialize-Disk -Number $disk.Number -PartitionStyle GPT -ErrorAction Stop | Out-Null\n" +
      "$esp = New-Partition -DiskNumber $disk.Number -Size 100MB -AssignDriveLetter " +
      "-GptType '{c12a7328-f81f-11d2-ba4b-00a0c93ec93b}' -ErrorAction Stop\n" +
      "Format-Volume -Partition $esp -FileSystem FAT32 -NewFileSystemLabel 'SYSTEM' " +
      "-Confirm:$false -Force -ErrorAction Stop | Out-Null\n" +
      "New-Partition -DiskNumber $disk.Number -Size 16MB " +
      "-GptType '{e3c9e316-0b5c-4db8-817d-f92df00215ae}' -ErrorAction Stop | Out-Null\n" +
      "$windows = New-Partition -DiskNumber $disk.Number -Size 2GB -AssignDriveLetter " +
      "-GptType '{ebd0a0a2-b9e5-4433-87c0-68b6b72699c7}' -ErrorAction Stop\n" +
      "Format-Volume -Partition $windows -FileSystem NTFS -NewFileSystemLabel 'WINDOWS' " +
      "-Confirm:$false -Force -ErrorAction Stop | Out-Null\n" +
      "Set-Content -LiteralPath (([string]$windows.DriveLetter) + ':\\lorvimex-expand-marker.txt') " +
      "-Value 'PRESERVADO' -Encoding Ascii\n" +
      "New-Partition -DiskNumber $disk.Number -Size 512MB " +
      "-GptType '{de94bba4-06d1-4d40-a16a-bfd50179d6ac}' -ErrorAction Stop | Out-Null\n" +
      "[pscustomobject]@{\n" +
      "  WindowsNumber = [int]$windows.PartitionNumber\n" +
      "  WindowsSize = [int64]$windows.Size\n" +
      "} | ConvertTo-Json -Compress";
    // Parsing fails if anything other than the JSON line reaches standard output.
    using var layout = JsonDocument.Parse(
      await RunOwnedVhdPowerShellAsync(sourceVhd, layoutScript, CancellationToken.None));
    int windowsNumber = layout.RootElement.GetProperty("WindowsNumber").GetInt32();
    // The size Windows had at creation is the baseline that the default-mode restore must exceed.
    long originalWindowsSize = layout.RootElement.GetProperty("WindowsSize").GetInt64();
    // The disk is set offline and then brought back online with the disk and host storage cache
    // refreshed, so the capture reads the disk as Windows reports it after this cycle.
    await sourceVhd.SetOfflineForCloneAsync();
    await RunOwnedVhdPowerShellAsync(sourceVhd,
      "if ($disk.IsOffline) { Set-Disk -Number $disk.Number -IsOffline $false -ErrorAction Stop }\n" +
      "Update-Disk -Number $disk.Number -ErrorAction SilentlyContinue\n" +
      "Update-HostStorageCache\n" +
      "'OK'",
      CancellationToken.None);

    // SizeBytes comes from the attached descriptor, while the label is only text for display.
    DiskInfo smallSource = new()
    {
      Number = sourceVhd.DiskNumber.ToString(),
      Model = "Windows menor em VHDX descartável",
      BusType = "VHD",
      SizeBytes = sourceVhd.Descriptor.Length,
      SizeLabel = "6 GB",
      PartitionStyle = "GPT",
      PnpDeviceId = sourceVhd.Descriptor.PnpDeviceId
    };
    LorvimexEngineAdapter adapter = new();
    // The progress handler does nothing, because these tests check only final results.
    Progress<DiskImageProgress> progress = new(_ => { });
    string image = await adapter.CreateImageAsync(
      smallSource,
      _,
      progress,
      CancellationToken.None,
      "use-all-source-6gb");
    Assert(File.Exists(image), "imagem BRDX menor do laboratório não foi criada");
    AssertEqual(
      BrdxImageGeneration.Canonical,
      adapter.ReadRestoreProfile(image).Generation,
      "imagem criada pelo motor novo não recebeu o marcador canônico");
    long? smallLogicalSize = adapter.TryReadImageLogicalSize(image);
    if (!smallLogicalSize.HasValue)
      throw new InvalidOperationException("imagem BRDX canônica não retornou tamanho lógico");
    // 5368709120 is 5 GiB. The source is 6 GiB, so a logical size under 5 GiB shows that the
    // backup shrank the geometry instead of keeping the full capacity.
    Assert(smallLogicalSize.Value < 5368709120,
      "backup não reduziu a geometria lógica apesar da folga segura no NTFS");

    await using FileStream archive = File.OpenRead(image);
    BrdxHeader header = BrdxFormat.ReadHeader(archive);
    // The checked cast throws OverflowException instead of wrapping if the metadata length exceeds
    // Int32.MaxValue.
    byte[] metadataBytes = new byte[checked((int)header.MetadataLength)];
    archive.Position = header.MetadataOffset;
    await archive.ReadExactlyAsync(metadataBytes);
    BrdxMetadata metadata = BrdxFormat.DeserializeMetadata(metadataBytes);
    // This is the Windows length recorded in the image. KeepOriginal and LeaveFreeSpace are
    // measured against it rather than against the 2 GB creation size. Single throws if the number
    // matches no partition or more than one.
    long canonicalWindowsSize = metadata.Partitions
      .Single(partition => partition.Number == windowsNumber)
      .Length;
    // The source goes offline again before any target is created.
    await sourceVhd.SetOfflineForCloneAsync();

    await using var targetVhd = await CompactNtfsCloneStager.CreateAsync(
      8L * 1024 * 1024 * 1024);
    // Each target is declared RAW, so the restore writes the partition table onto empty 8 GiB
    // disks.
    DiskInfo largerTarget = new()
    {
      Number = targetVhd.DiskNumber.ToString(),
      Model = "Destino maior em VHDX descartável",
      BusType = "VHD",
      SizeBytes = targetVhd.Descriptor.Length,
      SizeLabel = "8 GB",
      PartitionStyle = "RAW"
    };
    // No layoutMode is passed, so this restore uses the adapter's default layout.
    DiskRestoreSummary restore = await adapter.RestoreImageAsync(
      image,
      [largerTarget],
      progress,
      CancellationToken.None);
    AssertEqual(1, restore.CompletedTargets,
      "a restauração BRDX real para o VHDX maior não concluiu");
    // The drive letter comes from the volume, then from an access path such as E:\, and a letter
    // is assigned only if neither exists. The checks then require that no partition of the type
    // placed after Windows is left, that the marker file survived, and that Windows is larger than
    // 2 GB. {{ and }} in the interpolated lines emit single PowerShell braces.
    string restoredLayout = await RunOwnedVhdPowerShellAsync(targetVhd,
      $"$windows = Get-Partition -DiskNumber $disk.Number -PartitionNumber {windowsNumber} -ErrorAction Stop\n" +
      "$volume = $windows | Get-Volume -ErrorAction Stop\n" +
      "$driveLetter = [string]$volume.DriveLetter\n" +
      "$driveAccess = @($windows.AccessPaths | Where-Object { $_ -match '^[A-Za-z]:\\\\$' } | Select-Object -First 1)\n" +
      "if (-not $driveLetter -and $driveAccess.Count -gt 0) { $driveLetter = ([string]$driveAccess[0]).Substring(0, 1) }\n" +
      "if (-not $driveLetter -and $driveAccess.Count -eq 0) {\n" +
      "  $windows | Add-PartitionAccessPath -AssignDriveLetter -ErrorAction Stop\n" +
      $"  $windows = Get-Partition -DiskNumber $disk.Number -PartitionNumber {windowsNumber} -ErrorAction Stop\n" +
      "  $volume = $windows | Get-Volume -ErrorAction Stop\n" +
      "  $driveLetter = [string]$volume.DriveLetter\n" +
      "}\n" +
      "if (-not $driveLetter) { throw 'O laboratório não conseguiu montar o NTFS restaurado.' }\n" +
      "$marker = $driveLetter + ':\\lorvimex-expand-marker.txt'\n" +
      "$recovery = @(Get-Partition -DiskNumber $disk.Number -ErrorAction Stop | Where-Object { " +
      "([string]$_.GptType).Trim('{}') -ieq 'de94bba4-06d1-4d40-a16a-bfd50179d6ac' })\n" +
      "if ($recovery.Count -ne 0) { throw 'A WinRE posterior ainda bloqueia a expansão.' }\n" +
      "if (-not (Test-Path -LiteralPath $marker)) { throw 'O arquivo NTFS não foi preservado.' }\n" +
      $"if ([int64]$windows.Size -le [int64]{originalWindowsSize}) {{ throw 'O Windows não foi expandido.' }}\n" +
      "'OK'",
      CancellationToken.None);
    // The helper returns trimmed standard output, so any extra output besides 'OK' fails this
    // comparison.
    AssertEqual("OK", restoredLayout,
      "a restauração real da imagem menor não ocupou todo o VHDX maior");

    await using var keepOriginalVhd = await CompactNtfsCloneStager.CreateAsync(
      8L * 1024 * 1024 * 1024);
    DiskInfo keepOriginalTarget = new()
    {
      Number = keepOriginalVhd.DiskNumber.ToString(),
      Model = "Destino KeepOriginal em VHDX descartável",
      BusType = "VHD",
      SizeBytes = keepOriginalVhd.Descriptor.Length,
      SizeLabel = "8 GB",
      PartitionStyle = "RAW"
    };
    DiskRestoreSummary keepOriginalRestore = await adapter.RestoreImageAsync(
      image,
      [keepOriginalTarget],
      progress,
      CancellationToken.None,
      layoutMode: CloneLayoutMode.KeepOriginal);
    AssertEqual(1, keepOriginalRestore.CompletedTargets,
      "a restauração KeepOriginal real não concluiu");
    // KeepOriginal passes when the Windows partition is within 16 MB of the recorded length and at
    // least 1 GB of the 8 GiB disk is still one free extent.
    string keepOriginalLayout = await RunOwnedVhdPowerShellAsync(keepOriginalVhd,
      $"$windows = Get-Partition -DiskNumber $disk.Number -PartitionNumber {windowsNumber} -ErrorAction Stop\n" +
      "$volume = $windows | Get-Volume -ErrorAction Stop\n" +
      "$driveLetter = [string]$volume.DriveLetter\n" +
      "$driveAccess = @($windows.AccessPaths | Where-Object { $_ -match '^[A-Za-z]:\\\\$' } | Select-Object -First 1)\n" +
      "if (-not $driveLetter -and $driveAccess.Count -gt 0) { $driveLetter = ([string]$driveAccess[0]).Substring(0, 1) }\n" +
      "if (-not $driveLetter -and $driveAccess.Count -eq 0) {\n" +
      "  $windows | Add-PartitionAccessPath -AssignDriveLetter -ErrorAction Stop\n" +
      $"  $windows = Get-Partition -DiskNumber $disk.Number -PartitionNumber {windowsNumber} -ErrorAction Stop\n" +
      "  $volume = $windows | Get-Volume -ErrorAction Stop\n" +
      "  $driveLetter = [string]$volume.DriveLetter\n" +
      "}\n" +
      "if (-not $driveLetter) { throw 'O laboratório não conseguiu montar o NTFS restaurado em KeepOriginal.' }\n" +
      "$marker = $driveLetter + ':\\lorvimex-expand-marker.txt'\n" +
      "if (-not (Test-Path -LiteralPath $marker)) { throw 'O arquivo NTFS não foi preservado em KeepOriginal.' }\n" +
      $"if ([math]::Abs([int64]$windows.Size - [int64]{canonicalWindowsSize}) -gt 16MB) {{\n" +
      "  throw \"KeepOriginal alterou a partição: $($windows.Size).\"\n" +
      "}\n" +
      "if ([int64]$disk.LargestFreeExtent -lt 1GB) { throw 'KeepOriginal consumiu o espaço livre do destino.' }\n" +
      "'OK'",
      CancellationToken.None);
    AssertEqual("OK", keepOriginalLayout,
      "KeepOriginal não preservou o layout canônico no VHDX maior");

    await using var leaveFreeVhd = await CompactNtfsCloneStager.CreateAsync(
      8L * 1024 * 1024 * 1024);
    DiskInfo leaveFreeTarget = new()
    {
      Number = leaveFreeVhd.DiskNumber.ToString(),
      Model = "Destino LeaveFreeSpace em VHDX descartável",
      BusType = "VHD",
      SizeBytes = leaveFreeVhd.Descriptor.Length,
      SizeLabel = "8 GB",
      PartitionStyle = "RAW"
    };
    // 1 GiB is 1073741824 bytes. The check below accepts a largest free extent from 1040187392 to
    // 1107296256 bytes, which is 1 GiB plus or minus 32 MB.
    const long LeaveFreeBytes = 1024L * 1024 * 1024;
    DiskRestoreSummary leaveFreeRestore = await adapter.RestoreImageAsync(
      image,
      [leaveFreeTarget],
      progress,
      CancellationToken.None,
      layoutMode: CloneLayoutMode.LeaveFreeSpace,
      reservedFreeSpaceBytes: LeaveFreeBytes);
    AssertEqual(1, leaveFreeRestore.CompletedTargets,
      "a restauração LeaveFreeSpace real não concluiu");
    // Windows must also grow beyond its recorded length, so the reserve is taken from the space
    // left over and not from the partition.
    string leaveFreeLayout = await RunOwnedVhdPowerShellAsync(leaveFreeVhd,
      $"$windows = Get-Partition -DiskNumber $disk.Number -PartitionNumber {windowsNumber} -ErrorAction Stop\n" +
      "$volume = $windows | Get-Volume -ErrorAction Stop\n" +
      "$driveLetter = [string]$volume.DriveLetter\n" +
      "$driveAccess = @($windows.AccessPaths | Where-Object { $_ -match '^[A-Za-z]:\\\\$' } | Select-Object -First 1)\n" +
      "if (-not $driveLetter -and $driveAccess.Count -gt 0) { $driveLetter = ([string]$driveAccess[0]).Substring(0, 1) }\n" +
      "if (-not $driveLetter -and $driveAccess.Count -eq 0) {\n" +
      "  $windows | Add-PartitionAccessPath -AssignDriveLetter -ErrorAction Stop\n" +
      $"  $windows = Get-Partition -DiskNumber $disk.Number -PartitionNumber {windowsNumber} -ErrorAction Stop\n" +
      "  $volume = $windows | Get-Volume -ErrorAction Stop\n" +
      "  $driveLetter = [string]$volume.DriveLetter\n" +
      "}\n" +
      "if (-not $driveLetter) { throw 'O laboratório não conseguiu montar o NTFS restaurado em LeaveFreeSpace.' }\n" +
      "$marker = $driveLetter + ':\\lorvimex-expand-marker.txt'\n" +
      "if (-not (Test-Path -LiteralPath $marker)) { throw 'O arquivo NTFS não foi preservado em LeaveFreeSpace.' }\n" +
      $"if ([int64]$windows.Size -le [int64]{canonicalWindowsSize}) {{ throw 'LeaveFreeSpace não expandiu o Windows.' }}\n" +
      $"if ([int64]$disk.LargestFreeExtent -lt ([int64]{LeaveFreeBytes} - 32MB)) {{\n" +
      $"  throw \"LeaveFreeSpace não reservou 1 GB: $($disk.LargestFreeExtent).\"\n" +
      "}\n" +
      $"if ([int64]$disk.LargestFreeExtent -gt ([int64]{LeaveFreeBytes} + 32MB)) {{\n" +
      $"  throw \"LeaveFreeSpace reservou espaço além da tolerância: $($disk.LargestFreeExtent).\"\n" +
      "}\n" +
      "'OK'",
      CancellationToken.None);
    AssertEqual("OK", leaveFreeLayout,
      "LeaveFreeSpace não preservou a reserva escolhida no VHDX maior");
  }

  private static async Task LegacyCompactRestoreVhdLab(string root)
  {
    if (!OperatingSystem.IsWindows()) { return; }

    // 4 GiB source. It is larger than the 3 GiB target below, which forces the compact path.
    await using var sourceVhd = await CompactNtfsCloneStager.CreateAsync(
      4L * 1024 * 1024 * 1024);
    // Creates an MBR disk with an active 128 MB NTFS system partition and a Windows partition that
    // fills the rest. The partition is read back before the marker is written so that DriveLetter
    // is filled in.
    await RunOwnedVhdPowerShellAsync(sourceVhd,
      "Initialize-Disk -Number $disk.Number -PartitionStyle MBR -ErrorAction Stop | Out-Null\n" +
      "$system = New-Partition -DiskNumber $disk.Number -Size 128MB -AssignDriveLetter -IsActive -ErrorAction Stop\n" +
      "Format-Volume -Partition $system -FileSystem NTFS -NewFileSystemLabel 'SYSTEM' -Confirm:$false -Force -ErrorAction Stop | Out-Null\n" +
      "$windows = New-Partition -DiskNumber $disk.Number -UseMaximumSize -AssignDriveLetter -ErrorAction Stop\n" +
      "Format-Volume -Partition $windows -FileSystem NTFS -NewFileSystemLabel 'WINDOWS' -Confirm:$false -Force -ErrorAction Stop | Out-Null\n" +
      "$windows = Get-Partition -DiskNumber $disk.Number -PartitionNumber $windows.PartitionNumber -ErrorAction Stop\n" +
      "Set-Content -LiteralPath (([string]$windows.DriveLetter) + ':\\lorvimex-legacy-marker.txt') -Value 'LORVIMEX-LEGACY-RESTORE' -Encoding Ascii\n" +
      "'OK'",
      CancellationToken.None);

    LorvimexEngineAdapter adapter = new();
    Progress<DiskImageProgress> progress = new(_ => { });
    await sourceVhd.SetOfflineForCloneAsync();
    string image = NewPath(root, "legacy-4gb.brdx");
    // The image is captured by the engine directly instead of through the adapter, and the
    // assertion below requires this to produce a Legacy image. WaitAsync throws TimeoutException
    // after ten minutes instead of hanging.
    LorvimexOperationResult legacyCapture = await NewEngine(root).StartBackup(
      sourceVhd.Descriptor,
      image,
      BackupOptions(useDirectIo: true) with
      {
        Mode = LorvimexCopyMode.Smart,
        CoalescingThresholdBytes = 0,
        VerifyAfterCompletion = true,
        RequestSnapshot = false
      }).Completion.WaitAsync(TimeSpan.FromMinutes(10));
    AssertEqual(
      LorvimexOperationState.Completed,
      legacyCapture.State,
      "imagem BRDX Legacy de laboratório não foi criada");
    Assert(File.Exists(image), "imagem BRDX Legacy de laboratório não foi criada");
    AssertEqual(
      BrdxImageGeneration.Legacy,
      adapter.ReadRestoreProfile(image).Generation,
      "imagem sem marcador canônico não foi reconhecida como Legacy");

    // 3L * 1024 * 1024 * 1024 is 3221225472 bytes, 1 GiB less than the source.
    const long TargetSize = 3L * 1024 * 1024 * 1024;
    await using LorvimexEngineAdapter.CompactRestoreSession session =
      await adapter.PrepareCompactRestoreAsync(image, TargetSize, progress, CancellationToken.None);
    // The session's SourceLength must exceed the target, or this would not test a restore onto a
    // smaller disk.
    Assert(session.SourceLength > TargetSize, "sessão Legacy não reconheceu o destino menor");

    string target = NewPath(root, "legacy-3gb-target.raw");
    // The raw target is sized to exactly TargetSize before the clone. The size check below then
    // shows that the clone did not extend it.
    await using (FileStream stream = new(target, FileMode.Create, FileAccess.Write, FileShare.None))
      stream.SetLength(TargetSize);
    // The clone reads from the session's staging descriptor and writes to a plain file marked
    // IsBlank, with Windows layout refresh skipped.
    LorvimexOperationResult restore = await NewEngine(root).StartClone(
      session.StagingDescriptor,
      LorvimexDeviceDescriptor.File(target, TargetSize, "LegacyCompactRaw") with { IsBlank = true },
      new LorvimexCloneOptions
      {
        Mode = LorvimexCopyMode.Smart,
        Compression = LorvimexCompressionAlgorithm.None,
        ChunkSizeBytes = 4 * 1024 * 1024,
        PipelineDepth = 3,
        VerifyAfterCompletion = true,
        UseDirectIo = false,
        UseUsbBusScheduler = false,
        SkipWindowsLayoutRefresh = true
      }).Completion.WaitAsync(TimeSpan.FromMinutes(10));
    AssertEqual(
      LorvimexOperationState.Completed,
      restore.State,
      "restore Legacy compacto para RAW menor não concluiu");
    Assert(restore.Verified, "restore Legacy compacto não verificou os extents ocupados");
    AssertEqual(TargetSize, new FileInfo(target).Length, "restore Legacy alterou o tamanho do RAW alvo");
    // Finally each MBR entry must end within the 3 GiB file.
    await AssertCompactMbrFits(target, TargetSize);
  }

  /// <summary>
  /// Runs body after a guard prefix and returns trimmed standard output. A non-zero exit becomes
  /// InvalidOperationException carrying standard error, or a generic message when standard error is
  /// blank.
  /// </summary>
  private static async Task<string> RunOwnedVhdPowerShellAsync(
    CompactNtfsCloneStager staging,
    string body,
    CancellationToken cancellationToken = default)
  {
    // Single quotes are doubled for a PowerShell literal, so C:\lab\a'b.vhdx becomes
    // 'C:\lab\a''b.vhdx'.
    string quotedPath = "'" + staging.Path.Replace("'", "''", StringComparison.Ordinal) + "'";
    // With $ErrorActionPreference set to Stop, any error in the guard or in body ends the script
    // with a non-zero exit code.
    string script =
      "$ErrorActionPreference = 'Stop'\n" +
      $"$ownedPath = {quotedPath}\n" +
      $"$disk = Get-Disk -Number {staging.DiskNumber} -ErrorAction Stop\n" +
      "if ($disk.IsBoot -or $disk.IsSystem) { throw 'O VHD de laboratório foi identificado como sistema.' }\n" +
      "if ([string]$disk.Location -ne $ownedPath) { throw 'O número do disco não corresponde ao VHDX descartável.' }\n" +
      body;
    // -EncodedCommand takes Base64 of UTF-16LE text, which is why Encoding.Unicode is used. This
    // also keeps quotes and newlines in the script from being parsed as command-line arguments.
    string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
    using Process process = Process.Start(new ProcessStartInfo
    {
      FileName = WindowsProcessPaths.PowerShell,
      Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded,
      UseShellExecute = false,
      RedirectStandardOutput = true,
      RedirectStandardError = true,
      CreateNoWindow = true
    }) ?? throw new InvalidOperationException("Não foi possível iniciar o laboratório VHDX.");
    // Both streams are drained while the process runs, so a full pipe buffer cannot block the
    // child before it exits.
    Task<string> outputTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
    Task<string> errorTask = process.StandardError.ReadToEndAsync(cancellationToken);
    await process.WaitForExitAsync(cancellationToken);
    string output = (await outputTask).Trim();
    string error = (await errorTask).Trim();
    if (process.ExitCode != 0)
      throw new InvalidOperationException(
        string.IsNullOrWhiteSpace(error) ? "O laboratório VHDX não concluiu." : error);
    return output;
  }

  /// <summary>
  /// Parses the classic MBR: boot signature at bytes 510 and 511, then four 16-byte entries from
  /// offset 446, with the type at byte 4, the start LBA at bytes 8 to 11 and the sector count at
  /// bytes 12 to 15.
  /// </summary>
  private static async Task AssertCompactMbrFits(string path, long diskSize)
  {
    byte[] mbr = new byte[512];
    await using FileStream stream = File.OpenRead(path);
    await stream.ReadExactlyAsync(mbr);
    Assert(mbr[510] == 0x55 && mbr[511] == 0xaa, "assinatura MBR compacta ausente");
    int meaningful = 0;
    for (int entry = 0; entry < 4; entry++)
    {
      // The entry is a view over mbr, so no bytes are copied.
      Span<byte> slot = mbr.AsSpan(446 + entry * 16, 16);
      uint start = BinaryPrimitives.ReadUInt32LittleEndian(slot[8..12]);
      uint sectors = BinaryPrimitives.ReadUInt32LittleEndian(slot[12..16]);
      // Entries with type 0 or zero sectors are unused and are not counted.
      if (slot[4] == 0 || sectors == 0) { continue; }
      meaningful++;
      // The sum is widened to long before multiplying, so two large uint values cannot wrap. For
      // example, start 2048 and 262144 sectors end at 264192 * 512 = 135266304 bytes.
      Assert(((long)start + sectors) * 512 <= diskSize,
        $"partição MBR #{entry + 1} ultrapassa o RAW menor");
    }
    // Exactly two entries must remain, matching the system and Windows partitions created in the
    // source.
    AssertEqual(2, meaningful,
      "partições System Reserved e Windows não foram preservadas no MBR compacto");
  }

  private static Task StagingVolumeSelection(string _)
  {
    StagingVolumeCandidate[] candidates =
    [
      new() { Root = "D:\\", BusType = "SATA", FreeBytes = 900 },
      new() { Root = "E:\\", BusType = "NVMe", FreeBytes = 700 },
      new() { Root = "F:\\", BusType = "NVMe", FreeBytes = 300 }
    ];
    // With 500 bytes required, F (300) is excluded. NVMe E (700) then wins over SATA D (900)
    // despite having less free space.
    StagingVolumeCandidate? nvme = CompactNtfsCloneStager.SelectBestStagingVolume(
      candidates, requiredFreeBytes: 500, fallbackRoot: "D:\\");
    AssertEqual("E:\\", nvme?.Root ?? "",
      "staging não priorizou NVMe com espaço suficiente");

    // Only D and F are passed. F lacks space, so D, which is also the fallback root, must be
    // chosen.
    StagingVolumeCandidate? fallback = CompactNtfsCloneStager.SelectBestStagingVolume(
      candidates.Where(candidate => candidate.BusType == "SATA" || candidate.Root == "F:\\"),
      requiredFreeBytes: 500,
      fallbackRoot: "D:\\");
    AssertEqual("D:\\", fallback?.Root ?? "",
      "staging não manteve fallback quando barramentos empataram");

    // No candidate has 1000 bytes free. The result must be null even though a fallback root is
    // given, so the fallback never bypasses the space requirement.
    Assert(CompactNtfsCloneStager.SelectBestStagingVolume(
      candidates, requiredFreeBytes: 1000, fallbackRoot: "D:\\") is null,
      "staging escolheu unidade sem espaço suficiente");
    return Task.CompletedTask;
  }
}
