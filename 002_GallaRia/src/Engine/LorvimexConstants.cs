namespace GallaRia.Engine;

/// <summary>Tamanhos fixos usados pelo motor ao localizar estruturas GPT no destino.</summary>
internal static class LorvimexConstants
{
    public const int LogicalSector = 512;
    public const int OneMiB = 1024 * 1024;
    public const long OneTiB = 1024L * 1024 * 1024 * 1024;
}
