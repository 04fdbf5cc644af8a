using System.Collections.Generic;

namespace GallaRia.Models;

/// <summary>Normalised SMART/health readings for a physical disk (SATA HDD/SSD, USB bridge, NVMe).</summary>
public sealed record SmartDiskData
{
    /// <summary>Opaque identifier of the disk the readings belong to.</summary>
    public string DiskIdentity { get; init; } = "";

    /// <summary>Resolved transport family.</summary>
    public SmartDiskKind Kind { get; init; }

    /// <summary>True when health semantics are backed by SMART / NVMe health / ATA attributes (not “generic ping”).</summary>
    public bool IsSmartAvailable { get; init; }

    /// <summary>Derived `0` (worse) … `100` (healthier) composite when inputs exist.</summary>
    public int? LifeRemainingPercent { get; init; }

    /// <summary>Wear / consumption gauge when normalised metrics exist (`0` pristine … `100` fully consumed).</summary>
    public int? WearPercent { get; init; }

    /// <summary>Remaining sparing pool % when firmware exposes it (`NVMe HEALTH_INFO.availableSpare`).</summary>
    public int? AvailableSparePercent { get; init; }

    /// <summary>Firmware-advertised thresholds from `NVMe HEALTH_INFO.availableSpareThreshold` diagnostics.</summary>
    public int? AvailableSpareThresholdPercent { get; init; }

    /// <summary>NVMe `HEALTH_INFO.criticalWarning` bitfield (`0` when unset).</summary>
    public uint? CriticalWarning { get; init; }

    /// <summary>SMART verdict, when known.</summary>
    public bool? SmartStatusPassed { get; init; }

    /// <summary>Current temperature (°C).</summary>
    public int? TemperatureCelsius { get; init; }

    /// <summary>Warning threshold temperature (°C), when published.</summary>
    public int? WarningTemperatureCelsius { get; init; }

    /// <summary>Maximum operating / critical threshold temperature (°C).</summary>
    public int? CriticalTemperatureCelsius { get; init; }

    /// <summary>Normalised ATA attribute values (`Key`: attribute id).</summary>
    public IReadOnlyDictionary<int, int> AtaNormalizedAttributeValues { get; init; } = new Dictionary<int, int>();

    /// <summary>ATA id 5 (`ATTR_REALLOCATED_SECTOR_COUNT`).</summary>
    public long? ReallocatedSectorCount { get; init; }

    /// <summary>ATA id 197 (`ATTR_CURRENT_PENDING_SECTOR_COUNT`).</summary>
    public long? CurrentPendingSectorCount { get; init; }

    /// <summary>ATA id 198 (`ATTR_OFFLINE_UNCORRECTABLE_SECTOR_COUNT`).</summary>
    public long? OfflineUncorrectableSectorCount { get; init; }
}
