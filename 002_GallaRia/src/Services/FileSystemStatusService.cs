/*
 * Classifies a saved path as missing, unavailable or reachable. It expands environment variables,
 * checks that the drive root exists, and then actually opens the directory listing or the file for
 * reading. Every failure maps to a status instead of propagating.
 */
using System.Security;
using GallaRia.Models;

namespace GallaRia.Services;

public sealed class FileSystemStatusService
{
    public PathStatus Check(string? savedPath)
    {
        // A null path becomes empty, and something like "%USERPROFILE%\Fotos" is expanded before
        // any check.
        var path = Environment.ExpandEnvironmentVariables(savedPath ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(path))
        {
            return PathStatus.Missing();
        }

        try
        {
            var fullPath = Path.GetFullPath(path);
            var root = Path.GetPathRoot(fullPath);
            if (!string.IsNullOrWhiteSpace(root) && !Directory.Exists(root))
            {
                // Não cria drive ausente; serve para detectar
                // que um caminho salvo em USB ou rede agora está indisponível.
                return PathStatus.Unavailable();
            }

            if (Directory.Exists(fullPath))
            {
                // Starting the enumeration opens the directory, so missing read permission
                // surfaces as an exception here.
                using var enumerator = Directory.EnumerateFileSystemEntries(fullPath).GetEnumerator();
                return PathStatus.Synced();
            }

            if (File.Exists(fullPath))
            {
                // These share flags let the check open files that other programs hold open for
                // writing or deletion.
                using var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                _ = stream.CanRead;
                return PathStatus.Synced();
            }

            return PathStatus.Missing();
        }
        catch (FileNotFoundException)
        {
            // The not-found exceptions derive from IOException, so they are caught before it and
            // mean missing, while other IO errors mean unavailable.
            return PathStatus.Missing();
        }
        catch (DirectoryNotFoundException)
        {
            return PathStatus.Missing();
        }
        catch (UnauthorizedAccessException)
        {
            return PathStatus.Unavailable();
        }
        catch (SecurityException)
        {
            return PathStatus.Unavailable();
        }
        catch (IOException)
        {
            return PathStatus.Unavailable();
        }
        catch (Exception)
        {
            return PathStatus.Unavailable();
        }
    }
}
