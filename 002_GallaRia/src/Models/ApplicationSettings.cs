/*
 * Holds the user's preferences as a System.Text.Json model, with defaults for keys the JSON lacks
 * and a catch-all for keys this class does not declare.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GallaRia.Models;

public sealed class ApplicationSettings
{
    public string BackupDestinationPath { get; set; } = "";
    public bool EncryptBackups { get; set; } = true;
    public bool ConfirmBeforeRestore { get; set; } = true;
    public bool StartWithWindows { get; set; }
    public bool AutomaticUpdates { get; set; }

    /// <summary>
    /// Second name for AutomaticUpdates with no storage of its own. Both names are public
    /// read/write properties, so both are written; on load, whichever key the JSON lists last sets
    /// the value.
    /// </summary>
    public bool AutoUpdateEnabled
    {
        get => AutomaticUpdates;
        set => AutomaticUpdates = value;
    }

    public bool AutoSelectRestoreTargets { get; set; }
    public string AppTheme { get; set; } = "light";
    public string Language { get; set; } = "pt-BR";
    public string WinPeTheme { get; set; } = "dark-liquid";
    public string HistoryViewMode { get; set; } = "Cards";
    /// <summary>
    /// Starts empty rather than null, so callers can add to it without a null check.
    /// </summary>
    public List<string> ProtectedDiskIdentities { get; set; } = new();
    public List<string> WinPeInstanceIds { get; set; } = new();

    // Preserve settings written by other clients or newer versions.
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalProperties { get; set; }
}
