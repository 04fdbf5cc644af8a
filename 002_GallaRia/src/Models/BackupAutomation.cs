/*
 * Lists the kinds of scheduled backups, their run states and interval units.
 */
namespace GallaRia.Models;

public enum BackupAutomationKind {
    ScheduledImage,
    ScheduledMirror
}

public enum BackupAutomationState {
    Active,
    Paused,
    Cancelled
}

public enum BackupIntervalUnit {
    Minutes,
    Hours,
    Days
}
