namespace GallaRia.Models;

/// <summary>
/// Summary of a completed backup archive.
/// </summary>
public sealed record BackupResult(string ArchivePath, long TotalBytes, int FileCount);
