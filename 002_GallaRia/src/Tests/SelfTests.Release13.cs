/*
 * Runs the release self-checks in sequence inside one throwaway temp folder, writing a status line
 * after each group and returning 0 when all pass or 2 after printing the first failure. The
 * catalog checks drive a publisher against an in-memory share manager, then read the published
 * catalog back the way WinPE would. Most other groups feed sample inputs to static helpers (disk
 * binding, script builders, boot template, loader cache, installer transform) and assert on their
 * output. Each failed check throws from Assert, so the first failure ends the run.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml;
using System.Xml.Xsl;
using GallaRia.Services;

namespace GallaRia.Tests;

public static class Release13SelfTests
{
    public static async Task<int> RunAllAsync(TextWriter output)
    {
        // A fresh GUID per run keeps concurrent or leftover runs from sharing files; everything
        // below is created under this root.
        string root = Path.Combine(Path.GetTempPath(), "LorvimexRelease13-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            // This check holds a file open for writing until it returns, and that handle is
            // released when the method finishes, so the recursive delete in finally does not meet
            // a locked file.
            await CatalogIsolationAndUpdates(root);
            await output.WriteLineAsync("[13.2] Catálogo: múltiplas pastas, novas imagens, remoção, identidade do servidor e limpeza... OK");
            HistoryOwnership(root);
            await output.WriteLineAsync("[13.2] Histórico de outra máquina fica isolado; histórico local é preservado... OK");
            PortableDiskIdentity();
            await output.WriteLineAsync("[13.2] Licença da mídia acompanha assinatura do disco; trocar case/serial USB não altera a autorização... OK");
            // The first flag alone decides the mode: when true, both values of the second flag
            // must give the same offline arguments; when false, the second flag only adds or omits
            // the extra performance switch.
            Assert(CompactNtfsCloneStager.GetNtfsScanArguments(true, true).SequenceEqual(["/f", "/x"]) &&
                CompactNtfsCloneStager.GetNtfsScanArguments(true, false).SequenceEqual(["/f", "/x"]),
                "WinPE deve verificar somente o staging offline, sem depender de scan online.");
            Assert(CompactNtfsCloneStager.GetNtfsScanArguments(false, true).SequenceEqual(["/scan", "/perf"]) &&
                CompactNtfsCloneStager.GetNtfsScanArguments(false, false).SequenceEqual(["/scan"]),
                "Windows instalado deve preservar o scan online existente.");
            await output.WriteLineAsync("[13.2] NTFS temporário: WinPE offline e Windows instalado online... OK");
            IsoScriptIsNonDestructive();
            await output.WriteLineAsync("[13.2] ISO: boot BIOS/UEFI, rótulo validado e ausência de comandos para discos... OK");
            await VerifiedPxeLoaderCache(root);
            await output.WriteLineAsync("[13.7] PXE: cache aceita o carregador íntegro e rejeita bytes alterados... OK");
            PxeBootMediaTemplate(root);
            await output.WriteLineAsync("[13.7] PXE: reaproveita boot estático e mantém configuração e imagem de cada sessão separadas... OK");
            PayloadIsolation(root);
            await output.WriteLineAsync("[13.2] Instalador: dados privados excluídos com referências consistentes... OK");
            return 0;
        }
        catch (Exception ex)
        {
            // Any exception, including the InvalidOperationException raised by Assert, is reported
            // here, and the return value becomes 2 instead of 0.
            await output.WriteLineAsync(ex.ToString());
            return 2;
        }
        finally { Directory.Delete(root, true); }
    }

    /// <summary>
    /// Walks one publisher through its lifecycle: initial publish, optional writable backup share,
    /// picking up new and removed images, refusing a catalog owned by another server, and removal.
    /// Each step depends on the shares and catalog left by the one before it, so the steps cannot
    /// be reordered freely.
    /// </summary>
    private static async Task CatalogIsolationAndUpdates(string root)
    {
        string folderA = Path.Combine(root, "ImagesA");
        string folderB = Path.Combine(root, "ImagesB");
        Directory.CreateDirectory(folderA); Directory.CreateDirectory(folderB);
        string defaultBackup = Directory.CreateDirectory(Path.Combine(root, "DefaultBackup")).FullName;
        // Only the two non-empty image files should be listed; the text file, the zero-length
        // image and the image still open for writing are decoys the assertions require to be
        // skipped.
        File.WriteAllBytes(Path.Combine(folderA, "Windows.brdx"), new byte[32]);
        File.WriteAllBytes(Path.Combine(folderB, "Linux.brudimg"), new byte[48]);
        File.WriteAllText(Path.Combine(folderA, "unrelated.txt"), "private");
        File.WriteAllBytes(Path.Combine(folderA, "empty.brdx"), []);
        using var inProgress = new FileStream(Path.Combine(folderA, "in-progress.brdx"), FileMode.Create, FileAccess.Write, FileShare.Read);
        inProgress.Write(new byte[64]); inProgress.Flush();
        // Besides the two local folders, the source list holds a network path and a drive root;
        // the three-share count below requires that neither of these is published.
        PxeCatalogFiles.WriteSource(root, new[] { folderA, folderB, @"\\other-server\Images", Path.GetPathRoot(root)! }, "server-a", defaultBackup);
        var shares = new FakeShares();
        var publisher = new PxeCatalogPublisher(root, "server-a", shares);
        await publisher.RefreshAsync(CancellationToken.None);
        var catalog = Read(root);
        Assert(catalog.Images.Length == 2 && catalog.Images.Select(image => image.ShareName).Distinct().Count() == 2, "As duas pastas devem aparecer.");
        // Three shares means the catalog share plus one per image folder.
        Assert(shares.Active.Count == 3, "O catálogo e ambas as pastas devem estar compartilhados.");
        // Only PxeServerId is varied later, through `with` copies, to test rejection of another
        // server's catalog.
        var machine = new WinPeManifest(
            "instance", "server-a", "fingerprint", "license", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow,
            0, 1, "", "", "", null, null, "dark-liquid", "pt-BR", false,
            "legacy-full", "http://192.0.2.10:8087", "", "", "", "", "server-a", "usb", "", default, default);
        // The first publisher was built without a backup folder, so even with an always-true probe
        // there is no destination to offer.
        Assert(WinPePxeShareService.FindBackupDirectory(machine, PxeCatalogFiles.CatalogRoot(root), _ => true) is null,
            "Publicação somente leitura não oferece destino de backup.");
        // Depois da pasta padrão configurada, também aparece nos compartilhamentos publicados (vazia no momento).
        var backupPublisher = new PxeCatalogPublisher(root, "server-a", shares, defaultBackup);
        await backupPublisher.RefreshAsync(CancellationToken.None);
        string backupShareName = PxeCatalogFiles.ImageShareName(defaultBackup);
        // SetEquals requires exactly one writable share, and the Active lookup confirms it maps to
        // the empty default folder.
        Assert(shares.Writable.SetEquals([backupShareName]) && shares.Active[backupShareName] == defaultBackup,
            "A pasta padrão, mesmo vazia, deve ser o único compartilhamento gravável.");
        // A result needs three things together: a probe that reports the share reachable, a
        // matching server id, and a published backup share; the path is a UNC share on the
        // manifest's server host with a trailing backslash.
        Assert(WinPePxeShareService.FindBackupDirectory(machine, PxeCatalogFiles.CatalogRoot(root), _ => true) == @"\\192.0.2.10\" + backupShareName + @"\"
            && WinPePxeShareService.FindBackupDirectory(machine, PxeCatalogFiles.CatalogRoot(root), _ => false) is null
            && WinPePxeShareService.FindBackupDirectory(machine with { PxeServerId = "server-b" }, PxeCatalogFiles.CatalogRoot(root), _ => true) is null,
            "O WinPE deve selecionar somente um destino acessível do próprio servidor.");
        File.WriteAllBytes(Path.Combine(defaultBackup, "Rede.brdx"), new byte[16]);
        await backupPublisher.RefreshAsync(CancellationToken.None);
        Assert(Read(root).Images.Any(image => image.FileName == "Rede.brdx"), "O backup novo deve entrar no catálogo.");
        File.Delete(Path.Combine(defaultBackup, "Rede.brdx"));
        // Rewriting the source with a different default folder, while the publisher still holds
        // the old one, must drop the old writable share rather than move write access to the newly
        // named folder.
        PxeCatalogFiles.WriteSource(root, new[] { folderA, folderB }, "server-a", folderB);
        await backupPublisher.RefreshAsync(CancellationToken.None);
        Assert(shares.Writable.Count == 0 && !shares.Active.ContainsKey(backupShareName),
            "Alterar a pasta padrão não deve transferir a permissão de escrita sem republicar o PXE.");
        // The source is restored without a refresh, so the next read still sees the catalog from
        // the last publish: Windows.brdx and Linux.brudimg.
        PxeCatalogFiles.WriteSource(root, new[] { folderA, folderB }, "server-a", defaultBackup);
        var images = WinPePxeShareService.LoadImages(machine, PxeCatalogFiles.CatalogRoot(root), _ => true);
        Assert(images.Count == 2 && images.All(item => item.ArchivePath.StartsWith(@"\\192.0.2.10\LorvimexImages_")), "As imagens devem apontar para este servidor.");
        var localHistory = new[] { new Models.HistoryItem { Name = "Imagem do cliente", ArchivePath = @"C:\Backups\cliente.brdx", TotalBytes = 100 } };
        int localReads = 0;
        // In PXE mode the local reader counter must stay 0, proving client history is never
        // consulted, and each entry gets a "pxe:" id.
        var runtime = WinPePxeShareService.LoadRuntimeHistory(true, machine, PxeCatalogFiles.CatalogRoot(root), () => { localReads++; return localHistory; }, _ => true);
        Assert(runtime.Count == 2 && localReads == 0 && runtime.All(item => item.Id.StartsWith("pxe:")), "Histórico PXE deve mostrar todas as imagens do servidor sem importar registros do cliente.");
        // Two images, 32 + 48 = 80 bytes, since Rede.brdx was deleted before this point.
        Assert(WinPePxeShareService.SummarizeImages(runtime) == new Models.ImageStorageSummary(2, 80), "Resumo PXE deve contar as imagens do servidor.");
        var usb = WinPePxeShareService.LoadRuntimeHistory(false, machine, PxeCatalogFiles.CatalogRoot(root), () => { localReads++; return localHistory; }, _ => true);
        // In non-PXE mode the very same local object is returned, and the reader runs exactly
        // once.
        Assert(ReferenceEquals(usb.Single(), localHistory[0]) && localReads == 1, "USB/ISO devem continuar usando seu histórico local.");
        Assert(WinPePxeShareService.LoadImages(machine with { PxeServerId = "server-b" }, PxeCatalogFiles.CatalogRoot(root), _ => true).Count == 0, "WinPE não deve aceitar catálogo de outro servidor.");
        // A wrong server id yields an empty list and still leaves the counter at 1, so there is no
        // fallback to local history.
        Assert(WinPePxeShareService.LoadRuntimeHistory(true, machine with { PxeServerId = "server-b" }, PxeCatalogFiles.CatalogRoot(root), () => { localReads++; return localHistory; }, _ => true).Count == 0 && localReads == 1, "Catálogo PXE errado ou indisponível não pode mostrar imagens locais como se fossem do servidor.");
        // The share name is taken from the first catalog snapshot so its removal can be checked
        // after Linux.brudimg disappears.
        string linuxShare = catalog.Images.Single(image => image.FileName == "Linux.brudimg").ShareName;
        File.Delete(Path.Combine(folderB, "Linux.brudimg"));
        File.WriteAllBytes(Path.Combine(folderA, "New.lorvimex"), new byte[64]);
        await publisher.RefreshAsync(CancellationToken.None);
        // Deleting one image and adding one keeps the count at 2, and the now-empty folder's share
        // must be withdrawn.
        Assert(Read(root).Images.Length == 2 && !shares.Active.ContainsKey(linuxShare), "Imagens novas e removidas devem atualizar sem recriar WinPE.");
        int countBeforeForeign = shares.Active.Count;
        // A normal return reaches the explicit throw, which the IOException-only catch does not
        // swallow, so only a refusal lets the test continue.
        try { await new PxeCatalogPublisher(root, "server-b", shares).RefreshAsync(CancellationToken.None); throw new("Catálogo estrangeiro aceito."); }
        catch (IOException) { }
        Assert(shares.Active.Count == countBeforeForeign, "Catálogo de outro servidor não pode configurar shares.");
        // The catalog is tampered with directly on disk; an entry whose file name climbs out of
        // its share must be dropped by the reader.
        var traversal = Read(root) with { Images = [Read(root).Images[0] with { FileName = @"..\secrets.txt" }] };
        PxeCatalogFiles.WriteAtomic(Path.Combine(PxeCatalogFiles.CatalogRoot(root), "catalog.json"), traversal);
        Assert(WinPePxeShareService.LoadImages(machine, PxeCatalogFiles.CatalogRoot(root), _ => true).Count == 0, "Traversal deve ser recusado.");
        // The original catalog is written back between the two removals, so the final assertion
        // requires RemoveAsync to empty a catalog that still lists images.
        await publisher.RemoveAsync(CancellationToken.None);
        PxeCatalogFiles.WriteAtomic(Path.Combine(PxeCatalogFiles.CatalogRoot(root), "catalog.json"), catalog);
        await publisher.RemoveAsync(CancellationToken.None);
        Assert(shares.Active.Count == 0 && Read(root).Images.Length == 0, "Parar deve retirar todos os shares próprios.");
    }

    /// <summary>
    /// Checks the cache copy helper on three cases with one expected hash: a missing file returns
    /// false, matching bytes are copied, and reordered bytes return false while leaving the earlier
    /// good copy untouched.
    /// </summary>
    private static async Task VerifiedPxeLoaderCache(string root)
    {
        string source = Path.Combine(root, "cached-loader.bin");
        string destination = Path.Combine(root, "published-loader.bin");
        byte[] payload = [1, 2, 3, 4];
        // The expected hash is uppercase hex of the payload's SHA-256, the form the helper
        // receives.
        string sha256 = Convert.ToHexString(SHA256.HashData(payload));
        Assert(!await WinPeCreationService.TryCopyVerifiedPxeComponentAsync(source, destination, sha256, CancellationToken.None), "Um cache ausente deve exigir download.");
        File.WriteAllBytes(source, payload);
        Assert(await WinPeCreationService.TryCopyVerifiedPxeComponentAsync(source, destination, sha256, CancellationToken.None)
            && File.ReadAllBytes(destination).SequenceEqual(payload), "O cache íntegro deve fornecer o carregador.");
        // Same length, two bytes swapped, so only the hash comparison can reject it.
        File.WriteAllBytes(source, [1, 2, 4, 3]);
        Assert(!await WinPeCreationService.TryCopyVerifiedPxeComponentAsync(source, destination, sha256, CancellationToken.None)
            && File.ReadAllBytes(destination).SequenceEqual(payload), "Um cache alterado não pode substituir o carregador.");
    }

    /// <summary>
    /// Seeds a fake media tree whose files contain their own relative paths, saves it as a boot
    /// template, then checks how the PXE script changes with and without that template.
    /// </summary>
    private static void PxeBootMediaTemplate(string root)
    {
        string media = Path.Combine(root, "Media");
        string cache = Path.Combine(root, "BootCache");
        foreach (string relative in new[] { @"Boot\BCD", @"Boot\boot.sdi", @"EFI\Boot\bootx64.efi", @"sources\boot.wim", "winpe-manifest.json" })
        {
            string target = Path.Combine(media, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.WriteAllText(target, relative);
        }
        WinPeCreationService.SavePxeBootMediaTemplate(media, cache);
        // Of the five seeded files only three may be kept, the UEFI loader among them; the WIM and
        // manifest belong to one session.
        Assert(Directory.GetFiles(cache, "*", SearchOption.AllDirectories).Length == 3
            && File.Exists(Path.Combine(cache, @"EFI\Boot\bootx64.efi")), "O modelo deve conter somente arquivos estáticos de inicialização.");

        string script = WinPeCreationService.BuildPxeMediaScript(
            @"C:\Lorvimex", @"C:\Lab\w", @"C:\Lab\media", @"C:\ADK\copype.cmd", @"C:\ADK\MakeWinPEMedia.cmd",
            @"C:\ADK\bootsect.exe", @"C:\ADK\DandISetEnv.bat", @"C:\ADK\OC", @"C:\Lab\drivers",
            @"C:\Lab\current.json", "pt-BR");
        string applied = WinPeCreationService.ApplyPreparedBaseCache(script, @"C:\Lab\base\boot.wim", cache);
        // The WIM check must come before the jump to the copype fallback, the fallback copype call
        // must remain, and the manifest copied into the mounted image is the current session's.
        Assert(applied.IndexOf("/Get-WimInfo", StringComparison.Ordinal) < applied.IndexOf("goto :LorvimexPxeCopyPe", StringComparison.Ordinal)
            && applied.Contains(@"call ""%COPYPE%"" amd64 ""%WORKSPACE%""")
            && applied.Contains(@"copy /Y ""%MANIFEST%"" ""%MOUNT%\GallaRia\LorvimexData\winpe-manifest.json"""),
            "O PXE deve verificar a base, manter copype como fallback e usar o manifesto da sessão atual.");
        // Without a cache directory the script must not gain the fallback label, so template reuse
        // only happens when a cache is supplied.
        Assert(!WinPeCreationService.ApplyPreparedBaseCache(script, @"C:\Lab\base\boot.wim", null).Contains("LorvimexPxeCopyPe"), "O reaproveitamento do modelo estático deve ocorrer somente na publicação PXE.");
    }

    /// <summary>
    /// The history file records which machine owns it; rewriting only that id must make Load return
    /// nothing while the file still lists the image.
    /// </summary>
    private static void HistoryOwnership(string root)
    {
        var paths = new AppPaths(Path.Combine(root, "history"));
        var store = new HistoryStore(paths);
        string local = Path.Combine(paths.BackupDirectory, "local.brdx");
        File.WriteAllBytes(local, new byte[32]);
        store.EnsureImageInHistory(local);
        Assert(store.Load().Count == 1, "A imagem local deve permanecer no histórico.");
        var history = JsonSerializer.Deserialize<MachineHistory>(File.ReadAllText(paths.HistoryFile))!;
        File.WriteAllText(paths.HistoryFile, JsonSerializer.Serialize(history with { MachineId = "other-machine" }));
        Assert(store.Load().Count == 0, "O histórico não pode atravessar instalações do Windows.");
    }

    /// <summary>
    /// Binding stores a disk signature and the given disk size in the manifest; a match needs both,
    /// so changing the signature by 1 or the size to 256000000000 each fails.
    /// </summary>
    private static void PortableDiskIdentity()
    {
        var manifest = WinPeManifestService.BindToPortableDisk(new WinPeManifest(
            "lab", "host", "fingerprint", "license", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow,
            0, 1, "", "", "", null, null, "dark-liquid", "pt-BR", false,
            "legacy-full", "", "", "", "", "", "", "usb", "", default, default),
            512110190592L);
        Assert(WinPeManifestService.MatchesPortableMedia(manifest, manifest.MediaDiskSignature, 512110190592L),
            "A mesma mídia deve continuar autorizada.");
        Assert(!WinPeManifestService.MatchesPortableMedia(manifest, manifest.MediaDiskSignature + 1, 512110190592L),
            "Outra assinatura de disco não pode herdar a licença.");
        Assert(!WinPeManifestService.MatchesPortableMedia(manifest, manifest.MediaDiskSignature, 256000000000L),
            "Outro tamanho de disco não pode herdar a licença.");
    }

    /// <summary>
    /// Builds an ISO script from fixed sample paths and checks it for BIOS and UEFI boot entries,
    /// the volume label, the ADK tool paths and the absence of disk-changing commands.
    /// </summary>
    private static void IsoScriptIsNonDestructive()
    {
        string script = WinPeCreationService.BuildIsoScript(@"C:\Lorvimex", @"C:\Lab\iso", @"C:\ADK\copype.cmd",
            @"C:\ADK\MakeWinPEMedia.cmd", @"C:\ADK\bootsect.exe", @"C:\ADK\DandISetEnv.bat", @"C:\ADK\OC",
            @"C:\Lab\drivers", @"C:\Lab\manifest.json", @"C:\Lab\output.iso", "BRUDISO_TEST", "pt-BR");
        Assert(script.Contains("-bootdata:2#p0") && script.Contains("#pEF") && script.Contains("-lBRUDISO_TEST"),
            "A ISO deve incluir BIOS, UEFI e sua identidade.");
        Assert(script.Contains(@"set ""COPYPE=C:\ADK\copype.cmd""") && script.Contains(@"set ""DANDIENV=C:\ADK\DandISetEnv.bat"""),
            "A criação ISO deve chamar os executáveis corretos do ADK.");
        // The match ignores case, so a command in any letter case still fails.
        foreach (string forbidden in new[] { "Clear-Disk", "Initialize-Disk", "New-Partition", "Format-Volume", "diskpart", "boot-letter.txt" })
            Assert(!script.Contains(forbidden, StringComparison.OrdinalIgnoreCase), "Comando de disco na ISO: " + forbidden);
        // The image must be committed before the ISO is mastered, or the ISO would carry the
        // unmodified WIM.
        Assert(script.IndexOf("/Commit", StringComparison.Ordinal) < script.IndexOf("-bootdata", StringComparison.Ordinal),
            "WIM deve ser salvo antes da ISO.");
    }

    /// <summary>
    /// Loads the installer transform relative to the current directory, so the checks must run from
    /// the folder that contains the installer tree.
    /// </summary>
    private static void PayloadIsolation(string root)
    {
        var transform = new XslCompiledTransform();
        transform.Load(Path.Combine(Environment.CurrentDirectory, "installer", "WixBurn", "ExcludeUserData.xslt"));
        // WiX v4 e v3 têm namespaces diferentes; o transform deve aceitar os dois.
        foreach (string ns in new[] { "http://wixtoolset.org/schemas/v4/wxs", "http://schemas.microsoft.com/wix/2006/wi" })
        {
            // Each sample has three components: the executable, a history file at the root, and a
            // session file inside a private subdirectory; all three are referenced from a
            // component group.
            using var r = XmlReader.Create(new StringReader($"<Wix xmlns='{ns}'><Fragment><DirectoryRef Id='INSTALLFOLDER'><Component Id='clean'><File Source='publish\\Lorvimex.exe'/></Component><Component Id='history'><File Source='publish\\history.json'/></Component><Directory Name='LorvimexData' Id='private'><Component Id='session'><File Source='publish\\LorvimexData\\session.dat'/></Component></Directory></DirectoryRef><ComponentGroup Id='files'><ComponentRef Id='clean'/><ComponentRef Id='history'/><ComponentRef Id='session'/></ComponentGroup></Fragment></Wix>"));
            using var stringWriter = new StringWriter();
            transform.Transform(r, null, stringWriter);
            string selected = stringWriter.ToString();
            // Removing a component without its ComponentRef would leave a dangling reference, so
            // the Id attributes are checked as well as the file names.
            Assert(selected.Contains("Lorvimex.exe") && !selected.Contains("history.json") && !selected.Contains("session.dat") &&
                !selected.Contains(@"Id=""history""") && !selected.Contains(@"Id=""session"""),
                "O MSI deve eliminar componentes privados e suas referências.");
        }
    }

    /// <summary>
    /// Reads the catalog straight from disk, as a client would, instead of asking the publisher.
    /// </summary>
    private static PxeImageCatalog Read(string root) => JsonSerializer.Deserialize<PxeImageCatalog>(
        File.ReadAllText(Path.Combine(PxeCatalogFiles.CatalogRoot(root), "catalog.json")))!;
    private static void Assert(bool result, string message) { if (!result) throw new InvalidOperationException(message); }

    /// <summary>
    /// In-memory share manager that only records names, folders and write access, so assertions can
    /// inspect what the publisher asked for.
    /// </summary>
    private sealed class FakeShares : IPxeShareManager
    {
        internal Dictionary<string, string> Active { get; } = new();
        internal HashSet<string> Writable { get; } = new();
        public Task EnsureAsync(string name, string directory, CancellationToken token, bool writable = false)
        {
            Active[name] = directory;
            // Re-ensuring a share without the flag demotes it, which is how a publisher can revoke
            // write access it granted earlier.
            if (writable) Writable.Add(name); else Writable.Remove(name);
            return Task.CompletedTask;
        }
        public Task RemoveAsync(string name, CancellationToken token)
        {
            // Removing an unknown name does nothing, so repeated RemoveAsync calls are harmless.
            Active.Remove(name);
            Writable.Remove(name);
            return Task.CompletedTask;
        }
    }
}
