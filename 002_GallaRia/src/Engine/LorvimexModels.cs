/*
 * Declares the engine's settings as immutable records whose properties can be set only in an
 * object initializer or a with expression, falling back to the defaults shown. Backup and restore
 * options both derive from the shared engine options, so either one carries the common settings
 * plus its own.
 */
namespace GallaRia.Engine;

public enum LorvimexCopyMode
{
    Auto,
    Raw,
    Smart,
}

public record LorvimexEngineOptions
{
    public LorvimexCopyMode Mode { get; init; } = LorvimexCopyMode.Auto;

    public LorvimexCompressionAlgorithm Compression { get; init; } = LorvimexCompressionAlgorithm.Zstd;

    public int CompressionLevel { get; init; } = 3;

    /// <summary>
    /// Evaluated per instance: half the logical processor count, held between 1 and 4, so 12
    /// processors give 4 and 1 processor gives 1 instead of 0.
    /// </summary>
    public int CompressionWorkers { get; init; } = Math.Clamp(Environment.ProcessorCount / 2, 1, 4);

    public int ChunkSizeBytes { get; init; } = 8 * 1024 * 1024;

    public int PipelineDepth { get; init; } = 4;

    /// <summary>
    /// The product is 4,194,304 bytes, half the default chunk size; the long suffixes keep the
    /// multiplication in 64-bit arithmetic.
    /// </summary>
    public long CoalescingThresholdBytes { get; init; } = 32L * 128L * 1024L;

    public int ReadRetryCount { get; init; } = 3;

    public bool ContinueOnReadError { get; init; } = true;

    public bool VerifyAfterCompletion { get; init; } = true;

    public bool UseDirectIo { get; init; } = true;

    public bool UseUsbBusScheduler { get; init; } = true;

    public TimeSpan IoTimeout { get; init; } = TimeSpan.FromMinutes(2);

    public bool EnableResume { get; init; }

    public long MultiVolumeSizeBytes { get; init; }

    public string Comment { get; init; } = "";

    public bool AllowPhysicalTargetWrite { get; init; }

    public string PhysicalTargetConfirmation { get; init; } = "";
}

public sealed record LorvimexBackupOptions : LorvimexEngineOptions
{
    public bool RequestSnapshot { get; init; } = true;

    public string SourceNameOverride { get; init; } = "";

    public string SourceModelOverride { get; init; } = "";

    public string SourceSerialOverride { get; init; } = "";

    public long OriginalSourceLengthOverride { get; init; }

    public long MinimumRestoreSizeOverride { get; init; }

    public bool CanonicalCompactLayout { get; init; }
}

public sealed record LorvimexRestoreOptions : LorvimexEngineOptions
{
    public bool SkipZeroRunsOnRestore { get; init; }

    public bool KeepPhysicalTargetOfflineAfterSuccess { get; init; }

    public bool AllowSmallerSmartTarget { get; init; }
}
