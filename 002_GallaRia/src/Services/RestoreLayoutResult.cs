namespace GallaRia.Services;

/// <summary>
/// Describes the actual outcome of the restore layout preparation.
/// </summary>
internal sealed record RestoreLayoutResult(
    long OriginalWindowsSize,
    long FinalWindowsSize,
    long RequestedFreeBytes,
    long FinalFreeBytes,
    int RemovedRecoveryPartitions,
    bool WasExpanded);
