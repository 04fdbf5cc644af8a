using Microsoft.Win32;

namespace GallaRia.Services;

public sealed class WinPeCreationService
{
    public static bool IsRunningInWindowsPe()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\MiniNT");
            return key is not null;
        }
        catch
        {
            return false;
        }
    }
}
