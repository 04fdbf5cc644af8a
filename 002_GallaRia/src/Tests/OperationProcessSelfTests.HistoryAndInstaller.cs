/*
 * Runs the image history store against real files under a caller-supplied root, and checks the
 * installer, window markup and view model sources by searching their text for fragments that must
 * or must not appear. The two store tests each build an AppPaths on their own subfolder and write
 * small fake image files. They then drive HistoryStore through add, load, import, ensure and
 * delete, checking the count after each step. The design tests find repository files with
 * FindRepositoryFile and read them whole. Some cut one template or style block out by its start
 * and end markers before matching. Every method does its work synchronously and returns an already
 * completed task.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GallaRia.Models;
using GallaRia.Services;

namespace GallaRia.Tests;

public static partial class OperationProcessSelfTests
{
    /// <summary>
    /// Checks that removing a history entry also deletes its image from disk. The trace is one item
    /// after Add, zero after DeleteImageAndRemove, and no file left at the recorded path. The
    /// method then checks the source: the window must show a permanent-delete confirmation bound to
    /// the view model, and the view model must open that confirmation and call
    /// DeleteImageAndRemove.
    /// </summary>
    private static Task HistoryRemoval(string root)
    {
        // Each store test uses its own subfolder name under the root, so one test's history and
        // image files don't show up in another test's counts.
        var paths = new AppPaths(Path.Combine(root, "history-data"));
        var archivePath = Path.Combine(paths.BackupDirectory, "ImagemTeste.brdx");
        // The content is plain text and not a real image, so this test passes only if removal
        // works from the recorded ArchivePath without reading the file.
        File.WriteAllText(archivePath, "imagem falsa de teste");
        var store = new HistoryStore(paths);

        // Type, Name and Id are set by hand here, unlike the import test, where the store itself
        // must supply Type and Name for files it finds.
        store.Add(new HistoryItem
        {
            Id = "backup-1",
            Type = "Backup",
            Name = "ImagemTeste",
            ArchivePath = archivePath,
            CreatedAt = DateTime.Now
        });

        // The item is read back through Load instead of reusing the object passed to Add, so
        // DeleteImageAndRemove receives what the store returns.
        AssertEqual(1, store.Load().Count, "histórico deveria ter um item");
        // Indexing with [0] relies on the count of exactly one asserted on the line above.
        var deleteResult = store.DeleteImageAndRemove(store.Load()[0]);
        AssertEqual(0, store.Load().Count, "item deveria ser removido do histórico");
        // Both the returned DeletedFile flag and the file's absence on disk are checked, so a
        // result that reports deletion while the file remains fails.
        Assert(deleteResult.DeletedFile, "a exclusão confirmada deve apagar o arquivo da imagem");
        Assert(!File.Exists(archivePath), "a imagem deve ser excluída permanentemente do disco");

        // These checks use ordinal Contains on exact source text. Renaming a binding or command,
        // rewording the Portuguese dialog text or changing attribute quoting fails them even when
        // behaviour is unchanged.
        var xaml = File.ReadAllText(FindRepositoryFile("MainWindow.xaml"));
        var viewModel = File.ReadAllText(FindRepositoryFile(Path.Combine("ViewModels", "MainViewModel.cs")));
        Assert(xaml.Contains("Visibility=\"{Binding HistoryDeleteConfirmationVisibility}\"", StringComparison.Ordinal)
               && xaml.Contains("Excluir imagem permanentemente?", StringComparison.Ordinal)
               && xaml.Contains("O arquivo será excluído permanentemente", StringComparison.Ordinal)
               && xaml.Contains("Command=\"{Binding ConfirmHistoryDeleteCommand}\"", StringComparison.Ordinal),
            "excluir imagem do histórico deve abrir confirmação permanente visual");
        // Only the presence of both names in the view model is checked, not the order in which
        // they are called.
        Assert(viewModel.Contains("OpenHistoryDeleteConfirmation", StringComparison.Ordinal)
               && viewModel.Contains("DeleteImageAndRemove", StringComparison.Ordinal),
            "o comando do histórico deve confirmar antes de apagar arquivo e registro");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Registers images that exist on disk without a history record, and checks that repeated
    /// imports add nothing. Trace: one .brdx in the backup directory gives 1, then 0. One .brudimg
    /// in another folder gives 1, then 0. One manually chosen file gives true. The total is 1 + 1 +
    /// 1 = 3 entries.
    /// </summary>
    private static Task RestoreAddsExternalImageToHistory(string root)
    {
        var dataRoot = Path.Combine(root, "external-history-data");
        var paths = new AppPaths(dataRoot);
        // The file is written straight into BackupDirectory with no Add call. This stands for an
        // image copied in from another machine, which the store only learns about by scanning.
        var externalImagePath = Path.Combine(paths.BackupDirectory, "ImagemDeOutraMaquina.brdx");
        File.WriteAllBytes(externalImagePath, [1, 2, 3, 4, 5]);
        var store = new HistoryStore(paths);

        // The return value is the number of newly registered images, so this asserts that exactly
        // one entry was created.
        AssertEqual(1, store.ImportImagesFromBackupDirectory(), "imagem copiada para a pasta padrão deve entrar no histórico");
        var item = store.Load().Single();
        // Type must be "Backup", the same as images the app makes itself, and never a restore
        // type.
        AssertEqual("Backup", item.Type, "imagem externa deve entrar como item de backup/imagem, não como restauração");
        AssertEqual(externalImagePath, item.ArchivePath, "histórico deve apontar para o arquivo copiado");
        // With no prior record, the expected Name is the file name without its .brdx extension.
        AssertEqual("ImagemDeOutraMaquina", item.Name, "nome deve vir do arquivo quando não havia registro anterior");
        // The same scan over an unchanged folder must return 0, so an image that is already
        // registered can never gain a second entry.
        AssertEqual(0, store.ImportImagesFromBackupDirectory(), "escaneamento repetido não pode duplicar imagem já registrada");

        var selectedDestination = Path.Combine(dataRoot, "destino-selecionado");
        Directory.CreateDirectory(selectedDestination);
        // A second extension, .brudimg, is used so that the directory import must accept it as
        // well as .brdx.
        File.WriteAllBytes(Path.Combine(selectedDestination, "ImagemDaPastaPadrao.brudimg"), [6, 5, 4, 3]);
        // This folder lies under the data root but is not BackupDirectory, so only
        // ImportImagesFromDirectory can reach it. Running it twice in a row must give 1 and then
        // 0.
        AssertEqual(1, store.ImportImagesFromDirectory(selectedDestination), "imagens da pasta de destino escolhida devem entrar imediatamente no histórico");
        AssertEqual(0, store.ImportImagesFromDirectory(selectedDestination), "reindexar a pasta de destino escolhida não pode duplicar imagens");

        // The manual file sits directly in dataRoot, outside both scanned folders, so only
        // EnsureImageInHistory can register it.
        var manualImagePath = Path.Combine(dataRoot, "ImagemSelecionadaManual.brdx");
        File.WriteAllBytes(manualImagePath, [9, 8, 7]);
        // EnsureImageInHistory returning true here means the path was newly added to the history.
        Assert(store.EnsureImageInHistory(manualImagePath), "imagem selecionada manualmente no restaurar deve ser registrada");
        // 3 is one image from the backup directory, one from the chosen destination and one chosen
        // by hand. A duplicate from any repeated call would raise the count above 3.
        AssertEqual(3, store.Load().Count, "histórico deve conter as imagens importadas e a selecionada manualmente");

        // The restore flow is checked as text. The view model must never build an item with Type
        // "Restauracao". It must call EnsureImageInHistory with RestoreArchivePath and
        // ImportImagesFromDirectory with BackupDestinationPath, written exactly as these calls.
        var viewModel = File.ReadAllText(FindRepositoryFile(Path.Combine("ViewModels", "MainViewModel.cs")));
        Assert(!viewModel.Contains("Type = \"Restauracao\"", StringComparison.Ordinal)
               && viewModel.Contains("EnsureImageInHistory(RestoreArchivePath)", StringComparison.Ordinal)
               && viewModel.Contains("ImportImagesFromDirectory(BackupDestinationPath)", StringComparison.Ordinal),
            "fluxo de restauração deve registrar a imagem usada sem criar item Restauracao");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks publish and installer settings by reading the app project, the manifest, the legacy
    /// script and its readme, and the WiX product, bundle and bootstrapper sources. Each Assert
    /// joins many fragments with &amp;&amp;, so its one message covers a whole area and doesn't say
    /// which fragment was missing.
    /// </summary>
    private static Task SelfContainedInstallerContract(string testRoot)
    {
        var csproj = File.ReadAllText(FindRepositoryFile("Lorvimex.CloneMaster.11.csproj"));
        var manifest = File.ReadAllText(FindRepositoryFile("app.manifest"));
        var installer = File.ReadAllText(FindRepositoryFile(Path.Combine("installer", "GallaRiaPlus.iss")));
        var installerReadme = File.ReadAllText(FindRepositoryFile(Path.Combine("installer", "README.md")));
        var wixProduct = File.ReadAllText(FindRepositoryFile(Path.Combine("installer", "WixBurn", "Lorvimex.ProductMsi", "Product.wxs")));
        var wixBundle = File.ReadAllText(FindRepositoryFile(Path.Combine("installer", "WixBurn", "Lorvimex.Bundle", "Bundle.wxs")));
        var bootstrapperViewModel = File.ReadAllText(FindRepositoryFile(Path.Combine("installer", "WixBurn", "Lorvimex.Bootstrapper", "MainViewModel.cs")));
        var bootstrapperWindow = File.ReadAllText(FindRepositoryFile(Path.Combine("installer", "WixBurn", "Lorvimex.Bootstrapper", "MainWindow.xaml")));
        var bootstrapper = File.ReadAllText(FindRepositoryFile(Path.Combine("installer", "WixBurn", "Lorvimex.Bootstrapper", "CustomBootstrapper.cs")));

        // The project must publish self-contained, as one file, for win-x64, with native libraries
        // extracted at run time. Some items must be excluded from the single file yet still copied
        // to the publish folder.
        Assert(
            csproj.Contains("<RuntimeIdentifier>win-x64</RuntimeIdentifier>", StringComparison.Ordinal)
            && csproj.Contains("<SelfContained>true</SelfContained>", StringComparison.Ordinal)
            && csproj.Contains("<PublishSingleFile>true</PublishSingleFile>", StringComparison.Ordinal)
            && csproj.Contains("<IncludeNativeLibrariesForSelfExtract>true</IncludeNativeLibrariesForSelfExtract>", StringComparison.Ordinal)
            && csproj.Contains("ExcludeFromSingleFile=\"true\"", StringComparison.Ordinal)
            && csproj.Contains("CopyToPublishDirectory=\"PreserveNewest\"", StringComparison.Ordinal),
            "o aplicativo publicado pelo Inno deve ser self-contained, single-file e win-x64");
        // Administrator rights are requested in the manifest, so the main executable asks for
        // elevation before it starts.
        Assert(manifest.Contains("requestedExecutionLevel level=\"requireAdministrator\"", StringComparison.Ordinal),
            "o executável principal deve solicitar elevação pelo manifest");
        // The legacy script must require admin privileges and name the application mutex, so it
        // can still detect a running app during a migration install.
        Assert(
            installer.Contains("PrivilegesRequired=admin", StringComparison.Ordinal)
            && installer.Contains("AppMutex=GallaRiaPlusMutex", StringComparison.Ordinal),
            "o instalador Inno legado deve continuar disponível somente para migração compatível");
        // A source line for the executable alone is required, and a wildcard source over the whole
        // publish folder is forbidden, so only chosen files get packed. The SMART tool binary, its
        // drive database and its source archive must also be listed.
        Assert(
            installer.Contains("smartctl.exe", StringComparison.Ordinal)
            && installer.Contains("drivedb.h", StringComparison.Ordinal)
            && installer.Contains("smartmontools-7.5-source.tar.gz", StringComparison.Ordinal)
            && installer.Contains("Source: \"{#PublishDir}\\{#MyAppExeName}\"", StringComparison.Ordinal)
            && !installer.Contains("Source: \"{#PublishDir}\\*\"", StringComparison.Ordinal),
            "o instalador Inno deve empacotar smartmontools com fonte GPL e excluir dados locais");
        // Script lines and file checks share one assertion. A missing screenshot or
        // slide-generation script fails it just as a missing script line does. The fragments cover
        // wizard style, license, the VC++ redistributable check, the .brdx file association, the
        // desktop shortcut, the slide timer and the post-install launch.
        Assert(
            installer.Contains("WizardStyle=modern light hidebevels", StringComparison.Ordinal)
            && installer.Contains("DisableWelcomePage=yes", StringComparison.Ordinal)
            && installer.Contains("WizardImageFile=", StringComparison.Ordinal)
            && installer.Contains("LicenseFile=LICENSE.txt", StringComparison.Ordinal)
            && installer.Contains("vc_redist.x64.exe", StringComparison.Ordinal)
            && installer.Contains("VCRedistNeedsInstall", StringComparison.Ordinal)
            && installer.Contains("Software\\Classes\\.brdx", StringComparison.Ordinal)
            && installer.Contains("{autodesktop}", StringComparison.Ordinal)
            && installer.Contains("{#PublishDir}\\assets\\*", StringComparison.Ordinal)
            && installer.Contains("RestartIfNeededByRun=no", StringComparison.Ordinal)
            && installer.Contains("01-clonagem.png", StringComparison.Ordinal)
            && installer.Contains("04-smart.png", StringComparison.Ordinal)
            && installer.Contains("05-progresso.png", StringComparison.Ordinal)
            && installer.Contains("mod 5", StringComparison.Ordinal)
            && installer.Contains("InstallSlideTimer", StringComparison.Ordinal)
            && installer.Contains("Mostrar detalhes", StringComparison.Ordinal)
            && installer.Contains("runascurrentuser nowait postinstall", StringComparison.Ordinal)
            && File.Exists(FindRepositoryFile(Path.Combine("installer", "assets", "screenshots", "clone-light.png")))
            && File.Exists(FindRepositoryFile(Path.Combine("installer", "assets", "screenshots", "restore-light.png")))
            && File.Exists(FindRepositoryFile(Path.Combine("installer", "assets", "screenshots", "tools-light.png")))
            && File.Exists(FindRepositoryFile(Path.Combine("installer", "assets", "screenshots", "smart-light.png")))
            && File.Exists(FindRepositoryFile(Path.Combine("installer", "assets", "screenshots", "progress-light.png")))
            && File.Exists(FindRepositoryFile(Path.Combine("scripts", "New-InstallerSlides.ps1"))),
            "o instalador deve ter UI moderna, assets, licença, VC++ offline detectável, associação .brdx e atalhos");
        // The readme must name WiX Toolset v4 and the bundle project, and describe the legacy
        // installer as kept for compatibility and migration.
        Assert(installerReadme.Contains("WiX Toolset v4", StringComparison.Ordinal)
               && installerReadme.Contains("Lorvimex.Bundle.wixproj", StringComparison.Ordinal)
               && installerReadme.Contains("compatibilidade e migração", StringComparison.Ordinal),
            "documentação deve apontar o WiX Burn como instalador oficial e o Inno como legado");
        // The product and bundle upgrade codes and the start of the dependency hash are matched
        // literally, so changing any of them fails this check. The bundle may refer to legacy
        // installs only through detection variables and must not contain a package with Id
        // RemoveLegacyInnoInstall. The bootstrapper must handle modify, repair and uninstall
        // without MessageBox.Show, and must wait on headless completion for silent or passive
        // runs.
        Assert(
            wixProduct.Contains("AllowSameVersionUpgrades=\"yes\"", StringComparison.Ordinal)
            && wixProduct.Contains("UpgradeCode=\"DF5D4A68-6AF5-49F8-B464-C0CFED9B7B43\"", StringComparison.Ordinal)
            && wixProduct.Contains("Id=\"ARPSYSTEMCOMPONENT\" Value=\"1\"", StringComparison.Ordinal)
            && wixProduct.Contains("ComponentGroupRef Id=\"SmartToolsFiles\"", StringComparison.Ordinal)
            && wixProduct.Contains("Directory=\"DesktopFolder\"", StringComparison.Ordinal)
            && wixProduct.Contains("CleanPreviousApplicationData", StringComparison.Ordinal)
            && !wixBundle.Contains("Id=\"RemoveLegacyInnoInstall\"", StringComparison.Ordinal)
            && wixBundle.Contains("LegacyInnoInstalled", StringComparison.Ordinal)
            && wixBundle.Contains("LegacyVelopackInstalled", StringComparison.Ordinal)
            && wixBundle.Contains("UpgradeCode=\"6E1DF463-290F-41CA-8C44-C02BBBA68170\"", StringComparison.Ordinal)
            && wixBundle.Contains("Id=\"QemuX64\"", StringComparison.Ordinal)
            && wixBundle.Contains("qemu.weilnetz.de", StringComparison.Ordinal)
            && wixBundle.Contains("Hash=\"3D6B996B", StringComparison.Ordinal)
            && bootstrapperViewModel.Contains("InstallButtonText", StringComparison.Ordinal)
            && bootstrapperViewModel.Contains("LaunchAction.Modify", StringComparison.Ordinal)
            && bootstrapperViewModel.Contains("LaunchAction.Repair", StringComparison.Ordinal)
            && bootstrapperViewModel.Contains("LaunchAction.Uninstall", StringComparison.Ordinal)
            && !bootstrapperViewModel.Contains("MessageBox.Show", StringComparison.Ordinal)
            && bootstrapperViewModel.Contains("LaunchInstalledApplication", StringComparison.Ordinal)
            && bootstrapper.Contains("Display.None or Display.Passive", StringComparison.Ordinal)
            && bootstrapper.Contains("_headlessCompleted.Wait()", StringComparison.Ordinal)
            && bootstrapperWindow.Contains("WindowStyle=\"None\"", StringComparison.Ordinal)
            && bootstrapperWindow.Contains("AllowsTransparency=\"True\"", StringComparison.Ordinal)
            && bootstrapperWindow.Contains("Alterar instalação", StringComparison.Ordinal)
            && bootstrapperWindow.Contains("Reparar arquivos", StringComparison.Ordinal)
            && bootstrapperWindow.Contains("Desinstalar", StringComparison.Ordinal)
            && bootstrapperWindow.Contains("Sim, desinstalar", StringComparison.Ordinal)
            && bootstrapperWindow.Contains("Iniciar Lorvimex CloneMaster+", StringComparison.Ordinal),
            "bundle WiX oficial deve atualizar sem duplicar, migrar o Inno, gerenciar manutenção, instalar dependências e oferecer iniciar o aplicativo");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks the restore page: a compact two-column destination list, an in-app confirmation modal
    /// bound to the view model, and no native Windows message box in the method that starts a
    /// restore.
    /// </summary>
    private static Task RestoreGridAndConfirmationDesign(string testRoot)
    {
        var xaml = File.ReadAllText(FindRepositoryFile("MainWindow.xaml"));
        var viewModel = File.ReadAllText(FindRepositoryFile(Path.Combine("ViewModels", "MainViewModel.cs")));
        // The StartDiskRestoreAsync body is cut from its signature up to the RestoreParallelAsync
        // signature, so the negative checks below look only at that method and ignore message
        // boxes elsewhere in the view model. The end search starts at startRestoreStart, so an
        // earlier match of the end marker can't be taken.
        var startRestoreStart = viewModel.IndexOf("private async Task StartDiskRestoreAsync()", StringComparison.Ordinal);
        var startRestoreEnd = viewModel.IndexOf("private async Task<RestoreBatchResult> RestoreParallelAsync", startRestoreStart, StringComparison.Ordinal);
        // When either marker is missing or the two are out of order, an empty string is used in
        // place of a slice with invalid bounds.
        var startRestore = startRestoreStart >= 0 && startRestoreEnd > startRestoreStart
            ? viewModel[startRestoreStart..startRestoreEnd]
            : "";

        // Height 132 and the two-column grid are searched anywhere in the window file, not inside
        // one particular element.
        Assert(xaml.Contains("Height=\"132\"", StringComparison.Ordinal)
               && xaml.Contains("<UniformGrid Columns=\"2\" />", StringComparison.Ordinal),
            "a lista de destinos deve exibir uma linha compacta com dois cards e rolar para os demais");
        Assert(xaml.Contains("Visibility=\"{Binding RestoreConfirmationVisibility}\"", StringComparison.Ordinal)
               && xaml.Contains("Command=\"{Binding ConfirmRestoreCommand}\"", StringComparison.Ordinal)
               && xaml.Contains("Text=\"Confirmar restauração\"", StringComparison.Ordinal),
            "a confirmação da restauração deve usar o modal visual do aplicativo");
        Assert(!startRestore.Contains("ConfirmDestructiveOperation", StringComparison.Ordinal)
               && !startRestore.Contains("System.Windows.MessageBox.Show", StringComparison.Ordinal),
            "a restauração não deve voltar a usar a caixa de mensagem nativa do Windows");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks that the history context menu defines its own styles for the menu, normal and danger
    /// items and the separator, applies them, and uses the product gradient on hover.
    /// </summary>
    private static Task HistoryContextMenuDesign(string testRoot)
    {
        var xaml = File.ReadAllText(FindRepositoryFile("MainWindow.xaml"));

        Assert(xaml.Contains("x:Key=\"LorvimexContextMenuStyle\"", StringComparison.Ordinal)
               && xaml.Contains("x:Key=\"LorvimexContextMenuItemStyle\"", StringComparison.Ordinal)
               && xaml.Contains("x:Key=\"LorvimexDangerContextMenuItemStyle\"", StringComparison.Ordinal)
               && xaml.Contains("x:Key=\"LorvimexContextMenuSeparatorStyle\"", StringComparison.Ordinal),
            "o histórico deve usar estilos próprios para menu, opções e separador");
        // Glyphs are matched in their XML entity form exactly as written, so the same character
        // entered another way fails. The MDL2 icon font must be used and the Fluent icon font must
        // not appear anywhere in the file.
        Assert(xaml.Contains("Style=\"{StaticResource LorvimexContextMenuStyle}\"", StringComparison.Ordinal)
               && xaml.Contains("Tag=\"&#xE8B7;\"", StringComparison.Ordinal)
               && xaml.Contains("Tag=\"&#xE74D;\"", StringComparison.Ordinal)
               && xaml.Contains("FontFamily=\"Segoe MDL2 Assets\"", StringComparison.Ordinal)
               && !xaml.Contains("FontFamily=\"Segoe Fluent Icons\"", StringComparison.Ordinal)
               && xaml.Contains("Property=\"Background\" Value=\"{DynamicResource LogoGradientBrush}\"", StringComparison.Ordinal),
            "o menu do histórico deve exibir ícones compatíveis e hover com o degradê do produto");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks the compact layout across the window, the progress overlay, both view models and the
    /// disk model. This covers grid sizes, hover colours, uppercase page titles, the backup-name
    /// field, card heights, modal margins, the shared disk picker template and health labels.
    /// </summary>
    private static Task CompactRestoreAndPickerDesign(string testRoot)
    {
        var xaml = File.ReadAllText(FindRepositoryFile("MainWindow.xaml"));
        var overlay = File.ReadAllText(FindRepositoryFile(Path.Combine("Views", "CloneProcessOverlay.xaml")));
        var operation = File.ReadAllText(FindRepositoryFile(Path.Combine("ViewModels", "OperationProcessViewModel.cs")));
        var main = File.ReadAllText(FindRepositoryFile(Path.Combine("ViewModels", "MainViewModel.cs")));
        var diskModel = File.ReadAllText(FindRepositoryFile(Path.Combine("Models", "DiskInfo.cs")));
        // The shared disk picker template is cut from its opening tag up to the first closing
        // DataTemplate after it, so the picker checks below don't see glyphs or labels from other
        // templates.
        var markerStart = xaml.IndexOf("<DataTemplate x:Key=\"DiskPickerItemTemplate\">", StringComparison.Ordinal);
        var markerEnd = xaml.IndexOf("</DataTemplate>", Math.Max(markerStart, 0), StringComparison.Ordinal);
        // The slice on the next line needs both markers found and in order, and this message names
        // the template when they are not.
        Assert(markerStart >= 0 && markerEnd > markerStart, "template compartilhado de discos não foi encontrado");
        var pickerTemplate = xaml[markerStart..markerEnd];

        Assert(xaml.Contains("<UniformGrid Columns=\"4\" />", StringComparison.Ordinal)
               && xaml.Contains("Height=\"50\"", StringComparison.Ordinal),
            "os quatro destinos selecionados devem caber em uma única linha compacta");
        // main must not mention forceVerification anywhere, and must contain
        // VerifyRestoreAfterCompletion followed by a comma, as it would appear when passed in an
        // argument list.
        Assert(!main.Contains("forceVerification", StringComparison.Ordinal)
               && main.Contains("VerifyRestoreAfterCompletion,", StringComparison.Ordinal),
            "restauração em lote deve respeitar a opção de verificação em vez de reler todos os discos silenciosamente");
        Assert(overlay.Contains("ActiveRestoreTargetLabel", StringComparison.Ordinal)
               && overlay.Contains("FontWeight=\"Bold\"", StringComparison.Ordinal)
               && operation.Contains("GetRestoreModeSummary", StringComparison.Ordinal),
            "progresso sequencial deve mostrar o disco ativo e o modo real");
        // The white Foreground setter fragment is shared by this check and the next. Any single
        // such setter anywhere in the file satisfies both.
        Assert(xaml.Contains("AdvancedOptionsButtonStyle", StringComparison.Ordinal)
               && xaml.Contains("<Setter Property=\"Foreground\" Value=\"White\" />", StringComparison.Ordinal),
            "hover de opções avançadas deve manter o texto branco e legível");
        Assert(xaml.Contains("<Setter TargetName=\"ButtonRoot\" Property=\"Background\" Value=\"{DynamicResource LogoGradientBrush}\" />", StringComparison.Ordinal)
               && xaml.Contains("<Setter TargetName=\"Root\" Property=\"Background\" Value=\"{DynamicResource LogoGradientBrush}\" />", StringComparison.Ordinal)
               && xaml.Contains("<Setter Property=\"Foreground\" Value=\"White\" />", StringComparison.Ordinal),
            "hover dos menus e botões deve seguir o degradê brilhante das ferramentas");
        Assert(xaml.Contains("<TextBlock Text=\"CLONAR DISCO\"", StringComparison.Ordinal)
               && xaml.Contains("<TextBlock Text=\"BACKUP\"", StringComparison.Ordinal)
               && xaml.Contains("<TextBlock Text=\"RESTAURAR\"", StringComparison.Ordinal)
               && xaml.Contains("<TextBlock Text=\"FERRAMENTAS\"", StringComparison.Ordinal)
               && xaml.Contains("<TextBlock Text=\"CONFIGURA", StringComparison.Ordinal),
            "títulos principais devem seguir o padrão em maiúsculo");
        // The backup-name checks require a glow border and a blink animation, forbid the old
        // required-field hint text, and require main to reset BackupName to an empty string.
        Assert(xaml.Contains("Grid.Row=\"1\" Margin=\"32,4,36,18\"", StringComparison.Ordinal)
               && xaml.Contains("<Setter Property=\"Height\" Value=\"128\" />", StringComparison.Ordinal)
               && xaml.Contains("<Setter Property=\"MinHeight\" Value=\"116\" />", StringComparison.Ordinal)
               && xaml.Contains("BackupNameGlowBorder", StringComparison.Ordinal)
               && xaml.Contains("BackupNameRequiredBlink", StringComparison.Ordinal)
               && !xaml.Contains("Obrigatório para criar a imagem.", StringComparison.Ordinal)
               && main.Contains("BackupName = string.Empty;", StringComparison.Ordinal),
            "páginas devem subir, cards de clone/backup devem ficar compactos, e o nome do backup deve piscar em vermelho vazio e limpar ao iniciar");
        Assert(xaml.Contains("Height=\"123\"", StringComparison.Ordinal)
               && xaml.Contains("Height=\"132\"", StringComparison.Ordinal)
               && xaml.Contains("Margin=\"0,3,0,0\"", StringComparison.Ordinal),
            "cards de destino da restauração devem ter menos altura e menos espaço abaixo da última informação");
        Assert(!xaml.Contains("&#xE70D;", StringComparison.Ordinal),
            "cards de seleção de disco não devem exibir o ícone que parece seta para baixo");
        Assert(!xaml.Contains("Atualizar dispositivos", StringComparison.Ordinal)
               && xaml.Contains("ToolCardIconCircleStyle", StringComparison.Ordinal)
               && xaml.Contains("ToolCardTitleTextStyle", StringComparison.Ordinal)
               && xaml.Contains("<Setter TargetName=\"Root\" Property=\"Background\" Value=\"{DynamicResource LogoGradientBrush}\" />", StringComparison.Ordinal),
            "ferramentas deve remover atualizar dispositivos e usar hover brilhante com cores do logo");
        // The forbidden fragments include CRLF line breaks and fixed indentation. They match only
        // when the window file uses Windows line endings and exactly that indentation.
        Assert(!xaml.Contains("<Setter Property=\"Effect\">\r\n                <Setter.Value>\r\n                    <DropShadowEffect BlurRadius=\"32\"", StringComparison.Ordinal)
               && !xaml.Contains("<Setter Property=\"Effect\">\r\n                <Setter.Value>\r\n                    <DropShadowEffect BlurRadius=\"34\"", StringComparison.Ordinal),
            "cards não devem manter sombras base cortadas");
        Assert(!pickerTemplate.Contains("&#xE76C;", StringComparison.Ordinal)
               && pickerTemplate.Contains("PickerHealthPercentLabel", StringComparison.Ordinal)
               && pickerTemplate.Contains("SmartHealthLabel", StringComparison.Ordinal)
               && pickerTemplate.Contains("TemperatureBrush", StringComparison.Ordinal)
               && pickerTemplate.Contains("SmartHealthReasons", StringComparison.Ordinal),
            "seletor compartilhado de clone/backup deve ficar sem seta e usar o padrão de saúde da restauração");
        Assert(!diskModel.Contains("SMART OK", StringComparison.Ordinal)
               && diskModel.Contains("return \"Saudável\"", StringComparison.Ordinal),
            "rótulo de saúde não deve exibir SMART OK");
        // CountOccurrences must find Margin="30" at least 6 times, a lower bound, so adding more
        // modals with that margin still passes.
        Assert(CountOccurrences(xaml, "Margin=\"30\"") >= 6,
            "modais devem reservar margem suficiente para suas sombras");
        // At least 5 centre-aligned TextAlignment attributes are required in the overlay, along
        // with the source and target role labels.
        Assert(overlay.Contains("SourceRoleLabel", StringComparison.Ordinal)
               && overlay.Contains("TargetRoleLabel", StringComparison.Ordinal)
               && CountOccurrences(overlay, "TextAlignment=\"Center\"") >= 5,
            "Imagem e Destino devem compartilhar o mesmo alinhamento central");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks the history card template, the soft and three-dots button styles and the animated
    /// search border as text. It then builds one HistoryItemViewModel in memory and checks the
    /// metadata label it produces.
    /// </summary>
    private static Task HistoryCardVisualAndHover(string root)
    {
        var xaml = File.ReadAllText(FindRepositoryFile("MainWindow.xaml"));
        var templateStart = xaml.IndexOf("<DataTemplate x:Key=\"HistoryItemTemplate\"", StringComparison.Ordinal);
        var templateEnd = xaml.IndexOf("</DataTemplate>", Math.Max(templateStart, 0), StringComparison.Ordinal);
        Assert(templateStart >= 0 && templateEnd > templateStart, "template do histórico não foi encontrado");
        var template = xaml[templateStart..templateEnd];
        // Each style block runs from its x:Key up to the declaration of the style that follows it,
        // so these checks depend on that order in the file. advancedButtonStyle holds the text
        // from SoftButtonStyle up to AdvancedOptionsButtonStyle.
        var softButtonStart = xaml.IndexOf("<Style x:Key=\"SoftButtonStyle\"", StringComparison.Ordinal);
        var softButtonEnd = xaml.IndexOf("<Style x:Key=\"AdvancedOptionsButtonStyle\"", Math.Max(softButtonStart, 0), StringComparison.Ordinal);
        Assert(softButtonStart >= 0 && softButtonEnd > softButtonStart, "estilo dos botões suaves não foi encontrado");
        var advancedButtonStyle = xaml[softButtonStart..softButtonEnd];
        var menuButtonStart = xaml.IndexOf("<Style x:Key=\"MoreOptionsButtonStyle\"", StringComparison.Ordinal);
        var menuButtonEnd = xaml.IndexOf("<Style x:Key=\"FieldStyle\"", Math.Max(menuButtonStart, 0), StringComparison.Ordinal);
        Assert(menuButtonStart >= 0 && menuButtonEnd > menuButtonStart, "estilo do menu de três pontos não foi encontrado");
        var menuButtonStyle = xaml[menuButtonStart..menuButtonEnd];

        // ItemWidth 485 and HistoryItemHeight are searched in the whole file. The glyph, labels,
        // minimum height and column are searched only inside the history template.
        Assert(template.Contains("MetadataLabel", StringComparison.Ordinal)
               && template.Contains("StatusLabel", StringComparison.Ordinal)
               && template.Contains("&#xE787;", StringComparison.Ordinal)
               && template.Contains("HistoryCardMinimumHeight", StringComparison.Ordinal)
               && template.Contains("Grid.Column=\"1\"", StringComparison.Ordinal)
               && xaml.Contains("ItemWidth=\"485\"", StringComparison.Ordinal)
               && xaml.Contains("HistoryItemHeight", StringComparison.Ordinal),
            "card do histórico deve ser compacto no desktop, legível no WinPE e manter metadados sem invadir o vetor");
        // Exactly three 3-by-3 ellipses are required, so the three dots are drawn as shapes and
        // need no icon font. The column, row span and alignment checks place them centred on the
        // right.
        Assert(template.Contains("MoreOptionsButtonStyle", StringComparison.Ordinal)
               && CountOccurrences(template, "<Ellipse Width=\"3\" Height=\"3\"") == 3
               && !template.Contains("Segoe Fluent Icons", StringComparison.Ordinal)
               && template.Contains("Grid.Column=\"2\"", StringComparison.Ordinal)
               && template.Contains("Grid.RowSpan=\"2\"", StringComparison.Ordinal)
               && template.Contains("HorizontalAlignment=\"Right\"", StringComparison.Ordinal)
               && template.Contains("VerticalAlignment=\"Center\"", StringComparison.Ordinal)
               && !template.Contains("&#xE76C;", StringComparison.Ordinal),
            "ações deveriam ficar no meio da lateral direita e desenhar três pontos sem depender de fonte opcional");
        Assert(advancedButtonStyle.Contains("IsMouseOver", StringComparison.Ordinal)
               && advancedButtonStyle.Contains("Foreground\" Value=\"White", StringComparison.Ordinal),
            "botões que ganham fundo roxo no hover deveriam manter texto branco");
        // The three-dots style must use the logo gradient and the dark glass brushes, and must not
        // set a plain StaticResource Purple background.
        Assert(menuButtonStyle.Contains("LogoGradientBrush", StringComparison.Ordinal)
               && menuButtonStyle.Contains("DarkLiquidNavActiveBrush", StringComparison.Ordinal)
               && menuButtonStyle.Contains("DarkLiquidControlGlassBrush", StringComparison.Ordinal)
               && !menuButtonStyle.Contains("Background\" Value=\"{StaticResource Purple}", StringComparison.Ordinal),
            "três pontos devem manter hover simples no claro e ganhar superfície/glow apenas no Liquid Glass");
        // The three border colours and the endless repeat are matched anywhere in the window file,
        // not only inside SearchGlowBorder.
        Assert(xaml.Contains("x:Name=\"SearchGlowBorder\"", StringComparison.Ordinal)
               && xaml.Contains("Color=\"#2448D8\"", StringComparison.Ordinal)
               && xaml.Contains("Color=\"#7C3AED\"", StringComparison.Ordinal)
               && xaml.Contains("Color=\"#EC4899\"", StringComparison.Ordinal)
               && xaml.Contains("RepeatBehavior=\"Forever\"", StringComparison.Ordinal),
            "busca deveria ter borda animada nas cores azul, roxo e rosa do logo");

        // The view model is built directly from a HistoryItem with PathStatus.Synced() and a null
        // third argument, so no store or files are needed for the label check.
        var item = new ViewModels.HistoryItemViewModel(new HistoryItem
        {
            Name = "W11-SPEED-21H2",
            ArchivePath = "W11-SPEED-21H2.brdx",
            CreatedAt = new DateTime(2026, 7, 3, 17, 53, 0),
            TotalBytes = 7_838_315_315
        }, PathStatus.Synced(), null);
        // Worked number: 7,838,315,315 bytes divided by 1,073,741,824 (1024³) is about 7.30, shown
        // as "7,3 GB". Dividing by 10⁹ would give about 7.84, so the expected text needs binary
        // units, one decimal and a comma separator. The date part expects day-first order with
        // 24-hour time. The format must read "BRDX" without an engine suffix.
        Assert(item.MetadataLabel.Contains("03/07/2026 17:53", StringComparison.Ordinal)
               && item.MetadataLabel.Contains("BRDX", StringComparison.Ordinal)
               && !item.MetadataLabel.Contains("BRDX Engine", StringComparison.Ordinal)
               && item.MetadataLabel.Contains("7,3 GB", StringComparison.Ordinal),
            "metadados deveriam seguir data, formato e tamanho do estilo de referência");
        return Task.CompletedTask;
    }
}
