namespace GallaRia.Models;

/// <summary>
/// Canonical disk health metrics extracted from SMART / ATA / NVMe readings.
/// </summary>
public sealed record DiskHealthRawMetrics
{
    public SmartDiskKind Kind { get; init; }

    /// <summary>0 (worse) … 100 (better), when inputs exist.</summary>
    public int? LifeRemainingPercent { get; init; }

    public int? WearPercent { get; init; }

    public int? AvailableSparePercent { get; init; }

    public int? AvailableSpareThresholdPercent { get; init; }

    public uint? CriticalWarning { get; init; }

    public bool? SmartStatusPassed { get; init; }

    public int? TemperatureCelsius { get; init; }

    public int? WarningTemperatureCelsius { get; init; }

    public int? CriticalTemperatureCelsius { get; init; }

    /// <summary>ATA attribute id that supplied wear or life percentages on SATA / bridge paths.</summary>
    public int? SelectedAtaLifeAttributeId { get; init; }

    public long? ReallocatedSectorCount { get; init; }

    public long? CurrentPendingSectorCount { get; init; }

    public long? OfflineUncorrectableSectorCount { get; init; }
}
