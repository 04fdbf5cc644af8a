/*
 * Builds the root path and display name of a sidebar location, either from a DriveInfo or from a
 * path string.
 */
namespace GallaRia.ViewModels;

/// <summary>Unidade ou compartilhamento listado na lateral do seletor de arquivos.</summary>
public sealed class FilePickerLocationViewModel
{
    public FilePickerLocationViewModel(DriveInfo drive)
    {
        Path = drive.RootDirectory.FullName;
        var label = string.Empty;
        try
        {
            // Reading the label can throw when the drive is not ready or access is denied. In that
            // case the name falls back to the root with its separator trimmed, such as D:.
            label = drive.VolumeLabel;
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        var letter = Path.TrimEnd('\\', '/');
        Name = string.IsNullOrWhiteSpace(label) ? letter : $"{label} ({letter})";
    }

    public FilePickerLocationViewModel(string path)
    {
        Path = path;
        // UNC paths keep their full form, so \\server\share\ becomes \\server\share. Other paths
        // show their last segment. A root like C:\ yields an empty segment and falls back to the
        // whole path.
        Name = path.StartsWith(@"\\", StringComparison.Ordinal) ? path.TrimEnd('\\') : System.IO.Path.GetFileName(path.TrimEnd('\\'));
        if (string.IsNullOrWhiteSpace(Name))
        {
            Name = path;
        }
    }

    public string Path { get; }
    public string Name { get; }
}
