/*
 * Keeps the last finished result for each disk identity in a JSON array file, so a target card can
 * show it again after the window is reopened. Find, Save and Remove each take the same lock and
 * reload the whole file, so no in-memory copy can go stale. Save replaces the entry with the same
 * identity (ignoring case), keeps the newest results and rewrites the file through a temporary
 * copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using GallaRia.Models;

namespace GallaRia.Services;

/// <summary>
/// Mantém os resultados operacionais dos cards de destino entre aberturas da janela.
/// O último estado finalizado de cada dispositivo permanece persistido localmente.
/// </summary>
public sealed class DeployTargetResultStore
{
    /// <summary>
    /// When Save goes past this cap, the records with the oldest CompletedAtUtc are dropped. The
    /// record just saved is dropped too if 100 others are newer.
    /// </summary>
    private const int MaximumStoredResults = 100;
    private readonly object _gate = new();
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };
    private readonly string _filePath;

    public DeployTargetResultStore(AppPaths paths)
        : this(paths.DeployTargetResultsFile)
    {
    }

    internal DeployTargetResultStore(string filePath)
    {
        _filePath = filePath;
    }

    public DeployTargetResultRecord? Find(string diskIdentity)
    {
        if (string.IsNullOrWhiteSpace(diskIdentity))
        {
            return null;
        }

        lock (_gate)
        {
            return LoadUnsafe()
                .FirstOrDefault(result => result.DiskIdentity.Equals(
                    diskIdentity,
                    StringComparison.OrdinalIgnoreCase));
        }
    }

    public void Save(DeployTargetResultRecord result)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (string.IsNullOrWhiteSpace(result.DiskIdentity))
        {
            return;
        }

        lock (_gate)
        {
            // Removing the old entry for this identity before appending keeps one record per disk.
            // The descending sort puts the newest first, so Take keeps the most recent ones.
            var existing = LoadUnsafe()
                .Where(existing => !existing.DiskIdentity.Equals(
                    result.DiskIdentity,
                    StringComparison.OrdinalIgnoreCase))
                .Append(result)
                .OrderByDescending(existing => existing.CompletedAtUtc)
                .Take(MaximumStoredResults)
                .ToArray();
            SaveUnsafe(existing);
        }
    }

    public void Remove(string diskIdentity)
    {
        if (string.IsNullOrWhiteSpace(diskIdentity))
        {
            return;
        }

        lock (_gate)
        {
            var existing = LoadUnsafe();
            var remaining = existing
                .Where(result => !result.DiskIdentity.Equals(
                    diskIdentity,
                    StringComparison.OrdinalIgnoreCase))
                .ToArray();
            // The write is skipped when nothing matched, so removing an unknown identity never
            // creates the file or its directory.
            if (remaining.Length != existing.Count)
            {
                SaveUnsafe(remaining);
            }
        }
    }

    /// <summary>
    /// Callers must hold _gate. A missing file, a JSON null, or a read or parse error all give an
    /// empty list; errors are logged, not thrown.
    /// </summary>
    private IReadOnlyList<DeployTargetResultRecord> LoadUnsafe()
    {
        if (!File.Exists(_filePath))
        {
            return Array.Empty<DeployTargetResultRecord>();
        }

        try
        {
            return JsonSerializer.Deserialize<DeployTargetResultRecord[]>(
                File.ReadAllText(_filePath),
                _jsonOptions) ?? Array.Empty<DeployTargetResultRecord>();
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or JsonException)
        {
            App.Log($"Não foi possível ler os resultados persistidos dos cards: {ex.Message}");
            return Array.Empty<DeployTargetResultRecord>();
        }
    }

    private void SaveUnsafe(IReadOnlyCollection<DeployTargetResultRecord> results)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        // The target file is replaced only after the full text is written to the side file. Write
        // errors are not caught and reach the caller of Save or Remove.
        var temporaryPath = _filePath + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(results, _jsonOptions));
        File.Move(temporaryPath, _filePath, overwrite: true);
    }
}
