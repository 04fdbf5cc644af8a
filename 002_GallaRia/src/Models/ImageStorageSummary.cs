namespace GallaRia.Models;

/// <summary>
/// Immutable summary of GallaRia image files.
/// </summary>
public sealed record ImageStorageSummary(int ImageCount, long TotalBytes);
