/*
 * Pairs a restore target disk with its failure kind; None means success.
 */
namespace GallaRia.Models;

public sealed record RestoreTargetResult(
    DiskInfo Target,
    RestoreFailureKind FailureKind = RestoreFailureKind.None,
    string Error = "")
{
    public bool IsSuccess => FailureKind == RestoreFailureKind.None;
}
