/*
 * Packs one regular file into a single archive of independently compressed chunks and reads it
 * back to restore, verify or list it. Backup streams the source in fixed-size chunks and writes a
 * Zstandard payload for each one after a 64-byte header. It then appends a JSON manifest and a
 * binary index of 72-byte chunk records, and finally rewrites the header to point at both.
 * Restore, Verify and List all reopen the archive in the same order: ReadHeader, then
 * ReadManifest, then ReadIndex. Restore and Verify decompress every chunk and check its SHA-256.
 * Backup and Restore write to a uniquely named temporary file and only rename it into place after
 * it is fully flushed.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GallaRia.Models;
using ZstdSharp;

namespace GallaRia.Services;

public sealed class BlockImageEngine
{
    /// <summary>
    /// ReadHeader compares the first 8 bytes of every archive with this signature.
    /// </summary>
    private const string MagicText = "BRUDBLK1";
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes(MagicText);
    private const int FormatVersion = 1;
    /// <summary>
    /// The header is fixed at 64 bytes, and chunk payloads start right after it, so DataOffset must
    /// equal this value.
    /// </summary>
    private const int HeaderSize = 64;
    /// <summary>
    /// Each index record is 72 bytes: a 4-byte number, 4 zero bytes, four 8-byte integers, and a
    /// 32-byte SHA-256.
    /// </summary>
    private const int ChunkRecordSize = 72;

    /// <summary>
    /// Indented output makes the manifest larger, and that size feeds back into the offsets that
    /// FinalizeManifest computes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    /// <summary>
    /// Holds the values of the fixed binary header, which appear in the file in the same order that
    /// WriteHeader and ReadHeader use.
    /// </summary>
    private sealed record BlockImageHeader
    {
        /// <summary>
        /// Used as a placeholder at the start of a backup. Its ManifestOffset of zero would fail
        /// ReadHeader's checks if the final header were never written.
        /// </summary>
        public static BlockImageHeader Empty { get; } = new() { Version = 1, HeaderSize = 64 };
        public int Version { get; init; }
        public int HeaderSize { get; init; }
        public long DataOffset { get; init; }
        public long ManifestOffset { get; init; }
        public long ManifestLength { get; init; }
        public long IndexOffset { get; init; }
        public long IndexLength { get; init; }
    }

    /// <summary>
    /// When options is null, default BlockImageOptions are used. A token that is already cancelled
    /// stops the task before Backup runs; otherwise, Backup checks the token once per chunk.
    /// </summary>
    public Task<BlockImageSummary> BackupAsync(
        string sourcePath,
        string archivePath,
        BlockImageOptions? options = null,
        IProgress<BlockImageProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        return Task.Run(() => Backup(sourcePath, archivePath, options ?? new BlockImageOptions(), progress, cancellationToken), cancellationToken);
    }

    public Task RestoreAsync(
        string archivePath,
        string destinationPath,
        bool overwrite = false,
        IProgress<BlockImageProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        return Task.Run(() => Restore(archivePath, destinationPath, overwrite, progress, cancellationToken), cancellationToken);
    }

    public Task<BlockImageVerificationResult> VerifyAsync(
        string archivePath,
        IProgress<BlockImageProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        return Task.Run(() => Verify(archivePath, progress, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Reads only the header and manifest unless includeChunks is set. In that case, the index is
    /// also parsed, but no chunk payload is decompressed.
    /// </summary>
    public BlockImageSummary List(string archivePath, bool includeChunks = false)
    {
        using var stream = OpenArchiveForRead(archivePath);
        var header = ReadHeader(stream);
        var manifest = ReadManifest(stream, header);
        var chunks = includeChunks ? ReadIndex(stream, header, manifest) : new List<BlockImageChunkRecord>();

        return new BlockImageSummary
        {
            ArchivePath = Path.GetFullPath(archivePath),
            ArchiveBytes = new FileInfo(archivePath).Length,
            Manifest = manifest,
            Chunks = chunks
        };
    }

    /// <summary>
    /// Writes the archive in this layout: header, then the compressed chunks in order, then the
    /// manifest JSON, then the index. A chunk's payload offset is simply the output position before
    /// it is written.
    /// </summary>
    private static BlockImageSummary Backup(
        string sourcePath,
        string archivePath,
        BlockImageOptions options,
        IProgress<BlockImageProgress>? progress,
        CancellationToken cancellationToken)
    {
        ValidateBackupInput(sourcePath, archivePath, options);

        var normalizedSource = Path.GetFullPath(sourcePath);
        var normalizedArchive = Path.GetFullPath(archivePath);
        var destinationDirectory = Path.GetDirectoryName(normalizedArchive);
        if (!string.IsNullOrWhiteSpace(destinationDirectory))
        {
            Directory.CreateDirectory(destinationDirectory);
        }

        // Checked before any output is created, so an existing archive without Overwrite fails
        // without leaving a temporary file.
        if (File.Exists(normalizedArchive) && !options.Overwrite)
        {
            throw new IOException($"O arquivo de backup já existe: {normalizedArchive}. Use --overwrite para substituir.");
        }

        // The random suffix lets concurrent backups to the same target each get their own file.
        // FileMode.CreateNew below fails if the name somehow already exists.
        var temporaryArchive = $"{normalizedArchive}.tmp-{Guid.NewGuid():N}";
        var chunks = new List<BlockImageChunkRecord>();
        var sourceInfo = new FileInfo(normalizedSource);
        long compressedBytes = 0;
        long originalBytes = 0;

        try
        {
            using var source = new FileStream(normalizedSource, FileMode.Open, FileAccess.Read, FileShare.Read, options.ChunkSize, FileOptions.SequentialScan);
            using var output = new FileStream(temporaryArchive, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, options.ChunkSize, FileOptions.SequentialScan);
            using var compressor = new ZstdSharp.Compressor(options.CompressionLevel);
            using var fileHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

            // Reserves the 64 header bytes so that the payload starts at HeaderSize. The real
            // offsets are only known once the manifest and index are written.
            WriteHeader(output, BlockImageHeader.Empty with { DataOffset = HeaderSize });

            // One buffer is reused for every chunk. ChunkSize also serves as the buffer size of
            // both file streams.
            var buffer = new byte[options.ChunkSize];
            var chunkNumber = 0;

            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // ReadChunk keeps reading until the buffer is full or the end of the file is
                // reached. So every chunk except the last is exactly ChunkSize bytes, and an empty
                // source produces zero chunks.
                var read = ReadChunk(source, buffer, cancellationToken);
                if (read == 0)
                {
                    break;
                }

                // A full read hashes and compresses the shared buffer directly. Only a short final
                // chunk is copied into a smaller array, so that the hash and the compressor see
                // just the bytes that were read.
                var originalChunk = read == buffer.Length ? buffer : buffer[..read].ToArray();
                var originalChunkHash = SHA256.HashData(originalChunk);
                fileHash.AppendData(originalChunk);

                var payloadOffset = output.Position;
                var compressed = compressor.Wrap(originalChunk);
                output.Write(compressed);

                chunks.Add(new BlockImageChunkRecord
                {
                    Number = chunkNumber,
                    OriginalOffset = originalBytes,
                    OriginalSize = read,
                    PayloadOffset = payloadOffset,
                    CompressedSize = compressed.Length,
                    Sha256 = Convert.ToHexString(originalChunkHash).ToLowerInvariant()
                });

                originalBytes += read;
                compressedBytes += compressed.Length;

                progress?.Report(new BlockImageProgress
                {
                    Stage = "backup",
                    ChunkNumber = chunkNumber,
                    BytesProcessed = originalBytes,
                    TotalBytes = sourceInfo.Length,
                    BytesWritten = output.Position
                });

                chunkNumber++;
            }

            // The whole-file hash covers the same bytes that were chunked, in order. Each chunk
            // hash covers only its own bytes.
            var sourceSha256 = ToHex(fileHash.GetHashAndReset());
            var manifest = BuildManifest(sourceInfo, options, chunks, sourceSha256, compressedBytes);
            var manifestOffset = output.Position;
            // The index size is fixed at 72 bytes per chunk. For example, 10 chunks give an index
            // of 720 bytes.
            var indexLength = chunks.Count * (long)ChunkRecordSize;
            var manifestBytes = FinalizeManifest(manifest, manifestOffset, indexLength);

            // Sets the position explicitly, so that the manifest and the index follow the last
            // payload with no gap.
            output.Position = manifestOffset;
            output.Write(manifestBytes);
            WriteIndex(output, chunks);

            // Overwrites the placeholder header with the final offsets. Both the header and the
            // manifest carry the same offsets, so ReadIndex can cross-check the chunk count
            // against IndexLength.
            output.Position = 0;
            WriteHeader(output, new BlockImageHeader
            {
                Version = FormatVersion,
                HeaderSize = HeaderSize,
                DataOffset = HeaderSize,
                ManifestOffset = manifest.ManifestOffset,
                ManifestLength = manifestBytes.Length,
                IndexOffset = manifest.IndexOffset,
                IndexLength = manifest.IndexLength
            });
            output.Flush(true);
            // Both handles are closed explicitly so the temporary file can be renamed. The later
            // disposal by the using statements then has nothing left to release.
            output.Dispose();
            source.Dispose();

            // The rename happens only after a full flush. A failed or cancelled backup therefore
            // never replaces an existing archive at the target path.
            File.Move(temporaryArchive, normalizedArchive, options.Overwrite);

            return new BlockImageSummary
            {
                ArchivePath = normalizedArchive,
                ArchiveBytes = new FileInfo(normalizedArchive).Length,
                Manifest = manifest,
                Chunks = chunks
            };
        }
        catch
        {
            // Any failure, including cancellation, removes the partial temporary archive and then
            // rethrows the original exception.
            TryDelete(temporaryArchive);
            throw;
        }
    }

    /// <summary>
    /// Rebuilds the source file from the archive into a temporary file beside the destination. It
    /// renames that file over the destination only if every chunk decompresses and matches its
    /// hash.
    /// </summary>
    private static void Restore(
        string archivePath,
        string destinationPath,
        bool overwrite,
        IProgress<BlockImageProgress>? progress,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(destinationPath))
        {
            throw new InvalidOperationException("Informe o arquivo de destino da restauração.");
        }

        var normalizedDestination = Path.GetFullPath(destinationPath);
        if (File.Exists(normalizedDestination) && !overwrite)
        {
            throw new IOException($"O destino já existe: {normalizedDestination}. Use --overwrite para substituir.");
        }

        var destinationDirectory = Path.GetDirectoryName(normalizedDestination);
        if (!string.IsNullOrWhiteSpace(destinationDirectory))
        {
            Directory.CreateDirectory(destinationDirectory);
        }

        // The destination directory is created before this point, so the temporary file is placed
        // in the same directory as the target.
        var temporaryDestination = $"{normalizedDestination}.tmp-{Guid.NewGuid():N}";

        try
        {
            using var archive = OpenArchiveForRead(archivePath);
            var header = ReadHeader(archive);
            var manifest = ReadManifest(archive, header);
            var chunks = ReadIndex(archive, header, manifest);

            // The manifest's ChunkSize is used only as the write buffer size here.
            using var destination = new FileStream(temporaryDestination, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, manifest.ChunkSize, FileOptions.SequentialScan);
            RestoreChunks(archive, destination, manifest, chunks, progress, cancellationToken);
            // Sets the final length to the recorded original size. This yields an empty file for
            // an archive with zero chunks, and it matches the source length that the manifest
            // recorded.
            destination.SetLength(manifest.OriginalBytes);
            destination.Flush(true);
            destination.Dispose();
            archive.Dispose();

            // The target is replaced only when overwrite was requested. Otherwise, a file that
            // appeared after the earlier existence check makes the move fail, and the catch block
            // deletes the temporary copy.
            File.Move(temporaryDestination, normalizedDestination, overwrite);
        }
        catch
        {
            TryDelete(temporaryDestination);
            throw;
        }
    }

    /// <summary>
    /// Decompresses and hash-checks every chunk without writing anything. A corrupt chunk raises
    /// BlockImageIntegrityException rather than producing a false result.
    /// </summary>
    private static BlockImageVerificationResult Verify(
        string archivePath,
        IProgress<BlockImageProgress>? progress,
        CancellationToken cancellationToken)
    {
        using var archive = OpenArchiveForRead(archivePath);
        var header = ReadHeader(archive);
        var manifest = ReadManifest(archive, header);
        var chunks = ReadIndex(archive, header, manifest);

        long verifiedBytes = 0;
        foreach (var chunk in chunks)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var data = ReadAndValidateChunk(archive, chunk);
            verifiedBytes += data.Length;
            progress?.Report(new BlockImageProgress
            {
                Stage = "verify",
                ChunkNumber = chunk.Number,
                BytesProcessed = verifiedBytes,
                TotalBytes = manifest.OriginalBytes,
                BytesWritten = 0
            });
        }

        // After all chunks pass, the result is valid when their decompressed sizes add up to the
        // manifest's OriginalBytes. For example, chunks of 4 MiB, 4 MiB and 1 MiB must sum to
        // exactly 9 MiB.
        return new BlockImageVerificationResult
        {
            ArchivePath = Path.GetFullPath(archivePath),
            ChunksVerified = chunks.Count,
            BytesVerified = verifiedBytes,
            IsValid = verifiedBytes == manifest.OriginalBytes
        };
    }

    /// <summary>
    /// Writes the chunks in index order. Each one is placed at its own OriginalOffset instead of
    /// relying on the stream position left by the previous write.
    /// </summary>
    private static void RestoreChunks(
        FileStream archive,
        FileStream destination,
        BlockImageManifest manifest,
        IReadOnlyList<BlockImageChunkRecord> chunks,
        IProgress<BlockImageProgress>? progress,
        CancellationToken cancellationToken)
    {
        long restoredBytes = 0;
        foreach (var chunk in chunks)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var data = ReadAndValidateChunk(archive, chunk);
            destination.Position = chunk.OriginalOffset;
            destination.Write(data);
            restoredBytes += data.Length;

            progress?.Report(new BlockImageProgress
            {
                Stage = "restore",
                ChunkNumber = chunk.Number,
                BytesProcessed = restoredBytes,
                TotalBytes = manifest.OriginalBytes,
                BytesWritten = restoredBytes
            });
        }
    }

    /// <summary>
    /// Applies three checks to one chunk: the index bounds, successful decompression, and both the
    /// size and the SHA-256 of the result. It returns the original bytes only if all of them pass.
    /// </summary>
    private static byte[] ReadAndValidateChunk(FileStream archive, BlockImageChunkRecord chunk)
    {
        // This size check makes the int cast below safe when the compressed buffer is allocated.
        if (chunk.CompressedSize < 0 || chunk.CompressedSize > int.MaxValue)
        {
            throw new BlockImageIntegrityException($"Corrupção detectada no índice: tamanho compactado inválido no chunk {chunk.Number}.");
        }

        // The payload must lie after the header and end within the file. For example, offset 64
        // with 100 bytes needs an archive of at least 164 bytes.
        if (chunk.PayloadOffset < HeaderSize || chunk.PayloadOffset + chunk.CompressedSize > archive.Length)
        {
            throw new BlockImageIntegrityException($"Corrupção detectada no índice: posição inválida no chunk {chunk.Number}.");
        }

        var compressedData = new byte[(int)chunk.CompressedSize];
        archive.Position = chunk.PayloadOffset;
        ReadExactly(archive, compressedData);

        byte[] originalData;
        try
        {
            // A new decompressor is created for each chunk. Any library failure is rewrapped, so
            // callers only see integrity exceptions for corrupt payloads.
            using var decompressor = new ZstdSharp.Decompressor();
            originalData = decompressor.Unwrap(compressedData).ToArray();
        }
        catch (Exception ex)
        {
            throw new BlockImageIntegrityException($"Corrupção detectada no chunk {chunk.Number}: falha ao descompactar Zstandard.", ex);
        }

        // The size is checked before the hash, so a truncated or padded result is reported with
        // both byte counts.
        if (originalData.Length != chunk.OriginalSize)
        {
            throw new BlockImageIntegrityException($"Corrupção detectada no chunk {chunk.Number}: tamanho original esperado {chunk.OriginalSize} bytes, obtido {originalData.Length} bytes.");
        }

        // The comparison ignores case, so an index hash in either case is accepted. The hashes
        // this class writes are always lowercase.
        var actualHash = Convert.ToHexString(SHA256.HashData(originalData)).ToLowerInvariant();
        if (!actualHash.Equals(chunk.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new BlockImageIntegrityException($"Corrupção detectada no chunk {chunk.Number}: SHA-256 não confere.");
        }

        return originalData;
    }

    /// <summary>
    /// The manifest's offset and length fields are left unset here. FinalizeManifest fills them in
    /// once the output position is known.
    /// </summary>
    private static BlockImageManifest BuildManifest(
        FileInfo sourceInfo,
        BlockImageOptions options,
        IReadOnlyList<BlockImageChunkRecord> chunks,
        string sourceSha256,
        long compressedBytes)
    {
        return new BlockImageManifest
        {
            Version = FormatVersion,
            CreatedAtUtc = DateTime.UtcNow,
            ChunkSize = options.ChunkSize,
            CompressionLevel = options.CompressionLevel,
            DataOffset = HeaderSize,
            ChunkRecordSize = ChunkRecordSize,
            ChunkCount = chunks.Count,
            OriginalBytes = sourceInfo.Length,
            CompressedBytes = compressedBytes,
            SourceSha256 = sourceSha256,
            Source = new BlockImageSourceMetadata
            {
                Kind = "file",
                Path = sourceInfo.FullName,
                Name = sourceInfo.Name,
                Length = sourceInfo.Length,
                CreatedAtUtc = sourceInfo.CreationTimeUtc,
                LastWriteAtUtc = sourceInfo.LastWriteTimeUtc
            }
        };
    }

    /// <summary>
    /// Serializes the manifest whose own ManifestLength and IndexOffset depend on the length of
    /// that same serialization. It repeats until the length stops changing. For example, a first
    /// pass with length 0 gives 900 bytes, a second pass with 900 gives 902 bytes, and a third pass
    /// with 902 gives 902 bytes again, which is accepted.
    /// </summary>
    private static byte[] FinalizeManifest(BlockImageManifest manifest, long manifestOffset, long indexLength)
    {
        byte[] bytes = Array.Empty<byte>();
        var previousLength = -1;
        // Eight passes are the upper limit. After the last pass, the code below still records the
        // final length, without checking again whether it is stable.
        for (var iteration = 0; iteration < 8; iteration++)
        {
            manifest.ManifestOffset = manifestOffset;
            manifest.ManifestLength = Math.Max(0, bytes.Length);
            manifest.IndexOffset = manifestOffset + manifest.ManifestLength;
            manifest.IndexLength = indexLength;
            bytes = JsonSerializer.SerializeToUtf8Bytes(manifest, JsonOptions);
            // When the length equals the previous pass, the stored ManifestLength already matches
            // the new length. Serializing again therefore produces bytes of exactly that length.
            if (bytes.Length == previousLength)
            {
                manifest.ManifestLength = bytes.Length;
                manifest.IndexOffset = manifestOffset + bytes.Length;
                return JsonSerializer.SerializeToUtf8Bytes(manifest, JsonOptions);
            }
            previousLength = bytes.Length;
        }

        manifest.ManifestLength = bytes.Length;
        manifest.IndexOffset = manifestOffset + bytes.Length;
        return JsonSerializer.SerializeToUtf8Bytes(manifest, JsonOptions);
    }

    /// <summary>
    /// Checks the inputs before any file or directory is touched. Only existing regular files are
    /// accepted as sources.
    /// </summary>
    private static void ValidateBackupInput(string sourcePath, string archivePath, BlockImageOptions options)
    {
        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            throw new InvalidOperationException("Informe o arquivo de origem.");
        }
        if (!File.Exists(sourcePath))
        {
            throw new FileNotFoundException("A origem do MVP por blocos precisa ser um arquivo comum.", sourcePath);
        }
        if (string.IsNullOrWhiteSpace(archivePath))
        {
            throw new InvalidOperationException("Informe o caminho do arquivo .brudblk de destino.");
        }
        if (options.ChunkSize <= 0)
        {
            throw new InvalidOperationException("O tamanho do chunk precisa ser maior que zero.");
        }
        // The upper limit is 512 MiB. A whole chunk, plus its compressed copy, is held in memory
        // at once.
        if (options.ChunkSize > 512 * 1024 * 1024)
        {
            throw new InvalidOperationException("O MVP limita chunks a 512 MiB para evitar uso exagerado de memória.");
        }
    }

    /// <summary>
    /// Rejects a blank or missing path with a clear error before opening. The 4 MiB read buffer
    /// suits the large sequential payload reads.
    /// </summary>
    private static FileStream OpenArchiveForRead(string archivePath)
    {
        if (string.IsNullOrWhiteSpace(archivePath))
        {
            throw new InvalidOperationException("Informe o arquivo .brudblk.");
        }
        if (!File.Exists(archivePath))
        {
            throw new FileNotFoundException("Arquivo .brudblk não encontrado.", archivePath);
        }
        return new FileStream(Path.GetFullPath(archivePath), FileMode.Open, FileAccess.Read, FileShare.Read, 4 * 1024 * 1024, FileOptions.SequentialScan);
    }

    /// <summary>
    /// Returns fewer bytes than the buffer holds only at the end of the file. It checks for
    /// cancellation between reads, so a slow source can still be interrupted.
    /// </summary>
    private static int ReadChunk(Stream source, byte[] buffer, CancellationToken cancellationToken)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var read = source.Read(buffer, total, buffer.Length - total);
            if (read == 0)
            {
                break;
            }
            total += read;
        }
        return total;
    }

    /// <summary>
    /// Lays out the header as little-endian integers after the 8-byte signature: version at byte 8,
    /// header size at 12, then five 8-byte offsets and lengths from byte 16.
    /// </summary>
    private static void WriteHeader(Stream stream, BlockImageHeader header)
    {
        var bytes = new byte[HeaderSize];
        Magic.CopyTo(bytes, 0);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(8, 4), header.Version);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(12, 4), header.HeaderSize);
        BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(16, 8), header.DataOffset);
        BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(24, 8), header.ManifestOffset);
        BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(32, 8), header.ManifestLength);
        BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(40, 8), header.IndexOffset);
        BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(48, 8), header.IndexLength);
        BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(56, 8), 0); // reserved
        stream.Write(bytes);
    }

    /// <summary>
    /// Besides the signature and version, it requires a fixed header size and data offset, and
    /// positive manifest and index offsets. This rejects both foreign files and a header that was
    /// never finalized.
    /// </summary>
    private static BlockImageHeader ReadHeader(Stream stream)
    {
        var bytes = new byte[HeaderSize];
        ReadExactly(stream, bytes);
        if (!bytes.AsSpan(0, Magic.Length).SequenceEqual(Magic))
        {
            throw new BlockImageIntegrityException("Arquivo inválido: assinatura BRUDBLK1 não encontrada.");
        }

        var header = new BlockImageHeader
        {
            Version = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(8, 4)),
            HeaderSize = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(12, 4)),
            DataOffset = BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(16, 8)),
            ManifestOffset = BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(24, 8)),
            ManifestLength = BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(32, 8)),
            IndexOffset = BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(40, 8)),
            IndexLength = BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(48, 8))
        };

        if (header.Version != FormatVersion)
        {
            throw new BlockImageIntegrityException($"Versão de formato não suportada: {header.Version}.");
        }
        // IndexLength may be zero, because an empty source produces an archive with no chunks.
        if (header.HeaderSize != HeaderSize || header.DataOffset != HeaderSize || header.ManifestOffset <= 0 || header.ManifestLength <= 0 || header.IndexOffset <= 0 || header.IndexLength < 0)
        {
            throw new BlockImageIntegrityException("Cabeçalho BRUDBLK1 inválido ou incompleto.");
        }

        return header;
    }

    /// <summary>
    /// Reads the manifest from the byte range that the header gives. The property names are matched
    /// without regard to case.
    /// </summary>
    private static BlockImageManifest ReadManifest(FileStream stream, BlockImageHeader header)
    {
        if (header.ManifestOffset + header.ManifestLength > stream.Length)
        {
            throw new BlockImageIntegrityException("Manifesto fora dos limites do arquivo.");
        }

        // The manifest is read whole into memory from the location the header points to.
        var bytes = new byte[(int)header.ManifestLength];
        stream.Position = header.ManifestOffset;
        ReadExactly(stream, bytes);
        var manifest = JsonSerializer.Deserialize<BlockImageManifest>(bytes, JsonOptions)
            ?? throw new BlockImageIntegrityException("Manifesto vazio ou ilegível.");
        // The version, the format name and the compression name must all match. Otherwise, a
        // readable JSON file of some other kind would be accepted.
        if (manifest.Version != FormatVersion || !manifest.Format.Equals("lorvimex-block-image", StringComparison.OrdinalIgnoreCase) || !manifest.Compression.Equals("zstd", StringComparison.OrdinalIgnoreCase))
        {
            throw new BlockImageIntegrityException("Manifesto não pertence ao formato LORVIMEX por blocos suportado.");
        }
        return manifest;
    }

    /// <summary>
    /// Parses the index records in file order. It checks them against both the header and the
    /// manifest before any payload is read.
    /// </summary>
    private static List<BlockImageChunkRecord> ReadIndex(FileStream stream, BlockImageHeader header, BlockImageManifest manifest)
    {
        if (manifest.ChunkRecordSize != ChunkRecordSize)
        {
            throw new BlockImageIntegrityException($"Tamanho de registro de chunk não suportado: {manifest.ChunkRecordSize}.");
        }
        if (header.IndexOffset + header.IndexLength > stream.Length)
        {
            throw new BlockImageIntegrityException("Índice fora dos limites do arquivo.");
        }
        // The header's index length must equal ChunkCount times 72. For example, 10 chunks need
        // exactly 720 bytes.
        if (header.IndexLength != manifest.ChunkCount * (long)ChunkRecordSize)
        {
            throw new BlockImageIntegrityException("Índice inconsistente com a quantidade de chunks do manifesto.");
        }

        var chunks = new List<BlockImageChunkRecord>(manifest.ChunkCount);
        var bytes = new byte[ChunkRecordSize];
        stream.Position = header.IndexOffset;
        for (var i = 0; i < manifest.ChunkCount; i++)
        {
            ReadExactly(stream, bytes);
            var chunk = new BlockImageChunkRecord
            {
                Number = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(0, 4)),
                OriginalOffset = BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(8, 8)),
                OriginalSize = BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(16, 8)),
                PayloadOffset = BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(24, 8)),
                CompressedSize = BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(32, 8)),
                Sha256 = ToHex(bytes.AsSpan(40, 32))
            };
            // Each record's number must equal its position, so a reordered or spliced index is
            // rejected.
            if (chunk.Number != i)
            {
                throw new BlockImageIntegrityException($"Índice fora de ordem no chunk {i}.");
            }
            chunks.Add(chunk);
        }
        return chunks;
    }

    /// <summary>
    /// Writes the records in list order. Its layout mirrors the offsets that ReadIndex expects.
    /// </summary>
    private static void WriteIndex(Stream stream, IReadOnlyList<BlockImageChunkRecord> chunks)
    {
        var bytes = new byte[ChunkRecordSize];
        foreach (var chunk in chunks)
        {
            // Clearing the buffer keeps the padding bytes zero for every record, even though the
            // buffer is reused.
            Array.Clear(bytes);
            BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(0, 4), chunk.Number);
            BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(4, 4), 0);
            BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(8, 8), chunk.OriginalOffset);
            BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(16, 8), chunk.OriginalSize);
            BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(24, 8), chunk.PayloadOffset);
            BinaryPrimitives.WriteInt64LittleEndian(bytes.AsSpan(32, 8), chunk.CompressedSize);
            // The 64-character hex hash becomes the 32 raw bytes that fill the last part of the
            // record.
            Convert.FromHexString(chunk.Sha256).CopyTo(bytes.AsSpan(40, 32));
            stream.Write(bytes);
        }
    }

    /// <summary>
    /// Unlike ReadChunk, this treats an early end of the file as archive corruption and throws.
    /// </summary>
    private static void ReadExactly(Stream stream, byte[] buffer)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            var read = stream.Read(buffer, total, buffer.Length - total);
            if (read == 0)
            {
                throw new BlockImageIntegrityException("Arquivo interrompido: fim inesperado durante leitura.");
            }
            total += read;
        }
    }

    /// <summary>
    /// Lowercase hex matches the format of the hashes that Backup stores.
    /// </summary>
    private static string ToHex(ReadOnlySpan<byte> value) => Convert.ToHexString(value).ToLowerInvariant();

    /// <summary>
    /// Swallows any deletion error, so that cleanup inside a catch block cannot replace the
    /// exception being rethrown.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
            // Best effort cleanup; the original exception is the one that matters.
        }
    }
}
