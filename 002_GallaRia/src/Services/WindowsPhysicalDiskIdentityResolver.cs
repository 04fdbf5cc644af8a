/*
 * Confirms, before a physical source is read, that the disk still matches its recorded PnP id and
 * length, and returns a descriptor carrying the disk number Windows now gives it. An optional
 * native check runs first. When that check does not confirm a match in time, a PowerShell script
 * finds the disk by PnP id through CIM, compares its size with Get-Disk and prints its current
 * number as JSON, which becomes the returned descriptor's disk number.
 */
using System.Text.Json;
using GallaRia.Engine;

namespace GallaRia.Services;

/// <summary>
/// Confirma, antes de ler uma origem física, que o PhysicalDrive escolhido ainda é o mesmo disco
/// (identidade PnP e capacidade), acompanhando uma reenumeração do Windows sem alterar o disco.
/// </summary>
internal static class WindowsPhysicalDiskIdentityResolver
{
    internal static readonly TimeSpan StandardResolveTimeout = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan FastResolveTimeout = TimeSpan.FromSeconds(8);

    /// <param name="copyOperation">Clone disco a disco (true) ou backup para imagem (false).</param>
    /// <param name="preferNativeFastPath">Confere primeiro pelo inventário nativo (clone), com FastResolveTimeout.</param>
    public static async Task<LorvimexDeviceDescriptor> ResolveForReadAsync(
        LorvimexDeviceDescriptor descriptor,
        Action<string> log,
        CancellationToken cancellationToken,
        bool copyOperation = false,
        bool preferNativeFastPath = false)
    {
        // Non-physical descriptors, descriptors without a PnP id and non-Windows hosts come back
        // unchanged, with no check at all.
        if (!descriptor.IsPhysical || string.IsNullOrWhiteSpace(descriptor.PnpDeviceId) || !OperatingSystem.IsWindows())
            return descriptor;

        if (preferNativeFastPath)
        {
            int expectedNumber = WindowsPhysicalDiskPreparer.GetPhysicalDiskNumber(descriptor);
            try
            {
                // The inventory call runs on the thread pool and the wait is capped at
                // FastResolveTimeout. WaitAsync only stops waiting, so a slow call keeps running
                // in the background. A true result returns the descriptor as given. A false result
                // or a TimeoutException falls through to the PowerShell lookup, while cancellation
                // propagates.
                if (await Task.Run(() => WindowsNativeDiskInventory.MatchesCurrentPhysicalDisk(
                        expectedNumber, descriptor.PnpDeviceId, descriptor.Length), cancellationToken)
                    .WaitAsync(FastResolveTimeout, cancellationToken))
                    return descriptor;
            }
            catch (TimeoutException)
            {
            }
            log($"{descriptor.Id}: conferência nativa inconclusiva; confirmando a identidade pelo Windows.");
        }

        // Single quotes in the PnP id are doubled so the id stays inside a PowerShell
        // single-quoted literal. An expected length of zero or less skips the size comparison in
        // the script.
        string script =
            "$ErrorActionPreference = 'Stop'\n" +
            $"$expectedPnp = '{descriptor.PnpDeviceId.Replace("'", "''")}'\n" +
            $"$expectedSize = [int64]{descriptor.Length}\n" + """
$drive = @(Get-CimInstance Win32_DiskDrive | Where-Object { $_.PNPDeviceID -ieq $expectedPnp }) | Select-Object -First 1
if (-not $drive) { throw 'A origem não está mais conectada ou foi reenumerada pelo Windows.' }
$disk = Get-Disk -Number ([int]$drive.Index)
if ($expectedSize -gt 0 -and [int64]$disk.Size -ne $expectedSize) { throw "A capacidade da origem mudou: $([int64]$disk.Size) bytes." }
[pscustomobject]@{ DiskNumber = [int]$disk.Number } | ConvertTo-Json -Compress
""";
        string output = await CompactNtfsCloneStager.RunPowerShellAsync(script, cancellationToken, StandardResolveTimeout);
        using var document = JsonDocument.Parse(output);
        int diskNumber = document.RootElement.GetProperty("DiskNumber").GetInt32();
        // A different number only adds a log line; the confirmed number is used either way.
        if (diskNumber != WindowsPhysicalDiskPreparer.GetPhysicalDiskNumber(descriptor))
        {
            log($"{descriptor.Id} foi reenumerado como PhysicalDrive{diskNumber}; " +
                $"{(copyOperation ? "o clone" : "o backup")} usará a identidade física confirmada.");
        }
        return descriptor.WithPhysicalDiskNumber(diskNumber);
    }
}
