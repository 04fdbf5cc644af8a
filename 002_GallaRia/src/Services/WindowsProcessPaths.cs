namespace GallaRia.Services;

/// <summary>Absolute paths of the Windows tools the program starts, so that no bare name is resolved through PATH.</summary>
internal static class WindowsProcessPaths
{
    public static string PowerShell { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Windows),
        "System32", "WindowsPowerShell", "v1.0", "powershell.exe");

    public static string Cmd { get; } = SystemTool("cmd.exe");
    public static string Dism { get; } = SystemTool("dism.exe");
    public static string Netsh { get; } = SystemTool("netsh.exe");
    public static string ServiceControl { get; } = SystemTool("sc.exe");

    private static string SystemTool(string fileName) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", fileName);
}
