/*
 * Immutable record types that carry data about an IMG3 container: each payload chunk's placement,
 * size and hash, progress updates during processing, an archive summary, and the outcome of a
 * verification pass. A dedicated exception type reports integrity failures. The types hold data
 * only and call nothing.
 */
using System;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using GallaRia.Services;

namespace GallaRia.Services;

/// <summary>
/// A compact description of one IMG3 payload chunk inside the container.
/// </summary>
public sealed record LorvimexImg3ChunkRecord
{
    public int Number { get; init; }

    public string Kind { get; init; } = "";

    public int PartitionNumber { get; init; }

    public long DiskOffset { get; init; }

    public long OriginalSize { get; init; }

    public long PayloadOffset { get; init; }

    public long CompressedSize { get; init; }

    public string Sha256 { get; init; } = "";
}

/// <summary>
/// Progress is deliberately bounded metadata. It never includes payload bytes.
/// </summary>
public sealed record LorvimexImg3Progress
{
    public string Stage { get; init; } = "";

    public int ChunkNumber { get; init; }

    public long BytesProcessed { get; init; }

    public long TotalBytes { get; init; }

    public long BytesWritten { get; init; }

    /// <summary>
    /// A non-positive total reports 100; otherwise the processed-to-total ratio is clamped to
    /// 0..100, so 250 of 1000 gives 25 and 1200 of 1000 gives 100.
    /// </summary>
    public double Percent => TotalBytes <= 0 ? 100 : Math.Clamp(BytesProcessed * 100.0 / TotalBytes, 0, 100);
}

public sealed record LorvimexImg3Summary
{
    public string ArchivePath { get; init; } = "";

    public long ArchiveBytes { get; init; }

    /// <summary>
    /// Defaults to a new manifest, so a summary built without one still has a non-null Manifest.
    /// </summary>
    public LorvimexImg3Manifest Manifest { get; init; } = new();
}

public sealed record LorvimexImg3VerificationResult
{
    public string ArchivePath { get; init; } = "";

    public int ChunksVerified { get; init; }

    public long BytesVerified { get; init; }

    public bool IsValid { get; init; }
}

/// <summary>
/// Derives from InvalidOperationException, so handlers for that base type also catch integrity
/// failures.
/// </summary>
public sealed class LorvimexImg3IntegrityException : InvalidOperationException
{
    public LorvimexImg3IntegrityException(string message) : base(message)
    {
    }

    /// <summary>
    /// Keeps the underlying failure as InnerException.
    /// </summary>
    public LorvimexImg3IntegrityException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
