namespace GallaRia.Services;

/// <summary>Resultado de uma restauração BRDX em um ou mais destinos: quantos foram pedidos e quais concluíram.</summary>
public sealed record DiskRestoreSummary(int RequestedTargets, IReadOnlyList<string> CompletedTargetNames)
{
    public int CompletedTargets => CompletedTargetNames.Count;
}
