namespace GallaRia.Services;

/// <summary>Absolute paths of the Windows tools the program starts, so that no bare name is resolved through PATH.</summary>
internal static class WindowsProcessPaths
{
    public static string PowerShell { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Windows),
        "System32", "WindowsPowerShell", "v1.0", "powershell.exe");
}
