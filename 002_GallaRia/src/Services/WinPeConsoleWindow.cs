using System.Runtime.InteropServices;

namespace GallaRia.Services;

/// <summary>In WinPE the program starts from startnet.cmd: the console of that cmd is minimized behind the program.</summary>
internal static partial class WinPeConsoleWindow
{
    private const uint AttachParentProcess = unchecked((uint)-1);
    private const int ShowWindowMinimize = 6;

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool AttachConsole(uint processId);

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool FreeConsole();

    [LibraryImport("kernel32.dll")]
    private static partial nint GetConsoleWindow();

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool ShowWindow(nint window, int command);

    public static void TryMinimizeParentConsole()
    {
        if (!WinPeCreationService.IsRunningInWindowsPe())
            return;
        try
        {
            if (!AttachConsole(AttachParentProcess))
                return;
            var window = GetConsoleWindow();
            if (window != 0)
                ShowWindow(window, ShowWindowMinimize);
            FreeConsole();
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }
    }
}
