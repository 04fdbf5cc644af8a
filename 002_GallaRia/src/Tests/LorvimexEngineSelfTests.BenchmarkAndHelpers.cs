/*
 * Shared pieces of the engine self-tests: byte builders for synthetic NTFS file records, a raw
 * backup benchmark, and a check that a backup started from a WPF dispatcher thread leaves that
 * thread free. It also holds factories for engines and option sets, a deterministic data pattern,
 * and small file and assertion helpers. The assertion helpers report failure by throwing
 * InvalidOperationException with the given message, so a test stops at its first failed check. The
 * record builders all end in BuildMftRecord, which wraps their attribute bytes in one 1024-byte
 * record.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using GallaRia.Engine;
using GallaRia.Models;
using GallaRia.Services;

namespace GallaRia.Tests;

public static partial class LorvimexEngineSelfTests
{
    /// <summary>
    /// Builds one record whose single 72-byte attribute places a bitmap of bitmapLength bytes in
    /// whole 4096-byte clusters starting at cluster bitmapLcn. The cluster count rounds up: 5000
    /// bytes need 2 clusters, so the field at 40 holds 8192 while the fields at 48 and 56 hold
    /// 5000.
    /// </summary>
    private static byte[] BuildNtfsBitmapRecord(int bitmapLcn, int bitmapLength)
    {
        int dataClusters = checked((bitmapLength + 4095) / 4096);
        byte[] attribute = new byte[72];
        BinaryPrimitives.WriteUInt32LittleEndian(attribute, 0x80);
        BinaryPrimitives.WriteUInt32LittleEndian(attribute.AsSpan(4), (uint)attribute.Length);
        attribute[8] = 1;
        BinaryPrimitives.WriteInt64LittleEndian(attribute.AsSpan(16), 0);
        BinaryPrimitives.WriteInt64LittleEndian(attribute.AsSpan(24), 0);
        BinaryPrimitives.WriteUInt16LittleEndian(attribute.AsSpan(32), 64);
        BinaryPrimitives.WriteInt64LittleEndian(attribute.AsSpan(40), checked((long)dataClusters * 4096));
        BinaryPrimitives.WriteInt64LittleEndian(attribute.AsSpan(48), bitmapLength);
        BinaryPrimitives.WriteInt64LittleEndian(attribute.AsSpan(56), bitmapLength);

        attribute[64] = 0x11; // length 1, cluster offset 1.
        // The run holds one byte each for count and start cluster. The checked casts therefore
        // throw OverflowException for more than 255 clusters or a bitmapLcn above 255, and the
        // trailing zero ends the run list.
        attribute[65] = checked((byte)dataClusters);
        attribute[66] = checked((byte)bitmapLcn);
        attribute[67] = 0;
        return BuildMftRecord(attribute);
    }

    /// <summary>
    /// Builds a record with a name attribute followed by a 72-byte attribute whose three size
    /// fields all equal dataClusters times 4096, with its data at dataLcn. The name attribute is 24
    /// header bytes, 66 fixed bytes and the UTF-16 name, rounded up to a multiple of 8: "a.tmp"
    /// gives 10 name bytes, 100 in total, then 104.
    /// </summary>
    private static byte[] BuildNtfsRootTransientFileRecord(string fileName, int dataLcn, int dataClusters)
    {
        byte[] fileNameBytes = Encoding.Unicode.GetBytes(fileName);
        int fileNameAttributeLength = 24 + 66 + fileNameBytes.Length;
        byte[] fileNameAttribute = new byte[(fileNameAttributeLength + 7) & ~7];
        BinaryPrimitives.WriteUInt32LittleEndian(fileNameAttribute, 0x30);
        BinaryPrimitives.WriteUInt32LittleEndian(fileNameAttribute.AsSpan(4), (uint)fileNameAttribute.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(fileNameAttribute.AsSpan(16), (uint)(66 + fileNameBytes.Length));
        BinaryPrimitives.WriteUInt16LittleEndian(fileNameAttribute.AsSpan(20), 24);
        BinaryPrimitives.WriteUInt64LittleEndian(fileNameAttribute.AsSpan(24), 5UL);
        // This byte counts characters, not bytes, and the checked cast throws for names longer
        // than 255 characters.
        fileNameAttribute[24 + 64] = checked((byte)fileName.Length);
        fileNameAttribute[24 + 65] = 1;
        fileNameBytes.CopyTo(fileNameAttribute.AsSpan(24 + 66));

        byte[] dataAttribute = new byte[72];
        BinaryPrimitives.WriteUInt32LittleEndian(dataAttribute, 0x80);
        BinaryPrimitives.WriteUInt32LittleEndian(dataAttribute.AsSpan(4), (uint)dataAttribute.Length);
        dataAttribute[8] = 1;
        BinaryPrimitives.WriteUInt16LittleEndian(dataAttribute.AsSpan(32), 64);
        BinaryPrimitives.WriteInt64LittleEndian(dataAttribute.AsSpan(40), checked((long)dataClusters * 4096));
        BinaryPrimitives.WriteInt64LittleEndian(dataAttribute.AsSpan(48), checked((long)dataClusters * 4096));
        BinaryPrimitives.WriteInt64LittleEndian(dataAttribute.AsSpan(56), checked((long)dataClusters * 4096));
        dataAttribute[64] = 0x11;
        // Same one-byte run encoding as in BuildNtfsBitmapRecord, so dataClusters and dataLcn must
        // each fit in a byte.
        dataAttribute[65] = checked((byte)dataClusters);
        dataAttribute[66] = checked((byte)dataLcn);
        dataAttribute[67] = 0;

        byte[] attributes = new byte[fileNameAttribute.Length + dataAttribute.Length];
        fileNameAttribute.CopyTo(attributes, 0);
        dataAttribute.CopyTo(attributes, fileNameAttribute.Length);
        return BuildMftRecord(attributes);
    }

    /// <summary>
    /// Lays the attributes out from offset 56 in a zeroed 1024-byte record headed by "FILE", then
    /// writes an all-ones end marker after them. It stores the used length (attributes plus the
    /// 4-byte marker) at 24 and 1024 at 28. The attributes must leave room for that marker within
    /// 1024 bytes or the span writes throw; a 72-byte attribute uses 56 + 72 + 4 = 132 bytes.
    /// </summary>
    private static byte[] BuildMftRecord(ReadOnlySpan<byte> attribute)
    {
        byte[] bytes = new byte[1024];
        "FILE"u8.CopyTo(bytes);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(4), 48);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(6), 3);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(20), 56);
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(22), 1);
        attribute.CopyTo(bytes.AsSpan(56));
        int end = 56 + attribute.Length;
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(end), uint.MaxValue);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(24), (uint)(end + 4));
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(28), (uint)bytes.Length);
        bytes[48] = 0xa5; bytes[49] = 0x5a;
        // The last two bytes of each 512-byte half are saved into 50 and 52 first. Only then are
        // both sector ends overwritten with the pair stored at 48, so a reader that checks and
        // restores these slots gets the original bytes back. Swapping the steps would save the
        // overwritten values instead.
        bytes.AsSpan(510, 2).CopyTo(bytes.AsSpan(50, 2));
        bytes.AsSpan(1022, 2).CopyTo(bytes.AsSpan(52, 2));
        bytes[510] = 0xa5; bytes[1022] = 0xa5;
        bytes[511] = 0x5a; bytes[1023] = 0x5a;
        return bytes;
    }

    private static void SetBitmapBit(Span<byte> bitmap, int cluster)
    {
        // Bits fill from the lowest bit of each byte: cluster 10 sets bit 2 of byte 1, mask 0x04.
        bitmap[cluster >> 3] |= (byte)(1 << (cluster & 7));
    }

    /// <summary>
    /// Writes a 96 MiB source as twelve copies of one 8 MiB pattern, backs it up raw with 8 MiB
    /// chunks and no final verification, and appends the measured MB/s to output.
    /// </summary>
    private static async Task RawBenchmark(string root, TextWriter output)
    {
        string source = NewPath(root, "benchmark-source.img");
        string image = NewPath(root, "benchmark.brdx");
        var data = BuildPattern(8 * 1024 * 1024);
        await using (var stream = new FileStream(
            source,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            data.Length,
            FileOptions.SequentialScan))
        {
            for (int i = 0; i < 12; i++)
                await stream.WriteAsync(data);
        }

        var options = BackupOptions(false) with
        {
            VerifyAfterCompletion = false,
            ChunkSizeBytes = 8 * 1024 * 1024
        };
        var engine = NewEngine(root);
        var result = await engine.StartBackup(
            LorvimexDeviceDescriptor.File(source), image, options).Completion;
        Assert(result.AverageMegabytesPerSecond > 0,
            "benchmark não mediu throughput");
        await output.WriteAsync(
            $"{result.AverageMegabytesPerSecond:0.0} MB/s; ");
    }

    private static async Task BackgroundBackupCompletesOffUiThread(
        string root)
    {
        string source = NewPath(root, "backup-ui-source.img");
        string image = NewPath(root, "backup-ui.brdx");
        await WritePatternAsync(source, 64 * 1024 * 1024);

        // The dispatcher thread hands back the heartbeat count, the progress event count and
        // whether any progress event ran on it. The thread is STA and background, so it cannot
        // keep the process alive if it hangs.
        var completion = new TaskCompletionSource<(int, int, bool)>();
        var uiThread = new Thread(() =>
        {
            var dispatcher = Dispatcher.CurrentDispatcher;
            int uiThreadId = Environment.CurrentManagedThreadId;
            int heartbeats = 0;
            int progressEvents = 0;
            bool progressOnUiThread = false;
            // Ticks every 5 ms at Background priority, which the dispatcher serves only when idle,
            // so a positive count shows the thread kept pumping while the backup ran.
            var timer = new DispatcherTimer(
                TimeSpan.FromMilliseconds(5),
                DispatcherPriority.Background,
                (_, _) => heartbeats++,
                dispatcher);
            timer.Start();
            dispatcher.BeginInvoke((Func<Task>)(async () =>
            {
                try
                {
                    var options = BackupOptions(false) with
                    {
                        ChunkSizeBytes = 4 * 1024 * 1024,
                        VerifyAfterCompletion = false
                    };
                    var operation = NewEngine(root).StartBackup(
                        LorvimexDeviceDescriptor.File(source),
                        image,
                        options);
                    // The handler may run on any thread, hence Interlocked for the count;
                    // comparing managed thread ids detects a call made on the dispatcher thread.
                    operation.Progress += _ =>
                    {
                        Interlocked.Increment(ref progressEvents);
                        if (Environment.CurrentManagedThreadId == uiThreadId)
                            progressOnUiThread = true;
                    };
                    var result = await operation.Completion;
                    AssertEqual(
                        LorvimexOperationState.Completed,
                        result.State,
                        "backup em segundo plano não concluiu");
                    Assert(!result.Verified,
                        "VerifyAfterCompletion=false ainda executou a conferência final");
                    completion.TrySetResult((heartbeats, progressEvents, progressOnUiThread));
                }
                catch (Exception exception)
                {
                    completion.TrySetException(exception);
                }
                finally
                {
                    // Runs on success and failure alike; the shutdown request makes Dispatcher.Run
                    // return so the thread ends.
                    timer.Stop();
                    dispatcher
                        .BeginInvokeShutdown(DispatcherPriority.Normal);
                }
            }));
            Dispatcher.Run();
        })
        {
            Name = "Lorvimex self-test application dispatcher",
            IsBackground = true
        };
        uiThread.SetApartmentState(ApartmentState.STA);
        uiThread.Start();
        // A two-minute race turns a hung dispatcher into a failure instead of an endless wait; the
        // counts are asserted only after the task has completed.
        if (await Task.WhenAny(completion.Task, Task.Delay(TimeSpan.FromMinutes(2))) != completion.Task)
        {
            throw new InvalidOperationException(
                "UI de teste nunca concluiu; provável deadlock/hang");
        }
        var (heartbeats, progressEvents, progressOnUiThread) = await completion.Task;
        Assert(heartbeats > 0,
            "dispatcher da UI não processou nenhum heartbeat durante o backup");
        Assert(progressEvents > 0,
            "backup em segundo plano não publicou progresso");
        Assert(!progressOnUiThread,
            "progresso do backup foi emitido na thread da UI");
    }

    private static LorvimexEngine NewEngine(string root)
    {
        // Each engine gets a disabled bus scheduler whose cache file stays inside the given root.
        var scheduler = new LorvimexBusScheduler(new LorvimexBusSchedulerOptions
        {
            Mode = LorvimexBusSchedulerMode.Disabled,
            CachePath = NewPath(root, "disabled-scheduler.json")
        });
        return new LorvimexEngine(scheduler);
    }

    /// <summary>
    /// Raw-mode defaults shared by the tests, which override single fields with a with expression;
    /// Zstd is chosen only when useCompression is set.
    /// </summary>
    private static LorvimexBackupOptions BackupOptions(bool useCompression = false, bool verify = true, bool useDirectIo = false) => new()
    {
        Mode = LorvimexCopyMode.Raw,
        Compression = useCompression ? LorvimexCompressionAlgorithm.Zstd : LorvimexCompressionAlgorithm.None,
        CompressionLevel = 3,
        CompressionWorkers = 2,
        ChunkSizeBytes = 4 * 1024 * 1024,
        PipelineDepth = 3,
        VerifyAfterCompletion = verify,
        UseDirectIo = useDirectIo,
        UseUsbBusScheduler = false,
        ContinueOnReadError = false
    };

    /// <summary>
    /// Restore defaults name Zstd and verify at the end; tests change fields with a with
    /// expression.
    /// </summary>
    private static LorvimexRestoreOptions RestoreOptions() => new()
    {
        Compression = LorvimexCompressionAlgorithm.Zstd,
        CompressionWorkers = 2,
        ChunkSizeBytes = 4 * 1024 * 1024,
        PipelineDepth = 3,
        VerifyAfterCompletion = true,
        UseDirectIo = false,
        UseUsbBusScheduler = false,
        ContinueOnReadError = false
    };

    private static async Task WritePatternAsync(string path, int length)
    {
        await File.WriteAllBytesAsync(path, BuildPattern(length));
    }

    private static byte[] BuildPattern(int length)
    {
        var bytes = new byte[length];
        // Deterministic, varied bytes in the range 0 to 250: index 1 gives 17, and index 113 gives
        // (1921 + 1) % 251 = 165. For the lengths used here, up to 64 MiB, i * 17 stays within
        // int.
        for (int i = 0; i < bytes.Length; i++)
            bytes[i] = (byte)((i * 17 + i / 113) % 251);
        return bytes;
    }

    private static async Task<string> HashFile(string path)
    {
        await using var stream = File.OpenRead(path);
        // Returns the SHA-256 digest as uppercase hex, so two hashes compare as plain strings.
        return Convert.ToHexString(await SHA256.HashDataAsync(stream));
    }

    private static async Task AssertRangeEqual(
        string expectedPath, string actualPath,
        long offset, int length, string message)
    {
        // Both files must hold length bytes from offset; otherwise ReadExactlyAsync throws
        // EndOfStreamException.
        var expected = new byte[length];
        var actual = new byte[length];
        await using (var stream = File.OpenRead(expectedPath))
        {
            stream.Position = offset;
            await stream.ReadExactlyAsync(expected);
        }
        await using (var stream = File.OpenRead(actualPath))
        {
            stream.Position = offset;
            await stream.ReadExactlyAsync(actual);
        }
        Assert(expected.AsSpan().SequenceEqual(actual), message);
    }

    private static async Task<byte> ReadByteAsync(string path, long offset)
    {
        var buffer = new byte[1];
        await using var stream = File.OpenRead(path);
        stream.Position = offset;
        await stream.ReadExactlyAsync(buffer);
        return buffer[0];
    }

    private static bool IsContainedInAny(
        long offset,
        long length,
        IReadOnlyList<LorvimexExtent> extents)
    {
        // True only when the whole range lies in a single extent. With extents [0,100) and
        // [100,200), offset 90 length 20 returns false even though the two together cover it.
        // checked makes an overflowing end throw instead of wrapping.
        long end = checked(offset + length);
        foreach (var extent in extents)
        {
            if (offset >= extent.Offset &&
                end <= extent.Offset + extent.Length)
            {
                return true;
            }
        }

        return false;
    }

    private static async Task AssertThrowsAsync<T>(
        Func<Task> action,
        string message) where T : Exception
    {
        try
        {
            // An exception of type T, or of a type derived from it, passes. Other exceptions
            // propagate as they are, and no exception at all becomes an InvalidOperationException
            // naming T.
            await action();
        }
        catch (T)
        {
            return;
        }

        throw new InvalidOperationException($"{message}: expected {typeof(T).Name}");
    }

    private static void AssertThrows<T>(Action action, string message) where T : Exception
    {
        try
        {
            action();
        }
        catch (T)
        {
            return;
        }

        throw new InvalidOperationException($"{message}: expected {typeof(T).Name}");
    }

    private static string NewPath(string root, string name) =>
        Path.Combine(root, name);

    private static void Assert(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }

    private static void AssertEqual<T>(T expected, T actual, string message)
    {
        if (!EqualityComparer<T>.Default.Equals(expected, actual))
            throw new InvalidOperationException(
                $"{message}. Esperado: {expected}; atual: {actual}.");
    }

    private static void TryDeleteDirectory(string path)
    {
        // Every exception is swallowed, so a locked or partly deleted directory never fails a
        // test.
        try { if (Directory.Exists(path)) Directory.Delete(path, true); }
        catch { /* limpeza temporária do self-test */ }
    }

    private sealed record GptUefiNtfsLayout(
        byte[] Bytes,
        int EfiOffset,
        int EfiBootDataOffset,
        int BcdDataOffset,
        int NtfsOffset,
        int BackupGptOffset);
}
