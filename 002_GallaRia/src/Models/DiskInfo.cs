/*
 * Immutable view of one physical disk that combines Storage-service fields, SMART counters and an
 * optional DiskHealthResult into labels, colour strings and identity keys for the UI. Most
 * computed properties cascade into each other: SmartHealthPercent feeds SmartHealthLabel, which
 * feeds the summary, brush and percent label. Wherever HealthClassification is set, its values
 * take precedence over the local SMART heuristics. Two identity keys are built from normalized
 * serial, PnP path, model and size, and a USB adapter check can withhold the persistent one.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace GallaRia.Models;

public sealed class DiskInfo
{
    public string Number { get; init; } = "";
    public string Model { get; init; } = "Disco desconhecido";
    public string BusType { get; init; } = "";
    public string SizeLabel { get; init; } = "";
    public string UsedLabel { get; init; } = "";
    public long SizeBytes { get; init; }
    public long UsedBytes { get; init; }
    public bool IsBoot { get; init; }
    public bool IsSystem { get; init; }
    public bool IsAppHostDisk { get; init; }
    /// <summary>In WinPE: the disk that Windows reported as boot/system, i.e. the installed system the machine rebooted from.</summary>
    public bool IsPhysicalRebootSource { get; init; }
    /// <summary>Partition style of that reboot source disk, as the Storage service reported it.</summary>
    public string SourcePartitionStyle { get; init; } = "";
    /// <summary>File systems of the disk's volumes, e.g. "FAT32, NTFS".</summary>
    public string FileSystemSummary { get; init; } = "";
    public string LogicalSectorSize { get; init; } = "";
    public string PhysicalSectorSize { get; init; } = "";
    public string PartitionStyle { get; init; } = "";
    public string SerialNumber { get; init; } = "";
    /// <summary>
    /// Read-only alias of SerialNumber.
    /// </summary>
    public string Serial => SerialNumber;
    public string PnpDeviceId { get; init; } = "";
    public string OperationalStatus { get; init; } = "";
    public string HealthStatus { get; init; } = "";
    public bool IsReadOnly { get; init; }
    public bool IsOffline { get; init; }
    public bool? SmartPredictFailure { get; init; }
    public int? SmartTemperatureCelsius { get; init; }
    public int? SmartTemperatureMaxCelsius { get; init; }
    public int? SmartWearPercent { get; init; }
    public int? SmartLifeRemainingPercent { get; init; }
    public long? SmartPowerOnHours { get; init; }
    public long? SmartReadErrorsTotal { get; init; }
    public long? SmartReadErrorsUncorrected { get; init; }
    public long? SmartWriteErrorsTotal { get; init; }
    public long? SmartWriteErrorsUncorrected { get; init; }
    public long? SmartReallocatedSectorCount { get; init; }
    public long? SmartCurrentPendingSectorCount { get; init; }
    public long? SmartOfflineUncorrectableSectorCount { get; init; }
    public long? SmartUdmaCrcErrorCount { get; init; }
    public string SmartFailureReason { get; init; } = "";
    public DiskHealthResult? HealthClassification { get; init; }
    /// <summary>
    /// Falls back to the full size when nothing is reported as used; for example, UsedBytes 0 with
    /// SizeBytes 500,000,000,000 yields 500,000,000,000.
    /// </summary>
    public long CloneRequiredBytes => UsedBytes > 0 ? UsedBytes : SizeBytes;
    public string CloneRequiredLabel => UsedBytes > 0 ? UsedLabel : SizeLabel;

    /// <summary>
    /// Blank parts are dropped, so with SizeLabel "500 GB", an empty BusType and PartitionStyle
    /// "GPT" the parentheses hold "500 GB | GPT".
    /// </summary>
    public string DisplayName =>
        $"Disco {Number} - {Model} ({string.Join(" | ", new[] { SizeLabel, BusType, PartitionStyle }.Where(value => !string.IsNullOrWhiteSpace(value)))})";

    public string SectorSummary =>
        string.IsNullOrWhiteSpace(LogicalSectorSize) && string.IsNullOrWhiteSpace(PhysicalSectorSize)
            ? "Setores não informados"
            : $"Lógico {LogicalSectorSize} / Físico {PhysicalSectorSize}";

    public bool IsProtectedSystemDisk => IsBoot || IsSystem || IsAppHostDisk;
    /// <summary>
    /// These two status values mean the disk is still being checked; PickerStatusLabel tests this
    /// before the protected check.
    /// </summary>
    public bool IsSafetyAssessmentPending =>
        OperationalStatus.Equals("Detected", StringComparison.OrdinalIgnoreCase)
        || OperationalStatus.Equals("WMIOnly", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Empty unless the normalized serial passes IsReliableMediaSerial and the disk is not behind a
    /// USB adapter alias, so an adapter-reported serial never becomes a persistent key.
    /// </summary>
    public string PersistentResultIdentity
    {
        get
        {
            string normalizedSerial = NormalizeIdentity(SerialNumber);
            return IsReliableMediaSerial(normalizedSerial)
                && string.IsNullOrWhiteSpace(ModelIdentificationNote)
                ? $"MEDIA:{normalizedSerial}|SIZE:{SizeBytes}"
                : "";
        }
    }

    /// <summary>
    /// Tries keys in order: the normalized PnP device id, then serial plus size, then model plus
    /// size plus bus, which is the least specific.
    /// </summary>
    public string StableIdentity
    {
        get
        {
            string physicalPath = NormalizeIdentity(PnpDeviceId);
            if (physicalPath.Length > 0)
            {
                return "PNP:" + physicalPath;
            }

            string serial = NormalizeIdentity(SerialNumber);
            return serial.Length > 0
                ? $"SERIAL:{serial}|SIZE:{SizeBytes}"
                : $"MODEL:{NormalizeIdentity(Model)}|SIZE:{SizeBytes}|BUS:{NormalizeIdentity(BusType)}";
        }
    }
    /// <summary>
    /// Matching USB in the model string also catches disks whose bus type is reported differently.
    /// </summary>
    public bool IsUsb => BusType.Contains("USB", StringComparison.OrdinalIgnoreCase)
                         || Model.Contains("USB", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only USB disks can get a note; a non-empty note also blanks PersistentResultIdentity.
    /// </summary>
    public string ModelIdentificationNote
    {
        get
        {
            if (!IsUsb)
            {
                return "";
            }

            bool hasAdapterAlias = Model.Contains("Blueendless", StringComparison.OrdinalIgnoreCase)
                                   || Model.Contains("Blue Endless", StringComparison.OrdinalIgnoreCase)
                                   || Model.Contains("Bundless", StringComparison.OrdinalIgnoreCase)
                                   || Model.Contains("Endless", StringComparison.OrdinalIgnoreCase)
                                   || Model.Contains("SCSI Disk Device", StringComparison.OrdinalIgnoreCase)
                                   || Model.Equals("USB", StringComparison.OrdinalIgnoreCase);
            return hasAdapterAlias ? "Modelo real não identificável através deste adaptador USB" : "";
        }
    }

    public string PickerSubtitle
    {
        get
        {
            return string.Join(
                " - ",
                new[] { "Disco " + Number, BusType, RoleLabel }.Where(value => !string.IsNullOrWhiteSpace(value)));
        }
    }
    /// <summary>
    /// The "is &gt; 0" pattern is false for null, so a missing or zero temperature leaves just the
    /// size label.
    /// </summary>
    public string PickerCapacitySummary => SmartTemperatureCelsius is > 0
        ? $"{SizeLabel} · {SmartTemperatureCelsius} °C"
        : SizeLabel;

    public string PickerCapacityLabel => SizeLabel;

    public string PickerTemperatureLabel =>
        SmartTemperatureCelsius is > 0 ? $"· {SmartTemperatureCelsius} °C" : "";

    public string TemperatureBrush => HealthClassification?.TemperatureColorHex ?? "#95a5a6";

    /// <summary>
    /// Shows the classification reasons one per line, or the one-line SMART summary when there are
    /// none.
    /// </summary>
    public string SmartHealthReasons =>
        HealthClassification?.Reasons is { Count: > 0 } reasons
            ? string.Join(System.Environment.NewLine, reasons)
            : SmartHealthSummary;

    /// <summary>
    /// The "0" format rounds, so 87.6 prints "Vida: 88%".
    /// </summary>
    public string PickerHealthPercentLabel => SmartHealthPercent is { } percent
        ? $"Vida: {percent:0}%"
        : HasSmartData ? "SMART: " + SmartHealthLabel : "SMART: indisponível";

    /// <summary>
    /// Without a classification, the colour follows SmartHealthLabel, and grey-fallback hex is used
    /// when there is no SMART data at all.
    /// </summary>
    public string PickerHealthBrush =>
        HealthClassification?.OverallColorHex
        ?? (!HasSmartData
            ? "#95a5a6"
            : SmartHealthLabel is "Falha prevista" or "Crítico"
                ? "#e74c3c"
                : SmartHealthLabel == "Atenção" ? "#f39c12" : "#2ecc71");

    /// <summary>
    /// Lifted comparisons on null counters evaluate to false, so only present, in-range or positive
    /// values count as data; a zero error count alone does not.
    /// </summary>
    public bool HasSmartData
        => SmartPredictFailure.HasValue
           || SmartLifeRemainingPercent is >= 0 and <= 100
           || SmartTemperatureCelsius is > 0
           || SmartTemperatureMaxCelsius is > 0
           || SmartPowerOnHours is > 0
           || SmartWearPercent is >= 0 and <= 100
           || SmartReadErrorsTotal > 0
           || SmartReadErrorsUncorrected > 0
           || SmartWriteErrorsTotal > 0
           || SmartWriteErrorsUncorrected > 0
           || SmartReallocatedSectorCount > 0
           || SmartCurrentPendingSectorCount > 0
           || SmartOfflineUncorrectableSectorCount > 0
           || SmartUdmaCrcErrorCount > 0;

    public bool HasSmartHealthPercentage
        => SmartLifeRemainingPercent is >= 0 and <= 100
           || SmartWearPercent is >= 0 and <= 100;

    /// <summary>
    /// The checks run in order, so predicted failure beats critical sector or error counts, which
    /// beat a percent below 70. The last test groups as (no failure predicted and no percent) or
    /// percent of at least 70; anything else, such as only a power-on-hours value, gives "Dados
    /// disponíveis".
    /// </summary>
    public string SmartHealthLabel => HealthClassification?.OverallStatusLabel ?? (!HasSmartData
        ? "Não disponível"
        : SmartPredictFailure == true ? "Falha prevista"
        : HasCriticalSmartErrors ? "Atenção"
        : SmartHealthPercent is < 70 ? "Crítico"
        : SmartPredictFailure == false && SmartHealthPercent is null
          || SmartHealthPercent is >= 70 ? "Saudável" : "Dados disponíveis");

    /// <summary>
    /// Builds a " - " joined line starting with the health label and adding only the values that
    /// are present and positive.
    /// </summary>
    public string SmartHealthSummary {
        get {
            var parts = new System.Collections.Generic.List<string> { "Saúde: " + SmartHealthLabel };
            if (SmartTemperatureCelsius is int temperature and > 0) parts.Add(temperature + " °C");
            if (SmartLifeRemainingPercent is >= 0 and <= 100) parts.Add($"{SmartLifeRemainingPercent.Value}% de vida útil");
            else if (SmartWearPercent is >= 0 and <= 100) parts.Add($"{System.Math.Max(0, 100 - SmartWearPercent.Value)}% de vida útil");
            if (SmartPowerOnHours is long hours and > 0) parts.Add($"{hours:N0} h ligadas");
            // Null counters count as 0 here; 3 reallocated plus 1 pending gives "4 setores
            // críticos".
            long criticalSectors = (SmartReallocatedSectorCount ?? 0) + (SmartCurrentPendingSectorCount ?? 0) + (SmartOfflineUncorrectableSectorCount ?? 0);
            if (criticalSectors > 0) parts.Add($"{criticalSectors:N0} setores críticos");
            long uncorrectedErrors = (SmartReadErrorsUncorrected ?? 0) + (SmartWriteErrorsUncorrected ?? 0);
            if (uncorrectedErrors > 0) parts.Add($"{uncorrectedErrors:N0} erros não corrigidos");
            if (!HasSmartData) parts.Add("SMART não disponível pelo driver/adaptador");
            if (HealthClassification?.Reasons is { Count: > 0 } reasons) parts.AddRange(reasons);
            return string.Join(" - ", parts);
        }
    }

    /// <summary>
    /// Remaining life is preferred over wear; with no life value and a wear of 30 the result is 70,
    /// and values outside 0 to 100 are treated as absent.
    /// </summary>
    public double? SmartHealthPercent
        => SmartLifeRemainingPercent is >= 0 and <= 100
            ? System.Math.Clamp(SmartLifeRemainingPercent.Value, 0, 100)
            : SmartWearPercent is >= 0 and <= 100
                ? System.Math.Clamp(100 - SmartWearPercent.Value, 0, 100)
                : null;

    /// <summary>
    /// Order matters: a disk still being assessed shows the pending label even if it is a system
    /// disk, and a protected disk hides any unhealthy HealthStatus.
    /// </summary>
    public string PickerStatusLabel
    {
        get
        {
            if (IsSafetyAssessmentPending)
            {
                return "Verificando disco…";
            }

            if (IsProtectedSystemDisk)
            {
                return "Protegido";
            }

            if (!string.IsNullOrWhiteSpace(HealthStatus)
                && !HealthStatus.Equals("Healthy", StringComparison.OrdinalIgnoreCase))
            {
                return HealthStatus;
            }

            return "Disponível";
        }
    }
    /// <summary>
    /// Boot or system outranks the app host disk; every other disk is labelled by whether it is
    /// USB.
    /// </summary>
    public string RoleLabel
    {
        get
        {
            if (IsBoot || IsSystem)
            {
                return "Sistema principal";
            }

            if (IsAppHostDisk)
            {
                return "Disco do aplicativo";
            }

            return IsUsb ? "Disco via USB" : "Unidade de backup";
        }
    }

    /// <summary>
    /// Counts only sector and uncorrected-error counters; corrected totals and CRC errors do not
    /// raise "Atenção".
    /// </summary>
    private bool HasCriticalSmartErrors
        => SmartReallocatedSectorCount > 0
           || SmartCurrentPendingSectorCount > 0
           || SmartOfflineUncorrectableSectorCount > 0
           || SmartReadErrorsUncorrected > 0
           || SmartWriteErrorsUncorrected > 0;

    /// <summary>
    /// Keeps only letters and digits, upper-cased invariantly, so "ab-12 3" becomes "AB123".
    /// </summary>
    private static string NormalizeIdentity(string value)
        => new(value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    /// Takes a normalized serial, so a placeholder such as "Not Available" arrives as NOTAVAILABLE;
    /// it rejects values shorter than five characters, values made of one repeated character, and
    /// the listed placeholders.
    /// </summary>
    private static bool IsReliableMediaSerial(string serial)
    {
        if (serial.Length < 5
            || serial.All(character => character == serial[0])
            || serial is "UNKNOWN" or "NONE" or "NULL" or "NOSERIAL" or "NOTAVAILABLE"
            || serial.All(character => character == '0'))
        {
            return false;
        }

        return true;
    }
}
