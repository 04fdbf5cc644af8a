using GallaRia.Services;

namespace GallaRia.Engine;

/// <summary>Registra destinos cuja GPT de backup fica antes do fim informado e precisa ser recriada.</summary>
internal static class GptRepairTracking
{
    public static void RecordRecoverableBackupGptNeeded(long requestedLength, long resolvedLength) =>
        SmartDebugLog.Write(
            "gpt",
            "gpt-repair",
            $"GPT de backup será recriada: tamanho informado={requestedLength} bytes; GPT acessível={resolvedLength} bytes.");
}
