namespace SoltaNex;

// On net48 no source generator writes ApplicationConfiguration; this does what its Initialize does for a Windows Forms program.
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
