/*
 * Computes CRC-32C for BRDX chunks. It processes 8 bytes at a time with the SSE4.2 or ARM64 CRC
 * instructions when available, then finishes any leftover bytes, or all bytes on other CPUs,
 * through a 256-entry lookup table.
 */
using System.Buffers.Binary;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.X86;

namespace GallaRia.Engine;

/// <summary>
/// CRC-32C (Castagnoli, polinômio refletido 0x82F63B78) dos chunks BRDX.
/// O valor anterior encadeia: Compute(b, Compute(a)) == Compute(a + b).
/// </summary>
internal static class Crc32C
{
    private const uint Polynomial = 0x82F63B78u;
    private static readonly uint[] Table = BuildTable();

    public static uint Compute(ReadOnlySpan<byte> data, uint crc = 0u)
    {
        // The state is inverted on entry and again on return, so passing an earlier result as crc
        // resumes the running state exactly where the previous call stopped.
        uint state = ~crc;
        if (Sse42.X64.IsSupported)
        {
            ulong wide = state;
            while (data.Length >= 8)
            {
                wide = Sse42.X64.Crc32(wide, BinaryPrimitives.ReadUInt64LittleEndian(data));
                data = data[8..];
            }
            state = (uint)wide;
        }
        else if (Crc32.Arm64.IsSupported)
        {
            while (data.Length >= 8)
            {
                state = Crc32.Arm64.ComputeCrc32C(state, BinaryPrimitives.ReadUInt64LittleEndian(data));
                data = data[8..];
            }
        }

        // Handles the 0 to 7 bytes left after a hardware loop, or the whole span when neither
        // instruction set is present.
        foreach (byte value in data)
            state = Table[(state ^ value) & 0xFF] ^ (state >> 8);
        return ~state;
    }

    private static uint[] BuildTable()
    {
        var table = new uint[256];
        for (uint index = 0; index < table.Length; index++)
        {
            uint value = index;
            for (int bit = 0; bit < 8; bit++)
                value = (value & 1) != 0 ? (value >> 1) ^ Polynomial : value >> 1;
            table[index] = value;
        }
        return table;
    }
}
