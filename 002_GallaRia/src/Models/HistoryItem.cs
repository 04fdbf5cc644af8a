/*
 * History entry for one backup or restore run; a Type of "Restauracao", matched without regard to
 * case, switches both the path that is checked and the detail text to the restore path, and any
 * other type uses the archive path and creation time.
 */
using System;
using System.Windows.Controls;

namespace GallaRia.Models;

public sealed class HistoryItem
{
    /// <summary>
    /// Each new instance gets a fresh GUID in "N" format (32 hex digits, no hyphens); the setter
    /// lets a stored value replace it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Type { get; set; } = "Backup";
    public string Name { get; set; } = "";
    public string SourcePath { get; set; } = "";
    public string ArchivePath { get; set; } = "";
    public string RestorePath { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public string ImageUid { get; set; } = "";
    public long TotalBytes { get; set; }
    public int FileCount { get; set; }
    public DateTimeOffset? OperationStartedAtUtc { get; set; }
    public DateTimeOffset? OperationCompletedAtUtc { get; set; }
    public long DurationMilliseconds { get; set; }
    public string WinPeInstanceId { get; set; } = "";
    public string WinPeMediaUid { get; set; } = "";
    public DateTimeOffset? WinPeLicenseExpiresAtUtc { get; set; }
    public string AutomationPlanId { get; set; } = "";

    public string CheckedPath => Type.Equals("Restauracao", StringComparison.OrdinalIgnoreCase) ? RestorePath : ArchivePath;
    public string CreatedLabel
    {
        get
        {
            // Compared against the local date, so an entry made late yesterday reads "Ontem" until
            // local midnight passes.
            if (CreatedAt.Date == DateTime.Today)
            {
                return $"Hoje, {CreatedAt:HH:mm}";
            }

            if (CreatedAt.Date == DateTime.Today.AddDays(-1))
            {
                return $"Ontem, {CreatedAt:HH:mm}";
            }

            return CreatedAt.ToString("dd/MM/yyyy, HH:mm");
        }
    }

    public string DetailLabel => Type.Equals("Restauracao", StringComparison.OrdinalIgnoreCase)
        ? "Restaurado em: " + ShortenPath(RestorePath)
        : "Última sincronização: " + CreatedLabel;

    /// <summary>
    /// Paths of up to 58 characters are returned unchanged; longer ones keep the first 26 and last
    /// 28 around "...", so a 100-character path becomes 57 characters.
    /// </summary>
    public static string ShortenPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "caminho não informado";
        }

        return path.Length <= 58
            ? path
            : path[..26] + "..." + path[^28..];
    }
}
