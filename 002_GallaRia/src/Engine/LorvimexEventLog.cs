using GallaRia.Services;

namespace GallaRia.Engine;

/// <summary>Identificadores dos avisos do motor sobre o estado dos discos no Windows.</summary>
internal static class LorvimexEventLogIds
{
    public const int WindowsDiskPreparationWorkaround = 4101;
    public const int WindowsDiskLayoutRefreshIncomplete = 4102;
}

/// <summary>Avisos do motor, gravados na trilha de diagnóstico em LorvimexData.</summary>
internal static class LorvimexEventLog
{
    public static void Warning(int eventId, string message) =>
        SmartDebugLog.Write("engine", $"aviso-{eventId}", message);
}
