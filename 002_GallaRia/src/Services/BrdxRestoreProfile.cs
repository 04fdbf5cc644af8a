/*
 * Immutable records holding restore sizes and partition style; the compact layout also keeps one
 * partition's metadata.
 */
using System;
using GallaRia.Engine;

namespace GallaRia.Services;

public sealed record BrdxRestoreProfile(
    BrdxImageGeneration Generation,
    long LogicalSizeBytes,
    long MinimumRestoreSizeBytes,
    string PartitionStyle);

internal sealed record CompactRestoreLayout(
    string PartitionStyle,
    LorvimexPartitionMetadata WindowsPartition)
{
    /// <summary>
    /// Case-insensitive ordinal match, so "gpt" also counts as GPT.
    /// </summary>
    public bool IsGpt => PartitionStyle.Equals("GPT", StringComparison.OrdinalIgnoreCase);
}
