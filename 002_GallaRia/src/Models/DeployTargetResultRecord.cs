namespace GallaRia.Models;

/// <summary>
/// Result of a deploy or restore on one selected target.
/// </summary>
public sealed record DeployTargetResultRecord
{
    public string DiskIdentity { get; init; } = "";
    public string DiskNumber { get; init; } = "";
    public string DiskModel { get; init; } = "";
    public string Status { get; init; } = "";
    public double Progress { get; init; }
    public string Detail { get; init; } = "";
    public DateTimeOffset CompletedAtUtc { get; init; }
    public string Operation { get; init; } = "Restore";
}
