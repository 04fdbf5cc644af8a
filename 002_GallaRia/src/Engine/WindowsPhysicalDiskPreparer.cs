using System.Text.Json;
using GallaRia.Services;

namespace GallaRia.Engine;

/// <summary>Estado de um destino físico preparado para gravação RAW; DiskNumber negativo quando nada foi preparado (arquivo).</summary>
public sealed record WindowsPhysicalDiskPreparation(int DiskNumber, bool WasOffline, string PnpDeviceId, long Size)
{
    public static WindowsPhysicalDiskPreparation Inactive { get; } = new(-1, false, "", 0);

    public bool IsActive => DiskNumber >= 0;
}

/// <summary>
/// Prepara um PhysicalDrive para gravação RAW pelo Storage do Windows (PowerShell, com DiskPart
/// como alternativa no WinPE): reencontra o disco pela identidade PnP e capacidade, recusa
/// boot/sistema, remove letras, limpa o layout e deixa o disco offline; ao final, volta a
/// colocá-lo online. Arquivos usados como disco não passam por nada disso.
/// </summary>
internal static class WindowsPhysicalDiskPreparer
{
    public static int GetPhysicalDiskNumber(LorvimexDeviceDescriptor descriptor)
    {
        const string prefix = "PhysicalDrive";
        int index = descriptor.Path.LastIndexOf(prefix, StringComparison.OrdinalIgnoreCase);
        return descriptor.IsPhysical && index >= 0 && int.TryParse(descriptor.Path[(index + prefix.Length)..], out int number)
            ? number
            : -1;
    }

    public static TimeSpan GetPrepareTimeout(bool windowsPe) => TimeSpan.FromMinutes(windowsPe ? 5 : 2);

    public static TimeSpan GetCompleteTimeout(bool windowsPe) => TimeSpan.FromMinutes(windowsPe ? 5 : 2);

    public static bool ShouldBringOnlineAfterSuccess(WindowsPhysicalDiskPreparation preparation, bool keepOffline) =>
        preparation.IsActive && !keepOffline;

    public static async Task<WindowsPhysicalDiskPreparation> PrepareForRawWriteAsync(
        LorvimexDeviceDescriptor descriptor,
        Action<string>? log = null,
        CancellationToken cancellationToken = default)
    {
        if (descriptor.IsSystem)
            throw new InvalidOperationException("O Lorvimex Engine recusou preparar o disco do sistema/aplicativo.");
        if (!descriptor.IsPhysical)
            return WindowsPhysicalDiskPreparation.Inactive;
        int diskNumber = GetPhysicalDiskNumber(descriptor);
        if (diskNumber < 0)
            throw new InvalidOperationException($"Caminho de disco físico inválido: {descriptor.Path}.");

        string output = await CompactNtfsCloneStager.RunPowerShellAsync(
            BuildPrepareScript(diskNumber, descriptor.PnpDeviceId, descriptor.Length),
            cancellationToken,
            GetPrepareTimeout(WinPeCreationService.IsRunningInWindowsPe()));
        using var document = JsonDocument.Parse(output);
        var preparation = new WindowsPhysicalDiskPreparation(
            document.RootElement.GetProperty("DiskNumber").GetInt32(),
            document.RootElement.GetProperty("WasOffline").GetBoolean(),
            descriptor.PnpDeviceId,
            descriptor.Length);
        log?.Invoke($"{descriptor.Id} preparado para gravação RAW como PhysicalDrive{preparation.DiskNumber} " +
                    $"(estava {(preparation.WasOffline ? "offline" : "online")}); layout anterior removido.");
        return preparation;
    }

    public static async Task CompleteSuccessfulRawWriteAsync(
        WindowsPhysicalDiskPreparation preparation,
        LorvimexDeviceDescriptor descriptor,
        bool keepOffline,
        Action<string>? log = null,
        CancellationToken cancellationToken = default)
    {
        if (!preparation.IsActive)
            return;
        if (!ShouldBringOnlineAfterSuccess(preparation, keepOffline))
        {
            log?.Invoke($"{descriptor.Id} permanece offline após a gravação para preservar a identidade GPT/UEFI do lote.");
            return;
        }

        bool windowsPe = WinPeCreationService.IsRunningInWindowsPe();
        string output = await CompactNtfsCloneStager.RunPowerShellAsync(
            BuildCompleteScript(preparation.DiskNumber, preparation.PnpDeviceId, preparation.Size, windowsPe),
            cancellationToken,
            GetCompleteTimeout(windowsPe));
        log?.Invoke($"{descriptor.Id} voltou online após a gravação: {output}");
    }

    public static async Task RestoreOriginalStateAfterOpenFailureAsync(
        WindowsPhysicalDiskPreparation preparation,
        LorvimexDeviceDescriptor descriptor,
        Action<string> log,
        CancellationToken cancellationToken)
    {
        if (!preparation.IsActive || preparation.WasOffline)
            return;
        try
        {
            await CompactNtfsCloneStager.RunPowerShellAsync(
                BuildCompleteScript(preparation.DiskNumber, preparation.PnpDeviceId, preparation.Size, false),
                cancellationToken,
                GetCompleteTimeout(WinPeCreationService.IsRunningInWindowsPe()));
            log($"{descriptor.Id} voltou online: nenhum byte foi gravado antes da falha.");
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or TimeoutException)
        {
            log($"{descriptor.Id} não pôde voltar ao estado original: {exception.Message}");
        }
    }

    public static void LogLeftOfflineAfterFailure(
        WindowsPhysicalDiskPreparation preparation,
        LorvimexDeviceDescriptor descriptor,
        Action<string> log)
    {
        if (preparation.IsActive)
            log($"{descriptor.Id} (PhysicalDrive{preparation.DiskNumber}) ficou offline após a falha: a gravação RAW já havia começado e o layout parcial não deve ser montado.");
    }

    internal static string BuildPrepareScript(int diskNumber, string pnpDeviceId, long expectedSize) =>
        BuildResolveScript(diskNumber, pnpDeviceId, expectedSize) + """
$disk = Resolve-LorvimexDisk
if ($disk.IsBoot -or $disk.IsSystem) { throw "O disco ${diskNumber}: é de boot/sistema; a preparação foi recusada." }
$wasOffline = [bool]$disk.IsOffline
Set-Disk -Number $diskNumber -IsOffline $false
Set-Disk -Number $diskNumber -IsReadOnly $false -ErrorAction SilentlyContinue
foreach ($part in @(Get-Partition -DiskNumber $diskNumber -ErrorAction SilentlyContinue)) {
  foreach ($path in @($part.AccessPaths | Where-Object { $_ -match '^[A-Za-z]:\\$' })) {
    try { Remove-PartitionAccessPath -DiskNumber $diskNumber -PartitionNumber $part.PartitionNumber -AccessPath $path }
    catch { Invoke-LorvimexDiskPart @("select disk $diskNumber", "select partition $($part.PartitionNumber)", "remove letter=$($path.Substring(0, 1)) noerr") }
  }
}
try { Clear-Disk -Number $diskNumber -RemoveData -RemoveOEM -Confirm:$false }
catch { Invoke-LorvimexDiskPart @("select disk $diskNumber", "attributes disk clear readonly noerr", "clean") }
Update-Disk -Number $diskNumber -ErrorAction SilentlyContinue
Set-Disk -Number $diskNumber -IsOffline $true
[pscustomobject]@{ DiskNumber = [int]$diskNumber; WasOffline = $wasOffline } | ConvertTo-Json -Compress
""";

    internal static string BuildCompleteScript(int diskNumber, string pnpDeviceId, long expectedSize, bool assignDataDriveLetter) =>
        BuildResolveScript(diskNumber, pnpDeviceId, expectedSize) +
        $"$assignDataDriveLetter = ${assignDataDriveLetter.ToString().ToLowerInvariant()}\n" + """
$disk = Resolve-LorvimexDisk
Set-Disk -Number $diskNumber -IsOffline $false
Update-Disk -Number $diskNumber -ErrorAction SilentlyContinue
$letters = @()
if ($assignDataDriveLetter) {
  foreach ($part in @(Get-Partition -DiskNumber $diskNumber -ErrorAction SilentlyContinue)) {
    $type = ([string]$part.GptType).Trim('{}')
    if ($type -ine 'ebd0a0a2-b9e5-4433-87c0-68b6b72699c7' -and [string]$part.MbrType -ne '7') { continue }
    if ([int][char]$part.DriveLetter -eq 0) {
      $part | Add-PartitionAccessPath -AssignDriveLetter
      $part = Get-Partition -DiskNumber $diskNumber -PartitionNumber $part.PartitionNumber
    }
    if ([int][char]$part.DriveLetter -ne 0) { $letters += ([string]$part.DriveLetter + ':\') }
  }
}
$updated = Get-Disk -Number $diskNumber
[pscustomobject]@{ DiskNumber = [int]$diskNumber; Online = -not $updated.IsOffline; DriveLetters = @($letters) } | ConvertTo-Json -Compress
""";

    private static string BuildResolveScript(int diskNumber, string pnpDeviceId, long expectedSize) =>
        "$ErrorActionPreference = 'Stop'\n$ProgressPreference = 'SilentlyContinue'\n" +
        $"$diskNumber = {diskNumber}\n$expectedPnp = '{pnpDeviceId.Replace("'", "''")}'\n$expectedSize = [int64]{expectedSize}\n" + """
function Resolve-LorvimexDisk {
  if ($expectedPnp) {
    $drive = @(Get-CimInstance Win32_DiskDrive | Where-Object { $_.PNPDeviceID -ieq $expectedPnp }) | Select-Object -First 1
    if (-not $drive) { throw 'O destino não está mais conectado ou foi reenumerado pelo Windows.' }
    $script:diskNumber = [int]$drive.Index
  }
  $found = Get-Disk -Number $script:diskNumber
  if ($expectedSize -gt 0 -and [int64]$found.Size -ne $expectedSize) { throw "O disco ${diskNumber}: mudou de capacidade desde a seleção." }
  return $found
}
function Invoke-LorvimexDiskPart([string[]]$commands) {
  $file = [IO.Path]::GetTempFileName()
  try {
    Set-Content -LiteralPath $file -Value $commands -Encoding Ascii
    & (Join-Path $env:SystemRoot 'System32\diskpart.exe') /s $file | Out-Null
    if ($LASTEXITCODE -ne 0) { throw "DiskPart falhou no disco ${diskNumber}: código $LASTEXITCODE." }
  } finally { Remove-Item -LiteralPath $file -Force -ErrorAction SilentlyContinue }
}

""";
}

/// <summary>Pede ao Windows que releia o layout de um disco físico recém-gravado; falhas viram aviso.</summary>
internal static class WindowsDiskLayoutRefresher
{
    public static async Task RefreshAsync(
        LorvimexDeviceDescriptor descriptor,
        Action<string> log,
        CancellationToken cancellationToken)
    {
        int diskNumber = WindowsPhysicalDiskPreparer.GetPhysicalDiskNumber(descriptor);
        if (diskNumber < 0 || !OperatingSystem.IsWindows())
            return;
        try
        {
            await CompactNtfsCloneStager.RunPowerShellAsync(
                $"Update-Disk -Number {diskNumber} -ErrorAction SilentlyContinue\n" +
                "Update-HostStorageCache -ErrorAction SilentlyContinue\n'OK'",
                cancellationToken,
                TimeSpan.FromMinutes(1));
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or TimeoutException)
        {
            log($"O Windows não releu o layout de {descriptor.Id}: {exception.Message}");
        }
    }
}
