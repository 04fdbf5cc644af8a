/*
 * Configuration and persisted results for the bus scheduler. Mode picks adaptive tuning, a fixed
 * slot count or no limit. The defaults give a 2-second sample window and a 5-second pause after
 * each slot change. Calibration results are serialized as a list into a JSON file under the local
 * application data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace GallaRia.Engine;

public enum LorvimexBusSchedulerMode
{
    Adaptive,
    Disabled,
    Manual,
}

public sealed record LorvimexBusSchedulerOptions
{
    public LorvimexBusSchedulerMode Mode { get; init; } = LorvimexBusSchedulerMode.Adaptive;
    public int ManualSlots { get; init; } = 2;
    public int MaximumSlots { get; init; } = 4;
    public TimeSpan SampleWindow { get; init; } = TimeSpan.FromSeconds(2);
    public TimeSpan Cooldown { get; init; } = TimeSpan.FromSeconds(5);
    /// <summary>
    /// The relative drop between consecutive windows, 0.10 meaning 10%, that makes Adaptive mode
    /// remove a slot.
    /// </summary>
    public double DegradationThreshold { get; init; } = 0.10;
    public string CachePath { get; init; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorvimex", "bus-calibration.json");
}

public sealed record LorvimexCalibrationResult
{
    public string BusId { get; init; } = "";
    public int OptimalSlots { get; init; } = 1;
    public IReadOnlyDictionary<string, double> BaselineMegabytesPerSecond { get; init; } = new Dictionary<string, double>();
    public IReadOnlyDictionary<int, double> AggregateMegabytesPerSecond { get; init; } = new Dictionary<int, double>();
    public DateTime CreatedAtUtc { get; init; } = DateTime.UtcNow;
}
