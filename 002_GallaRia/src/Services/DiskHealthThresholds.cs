/*
 * Holds the limits and status colors that DiskHealthClassifier uses, each with a built-in default.
 * LoadFromAppSettings reads only the DiskHealthThresholds section of a JSON settings file,
 * matching names ignoring case. Properties missing from that section keep their defaults.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GallaRia.Services;

public sealed class DiskHealthThresholds
{
    public int HealthyLifeMinimumPercent { get; init; } = 70;
    public int CriticalLifeMaximumPercent { get; init; } = 69;
    public int HealthyAvailableSpareMinimumPercent { get; init; } = 50;
    public int CriticalAvailableSpareBelowPercent { get; init; } = 20;
    public int HealthyTemperatureMaximumCelsius { get; init; } = 50;
    public int WarningTemperatureMaximumCelsius { get; init; } = 65;
    public long WarningReallocatedSectorMaximum { get; init; } = 10;
    public string HealthyColorHex { get; init; } = "#2ecc71";
    public string WarningColorHex { get; init; } = "#f39c12";
    public string CriticalColorHex { get; init; } = "#e74c3c";
    public string UnavailableColorHex { get; init; } = "#95a5a6";

    /// <summary>
    /// A missing file or section, a null section, an I/O or access error, malformed JSON or a
    /// wrongly typed value all give a fully default instance instead of an exception.
    /// </summary>
    public static DiskHealthThresholds LoadFromAppSettings(string? path = null)
    {
        var filePath = path ?? FindDefaultSettingsPath();
        if (filePath is null || !File.Exists(filePath))
        {
            return new DiskHealthThresholds();
        }

        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(filePath));
            if (!document.RootElement.TryGetProperty("DiskHealthThresholds", out var section))
            {
                return new DiskHealthThresholds();
            }

            return section.Deserialize<DiskHealthThresholds>(new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            }) ?? new DiskHealthThresholds();
        }
        catch (IOException)
        {
            return new DiskHealthThresholds();
        }
        catch (UnauthorizedAccessException)
        {
            return new DiskHealthThresholds();
        }
        catch (JsonException)
        {
            return new DiskHealthThresholds();
        }
    }

    private static string? FindDefaultSettingsPath()
    {
        // The data subfolder of the application directory is checked before the directory itself.
        // When neither has the file the result is null, which LoadFromAppSettings turns into
        // defaults.
        var beforeReorganization = Path.Combine(AppContext.BaseDirectory, "LorvimexData", "appsettings.json");
        if (File.Exists(beforeReorganization))
        {
            return beforeReorganization;
        }

        var previousLocation = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        return File.Exists(previousLocation) ? previousLocation : null;
    }
}
