/*
 * Holds GPT helpers and small shared pieces of the engine. The GPT helpers locate a GPT header
 * near a requested disk end to work out how much of the disk the GPT covers, and recompute a GPT
 * header checksum. The shared pieces are the chunk records passed through the backup and restore
 * channels, a no-op IO lease, zero filling, rate and size formatting, and a file delete that never
 * throws.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Channels;

namespace GallaRia.Engine;

public sealed partial class LorvimexEngine
{
    private async Task<long> ResolveAccessibleGptLengthAsync(LorvimexOperation operation, LorvimexRandomAccessDevice destination, long requestedLength)
    {
        // Lengths below 34 MiB or above 1024 TiB give 0, meaning no GPT length could be found.
        if (requestedLength < 34 * LorvimexConstants.OneMiB || requestedLength > 1024L * LorvimexConstants.OneTiB)
        {
            return 0;
        }

        using var rented = new AlignedMemoryOwner(68 * LorvimexConstants.OneMiB, destination.Alignment);
        // Reads 68 MiB starting 34 MiB before the requested end, so the search window covers 34
        // MiB on each side of it.
        var headerOffset = requestedLength - 34 * (long)LorvimexConstants.OneMiB;
        var read = await destination.ReadExactAsync(headerOffset, rented.GetSpan(), operation.Token).ConfigureAwait(false);
        var chunk = rented.GetSpan();
        if (read < 92)
        {
            return 0;
        }

        for (var i = 0; i <= read - 92; i++)
        {
            if (!(chunk[i] == (byte)'E'
                && chunk[i + 1] == (byte)'F'
                && chunk[i + 2] == (byte)'I'
                && chunk[i + 3] == (byte)' '
                && chunk[i + 4] == (byte)'P'
                && chunk[i + 5] == (byte)'A'
                && chunk[i + 6] == (byte)'R'
                && chunk[i + 7] == (byte)'T'))
            {
                continue;
            }

            // Offset 12 holds the header size. Sizes outside 92 to 4096, or headers that would run
            // past the bytes read, are treated as a false match and the scan continues.
            var headerSize = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(chunk.Slice(i + 12, 4)));
            if (headerSize is < 92 or > 4096 || i + headerSize > read)
            {
                continue;
            }

            // Offset 32 holds the alternate header LBA. A value of 1 means this is the backup
            // header pointing back at the primary, so its own LBA at offset 24 is used instead;
            // either way the result is the last LBA.
            var backupStartLba = BinaryPrimitives.ReadInt64LittleEndian(chunk.Slice(i + 32, 8));
            if (backupStartLba == 1)
            {
                backupStartLba = BinaryPrimitives.ReadInt64LittleEndian(chunk.Slice(i + 24, 8));
            }

            if (backupStartLba <= 1)
            {
                continue;
            }

            // The last LBA plus one, in 512-byte sectors, gives the length. For example, a last
            // LBA of 1953525167 gives 1953525168 × 512 = 1000204886016 bytes. A mismatch with the
            // device is logged but still returned.
            var resolved = checked((backupStartLba + 1) * (long)LorvimexConstants.LogicalSector);
            if (resolved != destination.Length)
            {
                GptRepairTracking.RecordRecoverableBackupGptNeeded(requestedLength, resolved);
            }

            return resolved;
        }

        return 0;
    }

    /// <summary>
    /// The CRC field at offset 16 lies inside the checksummed range, so it is zeroed before
    /// computing and then overwritten with the result.
    /// </summary>
    private static void UpdateGptHeaderCrc(Span<byte> header, int headerSize)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(header[16..], 0);
        BinaryPrimitives.WriteUInt32LittleEndian(header[16..], ComputeGptCrc32(header[..headerSize]));
    }

    private static uint ComputeGptCrc32(ReadOnlySpan<byte> bytes)
    {
        var crc = 0xffffffffu;
        foreach (var b in bytes)
        {
            crc ^= b;
            for (var i = 0; i < 8; i++)
            {
                // Uses a different polynomial from Crc32C, so these two checksum helpers are not
                // interchangeable. The mask 0 - (crc & 1) is all ones when the low bit is set and
                // zero otherwise, so the XOR is applied without a branch.
                crc = (crc >> 1) ^ (0xEDB88320u & (0 - (crc & 1)));
            }
        }

        return ~crc;
    }

    private sealed record ReadChunk(long Sequence, long Offset, int Length, AlignedMemoryOwner Owner, bool BadSector);
    private sealed record RestoredChunk(long Sequence, long Offset, int Length, AlignedMemoryOwner Owner, bool BadSector, bool IsSkippedFreeZeroRun);
    private sealed record PackedChunk(long Sequence, long Offset, int OriginalLength, uint Crc32C, BrdxChunkFlags Flags, byte[] Payload);

    /// <summary>
    /// Lets callers always write await using around a lease, even when scheduling is off.
    /// </summary>
    private sealed class DisabledLease : IAsyncDisposable
    {
        public static DisabledLease Instance { get; } = new();
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>
    /// Reports a clean read of the requested length; the caller's length must not exceed the
    /// owner's span.
    /// </summary>
    private static (int Length, bool BadSector) FillWithZeros(AlignedMemoryOwner owner, int length)
    {
        var span = owner.GetSpan();
        span[..length].Clear();
        return (length, false);
    }

    /// <summary>
    /// Uses 1024-based megabytes and a 1 ms floor on elapsed time, so a zero-length interval cannot
    /// divide by zero.
    /// </summary>
    private static double ToMbps(long bytes, TimeSpan elapsed) =>
        bytes / 1024d / 1024d / Math.Max(0.001, elapsed.TotalSeconds);

    private static string FormatBytes(long bytes) =>
        bytes >= 1024L * 1024 * 1024
            ? $"{bytes / 1024d / 1024d / 1024d:0.0} GB"
            : $"{bytes / 1024d / 1024d:0.0} MB";

    /// <summary>
    /// Swallows every exception, including access-denied, so cleanup in a catch block can never
    /// replace the original error.
    /// </summary>
    private static void TryDelete(string path)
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
}
