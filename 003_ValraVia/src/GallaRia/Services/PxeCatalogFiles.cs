using System.Diagnostics.CodeAnalysis;

namespace GallaRia.Services;

internal static partial class PxeCatalogFiles
{
    /// <summary>An existing directory of this machine: not blank, rooted, and not a \\server\share path.</summary>
    internal static bool IsLocalImageDirectory([NotNullWhen(true)] string? path) =>
        !string.IsNullOrWhiteSpace(path)
        && Path.IsPathRooted(path)
        && !path.StartsWith(@"\\", StringComparison.Ordinal)
        && !path.StartsWith("//", StringComparison.Ordinal)
        && Directory.Exists(path);
}
