/*
 * Mutable record of one scheduled backup from a source disk to a target disk: each disk's
 * identity, serial, model and size, the destination folder, the interval or daily start time, and
 * the outcome of past runs. A new plan starts enabled and Active, repeats every 1 day from 20:00,
 * and verifies after completion.
 */
namespace GallaRia.Models;

/// <summary>
/// Backup schedule.
/// </summary>
public sealed class BackupAutomationPlan
{
    /// <summary>
    /// Defaults to a fresh GUID in "N" format, which is 32 hex digits with no hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Language { get; set; } = "pt-BR";
    public string SourceIdentity { get; set; } = "";
    public string SourceSerial { get; set; } = "";
    public string SourceModel { get; set; } = "";
    public string TargetIdentity { get; set; } = "";
    public string TargetSerial { get; set; } = "";
    public string TargetModel { get; set; } = "";
    public string DestinationDirectory { get; set; } = "";
    public BackupAutomationKind Kind { get; set; }
    public int IntervalValue { get; set; } = 1;
    public BackupIntervalUnit IntervalUnit { get; set; } = BackupIntervalUnit.Days;
    public TimeSpan DailyStartTime { get; set; } = new(20, 0, 0);
    public bool VerifyAfterCompletion { get; set; } = true;
    public bool Enabled { get; set; } = true;
    public BackupAutomationState State { get; set; } = BackupAutomationState.Active;
    public long SourceSizeBytes { get; set; }
    public long TargetSizeBytes { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// These timestamps start null and stay null until a run or the schedule sets them.
    /// </summary>
    public DateTimeOffset? LastRunAtUtc { get; set; }
    public DateTimeOffset? LastSuccessAtUtc { get; set; }
    public DateTimeOffset? NextRunAtUtc { get; set; }
    public DateTimeOffset? UpcomingNotificationForUtc { get; set; }
    public string LastRunStatus { get; set; } = "Agendado";
    public string LastRunMessage { get; set; } = "Aguardando a primeira execução.";

    public static string IdentityFor(DiskInfo disk)
    {
        // Prefers PersistentResultIdentity. A null, empty or whitespace-only value such as "  "
        // falls back to StableIdentity.
        return string.IsNullOrWhiteSpace(disk.PersistentResultIdentity)
            ? disk.StableIdentity
            : disk.PersistentResultIdentity;
    }
}
