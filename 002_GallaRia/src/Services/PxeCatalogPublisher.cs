/*
 * Publishes a JSON image catalog and keeps network shares in step with it. RefreshAsync rebuilds
 * the catalog and does nothing if its content hash matches the last publish. Otherwise it ensures
 * each listed local image share and the catalog share, writes catalog.json atomically, and then
 * removes managed shares that the previous catalog listed but the new one does not. RemoveAsync
 * writes an empty catalog and removes the shares the old catalog named plus the catalog share.
 * _revision lives in the instance, so a new instance republishes on its first refresh.
 */
using System.IO;
using System.Text.Json;
using GallaRia.Models;

namespace GallaRia.Services;

internal sealed class PxeCatalogPublisher(string machineRoot, string serverId, IPxeShareManager shares, string? writableDirectory = null)
{
    private const string CatalogShareName = "LorvimexImages$";
    private const string ImageSharePrefix = "LorvimexImages_";

    private string? _revision;

    internal async Task RefreshAsync(CancellationToken token)
    {
        var source = PxeCatalogFiles.ReadSource(machineRoot, serverId);
        var catalog = PxeCatalogFiles.Build(source, writableDirectory);
        // UpdatedAtUtc is blanked before hashing, so a new timestamp alone does not count as a
        // change.
        var revision = PxeCatalogFiles.Hash(JsonSerializer.Serialize(catalog with { UpdatedAtUtc = default }));
        if (_revision == revision) return;
        var root = PxeCatalogFiles.CatalogRoot(machineRoot);
        Directory.CreateDirectory(root);
        var previous = ReadCatalog(root);
        var currentShares = ImageShares(catalog).ToHashSet(StringComparer.Ordinal);
        // Image directories plus the backup directory, local ones only and deduplicated
        // case-insensitively; only shares the new catalog references are ensured, and the backup
        // share gets true as the last argument.
        foreach (var directory in source.Directories.Append(source.BackupDirectory).Where(PxeCatalogFiles.IsLocalImageDirectory).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var share = PxeCatalogFiles.ImageShareName(directory);
            if (currentShares.Contains(share))
                await shares.EnsureAsync(share, directory, token, share == catalog.BackupShare);
        }
        await shares.EnsureAsync(CatalogShareName, root, token, false);
        // Publish the atomic catalog only after every referenced share is usable.
        PxeCatalogFiles.WriteAtomic(Path.Combine(root, "catalog.json"), catalog);
        // Stale shares are removed only after the new catalog is in place, and only names matching
        // the managed pattern are touched.
        foreach (var share in ImageShares(previous).Except(currentShares))
            if (IsManagedImageShare(share)) await shares.RemoveAsync(share, token);
        // Set only after every step succeeds, so an exception earlier leaves the old revision and
        // the next call retries.
        _revision = revision;
    }

    internal async Task RemoveAsync(CancellationToken token)
    {
        var root = PxeCatalogFiles.CatalogRoot(machineRoot);
        var previous = ReadCatalog(root);
        // The empty catalog is written before any share is removed.
        PxeCatalogFiles.WriteAtomic(Path.Combine(root, "catalog.json"),
            new PxeImageCatalog(serverId, DateTimeOffset.UtcNow, [], null));
        foreach (var share in ImageShares(previous).Distinct().Where(IsManagedImageShare))
            await shares.RemoveAsync(share, token);
        await shares.RemoveAsync(CatalogShareName, token);
        _revision = null;
    }

    private static IEnumerable<string> ImageShares(PxeImageCatalog? catalog)
    {
        if (catalog is null) yield break;
        if (catalog.BackupShare is not null) yield return catalog.BackupShare;
        foreach (var image in catalog.Images) yield return image.ShareName;
    }

    /// <summary>
    /// A managed name is the prefix, 16 hex digits and '$', 32 characters in all; any share not of
    /// this form is never removed.
    /// </summary>
    internal static bool IsManagedImageShare(string name) =>
        name.StartsWith(ImageSharePrefix, StringComparison.Ordinal)
        && name.EndsWith('$')
        && name.Length == ImageSharePrefix.Length + 17
        && name[ImageSharePrefix.Length..^1].All(Uri.IsHexDigit);

    /// <summary>
    /// A missing, unreadable or malformed file yields null, which ImageShares treats as listing no
    /// shares.
    /// </summary>
    private static PxeImageCatalog? ReadCatalog(string root)
    {
        try
        {
            return JsonSerializer.Deserialize<PxeImageCatalog>(File.ReadAllText(Path.Combine(root, "catalog.json")));
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
