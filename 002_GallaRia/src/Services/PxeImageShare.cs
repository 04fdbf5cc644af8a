/*
 * Prepares and tears down the network share that PXE clients read images from. PrepareAsync runs
 * in a fixed order. It forces authenticated SMB access and refreshes the image history. It then
 * creates or resets a local reader account with a new random password and publishes the catalog.
 * Finally it returns the local path, the UNC path and the credentials a client needs. If
 * publishing fails, RemoveAsync removes the share and deletes the account before the error is
 * passed on. ResolveWritableBackupDirectory checks that the configured backup folder is local and
 * kept apart from application and system folders.
 */
using GallaRia.Models;
using System.IO;
using System.Runtime.Versioning;
using GallaRia.Services;

namespace GallaRia.Services;

/// <summary>
/// ServerId defaults to empty. PrepareAsync sets it to the current machine identity.
/// </summary>
public sealed record PxeImageShare(string LocalPath,string UncPath,string UserName,string Password,string ServerId="");

sealed class PxeImageShareService
{
    internal const string ShareName=PxeCatalogFiles.CatalogShare;
    internal const string AccountName=PxeCatalogFiles.ReaderAccount;
    AppPaths paths;
    public PxeImageShareService(AppPaths paths)=>this.paths=paths;

    internal async Task<PxeImageShare>PrepareAsync(string serverAddress,string? writableDirectory,CancellationToken cancellationToken)
    {
        EnsureAuthenticatedLocalSharing();
        var history=new HistoryStore(paths);history.ImportImagesFromBackupDirectory();
        history.ImportImagesFromDirectory(new ApplicationSettingsStore(paths).Load().BackupDestinationPath);history.Save(history.Load());
        // 24 random bytes give a 48-character hex password, and a new one is made on every call.
        var password=Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
        await WindowsPxeShareManager.RunAsync(Path.Combine(Environment.SystemDirectory,"net.exe"),["user",AccountName,password,"/add","/expires:never","/passwordchg:no","/y"],cancellationToken,true);
        // This repeats the call without /add, so an account left over from an earlier run also
        // gets the new password.
        await WindowsPxeShareManager.RunAsync(Path.Combine(Environment.SystemDirectory,"net.exe"),["user",AccountName,password,"/expires:never","/passwordchg:no","/y"],cancellationToken,false);
        // net user /expires only sets when the account expires. Password expiry is a separate
        // flag, set here.
        await WindowsPxeShareManager.RunPowerShellAsync("Set-LocalUser -Name 'LorvimexPxeReader' -PasswordNeverExpires $true",cancellationToken,false);
        var serverId=PxeMachineIdentity.Current;
        var publisher=new PxeCatalogPublisher(paths.MachineDataRoot,serverId,new WindowsPxeShareManager(AccountName),writableDirectory);
        // Cleanup uses CancellationToken.None, so it still runs when the caller's token caused the
        // failure.
        try{await publisher.RefreshAsync(cancellationToken);}catch{await RemoveAsync(CancellationToken.None);throw;}
        // The user name is qualified with the machine name because the account is local to this
        // server.
        return new(PxeCatalogFiles.CatalogRoot(paths.MachineDataRoot),@"\\"+serverAddress+@"\LorvimexImages$",Environment.MachineName+@"\LorvimexPxeReader",password,serverId);
    }
    internal string ResolveWritableBackupDirectory()
    {
        var selected=new ApplicationSettingsStore(paths).Load().BackupDestinationPath;
        // Only the default backup folder is created automatically. Any other folder must already
        // exist to pass the next check.
        if(string.Equals(selected,paths.DefaultBackupDirectory,StringComparison.OrdinalIgnoreCase))Directory.CreateDirectory(selected);
        if(!PxeCatalogFiles.IsLocalImageDirectory(selected))throw new IOException("Selecione uma pasta de backup local e existente no servidor PXE. Pastas de outro servidor exigem conexão SMB com as credenciais desse servidor no WinPE.");
        var full=Path.TrimEndingDirectorySeparator(Path.GetFullPath(selected));
        // The application's own backup directory is accepted before the blocked-folder checks.
        if(full.Equals(Path.GetFullPath(paths.BackupDirectory),StringComparison.OrdinalIgnoreCase))return full;
        foreach(var blocked in new[]{paths.Root,paths.AppDataRoot,paths.MachineDataRoot,AppContext.BaseDirectory,Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)}.Where(path=>!string.IsNullOrWhiteSpace(path)))
        {
            var root=Path.TrimEndingDirectorySeparator(Path.GetFullPath(blocked));
            // The folder is rejected if it equals, lies inside, or contains a protected folder.
            // For example, "C:\Program Files\Images" lies inside Program Files and is refused.
            if(full.Equals(root,StringComparison.OrdinalIgnoreCase)||full.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||root.StartsWith(full+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("Escolha uma pasta dedicada às imagens para permitir gravação pelo PXE.");
        }
        return full;
    }

    // Manter autenticação segura no compartilhamento local
    // SYSTEM\CurrentControlSet\Control\Lsa\forceguest = 0
    internal static void EnsureAuthenticatedLocalSharing()
    {
        // The 64-bit registry view makes even a 32-bit process write the native Lsa key.
        using var hive=Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,Microsoft.Win32.RegistryView.Registry64);
        using var key=hive.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Lsa",true)?? throw new IOException("A configuração de autenticação SMB do Windows não foi encontrada.");
        key.SetValue("forceguest",0,Microsoft.Win32.RegistryValueKind.DWord);
    }
    internal async Task RemoveAsync(CancellationToken cancellationToken)
    {
        // The catalog is removed before the account, using the same machine identity as
        // PrepareAsync.
        await new PxeCatalogPublisher(paths.MachineDataRoot,PxeMachineIdentity.Current,new WindowsPxeShareManager(AccountName)).RemoveAsync(cancellationToken);
        await WindowsPxeShareManager.RunAsync(Path.Combine(Environment.SystemDirectory,"net.exe"),["user",AccountName,"/delete"],cancellationToken,true);
    }
}
