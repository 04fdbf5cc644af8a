/*
 * Exercises the incremental, deduplicating repository engine with source files built from
 * 1,024-byte blocks, each labelled by a letter. A ChunkSize of 1,024 lines each block up with
 * exactly one chunk. The four scenarios check new versus reused chunk counts, restores by snapshot
 * id, snapshot deletion followed by compaction, and detection of a corrupted stored chunk. Chunk
 * files are counted as *.zst files under the repository's chunks folder. The result is 0 when
 * every scenario passes and 2 on the first exception, and the temporary root is removed
 * afterwards.
 */
using System.Security.Cryptography;
using GallaRia.Models;
using GallaRia.Services;

namespace GallaRia.Tests;

public static class BlockRepositoryEngineSelfTests
{
    public static async Task<int> RunAllAsync(TextWriter output)
    {
        // GUID-suffixed root; NewPath adds a GUID to each file and repository path inside it as
        // well.
        string root = Path.Combine(Path.GetTempPath(), $"LorvimexBlockRepositoryTests_{Guid.NewGuid():N}");
        Directory.CreateDirectory(root);
        var tests = new (string Name, Func<string, Task> Run)[]
        {
            ("deduplicação incremental", Deduplication),
            ("restauração de diferentes versões", RestoreDifferentVersions),
            ("exclusão e compactação por referência", DeleteAndCompact),
            ("corrupção de chunk compartilhado", CorruptedRepositoryChunk)
        };

        try
        {
            foreach (var test in tests)
            {
                await output.WriteAsync($"[TEST repo] {test.Name}... ");
                await test.Run(root);
                await output.WriteLineAsync("OK");
            }
            await output.WriteLineAsync("Todos os testes do repositório incremental passaram.");
            return 0;
        }
        catch (Exception ex)
        {
            // No App.Log call here; the calling runner logs a non-zero result.
            await output.WriteLineAsync("FALHOU");
            await output.WriteLineAsync(ex.ToString());
            return 2;
        }
        finally
        {
            TryDeleteDirectory(root);
        }
    }

    private static async Task Deduplication(string root)
    {
        string repo = NewPath(root, "dedupe-repo");
        string source = NewPath(root, "dedupe-source.bin");
        var engine = new BlockRepositoryEngine();

        // A, A, B holds two distinct blocks, so the second A should be counted as reused within
        // the first snapshot.
        await File.WriteAllBytesAsync(source, BuildFile(['A', 'A', 'B']));
        var first = await engine.BackupIncrementalAsync(source, repo, TestOptions(), "v1");
        AssertEqual(2, first.NewChunks, "primeiro snapshot deveria gravar só chunks únicos");
        AssertEqual(1, first.ReusedChunks, "chunk duplicado dentro do mesmo arquivo deveria ser reusado");

        // Changing only the middle block to C leaves A and B already stored, giving 1 new and 2
        // reused, and A, B, C on disk.
        await File.WriteAllBytesAsync(source, BuildFile(['A', 'C', 'B']));
        var second = await engine.BackupIncrementalAsync(source, repo, TestOptions(), "v2");
        AssertEqual(1, second.NewChunks, "segundo snapshot deveria gravar só o chunk alterado");
        AssertEqual(2, second.ReusedChunks, "segundo snapshot deveria reusar chunks já existentes");
        AssertEqual(3, CountChunkFiles(repo), "repositório deveria conter três chunks físicos únicos");
    }

    private static async Task RestoreDifferentVersions(string root)
    {
        string repo = NewPath(root, "versions-repo");
        string source = NewPath(root, "versions-source.bin");
        string restoredV1 = NewPath(root, "versions-v1-restored.bin");
        string restoredV2 = NewPath(root, "versions-v2-restored.bin");
        var engine = new BlockRepositoryEngine();
        byte[] version1 = BuildFile(['A', 'A', 'B']);
        byte[] version2 = BuildFile(['A', 'C', 'B']);

        await File.WriteAllBytesAsync(source, version1);
        var snapshot1 = await engine.BackupIncrementalAsync(source, repo, TestOptions(), "v1");
        await File.WriteAllBytesAsync(source, version2);
        var snapshot2 = await engine.BackupIncrementalAsync(source, repo, TestOptions(), "v2");

        // The source now holds v2, so a correct v1 restore can only come from the repository's
        // stored chunks.
        await engine.RestoreSnapshotAsync(repo, snapshot1.SnapshotId, restoredV1);
        await engine.RestoreSnapshotAsync(repo, snapshot2.SnapshotId, restoredV2);

        AssertEqual(HashBytes(version1), await HashFile(restoredV1), "snapshot v1 restaurado diferente");
        AssertEqual(HashBytes(version2), await HashFile(restoredV2), "snapshot v2 restaurado diferente");
    }

    private static async Task DeleteAndCompact(string root)
    {
        string repo = NewPath(root, "delete-repo");
        string source = NewPath(root, "delete-source.bin");
        string restored = NewPath(root, "delete-restored.bin");
        var engine = new BlockRepositoryEngine();

        await File.WriteAllBytesAsync(source, BuildFile(['A', 'B']));
        var snapshot1 = await engine.BackupIncrementalAsync(source, repo, TestOptions(), "v1");
        await File.WriteAllBytesAsync(source, BuildFile(['A', 'C']));
        var snapshot2 = await engine.BackupIncrementalAsync(source, repo, TestOptions(), "v2");
        AssertEqual(3, CountChunkFiles(repo), "repo deveria ter A, B e C");

        // B is referenced only by v1, so compaction should remove exactly that one chunk, while A
        // (shared) and C (v2) stay.
        engine.DeleteSnapshot(repo, snapshot1.SnapshotId);
        var compact = engine.Compact(repo);
        AssertEqual(1, compact.RemovedChunks, "chunk exclusivo do snapshot excluído deveria ser removido");
        AssertEqual(2, CountChunkFiles(repo), "chunks compartilhados/usados pelo v2 deveriam permanecer");

        await engine.RestoreSnapshotAsync(repo, snapshot2.SnapshotId, restored);
        AssertEqual(HashBytes(BuildFile(['A', 'C'])), await HashFile(restored), "snapshot restante deveria continuar restaurável");

        engine.DeleteSnapshot(repo, snapshot2.SnapshotId);
        // With no snapshots left, A and C become unreferenced, so both are removed and the chunks
        // folder holds no .zst files.
        var finalCompact = engine.Compact(repo);
        AssertEqual(2, finalCompact.RemovedChunks, "todos os chunks restantes deveriam ser removidos após excluir todos snapshots");
        AssertEqual(0, CountChunkFiles(repo), "repositório deveria ficar sem chunks físicos após compactação final");
    }

    private static async Task CorruptedRepositoryChunk(string root)
    {
        string repo = NewPath(root, "corrupt-repo");
        string source = NewPath(root, "corrupt-source.bin");
        string restored = NewPath(root, "corrupt-restored.bin");
        var engine = new BlockRepositoryEngine();
        await File.WriteAllBytesAsync(source, BuildFile(['A', 'B']));
        var snapshot = await engine.BackupIncrementalAsync(source, repo, TestOptions(), "v1");
        // Takes the snapshot's first chunk (block A) and finds its file through the path layout
        // that GetChunkPath expects.
        var chunk = engine.ListSnapshots(repo).Single(item => item.Id == snapshot.SnapshotId).Chunks.First();
        string chunkPath = GetChunkPath(repo, chunk.Hash);

        await using (var stream = new FileStream(chunkPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            // Byte 8 is clamped to the last byte for very short chunk files, and XOR with 0x33
            // always alters it.
            stream.Position = Math.Min(8, stream.Length - 1);
            int original = stream.ReadByte();
            if (original < 0)
            {
                throw new InvalidOperationException("não foi possível corromper o chunk do repositório");
            }
            stream.Position -= 1;
            stream.WriteByte((byte)(original ^ 0x33));
        }

        // Restore must fail with the integrity exception whose message contains "Corrupção
        // detectada"; any other outcome fails the scenario.
        try
        {
            await engine.RestoreSnapshotAsync(repo, snapshot.SnapshotId, restored);
        }
        catch (BlockImageIntegrityException ex) when (ex.Message.Contains("Corrupção detectada", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        throw new InvalidOperationException("restauração deveria falhar em chunk corrompido");
    }

    /// <summary>
    /// The 1,024-byte ChunkSize matches BuildChunk's block length, so block boundaries and chunk
    /// boundaries coincide.
    /// </summary>
    private static BlockImageOptions TestOptions() => new()
    {
        ChunkSize = 1024,
        CompressionLevel = 3,
        Overwrite = true
    };

    private static byte[] BuildFile(char[] chunkNames)
    {
        using var stream = new MemoryStream();
        foreach (char name in chunkNames)
        {
            stream.Write(BuildChunk(name));
        }
        return stream.ToArray();
    }

    private static byte[] BuildChunk(char name)
    {
        byte[] chunk = new byte[1024];
        for (int index = 0; index < chunk.Length; index++)
        {
            // Each block is its letter's code plus index % 7, so 'A' repeats 65..71 and 'B'
            // repeats 66..72. Different letters give different content and therefore different
            // chunk hashes.
            chunk[index] = (byte)(name + (index % 7));
        }
        return chunk;
    }

    private static int CountChunkFiles(string repo)
    {
        string chunks = Path.Combine(repo, "chunks");
        if (!Directory.Exists(chunks))
        {
            return 0;
        }
        // The search is recursive because chunk files sit in subfolders named after the first two
        // characters of the hash.
        return Directory.EnumerateFiles(chunks, "*.zst", SearchOption.AllDirectories).Count();
    }

    private static string GetChunkPath(string repo, string hash) =>
        Path.Combine(repo, "chunks", hash[..2], hash + ".zst");

    private static string NewPath(string root, string name) => Path.Combine(root, $"{Guid.NewGuid():N}-{name}");

    /// <summary>
    /// Uses the same lowercase hex format as HashFile, so in-memory and restored digests compare as
    /// equal strings.
    /// </summary>
    private static string HashBytes(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    private static async Task<string> HashFile(string path)
    {
        await using var stream = File.OpenRead(path);
        byte[] hash = await SHA256.HashDataAsync(stream);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static void AssertEqual<T>(T expected, T actual, string message) where T : IEquatable<T>
    {
        if (!expected.Equals(actual))
        {
            throw new InvalidOperationException($"{message}. Esperado: {expected}; obtido: {actual}.");
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
        catch
        {
            // Pasta temporária: falha de limpeza não invalida o teste.
        }
    }
}
