using System.Text.Json;

namespace GallaRia.Services;

public sealed record DiskOnlineSummary(int Detected, int Onlined, int Protected, int Failed);

/// <summary>Brings disks online through the Windows Storage cmdlets; it never erases or formats anything.</summary>
public sealed class WindowsDiskOnlineService
{
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(2);

    /// <summary>
    /// WinPE file picker: refreshes the storage cache and gives a drive letter to the formatted volumes of USB media,
    /// bringing an offline USB disk online first; other disks are left as they are.
    /// </summary>
    public async Task RefreshRemovableStorageAsync(CancellationToken cancellationToken)
    {
        var result = await DiskPreparationService.RunPowerShellAsync(BuildRemovableStorageScript(), Timeout, null, cancellationToken);
        if (!result.Success)
        {
            throw new InvalidOperationException(PowerShellErrorFormatter.Decode(result.Message));
        }
    }

    /// <summary>Every offline disk except boot/system goes online; <see cref="ParseSummary"/> counts each outcome.</summary>
    internal static string BuildOnlineScript() => """
$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
$results = @()
foreach ($disk in @(Get-Disk -ErrorAction Stop | Where-Object { $_.IsOffline })) {
  if ($disk.IsBoot -or $disk.IsSystem) {
    $results += [pscustomobject]@{ Number = [int]$disk.Number; Status = 'Protected'; Error = '' }
    continue
  }
  try {
    Set-Disk -Number $disk.Number -IsOffline $false -ErrorAction Stop
    $results += [pscustomobject]@{ Number = [int]$disk.Number; Status = 'Online'; Error = '' }
  } catch {
    $results += [pscustomobject]@{ Number = [int]$disk.Number; Status = 'Failed'; Error = $_.Exception.Message }
  }
}
[pscustomobject]@{ Results = @($results) } | ConvertTo-Json -Depth 3 -Compress
""";

    internal static string BuildRemovableStorageScript() => """
$ErrorActionPreference = 'SilentlyContinue'
$ProgressPreference = 'SilentlyContinue'
Update-HostStorageCache
foreach ($disk in @(Get-Disk | Where-Object { $_.BusType -eq 'USB' })) {
  if ($disk.IsBoot -or $disk.IsSystem) { continue }
  if ($disk.IsOffline) { Set-Disk -Number $disk.Number -IsOffline $false }
  Update-Disk -Number $disk.Number
  Get-Partition -DiskNumber $disk.Number |
    Where-Object { -not $_.DriveLetter -and $_.Type -notin @('System', 'Reserved', 'Recovery') -and ($_ | Get-Volume).FileSystem } |
    ForEach-Object { $_ | Add-PartitionAccessPath -AssignDriveLetter }
}
'OK'
""";

    internal static DiskOnlineSummary ParseSummary(string json)
    {
        using var document = JsonDocument.Parse(json.Trim());
        var statuses = document.RootElement.TryGetProperty("Results", out var results) && results.ValueKind == JsonValueKind.Array
            ? results.EnumerateArray().Select(item => item.TryGetProperty("Status", out var status) ? status.GetString() ?? "" : "").ToList()
            : [];
        int Count(string status) => statuses.Count(value => value.Equals(status, StringComparison.OrdinalIgnoreCase));
        return new DiskOnlineSummary(statuses.Count, Count("Online"), Count("Protected"), Count("Failed"));
    }
}
