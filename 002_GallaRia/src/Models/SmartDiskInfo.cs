/*
 * Lists disk kinds for health readings and the resulting health levels.
 */
namespace GallaRia.Models;

public enum SmartDiskKind {
    Unknown,
    Nvme,
    SataSsd,
    HardDisk
}

public enum DiskHealthStatus {
    Unavailable,
    Healthy,
    Warning,
    Critical
}
