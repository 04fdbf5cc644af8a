/*
 * Builds and persists the PXE image catalog. WriteSource records which image directories a server
 * instance may publish, and ReadSource reloads that record only for the matching server id. Build
 * scans those directories and lists each readable, non-empty image file. Share names and image ids
 * are derived by hashing upper-cased full paths, so paths that differ only in case map to the same
 * value. JSON documents are written through a temporary file that then replaces the target.
 */
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GallaRia.Models;

namespace GallaRia.Services;

internal static partial class PxeCatalogFiles
{
    /// <summary>
    /// The share and account names live here so the share service reuses exactly the same strings.
    /// </summary>
    internal const string CatalogName="catalog.json",CatalogShare="LorvimexImages$",ReaderAccount="LorvimexPxeReader",ImageSharePrefix="LorvimexImages_";
    internal static string SourcePath(string machineRoot)=>Path.Combine(machineRoot,"PXE","catalog-source.json");
    internal static string CatalogRoot(string machineRoot)=>Path.Combine(machineRoot,"PXE","Catalog");
    /// <summary>
    /// The extension is lower-cased first, so a file named "A.BRDX" also counts as an image.
    /// </summary>
    internal static bool IsImage(string path)=>Path.GetExtension(path).ToLowerInvariant() is ".brdx" or ".brudimg" or ".lorvimex";
    internal static void WriteSource(string machineRoot,IEnumerable<string> directories,string serverId,string? backupDirectory=null)
    {
        var backup=IsLocalImageDirectory(backupDirectory)?Path.TrimEndingDirectorySeparator(Path.GetFullPath(backupDirectory!)):null;
        // Paths are made absolute and trailing separators are removed before Distinct. Without
        // that, "D:\Img" and "d:\img\" would both be kept.
        var source=new PxeCatalogSource(serverId,directories.Where(IsLocalImageDirectory).Select(path=>Path.TrimEndingDirectorySeparator(Path.GetFullPath(path))).Distinct(StringComparer.OrdinalIgnoreCase).Order().ToArray(),backup);
        WriteAtomic(SourcePath(machineRoot),source);
    }
    internal static PxeCatalogSource ReadSource(string machineRoot,string serverId)
    {
        var source=JsonSerializer.Deserialize<PxeCatalogSource>(File.ReadAllText(SourcePath(machineRoot)));
        // A missing document and a document from another server id raise the same error. Callers
        // never receive a null source.
        if(source is null||source.ServerId!=serverId)throw new IOException("O catálogo PXE pertence a outra instalação do Windows.");
        return source;
    }
    internal static PxeImageCatalog Build(PxeCatalogSource source,string? writableDirectory)
    {
        // The backup share is offered only when the caller's writable directory equals the stored
        // backup directory. The comparison ignores case but does not normalize the paths.
        var backup=IsLocalImageDirectory(writableDirectory)&&string.Equals(writableDirectory,source.BackupDirectory,StringComparison.OrdinalIgnoreCase)?ImageShareName(writableDirectory!):null;
        var roots=backup is null?source.Directories:source.Directories.Append(writableDirectory!);
        var items=new List<PxeCatalogImage>();
        foreach(var directory in roots.Where(IsLocalImageDirectory).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var share=ImageShareName(directory);
                foreach(var path in Directory.EnumerateFiles(directory,"*",SearchOption.TopDirectoryOnly).Where(IsImage))
                {
                    try
                    {
                        // Reparse points such as symbolic links are skipped, so only files stored
                        // directly in the directory are listed.
                        var info=new FileInfo(path);if((info.Attributes&FileAttributes.ReparsePoint)!=0)continue;
                        // Opening the file confirms it can be read. A locked or denied file throws
                        // and is skipped by the inner catch.
                        using var file=File.OpenRead(path);
                        if(file.Length==0)continue;
                        // The id is the SHA-256 hex of the upper-cased full path, so a file
                        // reached through two roots appears once after DistinctBy.
                        items.Add(new(Hash(Path.GetFullPath(path).ToUpperInvariant()),Path.GetFileNameWithoutExtension(path),share,info.Name,info.Length,new DateTimeOffset(info.LastWriteTimeUtc)));
                    }catch(Exception ex)when(ex is IOException or UnauthorizedAccessException){}
                }
            }catch(Exception ex)when(ex is IOException or UnauthorizedAccessException){}
        }
        return new(source.ServerId,DateTimeOffset.UtcNow,items.DistinctBy(image=>image.Id).OrderBy(image=>image.Id).ToArray(),backup);
    }
    /// <summary>
    /// This keeps the first 16 of the 64 hex characters. The result has the form prefix + 16 hex +
    /// "$".
    /// </summary>
    internal static string ImageShareName(string directory)=>ImageSharePrefix+Hash(Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)).ToUpperInvariant())[..16]+"$";
    internal static string Hash(string value)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    internal static void WriteAtomic<T>(string path,T document)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        // If the write or the move fails, the finally block deletes the leftover temp file. A
        // successful move leaves no temp file behind.
        try{File.WriteAllText(temp,JsonSerializer.Serialize(document));File.Move(temp,path,true);}
        finally{if(File.Exists(temp))File.Delete(temp);}
    }
}
