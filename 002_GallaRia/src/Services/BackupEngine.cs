/*
 * Packs a file or directory tree into a zip archive with a ".lorvimex" extension, and unpacks such
 * archives back into a folder, running each job on the thread pool. Both directions stream bytes
 * through one shared copy loop that adds to a byte counter passed by reference, so percent and
 * speed cover the whole job rather than one file. The archive holds a JSON manifest entry plus
 * file contents under a "payload/" prefix, and restore reads only that prefix. A failed backup
 * deletes its archive; a cancelled restore deletes the file it was writing.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GallaRia.Models;
using System.Text.Json;

namespace GallaRia.Services;

public sealed class BackupEngine
{
    /// <summary>
    /// 1 MiB (1,048,576 bytes), used both as the copy buffer and as the restore FileStream's
    /// buffer.
    /// </summary>
    private const int BufferSize = 1024 * 1024;

    /// <summary>
    /// Reports go to a Progress instance with no handlers attached, and the job cannot be
    /// cancelled.
    /// </summary>
    public Task<BackupResult> CreateBackupAsync(string sourcePath, string destinationDirectory)
        => CreateBackupAsync(sourcePath, destinationDirectory, new Progress<DiskImageProgress>(), CancellationToken.None);

    /// <summary>
    /// If the token is already cancelled, Task.Run never starts the work; after that, cancellation
    /// is observed per file and per chunk.
    /// </summary>
    public Task<BackupResult> CreateBackupAsync(string sourcePath, string destinationDirectory, IProgress<DiskImageProgress> progress, CancellationToken cancellationToken)
        => Task.Run(() => CreateBackup(sourcePath, destinationDirectory, progress, cancellationToken), cancellationToken);

    public Task RestoreAsync(string archivePath, string destinationDirectory)
        => RestoreAsync(archivePath, destinationDirectory, new Progress<DiskImageProgress>(), CancellationToken.None);

    public Task RestoreAsync(string archivePath, string destinationDirectory, IProgress<DiskImageProgress> progress, CancellationToken cancellationToken)
        => Task.Run(() => Restore(archivePath, destinationDirectory, progress, cancellationToken), cancellationToken);

    private static BackupResult CreateBackup(string sourcePath, string destinationDirectory, IProgress<DiskImageProgress> progress, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            throw new InvalidOperationException("Informe o arquivo ou pasta de origem.");
        }

        if (!File.Exists(sourcePath) && !Directory.Exists(sourcePath))
        {
            throw new FileNotFoundException("A origem do backup não existe.", sourcePath);
        }

        if (string.IsNullOrWhiteSpace(destinationDirectory))
        {
            throw new InvalidOperationException("Informe a pasta de destino.");
        }

        // Creates the folder if needed and does nothing if it exists.
        Directory.CreateDirectory(destinationDirectory);

        var sourceFullPath = Path.GetFullPath(sourcePath);
        // The file name or the last directory segment; it names both the archive and the top
        // folder inside the payload.
        var sourceName = File.Exists(sourceFullPath) ? Path.GetFileName(sourceFullPath) : new DirectoryInfo(sourceFullPath).Name;
        // A directory yields every nested file with a forward-slash path relative to its root,
        // e.g. "trip\a.jpg" under the root becomes "trip/a.jpg"; a single file yields one tuple
        // with an empty relative path.
        var files = Directory.Exists(sourceFullPath)
            ? Directory.EnumerateFiles(sourceFullPath, "*", SearchOption.AllDirectories)
                .Select(path => (Path: path, RelativePath: Path.GetRelativePath(sourceFullPath, path).Replace('\\', '/')))
                .ToList()
            : [(Path: sourceFullPath, RelativePath: "")];

        // Summed before copying so percent can be computed; if files change size meanwhile,
        // ReportProgress clamps the result.
        var totalBytes = files.Sum(file => Math.Max(0L, new FileInfo(file.Path).Length));
        var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        var archiveName = $"{SanitizeFileName(sourceName)}_{timestamp}.lorvimex";
        var archivePath = Path.Combine(destinationDirectory, archiveName);
        var stopwatch = Stopwatch.StartNew();
        long processed = 0;

        try
        {
            // File.Create truncates any existing file with the same name.
            using var archiveStream = File.Create(archivePath);
            using var zip = new ZipArchive(archiveStream, ZipArchiveMode.Create);

            // Serialized as indented JSON into its own entry; Restore never reads it.
            var manifest = new
            {
                Format = 1,
                CreatedAt = DateTime.Now,
                SourcePath = sourceFullPath,
                SourceName = sourceName,
                CreatedBy = "Lorvimex WPF BackupEngine",
                ContentType = "zip/lorvimex"
            };

            var manifestEntry = zip.CreateEntry("manifest.json", CompressionLevel.Optimal);
            // Disposing the writer closes the entry, which must happen before the next
            // CreateEntry, since Create mode allows one open entry at a time.
            using (var writer = new StreamWriter(manifestEntry.Open()))
            {
                writer.Write(JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));
            }

            foreach (var file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Source folder "Photos" with "trip/a.jpg" gives "payload/Photos/trip/a.jpg"; a
                // single file "a.jpg" gives "payload/a.jpg".
                var entryPath = string.IsNullOrWhiteSpace(file.RelativePath) ? $"payload/{sourceName}" : $"payload/{sourceName}/{file.RelativePath}";
                var entry = zip.CreateEntry(entryPath, CompressionLevel.Optimal);
                using var input = File.OpenRead(file.Path);
                using var output = entry.Open();
                CopyStream(input, output, "Salvando arquivos no pacote", archiveName, ref processed, totalBytes, stopwatch, progress, cancellationToken);
            }

            // Also covers an empty directory, where nothing was copied and the report shows 0
            // percent.
            ReportProgress("Finalizando pacote de backup", archiveName, processed, totalBytes, stopwatch, progress);
            return new BackupResult(archivePath, totalBytes, files.Count);
        }
        catch
        {
            // The using declarations belong to the try block, so the archive stream is already
            // closed here and the file can be deleted.
            TryDeleteFile(archivePath);
            throw;
        }
    }

    private static void Restore(string archivePath, string destinationDirectory, IProgress<DiskImageProgress> progress, CancellationToken cancellationToken)
    {
        if (!File.Exists(archivePath))
        {
            throw new FileNotFoundException("O pacote .lorvimex não foi encontrado.", archivePath);
        }

        Directory.CreateDirectory(destinationDirectory);
        var destinationFullPath = Path.GetFullPath(destinationDirectory);
        // The trailing separator stops "C:\Out" from matching a path such as "C:\Outside\x".
        var basePrefix = destinationFullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        using var archive = ZipFile.OpenRead(archivePath);
        // Keeps only file entries under "payload/"; directory entries ending in "/" and the
        // manifest are skipped.
        var entries = archive.Entries
            .Where(entry => entry.FullName.StartsWith("payload/", StringComparison.OrdinalIgnoreCase)
                && !entry.FullName.EndsWith("/", StringComparison.Ordinal))
            .ToList();
        // Entry.Length is the uncompressed size, matching the bytes CopyStream writes.
        var totalBytes = entries.Sum(entry => Math.Max(0L, entry.Length));
        var stopwatch = Stopwatch.StartNew();
        long processed = 0;

        foreach (var entry in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // "payload/Photos/trip/a.jpg" becomes "Photos\trip\a.jpg" on Windows, so files land
            // inside a folder named after the original source.
            var relativePath = entry.FullName["payload/".Length..].Replace('/', Path.DirectorySeparatorChar);
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                continue;
            }

            // GetFullPath resolves ".." segments, so an entry resolving outside the destination
            // fails the prefix check and aborts the restore; files already written stay in place.
            var targetPath = Path.GetFullPath(Path.Combine(destinationFullPath, relativePath));
            if (!targetPath.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("O pacote contém um caminho inválido.");
            }

            // Creates every missing parent folder; the result is non-null because the target lies
            // under the destination.
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
            try
            {
                using var input = entry.Open();
                // FileMode.Create overwrites an existing file at the target path.
                using var output = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, FileOptions.SequentialScan);
                CopyStream(input, output, "Restaurando arquivos do pacote", targetPath, ref processed, totalBytes, stopwatch, progress, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Only cancellation removes the partial file; other exceptions propagate and leave
                // it as written.
                TryDeleteFile(targetPath);
                throw;
            }
        }

        ReportProgress("Restauração de arquivos concluída", destinationFullPath, processed, totalBytes, stopwatch, progress);
    }

    /// <summary>
    /// Processed is passed by ref so it keeps growing across files; one report is sent per read,
    /// which is at most 1 MiB.
    /// </summary>
    private static void CopyStream(
        Stream source,
        Stream target,
        string stage,
        string currentTarget,
        ref long processed,
        long totalBytes,
        Stopwatch stopwatch,
        IProgress<DiskImageProgress> progress,
        CancellationToken cancellationToken)
    {
        var buffer = new byte[BufferSize];
        int bytesRead;
        while ((bytesRead = source.Read(buffer, 0, buffer.Length)) > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            target.Write(buffer, 0, bytesRead);
            processed += bytesRead;
            ReportProgress(stage, currentTarget, processed, totalBytes, stopwatch, progress);
        }
    }

    private static void ReportProgress(string stage, string currentTarget, long processed, long totalBytes, Stopwatch stopwatch, IProgress<DiskImageProgress> progress)
    {
        // Total is at least 1 so an empty job does not divide by zero. With 50 MiB done after 2 s,
        // speed is 25 MiB/s, and with 100 MiB in total, 50 MiB remain, an estimate of 2 s; percent
        // is clamped to 0–100.
        var total = Math.Max(1L, totalBytes);
        // Elapsed time is floored at 0.1 s so the first chunk does not produce an infinite rate.
        var speed = processed / Math.Max(0.1, stopwatch.Elapsed.TotalSeconds);
        var remainingSeconds = (total - Math.Min(processed, total)) / Math.Max(1.0, speed);

        progress.Report(new DiskImageProgress
        {
            Stage = stage,
            BytesProcessed = processed,
            TotalBytes = total,
            Percent = Math.Clamp(processed * 100.0 / total, 0, 100),
            BytesPerSecond = speed,
            EstimatedRemaining = TimeSpan.FromSeconds(Math.Max(0, remainingSeconds)),
            CurrentTarget = currentTarget
        });
    }

    /// <summary>
    /// Swallows every error so cleanup cannot replace the exception that triggered it.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    private static string SanitizeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars().ToHashSet();
        // Each character that is not allowed in a file name becomes '_', e.g. "a:b" becomes "a_b".
        var sanitized = new string(value.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());
        // A blank or whitespace-only name falls back to "backup".
        return string.IsNullOrWhiteSpace(sanitized) ? "backup" : sanitized;
    }
}
