namespace GallaRia.Engine;

/// <summary>Quantidades binárias usadas nos limites de layout.</summary>
internal static class ByteQuantityMath
{
    public const long OneMebibyte = 1024L * 1024;
}
