/*
 * Turns SMART readings for one disk into an overall status, a color for that status and for
 * temperature, and a list of readable reasons. Classify first derives life, wear and spare
 * percentages, then adds one (status, reason) entry for each indicator that is present: critical
 * warning, smart_status, life, NVMe spare, temperature and sector counts. The most severe entry
 * decides the overall status. Limits and colors come from DiskHealthThresholds. The last status
 * per disk identity is kept under a lock, and HealthStatusChanged fires when a new result differs
 * from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GallaRia.Models;

namespace GallaRia.Services;

public sealed class DiskHealthClassifier
{
    private readonly DiskHealthThresholds _thresholds;
    private readonly object _statusSync = new();
    /// <summary>
    /// Holds the last overall status for each disk identity, ignoring case. Entries are never
    /// removed, and the dictionary is only touched under _statusSync.
    /// </summary>
    private readonly Dictionary<string, DiskHealthStatus> _lastStatusByDisk = new(StringComparer.OrdinalIgnoreCase);

    public DiskHealthClassifier(DiskHealthThresholds? thresholds = null)
    {
        _thresholds = thresholds ?? DiskHealthThresholds.LoadFromAppSettings();
    }

    public event EventHandler<DiskHealthStatusChangedEventArgs>? HealthStatusChanged;

    public DiskHealthResult Classify(SmartDiskData data)
    {
        ArgumentNullException.ThrowIfNull(data);

        // This runs even when a reported life or wear is valid, so a found attribute number is
        // still recorded in the raw metrics.
        var lifeRemainingFromAttribute = GetAtaLifeRemaining(data.AtaNormalizedAttributeValues, out var selectedAttributeId);
        // Life comes from the first valid source: the reported life, else 100 minus the reported
        // wear, else an ATA attribute. Example: life 150 is out of range and ignored, so wear 12
        // gives 88.
        var lifeRemaining = NormalizePercent(data.LifeRemainingPercent)
            ?? (NormalizePercent(data.WearPercent) is { } wear ? 100 - wear : (int?)null)
            ?? lifeRemainingFromAttribute;
        // Wear is derived the other way round, so both values are filled whenever either source is
        // valid.
        var wearPercent = NormalizePercent(data.WearPercent) ?? (lifeRemaining is { } life ? 100 - life : null);
        var availableSpare = NormalizePercent(data.AvailableSparePercent);
        var spareThreshold = NormalizePercent(data.AvailableSpareThresholdPercent);
        var rawMetrics = new DiskHealthRawMetrics
        {
            Kind = data.Kind,
            LifeRemainingPercent = lifeRemaining,
            WearPercent = wearPercent,
            AvailableSparePercent = availableSpare,
            AvailableSpareThresholdPercent = spareThreshold,
            CriticalWarning = data.CriticalWarning,
            SmartStatusPassed = data.SmartStatusPassed,
            TemperatureCelsius = data.TemperatureCelsius,
            WarningTemperatureCelsius = data.WarningTemperatureCelsius,
            CriticalTemperatureCelsius = data.CriticalTemperatureCelsius,
            SelectedAtaLifeAttributeId = selectedAttributeId,
            ReallocatedSectorCount = data.ReallocatedSectorCount,
            CurrentPendingSectorCount = data.CurrentPendingSectorCount,
            OfflineUncorrectableSectorCount = data.OfflineUncorrectableSectorCount
        };
        var temperature = ClassifyTemperature(data, out var temperatureReason);
        // The temperature color is worked out before the SMART check, so even an Unavailable
        // result still colors a reported temperature.
        var temperatureColor = temperature is { } temperatureStatus
            ? ColorFor(temperatureStatus)
            : _thresholds.UnavailableColorHex;
        var applicable = new List<(DiskHealthStatus Status, string Reason)>();

        if (!data.IsSmartAvailable)
        {
            // Without SMART no indicator is evaluated and the only reason is this message, but the
            // raw metrics are still returned.
            return TrackTransition(data.DiskIdentity, Result(
                DiskHealthStatus.Unavailable,
                temperatureColor,
                ["SMART indisponível pelo driver ou adaptador."],
                rawMetrics));
        }

        if (data.CriticalWarning is { } criticalWarning && criticalWarning > 0)
        {
            applicable.Add((
                DiskHealthStatus.Critical,
                $"NVMe Critical Warning ativo (0x{criticalWarning:X2})."));
        }

        if (data.SmartStatusPassed is false)
        {
            applicable.Add((DiskHealthStatus.Critical, "O smart_status reportou falha."));
        }
        else if (data.SmartStatusPassed is true)
        {
            applicable.Add((DiskHealthStatus.Healthy, "O smart_status reportou aprovação."));
        }

        if (lifeRemaining is { } remainingPercent)
        {
            // Life alone never makes a disk Critical; below HealthyLifeMinimumPercent (70 by
            // default) it is Warning.
            var status = remainingPercent < _thresholds.HealthyLifeMinimumPercent
                ? DiskHealthStatus.Warning
                : DiskHealthStatus.Healthy;
            // The attribute number is named only when life came from the ATA fallback, that is,
            // when neither the reported life nor the reported wear was valid.
            var attributeSuffix = selectedAttributeId is not null
                && NormalizePercent(data.LifeRemainingPercent) is null
                && NormalizePercent(data.WearPercent) is null
                    ? $" (atributo ATA {selectedAttributeId.Value})"
                    : "";
            applicable.Add((status, $"Vida útil restante: {remainingPercent}%{attributeSuffix}."));
        }

        if (availableSpare is { } sparePercent)
        {
            // Critical when the spare is below the drive's own threshold or below
            // CriticalAvailableSpareBelowPercent, and Warning below
            // HealthyAvailableSpareMinimumPercent. With defaults, spare 30 with threshold 10 gives
            // Warning, and spare 8 with threshold 10 gives Critical.
            var status = spareThreshold is { } driveThreshold && sparePercent < driveThreshold
                    || sparePercent < _thresholds.CriticalAvailableSpareBelowPercent
                ? DiskHealthStatus.Critical
                : sparePercent < _thresholds.HealthyAvailableSpareMinimumPercent
                    ? DiskHealthStatus.Warning
                    : DiskHealthStatus.Healthy;
            var thresholdSuffix = spareThreshold is { } thresholdPercent
                ? $"; limite do drive: {thresholdPercent}%"
                : "";
            applicable.Add((status, $"Reserva NVMe disponível: {sparePercent}%{thresholdSuffix}."));
        }

        if (temperature is { } temperatureValue && temperatureReason is not null)
        {
            applicable.Add((temperatureValue, temperatureReason));
        }

        AddSectorAssessment(data, applicable);

        // An empty list here means SMART answered but every indicator was missing or out of range.
        if (applicable.Count == 0)
        {
            return TrackTransition(data.DiskIdentity, Result(
                DiskHealthStatus.Unavailable,
                temperatureColor,
                ["SMART respondeu, mas não forneceu indicadores de saúde classificáveis."],
                rawMetrics));
        }

        // Max takes the highest DiskHealthStatus value, so severity follows the enum's declared
        // order. The reasons of milder entries are still kept.
        var overall = applicable.Max(item => item.Status);
        return TrackTransition(data.DiskIdentity, Result(
            overall,
            temperatureColor,
            applicable.Select(item => item.Reason).ToList(),
            rawMetrics));
    }

    private DiskHealthStatus? ClassifyTemperature(SmartDiskData data, out string? reason)
    {
        reason = null;
        var temperature = data.TemperatureCelsius;
        if (temperature is not { } value)
        {
            return null;
        }

        // A limit reported by the drive is used only when it is positive. Otherwise the configured
        // maximum plus one applies, so by default Warning starts at 51 °C and Critical at 66 °C.
        var warning = data.WarningTemperatureCelsius is { } warningTemperature && warningTemperature > 0
            ? warningTemperature
            : _thresholds.HealthyTemperatureMaximumCelsius + 1;
        var critical = data.CriticalTemperatureCelsius is { } criticalTemperature && criticalTemperature > 0
            ? criticalTemperature
            : _thresholds.WarningTemperatureMaximumCelsius + 1;
        // An inconsistent pair resets both limits to the configured values. Example: a drive
        // warning of 70 with no critical limit gives critical 66, which is not above 70.
        if (critical <= warning)
        {
            warning = _thresholds.HealthyTemperatureMaximumCelsius + 1;
            critical = _thresholds.WarningTemperatureMaximumCelsius + 1;
        }

        var status = value >= critical
            ? DiskHealthStatus.Critical
            : value >= warning
                ? DiskHealthStatus.Warning
                : DiskHealthStatus.Healthy;
        reason = $"Temperatura: {value} °C (atenção em {warning} °C; crítico em {critical} °C).";
        return status;
    }

    private void AddSectorAssessment(
        SmartDiskData data,
        ICollection<(DiskHealthStatus Status, string Reason)> applicable)
    {
        // The sector entry is added only when at least one count is reported. Missing counts then
        // count as zero, and negative counts are raised to zero.
        if (data.ReallocatedSectorCount is null
            && data.CurrentPendingSectorCount is null
            && data.OfflineUncorrectableSectorCount is null)
        {
            return;
        }

        var reallocated = Math.Max(0, data.ReallocatedSectorCount ?? 0);
        var pending = Math.Max(0, data.CurrentPendingSectorCount ?? 0);
        var offline = Math.Max(0, data.OfflineUncorrectableSectorCount ?? 0);
        // Any pending or offline-uncorrectable sector, or more reallocated sectors than
        // WarningReallocatedSectorMaximum, is Critical; any smaller number of reallocated sectors
        // is Warning. With defaults, 3 reallocated and none pending gives Warning, and 11 gives
        // Critical.
        var status = pending > 0
            || offline > 0
            || reallocated > _thresholds.WarningReallocatedSectorMaximum
                ? DiskHealthStatus.Critical
                : reallocated > 0
                    ? DiskHealthStatus.Warning
                    : DiskHealthStatus.Healthy;
        applicable.Add((
            status,
            $"Setores: {reallocated} realocados, {pending} pendentes, {offline} não corrigíveis."));
    }

    private DiskHealthResult Result(
        DiskHealthStatus overall,
        string temperatureColor,
        List<string> reasons,
        DiskHealthRawMetrics? rawMetrics)
    {
        return new DiskHealthResult
        {
            OverallStatus = overall,
            OverallColorHex = ColorFor(overall),
            TemperatureColorHex = temperatureColor,
            Reasons = reasons,
            RawMetrics = rawMetrics
        };
    }

    private DiskHealthResult TrackTransition(string diskIdentity, DiskHealthResult current)
    {
        // Results for a blank identity are returned without being tracked and never raise the
        // event.
        if (string.IsNullOrWhiteSpace(diskIdentity))
        {
            return current;
        }

        DiskHealthStatus? previousStatus = null;
        lock (_statusSync)
        {
            // The first result for a disk only records its status. The event fires only when a
            // later result differs from the stored one.
            if (_lastStatusByDisk.TryGetValue(diskIdentity, out var knownStatus)
                && knownStatus != current.OverallStatus)
            {
                previousStatus = knownStatus;
            }

            _lastStatusByDisk[diskIdentity] = current.OverallStatus;
        }

        // The event is raised after the lock is released, so handlers never run while holding
        // _statusSync.
        if (previousStatus is not null)
        {
            HealthStatusChanged?.Invoke(
                this,
                new DiskHealthStatusChangedEventArgs(diskIdentity, previousStatus.Value, current));
        }

        return current;
    }

    private string ColorFor(DiskHealthStatus status)
    {
        return status switch
        {
            DiskHealthStatus.Healthy => _thresholds.HealthyColorHex,
            DiskHealthStatus.Warning => _thresholds.WarningColorHex,
            DiskHealthStatus.Critical => _thresholds.CriticalColorHex,
            _ => _thresholds.UnavailableColorHex
        };
    }

    private static int? GetAtaLifeRemaining(
        IReadOnlyDictionary<int, int>? attributes,
        out int? selectedAttributeId)
    {
        selectedAttributeId = null;
        if (attributes is null)
        {
            return null;
        }

        // Attributes are tried in this fixed order. A value outside 0 to 100 is skipped, and the
        // first valid value is returned along with its attribute number.
        foreach (var attributeId in new[] { 231, 233, 202 })
        {
            if (!attributes.TryGetValue(attributeId, out var value))
            {
                continue;
            }

            var normalized = NormalizePercent(value);
            if (normalized is not null)
            {
                selectedAttributeId = attributeId;
                return normalized.Value;
            }
        }

        return null;
    }

    private static int? NormalizePercent(int? value)
    {
        // Both bounds are inclusive; null or anything outside 0 to 100 becomes null and is treated
        // as not reported.
        return value is >= 0 and <= 100 ? value : null;
    }
}
