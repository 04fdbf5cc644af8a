/*
 * Starts a Plug and Play re-enumeration on a thread-pool thread. It first locates the root device
 * node, then asks cfgmgr32 to enumerate the device tree again below it. If either call fails, it
 * throws InvalidOperationException with the CONFIGRET code.
 */
using System.Runtime.InteropServices;

namespace GallaRia.Services;

/// <summary>Asks the Plug and Play manager (cfgmgr32.dll) to enumerate the device tree again, so newly attached disks appear.</summary>
internal static class WindowsDiskRescanService
{
    private const int CrSuccess = 0;

    /// <summary>
    /// The token only stops the work from being scheduled; once the native calls start, they run to
    /// completion.
    /// </summary>
    public static Task ReenumerateStorageTreeAsync(CancellationToken cancellationToken)
        => Task.Run(() =>
        {
            if (CM_Locate_DevNode(out var root, null, 0) != CrSuccess)
            {
                throw new InvalidOperationException("O Windows não localizou a raiz dos dispositivos para a nova varredura.");
            }

            var result = CM_Reenumerate_DevNode(root, 1);
            if (result != CrSuccess)
            {
                throw new InvalidOperationException($"A nova varredura de hardware falhou (CONFIGRET {result}).");
            }
        }, cancellationToken);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Locate_DevNodeW", CharSet = CharSet.Unicode)]
    private static extern int CM_Locate_DevNode(out int devInst, string? deviceId, int flags);

    [DllImport("cfgmgr32.dll")]
    private static extern int CM_Reenumerate_DevNode(int devInst, int flags);
}
