namespace GallaRia.Engine;

/// <summary>
/// A logical payload region for partition-aware cloning.
/// All coordinates are byte offsets relative to the cloned device or image.
/// </summary>
/// <param name="Offset">Byte offset where the extent begins.</param>
/// <param name="Length">Extent length in bytes.</param>
/// <param name="FileSystem">Detected file system when known; <see cref="LorvimexFileSystemKind.Unknown"/> when unclassified.</param>
/// <param name="PartitionNumber">Partition number in the containing table, or 0 when none.</param>
public sealed record LorvimexExtent(long Offset, long Length, LorvimexFileSystemKind FileSystem = LorvimexFileSystemKind.Unknown, int PartitionNumber = 0);
