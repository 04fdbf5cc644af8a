namespace GallaRia.Models;

/// <summary>
/// Options for low-level disk cloning.
/// </summary>
public sealed class DiskCloneOptions
{
    public DiskCloneOptions()
    {
    }

    public DiskCloneOptions(CloneLayoutMode layoutMode, long reservedFreeSpaceBytes, bool verifyAfterCompletion)
    {
        LayoutMode = layoutMode;
        ReservedFreeSpaceBytes = reservedFreeSpaceBytes;
        VerifyAfterCompletion = verifyAfterCompletion;
    }

    /// <summary>Free space to keep on the target.</summary>
    public long ReservedFreeSpaceBytes { get; init; }

    /// <summary>Verify the target after the clone completes.</summary>
    public bool VerifyAfterCompletion { get; init; }

    public CloneLayoutMode LayoutMode { get; init; } = CloneLayoutMode.UseAllTarget;
}
