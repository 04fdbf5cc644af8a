/*
 * Packages a disk's evaluated health verdict, and the event payload for when that verdict's status
 * changes. The event arguments pair the disk identity and prior status with the full current
 * result, so a handler can compare old and new states without keeping its own history.
 */
using System;
using System.Collections.Generic;

namespace GallaRia.Models;

/// <summary>Evaluated health verdict of a disk.</summary>
public sealed record DiskHealthResult
{
    public required DiskHealthStatus OverallStatus { get; init; }

    public required string OverallColorHex { get; init; }

    public required string TemperatureColorHex { get; init; }

    /// <summary>
    /// A mutable List, so entries can still be added or removed after initialisation.
    /// </summary>
    public required List<string> Reasons { get; init; }

    public required DiskHealthRawMetrics RawMetrics { get; init; }

    /// <summary>Portuguese label for the overall status.</summary>
    public string OverallStatusLabel => OverallStatus switch
    {
        DiskHealthStatus.Healthy => "Saudável",
        DiskHealthStatus.Warning => "Atenção",
        DiskHealthStatus.Critical => "Crítico",
        _ => "Indisponível",
    };
}

/// <summary>Raised when a disk's health status changes.</summary>
public sealed class DiskHealthStatusChangedEventArgs : EventArgs
{
    public DiskHealthStatusChangedEventArgs(
        string diskIdentity,
        DiskHealthStatus previousStatus,
        DiskHealthResult current)
    {
        DiskIdentity = diskIdentity;
        PreviousStatus = previousStatus;
        Current = current;
    }

    public string DiskIdentity { get; }

    /// <summary>
    /// Status before the change; the new one is Current.OverallStatus.
    /// </summary>
    public DiskHealthStatus PreviousStatus { get; }

    public DiskHealthResult Current { get; }
}
