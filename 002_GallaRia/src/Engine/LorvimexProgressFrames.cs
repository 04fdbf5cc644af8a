namespace GallaRia.Engine;

/// <summary>Conta os quadros (mensagem, wParam, lParam) que a interface processou durante uma operação do motor.</summary>
internal static class LorvimexProgressFrames
{
    private static int count;

    public static int Count => Volatile.Read(ref count);

    public static int Add(int message, nint wParam, nint lParam) => Interlocked.Increment(ref count);
}
