/*
 * Support error codes as constants, plus helpers to tag a message with a code and to map a WinPE
 * process exit code to a code. Format("RESTORE-001", "x") returns "[RESTORE-001] x".
 */
namespace GallaRia.Services;

public static class SupportErrorCodes
{
    public const string ApplicationInterface = "APP-UI-001";
    public const string ApplicationStartup = "APP-START-001";

    public const string WinPeCreateValidation = "WPE-CREATE-001";
    public const string WinPeCreateRequirements = "WPE-CREATE-002";
    public const string WinPeCreateExecution = "WPE-CREATE-003";
    public const string WinPeCreateLicense = "WPE-CREATE-004";
    public const string WinPeUpdateValidation = "WPE-UPDATE-001";
    public const string WinPeUpdateExecution = "WPE-UPDATE-002";
    public const string WinPeRuntimeManifest = "WPE-RUNTIME-001";
    public const string WinPeRuntimeLicense = "WPE-RUNTIME-002";
    public const string WinPeRuntimeMedia = "WPE-RUNTIME-003";
    public const string WinPeRuntimeInventory = "WPE-RUNTIME-004";
    public const string WinPeTool = "WPE-TOOL-001";

    public const string RestoreValidation = "RESTORE-001";
    public const string RestoreExecution = "RESTORE-002";

    public static string Format(string code, string message) => $"[{code}] {message}";

    /// <summary>
    /// An exit code of 5 gives "WPE-PROCESS-005", and 1234 gives "WPE-PROCESS-1234" because "000"
    /// only sets a minimum of three digits. Null or negative codes fall back to
    /// WinPeCreateExecution.
    /// </summary>
    public static string WinPeProcessCode(int? exitCode) =>
        exitCode is >= 0
            ? $"WPE-PROCESS-{exitCode.Value:000}"
            : WinPeCreateExecution;
}
