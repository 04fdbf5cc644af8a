/*
 * Keeps a per-machine JSON list of backup image records. A named session-local mutex makes
 * separate runs read and write the file one at a time. Each public method takes that lease and
 * then calls LoadUnsafe or SaveUnsafe, which both assume the lease is already held. Loading
 * migrates the legacy file when the main file is absent, drops lists written under another machine
 * id, and sorts newest first. Saving writes through a temp-file rename and then, outside Windows
 * PE, refreshes the PXE catalog source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using GallaRia.Models;

namespace GallaRia.Services;

internal sealed record GptIdentitySnapshot(Guid DiskGuid, IReadOnlyDictionary<int, Guid> PartitionGuids);

public sealed class HistoryStore
{
    /// <summary>
    /// Releases the mutex and then closes its handle. ReleaseMutex throws ApplicationException when
    /// the current thread does not own the mutex, and that is swallowed so the handle is still
    /// disposed. The lease must therefore be disposed on the thread that acquired it.
    /// </summary>
    private sealed class MutexLease(Mutex mutex) : IDisposable
    {
        public void Dispose()
        {
            try { mutex.ReleaseMutex(); }
            catch (ApplicationException) { }
            mutex.Dispose();
        }
    }

    private const string StoreMutexName = @"Local\GallaRiaHistoryStore";
    private readonly AppPaths _paths;
    /// <summary>
    /// This id is recomputed on every access. It is written into each saved file and compared on
    /// load, so a file saved under a different id reads as an empty history.
    /// </summary>
    private static string HistoryMachineId => WinPeCreationService.IsRunningInWindowsPe()
        ? "winpe:" + (WinPeManifestService.LoadRuntimeManifest()?.InstanceId ?? Environment.MachineName)
        : PxeMachineIdentity.Current;

    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true
    };

    public HistoryStore(AppPaths paths)
    {
        _paths = paths;
    }

    /// <summary>
    /// The lease is taken outside the try, so a 10-second lock timeout propagates as an
    /// IOException. Read failures inside LoadUnsafe become an empty list instead.
    /// </summary>
    public IReadOnlyList<HistoryItem> Load()
    {
        using var lease = AcquireStoreLease();
        try
        {
            return LoadUnsafe();
        }
        catch (IOException)
        {
            return [];
        }
    }

    /// <summary>
    /// Callers must already hold the store lease, because the migration branch writes the file.
    /// </summary>
    private IReadOnlyList<HistoryItem> LoadUnsafe()
    {
        if (!File.Exists(_paths.HistoryFile))
        {
            // Migration keeps only legacy entries whose archive is an image in a local image
            // directory and still exists. It then saves them in the new format so later loads use
            // the main file. Any failure falls through to an empty result.
            if (_paths.HistoryFile != _paths.LegacyHistoryFile && File.Exists(_paths.LegacyHistoryFile))
            {
                try
                {
                    var migrated = (JsonSerializer.Deserialize<List<HistoryItem>>(File.ReadAllText(_paths.LegacyHistoryFile), _jsonOptions) ?? new List<HistoryItem>())
                        .Where(item => PxeCatalogFiles.IsImage(item.ArchivePath) && PxeCatalogFiles.IsLocalImageDirectory(Path.GetDirectoryName(item.ArchivePath)) && File.Exists(item.ArchivePath))
                        .ToList();
                    SaveUnsafe(migrated);
                    return migrated;
                }
                catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
            }
            return Array.Empty<HistoryItem>();
        }

        try
        {
            var raw = File.ReadAllText(_paths.HistoryFile);
            using var document = JsonDocument.Parse(raw);
            List<HistoryItem>? deserialized;
            // Two layouts are accepted. A bare array has no machine id and is taken as is. An
            // object is used only when its MachineId matches the current id.
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                var machine = JsonSerializer.Deserialize<MachineHistory>(raw, _jsonOptions);
                deserialized = machine?.MachineId == HistoryMachineId ? machine.Items : new List<HistoryItem>();
            }
            else
            {
                deserialized = JsonSerializer.Deserialize<List<HistoryItem>>(raw, _jsonOptions);
            }

            return (deserialized ?? [])
                .OrderByDescending(item => item.CreatedAt)
                .ToList();
        }
        catch (Exception ex) when (ex is not IOException)
        {
            return [];
        }
    }

    /// <summary>
    /// The new item goes first, but the stored order is not re-sorted until the next load.
    /// </summary>
    public void Add(HistoryItem item)
    {
        using var lease = AcquireStoreLease();
        var list = LoadUnsafe().ToList();
        list.Insert(0, item);
        SaveUnsafe(list);
    }

    /// <summary>
    /// Returns true only when a record was added. It returns false for an unsupported extension, a
    /// missing file, or a path already listed, where paths are compared as full paths ignoring
    /// case.
    /// </summary>
    public bool EnsureImageInHistory(string imagePath)
    {
        if (!IsSupportedImageFile(imagePath) || !File.Exists(imagePath))
        {
            return false;
        }

        var fullPath = Path.GetFullPath(imagePath);
        using var lease = AcquireStoreLease();
        var list = LoadUnsafe().ToList();
        if (list.Any(item => PathsEqual(item.ArchivePath, fullPath)))
        {
            return false;
        }

        list.Insert(0, CreateHistoryItemFromImage(fullPath));
        SaveUnsafe(list);
        return true;
    }

    public int ImportImagesFromBackupDirectory()
    {
        return ImportImagesFromDirectory(_paths.BackupDirectory);
    }

    /// <summary>
    /// The set is seeded with existing full paths, and blank paths are excluded. Add returning
    /// false also skips duplicates within the directory itself. Each new file is inserted at the
    /// front, so the last one enumerated ends up first. An enumeration error returns 0 and discards
    /// everything gathered without saving.
    /// </summary>
    public int ImportImagesFromDirectory(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            return 0;
        }

        using var lease = AcquireStoreLease();
        var list = LoadUnsafe().ToList();
        var existingPaths = new HashSet<string>(
            list.Select(item => NormalizePath(item.ArchivePath)).Where(path => path.Length > 0),
            StringComparer.OrdinalIgnoreCase);
        var imported = 0;
        try
        {
            foreach (var file in Directory.EnumerateFiles(directory, "*.*", SearchOption.TopDirectoryOnly))
            {
                if (!IsSupportedImageFile(file))
                {
                    continue;
                }

                var fullPath = Path.GetFullPath(file);
                if (!existingPaths.Add(NormalizePath(fullPath)))
                {
                    continue;
                }

                list.Insert(0, CreateHistoryItemFromImage(fullPath));
                imported++;
            }
        }
        catch (IOException)
        {
            return 0;
        }
        catch (UnauthorizedAccessException)
        {
            return 0;
        }

        if (imported > 0)
        {
            SaveUnsafe(list);
        }

        return imported;
    }

    private static readonly string[] ImageExtensions = [".brdx", ".brudimg", ".lorvimex"];

    /// <summary>
    /// Counts distinct existing image files from the history plus the top level of each given
    /// directory. Because both sources use full paths in a case-insensitive set, a file reached
    /// both ways counts once.
    /// </summary>
    public ImageStorageSummary GetImageStorageSummary(params string[] directories)
    {
        var imagePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in Load())
        {
            AddExistingImage(imagePaths, item.ArchivePath);
        }

        foreach (var directory in directories.Where(path => !string.IsNullOrWhiteSpace(path)))
        {
            try
            {
                if (!Directory.Exists(directory))
                {
                    continue;
                }

                foreach (var file in Directory.EnumerateFiles(directory, "*.*", SearchOption.TopDirectoryOnly))
                {
                    AddExistingImage(imagePaths, file);
                }
            }
            catch (IOException)
            {
                // This directory may be temporarily removable or on an unavailable network share.
            }
            catch (UnauthorizedAccessException)
            {
                // Skip a directory that cannot be inspected.
            }
        }

        long totalBytes = 0;
        foreach (var imagePath in imagePaths)
        {
            // A file that disappears after the existence check throws FileNotFoundException, an
            // IOException, so it stays in the count but adds 0 bytes. On overflow the total is
            // clamped to long.MaxValue and summing stops.
            try { totalBytes = checked(totalBytes + new FileInfo(imagePath).Length); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (OverflowException)
            {
                totalBytes = long.MaxValue;
                break;
            }
        }

        return new ImageStorageSummary(imagePaths.Count, totalBytes);
    }

    public void Remove(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return;
        }

        using var lease = AcquireStoreLease();
        // Ids match ignoring case. The file is rewritten even when no item matched.
        SaveUnsafe(LoadUnsafe().Where(item => !item.Id.Equals(id, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// The file is deleted before the record is removed and without holding the lease. If
    /// File.Delete throws, the record is left in place. FileWasMissing is true when CheckedPath is
    /// blank or absent.
    /// </summary>
    public HistoryDeleteResult DeleteImageAndRemove(HistoryItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        var imagePath = item.CheckedPath;
        var deletedFile = false;
        var fileWasMissing = true;
        if (!string.IsNullOrWhiteSpace(imagePath) && File.Exists(imagePath))
        {
            fileWasMissing = false;
            File.Delete(imagePath);
            deletedFile = true;
        }

        Remove(item.Id);
        return new HistoryDeleteResult(deletedFile, fileWasMissing, imagePath);
    }

    public void Save(IEnumerable<HistoryItem> items)
    {
        using var lease = AcquireStoreLease();
        SaveUnsafe(items);
    }

    private void SaveUnsafe(IEnumerable<HistoryItem> items)
    {
        // The items are materialized once so that the file and the catalog see the same list.
        var list = items.ToList();
        Directory.CreateDirectory(Path.GetDirectoryName(_paths.HistoryFile)!);
        var temp = _paths.HistoryFile + ".tmp";
        // Writing to a temp file and then moving it over the target with overwrite means readers
        // see either the old file or the complete new one.
        File.WriteAllText(temp, JsonSerializer.Serialize(new MachineHistory(HistoryMachineId, list), _jsonOptions));
        File.Move(temp, _paths.HistoryFile, true);
        if (!WinPeCreationService.IsRunningInWindowsPe())
        {
            try
            {
                var appSettings = new ApplicationSettingsStore(_paths).Load();
                // The catalog directories are the folders of all image entries, plus the backup
                // directory and the configured backup destination.
                var imageDirectories = list
                    .Where(item => PxeCatalogFiles.IsImage(item.ArchivePath))
                    .Select(item => Path.GetDirectoryName(item.ArchivePath))
                    .Append(_paths.BackupDirectory)
                    .Append(appSettings.BackupDestinationPath);
                PxeCatalogFiles.WriteSource(_paths.MachineDataRoot, imageDirectories, PxeMachineIdentity.Current, appSettings.BackupDestinationPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { StartupLog.Write("Atualização do catálogo PXE: " + ex.Message); }
        }
    }

    /// <summary>
    /// Waits up to 10 seconds. On timeout the handle is closed and an IOException is thrown, so
    /// callers never receive an unowned lease.
    /// </summary>
    private static IDisposable AcquireStoreLease()
    {
        var mutex = new Mutex(false, StoreMutexName);
        try
        {
            if (!mutex.WaitOne(TimeSpan.FromSeconds(10)))
            {
                mutex.Dispose();
                throw new IOException("O histórico está sendo atualizado por outra execução.");
            }
        }
        catch (AbandonedMutexException)
        {
            // The mutex is still acquired; the catalog write path remains atomic through the temp-file rename.
        }
        return new MutexLease(mutex);
    }

    /// <summary>
    /// Builds a record from the file's local last-write time and size. Provenance fields come from
    /// the manifest record when one exists; otherwise they default to 0, empty strings or null.
    /// </summary>
    private static HistoryItem CreateHistoryItemFromImage(string imagePath)
    {
        var info = new FileInfo(imagePath);
        var provenance = WinPeManifestService.FindImageRecord(imagePath);
        return new HistoryItem
        {
            Type = "Backup",
            Name = Path.GetFileNameWithoutExtension(imagePath),
            ArchivePath = imagePath,
            CreatedAt = info.LastWriteTime,
            TotalBytes = info.Length,
            OperationStartedAtUtc = provenance?.StartedAtUtc,
            OperationCompletedAtUtc = provenance?.CompletedAtUtc,
            DurationMilliseconds = provenance?.DurationMilliseconds ?? 0,
            ImageUid = provenance?.ImageUid ?? "",
            WinPeInstanceId = provenance?.WinPeInstanceId ?? "",
            WinPeMediaUid = provenance?.MediaUid ?? "",
            WinPeLicenseExpiresAtUtc = provenance?.LicenseExpiresAtUtc
        };
    }

    /// <summary>
    /// Path.GetExtension returns only the last extension, so "x.brdx.tmp" yields ".tmp" and is
    /// rejected.
    /// </summary>
    private static bool IsSupportedImageFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        var extension = Path.GetExtension(path);
        return ImageExtensions.Any(candidate => candidate.Equals(extension, StringComparison.OrdinalIgnoreCase));
    }

    private static void AddExistingImage(ISet<string> imagePaths, string path)
    {
        if (!IsSupportedImageFile(path) || !File.Exists(path))
        {
            return;
        }

        imagePaths.Add(Path.GetFullPath(path));
    }

    private static bool PathsEqual(string left, string right)
    {
        return NormalizePath(left).Equals(NormalizePath(right), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Blank paths map to "" so they can be filtered out of sets, and two blank paths compare equal
    /// in PathsEqual.
    /// </summary>
    private static string NormalizePath(string path)
    {
        return string.IsNullOrWhiteSpace(path)
            ? ""
            : Path.GetFullPath(path);
    }
}
/// <summary>
/// Object layout written by SaveUnsafe: the list tagged with the machine id it belongs to.
/// </summary>
internal sealed record MachineHistory(string MachineId, List<HistoryItem> Items);

/// <summary>
/// Outcome of DeleteImageAndRemove, carrying the path that was checked.
/// </summary>
public sealed record HistoryDeleteResult(bool DeletedFile, bool FileWasMissing, string FilePath);
