/*
 * Publishes a JSON catalog of image files found in a configured set of local directories, and
 * keeps the matching network shares in step with it. WriteSource stores the normalized directory
 * list tagged with a server id. RefreshAsync reads that list back and rejects one tagged with
 * another id. It then scans the top level of each directory into a catalog, and skips all share
 * work when the catalog's content hash equals the last one it published. Otherwise it ensures
 * shares, atomically writes catalog.json, and then removes prefixed shares that only the previous
 * catalog listed.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GallaRia.Services;

/// <summary>
/// Stored input for catalog builds; WriteSource fills Directories with full paths, deduplicated and
/// sorted ignoring case, and leaves BackupDirectory null unless it passes IsLocalImageDirectory.
/// </summary>
internal sealed record PxeCatalogSource(
    string ServerId,
    string[] Directories,
    string? BackupDirectory = null);

/// <summary>Windows-authored image metadata. The anonymous client sees only this.</summary>
internal sealed record PxeCatalogImage(
    string Id,
    string Name,
    string ShareName,
    string FileName,
    long Length,
    DateTimeOffset ModifiedAtUtc);

/// <summary>
/// BackupShare is set only when the publisher's writable directory matches the source's backup
/// directory.
/// </summary>
internal sealed record PxeImageCatalog(
    string ServerId,
    DateTimeOffset UpdatedAtUtc,
    PxeCatalogImage[] Images,
    string? BackupShare = null);

internal static partial class PxeCatalogFiles
{
    internal const string CatalogName = "catalog.json";
    internal const string CatalogShare = "LorvimexImages$";
    internal const string ReaderAccount = "LorvimexPxeReader";
    internal const string ImageSharePrefix = "LorvimexImages_";
    internal static string SourcePath(string machineRoot) =>
        Path.Combine(machineRoot, "PXE", "catalog-source.json");

    internal static string CatalogRoot(string machineRoot) =>
        Path.Combine(machineRoot, "PXE", "Catalog");

    internal static bool IsImage(string path)
    {
        // Lowercasing makes the match case-insensitive, so "Disk.BRDX" counts; a path without an
        // extension yields an empty string and is rejected.
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return extension is ".brdx" or ".brudimg" or ".lorvimex";
    }

    internal static void WriteSource(string machineRoot, IEnumerable<string> directories, string serverId,
        string? backupDirectory = null)
    {
        // The backup directory is normalized the same way as the image directories, so Build's
        // case-insensitive comparison can match it.
        var dedicatedBackup = IsLocalImageDirectory(backupDirectory)
            ? Path.TrimEndingDirectorySeparator(Path.GetFullPath(backupDirectory!))
            : null;
        // "D:\Img\" and "d:\img" both become one entry, because paths are made full, stripped of
        // the trailing separator and then deduplicated ignoring case.
        WriteAtomic(SourcePath(machineRoot), new PxeCatalogSource(serverId,
            directories.Where(IsLocalImageDirectory)
                .Select(path => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Order(StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            dedicatedBackup));
    }

    internal static PxeCatalogSource ReadSource(string machineRoot, string serverId)
    {
        var source = JsonSerializer.Deserialize<PxeCatalogSource>(File.ReadAllText(SourcePath(machineRoot)));
        // Throws when the stored list carries another server id or deserializes to null; a missing
        // file or bad JSON throws from the read or deserialize call instead.
        return source is not null && source.ServerId == serverId
            ? source
            : throw new IOException("O catálogo PXE pertence a outra instalação do Windows.");
    }

    internal static PxeImageCatalog Build(PxeCatalogSource source, string? writableDirectory)
    {
        var sharedWritable = IsLocalImageDirectory(writableDirectory)
            && string.Equals(writableDirectory, source.BackupDirectory, StringComparison.OrdinalIgnoreCase);
        // The writable directory joins the scan only when it is the backup directory; the Distinct
        // below drops it again if it is already listed.
        var directories = sharedWritable ? source.Directories.Append(writableDirectory!) : source.Directories;
        var images = new List<PxeCatalogImage>();
        foreach (var directory in directories.Where(IsLocalImageDirectory)
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // A directory that is missing or denied is skipped, and the remaining directories are
            // still scanned.
            try
            {
                var share = ImageShareName(directory);
                foreach (var path in Directory.EnumerateFiles(directory, "*", SearchOption.TopDirectoryOnly)
                             .Where(IsImage))
                {
                    try
                    {
                        var info = new FileInfo(path);
                        // Reparse-point files are left out, so links are not published as images.
                        if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
                        {
                            continue;
                        }
                        // Opening with FileShare.Read fails with an IOException while another
                        // handle can write the file; the catch below then drops that file, so
                        // files still being written stay out.
                        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                        if (file.Length == 0)
                        {
                            continue;
                        }
                        // The Id is the SHA-256 of the uppercased full path, so the same file
                        // reached with different casing gets one Id.
                        images.Add(new PxeCatalogImage(
                            Hash(Path.GetFullPath(path).ToUpperInvariant()),
                            Path.GetFileNameWithoutExtension(path), share, info.Name,
                            info.Length, info.LastWriteTimeUtc));
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // Deduplicating and sorting by Id keeps the image order stable between scans, and
        // RefreshAsync's revision hash depends on that order.
        return new PxeImageCatalog(source.ServerId, DateTimeOffset.UtcNow,
            images.DistinctBy(image => image.Id).OrderBy(image => image.Id).ToArray(),
            sharedWritable ? ImageShareName(writableDirectory!) : null);
    }

    internal static string ImageShareName(string directory)
    {
        // For example, "d:\images\" and "D:\Images" normalize alike and map to one share: the
        // prefix, the first 16 hex characters of the hash, then '$'.
        var normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)).ToUpperInvariant();
        return ImageSharePrefix + Hash(normalized)[..16] + '$';
    }

    /// <summary>
    /// Returns 64 uppercase hex characters.
    /// </summary>
    internal static string Hash(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    internal static void WriteAtomic<T>(string path, T document)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A unique temporary file next to the target is moved over it, so a reader sees either the
        // whole old file or the whole new one.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(document));
            File.Move(temporary, path, true);
        }
        finally
        {
            // Runs only when the write or move failed and the temporary file was left behind.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
/// <summary>Mirrors only successfully chosen, still-local images into the anonymous catalog.</summary>
internal sealed class PxeCatalogPublisher(string machineRoot, string serverId, IPxeShareManager shares,
    string? writableDirectory = null)
{
    /// <summary>
    /// Hash of the last fully published catalog; it is null until a refresh completes and is reset
    /// by RemoveAsync.
    /// </summary>
    private string? _revision;

    internal async Task RefreshAsync(CancellationToken token)
    {
        var source = PxeCatalogFiles.ReadSource(machineRoot, serverId);
        var catalog = PxeCatalogFiles.Build(source, writableDirectory);

        // The timestamp is zeroed before hashing, so a scan that finds the same images gives the
        // same revision and publishes nothing.
        var revision = PxeCatalogFiles.Hash(JsonSerializer.Serialize(catalog with { UpdatedAtUtc = default }));
        if (_revision == revision)
        {
            return;
        }
        var root = PxeCatalogFiles.CatalogRoot(machineRoot);
        Directory.CreateDirectory(root);
        // Read before the new catalog is written so the old share set can be compared; when the
        // old file is missing or unreadable, nothing is removed.
        var previous = ReadCatalog(root);
        var currentShares = ImageShares(catalog).ToHashSet(StringComparer.Ordinal);
        // The writable repository is used only when it is the shared master/backup
        // directory; ordinary Restore destinations never enter the image catalog.
        foreach (var directory in source.Directories.Append(source.BackupDirectory!)
                     .Where(PxeCatalogFiles.IsLocalImageDirectory)
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var share = PxeCatalogFiles.ImageShareName(directory);
            // Only directories that contributed an image, or the backup share, get a share; the
            // last argument is true only for the backup share.
            if (currentShares.Contains(share))
            {
                await shares.EnsureAsync(share, directory, token, share == catalog.BackupShare);
            }
        }
        await shares.EnsureAsync(PxeCatalogFiles.CatalogShare, root, token, false);
        PxeCatalogFiles.WriteAtomic(Path.Combine(root, PxeCatalogFiles.CatalogName), catalog);

        // Shares are removed only after the new catalog is in place. _revision is set last, so any
        // failure before that repeats the whole refresh on the next call.
        foreach (var removed in previous is null ? [] : ImageShares(previous).Except(currentShares))
        {
            if (IsManagedImageShare(removed))
            {
                await shares.RemoveAsync(removed, token);
            }
        }
        _revision = revision;
    }

    internal async Task RemoveAsync(CancellationToken token)
    {
        var root = PxeCatalogFiles.CatalogRoot(machineRoot);
        var catalog = ReadCatalog(root);
        // An empty catalog is written before any share is removed.
        PxeCatalogFiles.WriteAtomic(Path.Combine(root, PxeCatalogFiles.CatalogName),
            new PxeImageCatalog(serverId, DateTimeOffset.UtcNow, []));
        foreach (var share in ImageShares(catalog!).Distinct().Where(IsManagedImageShare))
        {
            await shares.RemoveAsync(share, token);
        }
        await shares.RemoveAsync(PxeCatalogFiles.CatalogShare, token);
        _revision = null;
    }

    /// <summary>
    /// Yields the backup share first, then one name per image, repeats included.
    /// </summary>
    private static IEnumerable<string> ImageShares(PxeImageCatalog? catalog)
    {
        if (catalog is null)
        {
            yield break;
        }
        if (catalog.BackupShare is not null)
        {
            yield return catalog.BackupShare;
        }
        foreach (var image in catalog.Images)
        {
            yield return image.ShareName;
        }
    }

    /// <summary>
    /// Matches only names shaped like ImageShareName output: the prefix, 16 hex digits (either
    /// case) and '$'. For example, "LorvimexImages_0123456789ABCDEF$" passes, while a catalog entry
    /// with any other name never leads to a removal.
    /// </summary>
    internal static bool IsManagedImageShare(string name) =>
        name.StartsWith(PxeCatalogFiles.ImageSharePrefix, StringComparison.Ordinal)
        && name.EndsWith('$')
        && name.Length == PxeCatalogFiles.ImageSharePrefix.Length + 17
        && name[PxeCatalogFiles.ImageSharePrefix.Length..^1].All(Uri.IsHexDigit);

    private static PxeImageCatalog? ReadCatalog(string root)
    {
        try
        {
            // Returns null on I/O, JSON or access errors, and also when the file holds the JSON
            // literal null.
            return JsonSerializer.Deserialize<PxeImageCatalog>(File.ReadAllText(Path.Combine(root,
                PxeCatalogFiles.CatalogName)));
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
