/*
 * Represents one folder or file in the file picker. The display name, kind label and detail line
 * are computed once, in the constructor, from the path and the file system. For renaming,
 * EditableName works as a scratch buffer. BeginRename resets it to Name and sets IsRenaming.
 * EndRename clears IsRenaming and overwrites the edit with Name, so any typed name must be read
 * before EndRename is called. Name itself never changes.
 */
using System.ComponentModel;
using GallaRia.Services;
using System.Runtime.CompilerServices;

namespace GallaRia.ViewModels;

/// <summary>Pasta ou imagem listada no seletor de arquivos do WinPE, com renomeação no próprio item.</summary>
public sealed class FilePickerItemViewModel : INotifyPropertyChanged
{
    private bool _isRenaming;
    private string _editableName;

    public FilePickerItemViewModel(string fullPath, bool isDirectory)
    {
        FullPath = fullPath;
        IsDirectory = isDirectory;
        // Trailing separators are trimmed so that a path such as C:\Images\ yields Images instead
        // of an empty name.
        Name = Path.GetFileName(fullPath.TrimEnd('\\', '/'));
        _editableName = Name;
        KindLabel = isDirectory
            ? "Pasta"
            : Path.GetExtension(fullPath).ToLowerInvariant() is ".brdx" or ".brudimg" or ".lorvimex" ? "Imagem Lorvimex" : "Arquivo";
        // Read once, so later changes on disk do not show until a new item is built.
        Detail = BuildDetail(fullPath, isDirectory);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string FullPath { get; }
    public string Name { get; }
    public bool IsDirectory { get; }
    public string KindLabel { get; }
    public string Detail { get; }

    public bool IsRenaming
    {
        get => _isRenaming;
        private set => SetField(ref _isRenaming, value);
    }

    public string EditableName
    {
        get => _editableName;
        set => SetField(ref _editableName, value);
    }

    public void BeginRename()
    {
        EditableName = Name;
        IsRenaming = true;
    }

    public void EndRename()
    {
        IsRenaming = false;
        EditableName = Name;
    }

    private static string BuildDetail(string fullPath, bool isDirectory)
    {
        try
        {
            if (isDirectory)
            {
                return $"Modificada em {Directory.GetLastWriteTime(fullPath):dd/MM/yyyy HH:mm}";
            }

            var file = new FileInfo(fullPath);
            return $"{DiskInventoryService.FormatBytes(file.Length)} · {file.LastWriteTime:dd/MM/yyyy HH:mm}";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Equal values raise no event.
    /// </summary>
    private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
