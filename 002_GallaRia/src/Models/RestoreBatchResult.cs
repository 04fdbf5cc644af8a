/*
 * Summarises a multi-disk restore as outcome counts plus per-target results.
 */
using System.Linq;

namespace GallaRia.Models;

public sealed record RestoreBatchResult(
    int CompletedTargets,
    int RemovedTargets,
    int FailedTargets,
    int SkippedTargets,
    bool StoppedOnError)
{
    public IReadOnlyList<RestoreTargetResult> TargetResults { get; init; } = [];

    /// <summary>
    /// Takes the first Failed or Removed target with a non-blank error, prefixed with its disk
    /// number, or returns an empty string.
    /// </summary>
    public string FirstFailureMessage => TargetResults
        .Where(result => result.FailureKind is RestoreFailureKind.Failed or RestoreFailureKind.Removed)
        .Where(result => !string.IsNullOrWhiteSpace(result.Error))
        .Select(result => $"Disco {result.Target.Number}: {result.Error}")
        .FirstOrDefault() ?? "";

    /// <summary>
    /// Skipped targets also count as a partial failure.
    /// </summary>
    public bool HasPartialFailure => RemovedTargets > 0 || FailedTargets > 0 || SkippedTargets > 0;
}
