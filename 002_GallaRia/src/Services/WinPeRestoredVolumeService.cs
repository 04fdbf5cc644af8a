/*
 * Supplies a PowerShell fragment that gives a drive letter to each data partition on a restored
 * disk and collects those letters as "X:\" strings in $lorvimexVolumeLetters. The fragment reads
 * $disk, so that variable must already be in scope when it runs.
 */
namespace GallaRia.Services;

internal static class WinPeRestoredVolumeService
{
    /// <summary>
    /// Skips hidden, System, Reserved and Recovery partitions, GPT partitions whose type GUID
    /// differs from the listed one, and MBR partitions outside the listed type codes. It also skips
    /// a small active MBR partition that holds bootmgr or Boot\BCD but no Windows folder. The
    /// partition is read again after a letter is added, and the script stops with an error if the
    /// letter still does not appear.
    /// </summary>
    internal static string BuildAssignLettersScript() => """
$lorvimexVolumeLetters = @()
foreach ($part in @(Get-Partition -DiskNumber $disk.Number -ErrorAction Stop)) {
  if ($part.IsHidden -or [string]$part.Type -in @('System', 'Reserved', 'Recovery')) { continue }
  if ([string]$disk.PartitionStyle -eq 'GPT') {
    if (([string]$part.GptType).Trim('{}') -ine 'ebd0a0a2-b9e5-4433-87c0-68b6b72699c7') { continue }
  } elseif ([string]$disk.PartitionStyle -eq 'MBR') {
    if ([int]$part.MbrType -notin @(6, 7, 11, 12, 14)) { continue }
  } else { continue }
  # A partição ativa pequena com arquivos de boot é reservada no BIOS.
  if ([string]$disk.PartitionStyle -eq 'MBR' -and $part.IsActive -and $part.Size -le 1GB) {
    $volume = $part | Get-Volume -ErrorAction SilentlyContinue
    if ($volume -and -not (Test-Path -LiteralPath ($volume.Path + 'Windows')) -and
        ((Test-Path -LiteralPath ($volume.Path + 'bootmgr')) -or (Test-Path -LiteralPath ($volume.Path + 'Boot\BCD')))) { continue }
  }
  if (-not $part.DriveLetter) {
    $part | Add-PartitionAccessPath -AssignDriveLetter -ErrorAction Stop | Out-Null
    $part = Get-Partition -DiskNumber $disk.Number -PartitionNumber $part.PartitionNumber -ErrorAction Stop
  }
  if (-not $part.DriveLetter) { throw 'O Windows não confirmou a letra da partição de dados restaurada.' }
  $lorvimexVolumeLetters += ([string]$part.DriveLetter + ':\')
}
""";
}
