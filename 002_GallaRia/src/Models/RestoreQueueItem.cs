/*
 * Lists restore queue states and failure kinds, and whether queued restores run in parallel or in
 * sequence.
 */
using System.Windows;

namespace GallaRia.Models;

public enum RestoreQueueState {
    Waiting,
    Running,
    Completed,
    Failed,
    Removed,
    Skipped
}

public enum RestoreFailureKind {
    None,
    Failed,
    Removed,
    Skipped,
    Exception
}

public enum RestoreExecutionMode {
    Parallel,
    Sequential
}
