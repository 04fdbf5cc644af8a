/*
 * Adjusts a restored disk's partition layout to the chosen mode through two PowerShell scripts run
 * in sequence on the numbered disk. The first waits for Windows to report a GPT or MBR layout and
 * checks that the size still matches. The second removes trailing recovery partitions and grows
 * the Windows partition to the space left after an optional reserve. It then prints sizes and
 * counts as JSON, which is deserialized into RestoreLayoutResult. KeepOriginal skips both scripts
 * and yields null.
 */
using System.Text.Json;
using GallaRia.Models;

namespace GallaRia.Services;

/// <summary>
/// Ajusta o layout de um disco restaurado ao modo escolhido (Storage do Windows):
/// manter o original não altera nada; usar todo o destino remove a recuperação posterior ao
/// Windows e expande o NTFS; deixar espaço livre expande descontando a reserva.
/// </summary>
internal static class WindowsRestoreLayoutService
{
    /// <summary>
    /// Windows PE gets five minutes and an installed Windows three; the same limit applies to each
    /// of the two scripts separately.
    /// </summary>
    public static TimeSpan GetLayoutTimeout(bool windowsPe) => TimeSpan.FromMinutes(windowsPe ? 5 : 3);

    public static async Task<RestoreLayoutResult?> ApplyAsync(
        DiskInfo target,
        CloneLayoutMode layoutMode,
        long sourceSizeBytes,
        long reservedFreeBytes,
        bool keepOfflineAfterSuccess,
        IProgress<DiskImageProgress> progress,
        CancellationToken cancellationToken)
    {
        if (layoutMode == CloneLayoutMode.KeepOriginal)
            return null;
        // The disk number is parsed from the string in target.Number, so a non-numeric value fails
        // before any script runs.
        if (!int.TryParse(target.Number, out int diskNumber))
            throw new InvalidOperationException("Número de disco inválido: " + target.Number + ".");

        // Only LeaveFreeSpace carries a reserve, and a negative reserve counts as zero; every
        // other expanding mode asks for all the space.
        long reserved = layoutMode == CloneLayoutMode.LeaveFreeSpace ? Math.Max(0, reservedFreeBytes) : 0;
        // Reported once before the scripts run, at 100 percent of the source bytes. TotalBytes is
        // at least 1, so a zero-sized source never yields a zero total.
        progress.Report(new DiskImageProgress
        {
            Stage = "Ajustando o layout ao tamanho do destino",
            Percent = 100,
            BytesProcessed = sourceSizeBytes,
            TotalBytes = Math.Max(1, sourceSizeBytes),
            CurrentTarget = target.DisplayName
        });
        var timeout = GetLayoutTimeout(WinPeCreationService.IsRunningInWindowsPe());
        // The returned text is not read; what counts is the script's own throws. With
        // ErrorActionPreference Stop, those throws end it on an unrecognized layout or a changed
        // size.
        await CompactNtfsCloneStager.RunPowerShellAsync(
            BuildIdentityInspectionScript(diskNumber, target.SizeBytes),
            cancellationToken,
            timeout);
        string output = await CompactNtfsCloneStager.RunPowerShellAsync(
            BuildApplyScript(diskNumber, target.SizeBytes, reserved, keepOfflineAfterSuccess),
            cancellationToken,
            timeout);
        // The JSON reports free bytes as the disk size minus the end of the highest partition,
        // never below zero. When keepOfflineAfterSuccess is set, the disk is taken offline again
        // just before that output.
        return JsonSerializer.Deserialize<RestoreLayoutResult>(output)
            ?? throw new InvalidOperationException("O Windows não informou o layout final do destino.");
    }

    /// <summary>
    /// Polls Get-Disk every 500 ms for up to 30 s until the partition style reads GPT or MBR,
    /// refreshing the disk and the host storage cache between tries. Any other style after the
    /// deadline throws, as does a size that differs from a positive expectedSize. The MBR signature
    /// is filled in only for MBR disks.
    /// </summary>
    internal static string BuildIdentityInspectionScript(int diskNumber, long expectedSize) =>
        $"$ErrorActionPreference = 'Stop'\n$diskNumber = {diskNumber}\n$expectedSize = [int64]{expectedSize}\n" + """
$deadline = [DateTime]::UtcNow.AddSeconds(30)
do {
  $disk = Get-Disk -Number $diskNumber
  $style = [string]$disk.PartitionStyle
  if ($style -eq 'GPT' -or $style -eq 'MBR') { break }
  Update-Disk -Number $disk.Number -ErrorAction SilentlyContinue
  Update-HostStorageCache -ErrorAction SilentlyContinue
  Start-Sleep -Milliseconds 500
} while ([DateTime]::UtcNow -lt $deadline)
if ($style -ne 'GPT' -and $style -ne 'MBR') { throw "Layout restaurado não reconhecido: $style" }
if ($expectedSize -gt 0 -and [int64]$disk.Size -ne $expectedSize) { throw "O disco ${diskNumber}: mudou de capacidade após a restauração." }
[pscustomobject]@{
  Number = [int]$disk.Number
  PartitionStyle = $style
  Size = [int64]$disk.Size
  Signature = if ($style -eq 'MBR') { [uint32]$disk.Signature } else { $null }
} | ConvertTo-Json -Compress
""";

    /// <summary>
    /// Brings the disk online, rechecks its size, then picks the largest partition matching the
    /// Windows GPT type or MBR type 7. Later partitions are removed, and the Windows partition
    /// grown, only when every partition after it matches the recovery GPT type or MBR type 39. Any
    /// other later partition leaves the layout untouched, and no later partition at all allows
    /// growth with nothing removed. Example: SizeMax 100 GiB and a 10 GiB reserve against a 60 GiB
    /// partition give 90 GiB. That is above 60 GiB plus 16 MiB, so it resizes, then polls up to 30
    /// s until the size is within 16 MiB.
    /// </summary>
    internal static string BuildApplyScript(int diskNumber, long expectedSize, long reservedBytes, bool keepOffline) =>
        "$ErrorActionPreference = 'Stop'\n$ProgressPreference = 'SilentlyContinue'\n" +
        $"$diskNumber = {diskNumber}\n$expectedSize = [int64]{expectedSize}\n$reservedBytes = [int64]{reservedBytes}\n" + """
$tolerance = [int64]16MB
$recoveryType = 'de94bba4-06d1-4d40-a16a-bfd50179d6ac'
Set-Disk -Number $diskNumber -IsOffline $false
Update-Disk -Number $diskNumber -ErrorAction SilentlyContinue
if ($expectedSize -gt 0 -and [int64](Get-Disk -Number $diskNumber).Size -ne $expectedSize) { throw "O disco ${diskNumber}: mudou de capacidade após a restauração." }
$parts = @(Get-Partition -DiskNumber $diskNumber | Sort-Object Offset)
$windows = $parts | Where-Object { ([string]$_.GptType).Trim('{}') -ieq 'ebd0a0a2-b9e5-4433-87c0-68b6b72699c7' -or [string]$_.MbrType -eq '7' } |
  Sort-Object Size -Descending | Select-Object -First 1
if (-not $windows) { throw "Partição Windows não encontrada no disco ${diskNumber}." }
$partitionNumber = [int]$windows.PartitionNumber
$originalSize = [int64]$windows.Size
$later = @($parts | Where-Object { [int64]$_.Offset -gt [int64]$windows.Offset })
$removed = 0
$expanded = $false
if (@($later | Where-Object { ([string]$_.GptType).Trim('{}') -ine $recoveryType -and [string]$_.MbrType -ne '39' }).Count -eq 0) {
  foreach ($part in $later) {
    Remove-Partition -DiskNumber $diskNumber -PartitionNumber $part.PartitionNumber -Confirm:$false
    $removed++
  }
  Update-Disk -Number $diskNumber -ErrorAction SilentlyContinue
  $supported = Get-PartitionSupportedSize -DiskNumber $diskNumber -PartitionNumber $partitionNumber
  $desired = [int64]$supported.SizeMax
  $desired = [math]::Max([int64]$supported.SizeMin, $desired - $reservedBytes)
  if ($desired -gt $originalSize + $tolerance) {
    Resize-Partition -DiskNumber $diskNumber -PartitionNumber $partitionNumber -Size $desired
    $resizeDeadline = [DateTime]::UtcNow.AddSeconds(30)
    do {
      $updated = Get-Partition -DiskNumber $diskNumber -PartitionNumber $partitionNumber
      if ([int64]$updated.Size -ge ($desired - $tolerance)) { break }
      Start-Sleep -Milliseconds 500
    } while ([DateTime]::UtcNow -lt $resizeDeadline)
    if ([int64]$updated.Size -lt ($desired - $tolerance)) { throw "O NTFS do disco ${diskNumber}: não alcançou o tamanho pedido." }
    $expanded = $true
  }
}
$disk = Get-Disk -Number $diskNumber
$final = Get-Partition -DiskNumber $diskNumber -PartitionNumber $partitionNumber
$highestEnd = [int64](@(Get-Partition -DiskNumber $diskNumber | ForEach-Object { [int64]$_.Offset + [int64]$_.Size }) | Measure-Object -Maximum).Maximum
$freeBytes = [math]::Max([int64]0, ([int64]$disk.Size - $highestEnd))

""" + (keepOffline ? "Set-Disk -Number $diskNumber -IsOffline $true\n" : "") + """
[pscustomobject]@{
  OriginalWindowsSize = $originalSize
  FinalWindowsSize = [int64]$final.Size
  RequestedFreeBytes = $reservedBytes
  FinalFreeBytes = $freeBytes
  RemovedRecoveryPartitions = $removed
  WasExpanded = $expanded
} | ConvertTo-Json -Compress
""";
}
