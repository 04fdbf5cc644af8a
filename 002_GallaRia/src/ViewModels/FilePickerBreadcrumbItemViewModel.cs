namespace GallaRia.ViewModels;

/// <summary>Um trecho clicável do caminho atual do seletor de arquivos.</summary>
public sealed record FilePickerBreadcrumbItemViewModel(string Name, string Path);
