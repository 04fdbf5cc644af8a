using System;

namespace GallaRia.Engine;

/// <summary>Reported on unrecoverable failure.</summary>
public sealed record LorvimexEngineError
{
    /// <summary>Correlates this error to the in-flight operation.</summary>
    public Guid OperationId { get; init; }

    /// <summary>Id of the failing disk.</summary>
    public string DiskId { get; init; } = "";

    /// <summary>Byte offset the failing IO targeted.</summary>
    public long Offset { get; init; }

    /// <summary>One-origin attempt ordinal.</summary>
    public int Attempt { get; init; }

    /// <summary>True if the pipeline continued with zeros instead of halting.</summary>
    public bool ContinuedWithZeros { get; init; }

    /// <summary>Human-readable description.</summary>
    public string Message { get; init; } = "";
}
