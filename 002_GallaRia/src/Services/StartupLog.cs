namespace GallaRia.Services;

/// <summary>
/// The program's startup.log in LorvimexData, as App.Log writes it, for the services that also run where the WPF
/// Application is not loaded (the history store, the WinPE network share).
/// </summary>
internal static class StartupLog
{
    public static void Write(string message)
    {
        try
        {
            var directory = Path.Combine(AppContext.BaseDirectory, "LorvimexData");
            Directory.CreateDirectory(directory);
            File.AppendAllText(Path.Combine(directory, "startup.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }
}
