/*
 * Runs the block-image engine self-tests, then chains the other self-test suites and returns the
 * first non-zero exit code it meets. Each of the six scenarios gets the same unique temporary
 * root, runs in order, and signals failure by throwing. The first exception stops the run, prints
 * FALHOU with the exception text and yields 2. Once all six pass, the repository,
 * operation-process, API-client, Release13 and engine suites run in turn. The scenarios share
 * helpers that build deterministic or random source files and compare SHA-256 hex digests, and the
 * root is deleted in the finally block whatever the outcome.
 */
using System.Security.Cryptography;
using GallaRia.Models;
using GallaRia.Services;

namespace GallaRia.Tests;

public static class BlockImageEngineSelfTests
{
    public static async Task<int> RunAllAsync(TextWriter output)
    {
        // A GUID-suffixed folder keeps concurrent runs from sharing files; every scenario writes
        // into it, so each one uses its own file names.
        string root = Path.Combine(Path.GetTempPath(), $"LorvimexBlockImageTests_{Guid.NewGuid():N}");
        Directory.CreateDirectory(root);
        var tests = new (string Name, Func<string, Task> Run)[]
        {
            ("backup e restauração idênticos", BackupRestoreIdentical),
            ("arquivo vazio", EmptyFile),
            ("arquivo grande", LargeFile),
            ("dados já compactados/incompressíveis", AlreadyCompressedData),
            ("chunk corrompido", CorruptedChunk),
            ("interrupção durante backup", InterruptedBackup)
        };
        try
        {
            foreach (var test in tests)
            {
                await output.WriteAsync($"[TEST] {test.Name}... ");
                // A scenario passes by returning and fails by throwing, so the loop never reaches
                // the remaining tests after a failure.
                await test.Run(root);
                await output.WriteLineAsync("OK");
            }
            await output.WriteLineAsync();
            await output.WriteLineAsync("Todos os testes do motor LORVIMEX por blocos passaram.");

            await output.WriteLineAsync();
            // The chained suites only start after all six block-image scenarios have passed, and
            // each one returns 0 on success.
            int repoExit = await BlockRepositoryEngineSelfTests.RunAllAsync(output);
            if (repoExit != 0)
            {
                App.Log($"SELFTEST FALHOU: BlockRepositoryEngineSelfTests retornou {repoExit}.");
                return repoExit;
            }

            int operationExit = await OperationProcessSelfTests.RunAllAsync(output);
            if (operationExit != 0)
            {
                App.Log($"SELFTEST FALHOU: OperationProcessSelfTests retornou {operationExit}.");
                return operationExit;
            }

            int apiExit = await ApiClientSelfTests.RunAllAsync(output);
            if (apiExit != 0)
            {
                App.Log($"SELFTEST FALHOU: ApiClientSelfTests retornou {apiExit}.");
                return apiExit;
            }

            // Unlike its neighbours, a Release13 failure is returned here without an App.Log line.
            int release13Exit = await Release13SelfTests.RunAllAsync(output);
            if (release13Exit != 0)
            {
                return release13Exit;
            }

            // The last suite's exit code is the overall result whether it is zero or not; a
            // failure is only logged first.
            int engineExit = await LorvimexEngineSelfTests.RunAllAsync(output);
            if (engineExit != 0)
            {
                App.Log($"SELFTEST FALHOU: LorvimexEngineSelfTests retornou {engineExit}.");
            }

            return engineExit;
        }
        catch (Exception ex)
        {
            // This completes the "[TEST] name... " line left open by WriteAsync, and it also
            // catches exceptions thrown by the chained suites.
            await output.WriteLineAsync("FALHOU");
            await output.WriteLineAsync(ex.ToString());
            App.Log("SELFTEST FALHOU: " + ex);
            return 2;
        }
        finally
        {
            // Cleanup runs on success, failure and exception alike; TryDeleteDirectory never
            // throws.
            TryDeleteDirectory(root);
        }
    }

    private static async Task BackupRestoreIdentical(string root)
    {
        string source = Path.Combine(root, "small-source.bin");
        string archive = Path.Combine(root, "small.brudblk");
        string restored = Path.Combine(root, "small-restored.bin");
        // 1 MiB + 17 bytes is below the 4 MiB ChunkSize from TestOptions and is not a round size.
        await File.WriteAllBytesAsync(source, BuildPattern(1024 * 1024 + 17));
        var engine = new BlockImageEngine();
        // Backup, verify and restore run in that order on the same archive; a digest mismatch
        // after restore is the failure condition.
        await engine.BackupAsync(source, archive, TestOptions());
        await engine.VerifyAsync(archive);
        await engine.RestoreAsync(archive, restored);
        string originalHash = await HashFile(source);
        string restoredHash = await HashFile(restored);
        AssertEqual(originalHash, restoredHash, "arquivo restaurado diferente do original");
    }

    private static async Task EmptyFile(string root)
    {
        string source = Path.Combine(root, "empty.bin");
        string archive = Path.Combine(root, "empty.brudblk");
        string restored = Path.Combine(root, "empty-restored.bin");
        // Dispose releases the handle at once, so the engine can open the zero-byte file.
        File.Create(source).Dispose();
        var engine = new BlockImageEngine();
        var summary = await engine.BackupAsync(source, archive, TestOptions());
        await engine.VerifyAsync(archive);
        await engine.RestoreAsync(archive, restored);
        AssertEqual(0L, summary.Manifest.OriginalBytes, "manifesto deveria apontar arquivo vazio");
        AssertEqual(0L, new FileInfo(restored).Length, "restauração de arquivo vazio deveria ter 0 bytes");
    }

    private static async Task LargeFile(string root)
    {
        string source = Path.Combine(root, "large-source.bin");
        string archive = Path.Combine(root, "large.brudblk");
        string restored = Path.Combine(root, "large-restored.bin");
        // 18 MiB + 333 = 18,874,701 bytes, which is about 4.5 times the 4 MiB ChunkSize, so the
        // check below requires at least 5 chunks.
        await WritePatternFile(source, (18 * 1024 * 1024) + 333);
        var engine = new BlockImageEngine();
        var summary = await engine.BackupAsync(source, archive, TestOptions());
        await engine.VerifyAsync(archive);
        await engine.RestoreAsync(archive, restored);
        if (summary.Manifest.ChunkCount < 5)
        {
            throw new InvalidOperationException("arquivo grande deveria gerar múltiplos chunks");
        }
        string originalHash = await HashFile(source);
        string restoredHash = await HashFile(restored);
        AssertEqual(originalHash, restoredHash, "arquivo grande restaurado diferente do original");
    }

    private static async Task AlreadyCompressedData(string root)
    {
        string source = Path.Combine(root, "random-source.bin");
        string archive = Path.Combine(root, "random.brudblk");
        string restored = Path.Combine(root, "random-restored.bin");
        // Random bytes cannot be shrunk by the compressor, so the round trip must also hold for
        // payloads that do not get smaller.
        await WriteRandomFile(source, (1024 * 1024 * 7) + 91);
        var engine = new BlockImageEngine();
        await engine.BackupAsync(source, archive, TestOptions());
        await engine.VerifyAsync(archive);
        await engine.RestoreAsync(archive, restored);
        string originalHash = await HashFile(source);
        string restoredHash = await HashFile(restored);
        AssertEqual(originalHash, restoredHash, "dados incompressíveis restaurados diferentes do original");
    }

    private static async Task CorruptedChunk(string root)
    {
        string source = Path.Combine(root, "corrupt-source.bin");
        string archive = Path.Combine(root, "corrupt.brudblk");
        await File.WriteAllBytesAsync(source, BuildPattern(5 * 1024 * 1024));
        var engine = new BlockImageEngine();
        await engine.BackupAsync(source, archive, TestOptions());
        // includeChunks exposes each chunk's PayloadOffset and CompressedSize, which locate the
        // stored bytes inside the archive file.
        var manifest = engine.List(archive, includeChunks: true);
        var chunk = manifest.Chunks.First();
        await using (var stream = new FileStream(archive, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            // The offset of 5 is clamped to the payload's last byte, so a payload of 3 bytes gets
            // byte 2 flipped instead of a byte past its end.
            stream.Position = chunk.PayloadOffset + Math.Min(5, chunk.CompressedSize - 1);
            // ReadByte returns -1 only at end of stream, which would mean the offset lies outside
            // the file.
            int original = stream.ReadByte();
            if (original < 0)
            {
                throw new InvalidOperationException("não foi possível corromper o payload do chunk");
            }
            // ReadByte advanced the position, so stepping back one byte makes the write hit the
            // same byte.
            stream.Position -= 1;
            // XOR with a non-zero constant always changes the byte.
            stream.WriteByte((byte)(original ^ 0x5A));
        }
        // Only an integrity exception whose message contains "Corrupção detectada" counts as a
        // pass; any other exception reaches the runner as a failure, and no exception falls
        // through to the throw.
        try
        {
            await engine.VerifyAsync(archive);
        }
        catch (BlockImageIntegrityException ex) when (ex.Message.Contains("Corrupção detectada", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        throw new InvalidOperationException("verify deveria interromper ao detectar chunk corrompido");
    }

    private static async Task InterruptedBackup(string root)
    {
        string source = Path.Combine(root, "interrupt-source.bin");
        string archive = Path.Combine(root, "interrupt.brudblk");
        await WritePatternFile(source, 10 * 1024 * 1024);
        using var cts = new CancellationTokenSource();
        // The handler cancels as soon as the first backup chunk (ChunkNumber 0) is reported, so
        // cancellation hits while streaming is under way.
        var progress = new ImmediateProgress<BlockImageProgress>(progress =>
        {
            if (progress.Stage == "backup" && progress.ChunkNumber == 0)
            {
                cts.Cancel();
            }
        });
        var engine = new BlockImageEngine();
        try
        {
            await engine.BackupAsync(source, archive, TestOptions(), progress, cts.Token);
        }
        catch (OperationCanceledException)
        {
            // After cancellation, neither the final archive nor any "interrupt.brudblk.tmp-*" file
            // may remain in the root.
            if (File.Exists(archive))
            {
                throw new InvalidOperationException("backup interrompido não deveria deixar imagem final válida");
            }
            if (Directory.GetFiles(root, "interrupt.brudblk.tmp-*").Length != 0)
            {
                throw new InvalidOperationException("backup interrompido deixou arquivo temporário órfão");
            }
            return;
        }
        throw new InvalidOperationException("backup deveria ter sido cancelado durante o streaming");
    }

    /// <summary>
    /// Calls the handler directly on the reporting thread, unlike Progress&lt;T&gt;, which posts to
    /// a captured context; this lets Cancel take effect before the engine continues.
    /// </summary>
    private sealed class ImmediateProgress<T>(Action<T> handler) : IProgress<T>
    {
        public void Report(T value) => handler(value);
    }

    /// <summary>
    /// 4 MiB chunks; Overwrite lets a scenario write over an existing archive path.
    /// </summary>
    private static BlockImageOptions TestOptions() => new()
    {
        ChunkSize = 4 * 1024 * 1024,
        CompressionLevel = 3,
        Overwrite = true
    };

    private static byte[] BuildPattern(int length)
    {
        byte[] buffer = new byte[length];
        for (int index = 0; index < buffer.Length; index++)
        {
            // Values stay in 0..250. For example, index 8 gives (248 + 1) % 251 = 249 and index 9
            // gives (279 + 1) % 251 = 29.
            buffer[index] = (byte)((index * 31 + index / 7) % 251);
        }
        return buffer;
    }

    private static async Task WritePatternFile(string path, int length)
    {
        await using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        // The 1 MiB pattern block is rewritten over and over, so for lengths above 1 MiB the file
        // repeats every MiB and differs from BuildPattern(length). 18 MiB + 333 is written as 18
        // full blocks plus 333 bytes.
        byte[] buffer = BuildPattern(Math.Min(1024 * 1024, length));
        int remaining = length;
        while (remaining > 0)
        {
            int write = Math.Min(buffer.Length, remaining);
            await stream.WriteAsync(buffer.AsMemory(0, write));
            remaining -= write;
        }
    }

    private static async Task WriteRandomFile(string path, int length)
    {
        await using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        byte[] buffer = new byte[Math.Min(1024 * 1024, length)];
        int remaining = length;
        while (remaining > 0)
        {
            // The buffer is refilled on every pass, so no two blocks repeat.
            RandomNumberGenerator.Fill(buffer);
            int write = Math.Min(buffer.Length, remaining);
            await stream.WriteAsync(buffer.AsMemory(0, write));
            remaining -= write;
        }
    }

    private static async Task<string> HashFile(string path)
    {
        await using var stream = File.OpenRead(path);
        byte[] hash = await SHA256.HashDataAsync(stream);
        // Lowercase hex lets digests be compared as plain strings with AssertEqual.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static void AssertEqual<T>(T expected, T actual, string message) where T : IEquatable<T>
    {
        if (!expected.Equals(actual))
        {
            // The InvalidOperationException carries both values and is reported by the runner as
            // the scenario's failure.
            throw new InvalidOperationException($"{message}. Esperado: {expected}; obtido: {actual}.");
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            // Recursive delete removes the archives and restored files that the scenarios left
            // behind.
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
        catch
        {
            // Pasta temporária: falha de limpeza não invalida o self-test.
        }
    }
}
