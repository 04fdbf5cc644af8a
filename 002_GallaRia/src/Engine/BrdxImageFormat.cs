/*
 * Declares the codes shared by the disk image format and the engine: bit-flag sets for file
 * headers and chunks, byte-sized compression and hash codes, copy modes, file system kinds,
 * operation states and bus scheduler modes.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace GallaRia.Engine;

/// <summary>
/// Each member is one bit, so values combine; for example, Compressed | Encrypted is 3.
/// </summary>
[Flags]
public enum BrdxFileFlags : uint {
    None = 0,
    Compressed = 1 << 0,
    Encrypted = 1 << 1,
    Smart = 1 << 2,
    MultiVolume = 1 << 3,
    Snapshot = 1 << 4,
    CompressedChunks = Compressed,
    SmartUsedSpace = Smart
}

[Flags]
public enum BrdxChunkFlags : uint {
    None = 0,
    Stored = 1 << 0,
    Compressed = 1 << 1,
    ZeroRun = 1 << 2,
    BadSector = 1 << 3
}

public enum LorvimexCompressionAlgorithm : byte {
    None = 0,
    Zstd = 1,
    Lz4 = 2
}

public enum LorvimexHashAlgorithm : byte {
    Xxh3 = 1,
    Crc32C = 2,
    Sha256 = 3
}

public enum LorvimexFileSystemKind {
    Unknown,
    Ntfs,
    ExFat,
    Fat32,
    Ext4,
    Apfs,
    Btrfs,
    Xfs,
    LinuxSwap,
    BitLocker,
    Raw,
    RawFallback
}

public enum LorvimexOperationType {
    Backup,
    Restore,
    Clone,
    Verify
}

public enum LorvimexOperationState {
    Created,
    Running,
    Paused,
    Verifying,
    Completed,
    Cancelled,
    Failed
}

public enum LorvimexBusSchedulerState {
    Stable,
    TestingIncrease,
    Calibrating
}
