namespace GallaRia.Engine;

/// <summary>
/// Carries cloner-specific options along side the common engine options
/// (<see cref="LorvimexEngineOptions"/>): pipeline tuning, queueing depth,
/// intermediate-file use and Windows layout refresh.
/// </summary>
public sealed record LorvimexCloneOptions : LorvimexEngineOptions
{
    public bool UseIntermediateBuffer { get; init; }

    public string IntermediateBufferPath { get; init; } = "";

    public bool SkipWindowsLayoutRefresh { get; init; }

    public bool SkipVerifiedFreeRangesOnDestination { get; init; }

    public int WriteQueueDepth { get; init; } = 1;
}
