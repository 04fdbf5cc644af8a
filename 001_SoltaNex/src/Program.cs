/*
 * Starts the tray monitor at most once per session.
 */
namespace SoltaNex;

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        if (args.Contains("--selftest", StringComparer.OrdinalIgnoreCase)) return;

        // A second instance exits here; the mutex stays held until Run returns.
        using var mutex = new Mutex(true, @"Local\GallaRiaAutomationMonitor", out var createdNew);
        if (!createdNew) return;

        ApplicationConfiguration.Initialize();
        Application.Run(new MonitorContext());
    }
}
