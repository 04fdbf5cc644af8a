namespace GallaRia.Services;

/// <summary>Diagnostic trail of the disk inventory and SMART reads, beside the other logs in LorvimexData.</summary>
internal static class SmartDebugLog
{
    private static readonly object Gate = new();

    public static void Write(string diskId, string stage, string message)
    {
        try
        {
            var root = Path.Combine(AppContext.BaseDirectory, "LorvimexData");
            Directory.CreateDirectory(root);
            lock (Gate)
            {
                File.AppendAllText(
                    Path.Combine(root, "smart-debug.log"),
                    $"[{DateTime.Now:O}] disk={diskId} stage={stage} {message}{Environment.NewLine}");
            }
        }
        catch
        {
        }
    }
}
