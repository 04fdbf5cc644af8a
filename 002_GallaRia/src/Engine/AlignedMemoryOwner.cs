/*
 * Exposes unmanaged memory as Memory<byte>, with a start address that is a multiple of a
 * power-of-two alignment. The native block is padded by the alignment so the rounded-up start
 * still has length usable bytes, and it is freed at most once.
 */
namespace GallaRia.Engine;

internal sealed class AlignedMemoryOwner : System.Buffers.MemoryManager<byte>
{
    private readonly nint allocated;
    private readonly nint aligned;
    private readonly int length;
    private bool disposed;

    public AlignedMemoryOwner(int length, int alignment)
    {
        if (length <= 0 || alignment <= 0 || (alignment & alignment - 1) != 0)
            throw new ArgumentOutOfRangeException(nameof(length));
        this.length = length;
        allocated = System.Runtime.InteropServices.Marshal.AllocHGlobal(checked(length + alignment));
        // Rounds up to the next multiple, e.g. allocated 4100 with alignment 4096 gives (4100 +
        // 4095) & ~4095 = 8192; the skip is at most alignment - 1, so the padding covers it.
        long addr = allocated.ToInt64() + alignment - 1L & ~(alignment - 1L);
        aligned = new System.IntPtr(addr);
    }

    public override unsafe Span<byte> GetSpan()
    {
        System.ObjectDisposedException.ThrowIf(disposed, this);
        return new Span<byte>(aligned.ToPointer(), length);
    }

    public override unsafe System.Buffers.MemoryHandle Pin(int elementIndex = 0)
    {
        System.ObjectDisposedException.ThrowIf(disposed, this);
        // elementIndex equal to length is accepted and yields a pointer just past the end.
        if ((uint)elementIndex > (uint)length)
            throw new ArgumentOutOfRangeException(nameof(elementIndex));
        return new System.Buffers.MemoryHandle((byte*)aligned.ToPointer() + elementIndex);
    }

    /// <summary>
    /// Unmanaged memory does not move, so pinning needs no handle and unpinning does nothing.
    /// </summary>
    public override void Unpin()
    {
    }

    public void Release() => Dispose(true);

    protected override void Dispose(bool disposing)
    {
        // The flag stops a second Release or Dispose from freeing the same block twice.
        if (disposed) return;
        disposed = true;
        System.Runtime.InteropServices.Marshal.FreeHGlobal(allocated);
    }
}
