/*
 * Lists clone layout modes, clone process stages, actions after completion, path statuses and
 * operation kinds.
 */
namespace GallaRia.Models;

/// <summary>
/// Has one member for each ResizeModeSelector flag, with the same names.
/// </summary>
public enum CloneLayoutMode {
    KeepOriginal,
    UseAllTarget,
    LeaveFreeSpace
}

public enum CloneProcessState {
    Idle,
    Preparing,
    Analyzing,
    Copying,
    Resizing,
    Verifying,
    Cancelling,
    Cancelled,
    Completed,
    Failed
}

public enum CompletionAction {
    None,
    Shutdown,
    Restart
}

public enum PathStatusKind {
    Synced,
    Missing,
    Unavailable
}

public enum ProcessOperationKind {
    Clone,
    Backup,
    Restore
}
