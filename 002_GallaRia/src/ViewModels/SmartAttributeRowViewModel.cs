namespace GallaRia.ViewModels;

/// <summary>Linha da tabela de atributos SMART no estilo CrystalDisk.</summary>
public sealed record SmartAttributeRowViewModel(
    string Id,
    string Name,
    string Current,
    string Worst,
    string Threshold,
    string RawValue,
    string Status,
    string StatusBrush);

/// <summary>Linha rótulo/valor do painel de informações do disco na ferramenta SMART.</summary>
public sealed record SmartInfoRowViewModel(string Label, string Value);
