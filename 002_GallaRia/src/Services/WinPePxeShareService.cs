/*
 * Reaches the PXE server's image catalog. TryConnect maps the configured share to Z: through
 * net.exe, which gives the catalog root. LoadImages and FindBackupDirectory then read catalog.json
 * from that root, use it only when its ServerId matches the manifest, and build UNC paths on the
 * host of PxeServerUrl. LoadRuntimeHistory chooses between this catalog and a local loader, and
 * SummarizeImages totals what was loaded. Most I/O, JSON and access failures come back as null or
 * an empty list, not as exceptions.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using GallaRia.Models;

namespace GallaRia.Services;

// Connects and reads the PXE read-only image catalog.
internal static class WinPePxeShareService
{
    private const string Drive = "Z:";

    internal static string? TryConnect(WinPeManifest? manifest)
    {
        // The path, user and password must all be present; otherwise no net.exe process is
        // started.
        if (manifest is null || !WinPeManifestService.UsesPxeFeatureProfile(manifest) ||
            string.IsNullOrWhiteSpace(manifest.PxeImageSharePath) ||
            string.IsNullOrWhiteSpace(manifest.PxeImageShareUser) ||
            string.IsNullOrWhiteSpace(manifest.PxeImageSharePassword)) return null;
        try
        {
            // Removes any earlier Z: mapping first. This step may fail when nothing is mapped, so
            // its failure is accepted.
            RunNet(["use", Drive, "/delete", "/y"], acceptFailure: true);
            RunNet(["use", Drive, manifest.PxeImageSharePath,
                manifest.PxeImageSharePassword, "/user:" + manifest.PxeImageShareUser,
                "/persistent:no"]);
            // Returns "Z:\" only when the mapped drive can actually be listed.
            return Directory.Exists(Drive + Path.DirectorySeparatorChar)
                ? Drive + Path.DirectorySeparatorChar : null;
        }
        catch (Exception ex)
        {
            // Every failure, including a timeout, is logged and reported as null.
            StartupLog.Write("WinPE PXE: não foi possível conectar o catálogo de imagens: " + ex.Message);
            return null;
        }
    }

    internal static IReadOnlyList<HistoryItem> LoadImages(
        WinPeManifest manifest, string catalogRoot, Func<string, bool>? exists = null)
    {
        try
        {
            var catalog = ReadCatalog(manifest, catalogRoot);
            // An absolute PxeServerUrl is needed because only its host is used to build each
            // image's UNC path.
            if (catalog is null || !Uri.TryCreate(
                    manifest.PxeServerUrl, UriKind.Absolute, out var server)) return [];
            // FileName must be a bare name with no separator or colon, so the path stays inside
            // the share. For example, share "imgs" with file "a.wim" on host "pxe" gives
            // \\pxe\imgs\a.wim. Only the listed exception types are swallowed; any other type
            // still propagates.
            return catalog.Images
                .Where(image => PxeCatalogPublisher.IsManagedImageShare(image.ShareName) &&
                    !string.IsNullOrWhiteSpace(image.FileName) &&
                    image.FileName == Path.GetFileName(image.FileName) &&
                    image.FileName.IndexOfAny(['/', '\\', ':']) < 0 &&
                    PxeCatalogFiles.IsImage(image.FileName))
                .Select(image => new HistoryItem
                {
                    Id = "pxe:" + image.Id,
                    Type = "Backup",
                    Name = image.Name,
                    ArchivePath = $@"\\{server.Host}\{image.ShareName}\{image.FileName}",
                    TotalBytes = image.Length,
                    CreatedAt = image.ModifiedAtUtc.LocalDateTime
                })
                .Where(image => (exists ?? File.Exists)(image.ArchivePath))
                .ToArray();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or UriFormatException)
        { return []; }
    }

    internal static string? FindBackupDirectory(
        WinPeManifest manifest, string catalogRoot, Func<string, bool>? exists = null)
    {
        try
        {
            string? share = ReadCatalog(manifest, catalogRoot)?.BackupShare;
            // The backup share must pass the same managed-share check as image shares.
            if (share is null || !PxeCatalogPublisher.IsManagedImageShare(share) ||
                !Uri.TryCreate(manifest.PxeServerUrl, UriKind.Absolute, out var server)) return null;

            string backupDirectory = $@"\\{server.Host}\{share}\";
            return (exists ?? Directory.Exists)(backupDirectory) ? backupDirectory : null;
        }
        catch (Exception ex) when (
            ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    // The manifest identifies the single image-bearing server; the published
    // catalog identifies the current server-created read-only share.
    private static PxeImageCatalog? ReadCatalog(WinPeManifest manifest, string catalogRoot)
    {
        // Null is returned when the manifest has no server id, which rejects any catalog.
        if (manifest is null || string.IsNullOrWhiteSpace(manifest.PxeServerId) ||
            string.IsNullOrWhiteSpace(catalogRoot)) return null;
        var file = new FileInfo(Path.Combine(catalogRoot, "catalog.json"));
        // A catalog file larger than 8 MiB is ignored.
        if (!file.Exists || file.Length > 8L * 1024 * 1024) return null;
        var catalog = JsonSerializer.Deserialize<PxeImageCatalog>(File.ReadAllText(file.FullName));
        return catalog?.ServerId == manifest.PxeServerId ? catalog : null;
    }

    internal static IReadOnlyList<HistoryItem> LoadRuntimeHistory(bool useServerCatalog,
        WinPeManifest? manifest, string? catalogRoot,
        Func<IReadOnlyList<HistoryItem>> loadLocal, Func<string, bool>? exists = null)
    {
        if (!useServerCatalog) return loadLocal();
        // The null-forgiving operators are harmless here: a null manifest or root makes
        // ReadCatalog return null, and LoadImages then returns an empty list.
        return LoadImages(manifest!, catalogRoot!, exists);
    }

    internal static ImageStorageSummary SummarizeImages(IReadOnlyList<HistoryItem> images)
    {
        long bytes = 0;
        foreach (var image in images)
        {
            // Negative sizes count as zero. The sum stops at long.MaxValue instead of wrapping;
            // for example, a running total of MaxValue-10 plus a size of 20 gives MaxValue.
            long size = Math.Max(0, image.TotalBytes);
            bytes = size > long.MaxValue - bytes ? long.MaxValue : bytes + size;
        }
        return new ImageStorageSummary(images.Count, bytes);
    }

    private static void RunNet(IEnumerable<string> arguments, bool acceptFailure = false)
    {
        // net.exe is taken from the system directory by full path, not looked up on PATH.
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "net.exe")) {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ??
            throw new IOException("Não foi possível iniciar o cliente de rede do WinPE.");
        // Both streams are read asynchronously before waiting, so a full pipe buffer cannot keep
        // the process from exiting.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        // After 15 seconds the whole process tree is killed and a timeout is raised.
        if (!process.WaitForExit(15_000))
        {
            process.Kill(entireProcessTree: true);
            throw new IOException("Tempo limite ao conectar o catálogo PXE.");
        }
        string output = stdout.GetAwaiter().GetResult();
        string error = stderr.GetAwaiter().GetResult();
        // The error message comes from stderr, or from stdout when stderr is blank.
        if (process.ExitCode != 0 && !acceptFailure)
            throw new IOException((string.IsNullOrWhiteSpace(error) ? output : error).Trim());
    }
}
