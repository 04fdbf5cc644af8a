/*
 * Defines the immutable outcome of a tool operation, with an optional native exit code.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text.Json;

namespace GallaRia.Services;

public sealed record ToolOperationResult(
    bool Success,
    string Message,
    int? NativeExitCode = null);
