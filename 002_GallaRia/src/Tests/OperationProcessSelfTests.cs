/*
 * Runs an ordered list of named self-tests and writes one result line per test to the given
 * writer. All tests receive the same temporary root folder. Some tests drive the progress view
 * model directly. Others call services with sample input, or read repository source and XAML files
 * as text and check that required snippets are present and forbidden ones absent. The first test
 * that throws stops the run: the exception is written, logged and turned into exit code 2. Exit
 * code 0 means every test passed, and the temporary folder is deleted either way.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using GallaRia.Models;
using GallaRia.Services;
using GallaRia.ViewModels;
namespace GallaRia.Tests;

public static partial class OperationProcessSelfTests
{
    /// <summary>
    /// Returns 0 when all tests pass and 2 on the first failure; the exception is reported to the
    /// writer and log and never rethrown to the caller.
    /// </summary>
    public static async Task<int> RunAllAsync(TextWriter output)
    {
        // The "N" format gives the GUID as 32 hex digits without hyphens, so each run gets its own
        // folder and two runs cannot share or delete each other's files.
        string root = Path.Combine(Path.GetTempPath(), $"LorvimexOperationProcessTests_{Guid.NewGuid():N}");
        Directory.CreateDirectory(root);
        // Array order is execution order. Every test receives the root path, and many ignore it
        // (parameter named "_"). A test passes by returning a completed task and fails only by
        // throwing.
        var tests = new (string Name, Func<string, Task> Run)[]
        {
            ("estados visuais da clonagem", CloneStateFlow),
            ("progresso visual interpola sem esconder o valor real", SmoothVisualProgress),
            ("visual próprio de backup", BackupStateFlow),
            ("visual próprio de restauração", RestoreStateFlow),
            ("layout após verificação informa a fase sem zerar dados nem antecipar conclusão", RestoreLayoutAfterVerification),
            ("cards de progresso só recolhem aos 99%", DetailCardsRetractAtNinetyNine),
            ("exclusividade das ações ao concluir", CompletionActionExclusivity),
            ("cancelamento e falha", CancellationAndFailure),
            ("cancelamento não bloqueia UI e startup elevado usa tarefa", CancellationAndStartupRegression),
            ("binding real da camada WPF", OverlayBinding),
            ("janela abre no tamanho da referência em Full HD", InitialWindowSize),
            ("títulos menores e logotipo ampliado", PageTypographyAndLogo),
            ("configurações simplificadas usam a versão do aplicativo", SimplifiedSettingsAndApplicationVersion),
            ("configurações salvam no clique e resumem imagens", SettingsPersistAndSummarizeImages),
            ("idioma pt-BR/en-US persiste no app e instalador", LanguageSelectionPersists),
            ("conta proprietária e WinPE usam licença vitalícia protegida", OwnerLifetimeLicensePolicy),
            ("auto-update WiX valida manifesto e mantém compatibilidade antiga", WixAutoUpdateContract),
            ("notificações do programa usam sino destacado e indicador vermelho", AppNotificationVisualContract),
            ("dashboard admin é responsivo e persiste tema por usuário", AdminDashboardThemeContract),
            ("landing pública apresenta ecossistema, planos e acesso do cliente", PublicLandingPageContract),
            ("Área do Cliente segue painel de referência e foto Google", CustomerPortalVisualAndAvatarContract),
            ("seletores de arquivo e pasta usam o Explorer do Windows", LorvimexFilePickerContract),
            ("WinPE valida caminho SMB antes de conectar", WinPeNetworkSharePathContract),
            ("WinPE não é detectado apenas por SystemDrive", WinPeDetectionRequiresMiniNt),
            ("PXE não protege o Windows offline como disco do sistema em execução", PxeOfflineSystemDiskIsRestorable),
            ("WinPE PXE oculta ações, atualiza USB e mostra o estado do cabo", PxeWinPeRecoveryShellContract),
            ("WinPE inicia maximizado e desktop calcula área útil", WinPeAndDesktopMaximizationContract),
            ("Enter aciona restauração pronta e conclusão terminal", DefaultRestoreAndCompletionButtons),
            ("maximização respeita a área útil", MaximizedBounds),
            ("som de conclusão dispara uma única vez", CompletionSound),
            ("voz bilíngue anuncia conclusão, disco lento, falha e cancelamento", SpeechAnnouncementContract),
            ("progresso paralelo é agregado e monotônico", ParallelProgressIsStable),
            ("progresso intenso é coalescido fora da fila da UI", DispatcherProgressIsCoalesced),
            ("tela de progresso ampliada segue as cores do produto", ProgressOverlayVisualContract),
            ("tema Equipment Light foi removido e configurações antigas migram para Claro", EquipmentLightThemeContract),
            ("ferramenta SMART usa layout tipo CrystalDisk", SmartToolCrystalDiskLayoutContract),
            ("ferramentas avançadas abrem janelas e protegem WinPE", AdvancedToolsWindowContract),
            ("modos automáticos persistem sem tocar nos motores", BackupAutomationContract),
            ("WinPE emite UIDs uma vez e registra duração por imagem", WinPeMediaIdentityAndTiming),
            ("WinPE usa os motores de imagem e oculta a clonagem", WinPeUsesProductionDiskEngines),
            ("backup e restauração de arquivos com progresso real", FileBackupRoundTrip),
            ("cancelamento remove pacote parcial", FileBackupCancellation),
            ("percentual pequeno não fica zerado", SmallProgressIsVisible),
            ("SMART ausente não inventa saúde", MissingSmartDoesNotInventHealth),
            ("SMART distinto permanece distinto por disco", DistinctSmartHealthPerDisk),
            ("classificador SMART respeita zonas de vida útil", DiskHealthWearZones),
            ("classificador SMART força estados críticos", DiskHealthForcedCriticalStates),
            ("temperatura SMART tem cor independente", DiskHealthTemperatureZones),
            ("reserva NVMe e setores usam o pior estado", DiskHealthSpareAndSectorZones),
            ("mudança de saúde SMART dispara evento", DiskHealthTransitionEvent),
            ("limites SMART podem vir do appsettings", DiskHealthConfigurationOverride),
            ("parser NVMe mantém saúde própria", NvmeHealthParser),
            ("parser SAT não cria percentual sem atributo", SatHealthParser),
            ("smartctl usa alias físico e preserva NVMe", SmartCtlWindowsPathAndParser),
            ("WinPE empacota smartctl e preserva a leitura SMART", WinPeSmartToolsPackagingContract),
            ("cache compacto pronto dispensa nova reserva de espaço", CompactRestoreCleanupIsDeferred),
            ("smartctl reconhece vida ATA e nomes de docks", SmartCtlAtaLifeAndBridgeNames),
            ("identidade PNP sobrevive à renumeração e separa baias", StableDiskIdentity),
            ("card de deploy começa desmarcado", DeployTargetStartsUnselected),
            ("resultado final dos destinos sobrevive à atualização da lista", DeployTargetResultPersistenceContract),
            ("disco protegido pelo usuário vira somente origem", UserProtectedDiskIsSourceOnly),
            ("disco offline pode ser selecionado para restauração", OfflineDeployTargetCanBeSelected),
            ("inicialização preserva discos offline e backup lê sem reenumerar", OfflineDisksGoOnlineAtStartup),
            ("restore limpa disco offline e atualização força rescan PnP", DiskPulseAndHardwareRescan),
            ("inventário nativo aparece mesmo quando WMI trava", NativeInventoryFallbackContract),
            ("BRDX antiga e canônica escolhem automaticamente o caminho correto", DirectCompactRestoreContract),
            ("backup prepara BRDX canônica para restore direto menor", CanonicalBackupContract),
            ("seleção de deploy respeita limite de quatro discos", DeployTargetSelectionLimit),
            ("restore paralelo inicia destinos simultaneamente", RestoreParallelScheduling),
            ("restore sequencial respeita fila e política de erro", RestoreSequentialScheduling),
            ("restore permite reutilizar o disco de origem da imagem", RestoreAllowsOriginalSourceDisk),
            ("clone exibe destinos offline e bloqueia destinos inseguros", CloneTargetSelectionAndAdvancedOptions),
            ("seletor de dimensionamento compartilhado entre clone e restore", SharedResizeSelectorSource),
            ("restore mostra dois cards e confirmação visual própria", RestoreGridAndConfirmationDesign),
            ("instalador empacota runtime e DLLs autocontidos", SelfContainedInstallerContract),
            ("menu contextual do histórico segue a identidade visual", HistoryContextMenuDesign),
            ("layout compacto, modo sequencial e seletor de discos coerente", CompactRestoreAndPickerDesign),
            ("histórico usa card compacto, hover legível e busca luminosa", HistoryCardVisualAndHover),
            ("filtros e modos do histórico compartilham os mesmos dados", HistoryFiltersAndViewModes),
            ("histórico exclui imagem só após confirmação permanente", HistoryRemoval),
            ("restore registra imagens externas no histórico", RestoreAddsExternalImageToHistory),
        };
        try
        {
            // Tests run strictly one after another because each is awaited before the next starts;
            // none run in parallel.
            foreach (var (name, run) in tests)
            {
                // Written without a newline, so the later "OK" or "FALHOU" ends up on the same
                // line as the test name.
                await output.WriteAsync($"[TEST operação] {name}... ");
                // Any exception here skips every remaining test, so a failure early in the list
                // hides the results of later tests.
                await run(root);
                await output.WriteLineAsync("OK");
            }
            await output.WriteLineAsync("Todos os testes seguros da interface de processo passaram.");
            return 0;
        }
        catch (Exception exception)
        {
            // The failure marker completes the line left open by the test name, followed by the
            // full exception text including the stack trace.
            await output.WriteLineAsync("FALHOU");
            await output.WriteLineAsync(exception.ToString());
            App.Log($"OPERATION SELFTEST FALHOU: {exception}");
            return 2;
        }
        finally
        {
            // Runs after both the success and failure returns, so the temporary folder is removed
            // even when a test throws.
            TryDeleteDirectory(root);
        }
    }

    /// <summary>Contrato de rede do Windows PE. O caminho completo de um compartilhamento não
    /// pode ser tratado como raiz SMB: a conexão usa apenas o servidor e o compartilhamento.</summary>
    private static Task WinPeNetworkSharePathContract(string _)
    {
        // Worked example: "\\servidor\imagens\backups" must reduce to "\\servidor\imagens",
        // dropping the subfolder so only server and share are used to connect.
        AssertEqual(@"\\servidor\imagens", WinPeNetworkShareService.GetShareRoot(@"\\servidor\imagens\backups"), "caminho SMB deve conectar apenas à raiz do compartilhamento");
        // Each input must be rejected: a local drive path, a server name with no share, and a
        // share component of "..".
        foreach (string invalid in new[] { @"C:\imagens", @"\\servidor", @"\\servidor\.." })
        {
            // The InvalidOperationException is not an ArgumentException, so it escapes the empty
            // catch and fails the test. Any ArgumentException, including derived types, counts as
            // a correct rejection.
            try { WinPeNetworkShareService.GetShareRoot(invalid); throw new InvalidOperationException("Caminho inválido aceito: " + invalid); }
            catch (ArgumentException) { }
        }
        return Task.CompletedTask;
    }

    private static Task WinPeDetectionRequiresMiniNt(string _)
    {
        // This test checks the service's source text rather than running detection, so it passes
        // or fails on exact spelling in that file.
        var source = File.ReadAllText(FindRepositoryFile(Path.Combine("Services", "WinPeCreationService.cs")));
        // Both conditions must hold: the exact SystemDrive environment-variable call must not
        // appear, and the MiniNT registry path must appear. Ordinal comparison makes casing and
        // spacing significant.
        Assert(!source.Contains("Environment.GetEnvironmentVariable(\"SystemDrive\")", StringComparison.Ordinal)
            && source.Contains(@"SYSTEM\CurrentControlSet\Control\MiniNT", StringComparison.Ordinal),
            "uma variável de ambiente isolada não pode acionar o comportamento de reinício do WinPE");
        return Task.CompletedTask;
    }

    private static Task PxeOfflineSystemDiskIsRestorable(string _)
    {
        // Only the generated PowerShell text is inspected; the script is never executed. With this
        // argument set it must force the WinPE flag on.
        var script = DiskInventoryService.BuildFallbackInventoryScript("X", false, true);
        // All three fragments are required, so boot and system flags are cleared whenever the
        // script sees WinPE. Offline Windows disks then stay selectable as restore targets.
        Assert(script.Contains("$isWinPe = $true", StringComparison.Ordinal)
            && script.Contains("IsBoot = if ($isWinPe) { $false }", StringComparison.Ordinal)
            && script.Contains("IsSystem = if ($isWinPe) { $false }", StringComparison.Ordinal),
            "no PXE, flags do Windows offline não podem bloquear os discos físicos");
        return Task.CompletedTask;
    }

    private static Task PxeWinPeRecoveryShellContract(string _)
    {
        // Four files are read as plain text. The PXE server file sits under the automation folder,
        // outside the main application tree.
        var window = File.ReadAllText(FindRepositoryFile("MainWindow.xaml"));
        var viewModel = File.ReadAllText(FindRepositoryFile(Path.Combine("ViewModels", "MainViewModel.cs")));
        var diskService = File.ReadAllText(FindRepositoryFile(Path.Combine("Services", "WindowsDiskOnlineService.cs")));
        var pxeServer = File.ReadAllText(FindRepositoryFile(Path.Combine("automation", "ValraVia", "PxeBootHttpServer.cs")));
        // The XAML must expose the history-options visibility binding, and the view model must
        // decide it from the runtime WinPE manifest's PXE profile.
        Assert(window.Contains("PxeHistoryOptionsVisibility", StringComparison.Ordinal)
            && viewModel.Contains("UsesPxeFeatureProfile(_runtimeWinPeManifest)", StringComparison.Ordinal),
            "três pontos do histórico devem sumir somente no perfil PXE");
        // The network indicator needs both bindings in the window, an Ethernet interface check,
        // and a two-second timer interval in the view model.
        Assert(window.Contains("WinPeNetworkStatusText", StringComparison.Ordinal)
            && window.Contains("IsWinPeNetworkConnected", StringComparison.Ordinal)
            && viewModel.Contains("NetworkInterfaceType.Ethernet", StringComparison.Ordinal)
            && viewModel.Contains("Interval = TimeSpan.FromSeconds(2)", StringComparison.Ordinal),
            "barra do WinPE deve atualizar o estado do cabo sem bloquear a interface");
        // The negative checks cover the whole disk service file, not just the USB refresh. Adding
        // Format-Volume or Clear-Disk anywhere in it fails this test.
        Assert(viewModel.Contains("RefreshRemovableStorageAsync", StringComparison.Ordinal)
            && diskService.Contains("Update-HostStorageCache", StringComparison.Ordinal)
            && diskService.Contains("$_.BusType -eq 'USB'", StringComparison.Ordinal)
            && diskService.Contains("Add-PartitionAccessPath -AssignDriveLetter", StringComparison.Ordinal)
            && !diskService.Contains("Format-Volume", StringComparison.Ordinal)
            && !diskService.Contains("Clear-Disk", StringComparison.Ordinal),
            "seletor WinPE deve atualizar somente mídias USB sem formatar ou limpar discos");
        // The exact iPXE kernel line is required, including the "quiet gui" arguments and the
        // ${base} variable spelling.
        Assert(pxeServer.Contains("kernel ${base}/ipxe/wimboot quiet gui", StringComparison.Ordinal),
            "wimboot PXE deve manter o boot gráfico para usar a resolução nativa");
        return Task.CompletedTask;
    }

    private static Task WinPeAndDesktopMaximizationContract(string _)
    {
        var codeBehind = File.ReadAllText(FindRepositoryFile("MainWindow.xaml.cs"));
        // All five snippets must be present in the code-behind, but their order and placement are
        // not checked.
        Assert(codeBehind.Contains("WindowState = WindowState.Maximized;", StringComparison.Ordinal)
            && codeBehind.Contains("if (WinPeCreationService.IsRunningInWindowsPe())", StringComparison.Ordinal)
            && codeBehind.Contains("CalculateMaximizedBounds(", StringComparison.Ordinal)
            && codeBehind.Contains("DarkTopActionsColumn.Width = new GridLength(isWinPe ? 430 : 320)", StringComparison.Ordinal)
            && codeBehind.Contains("chrome.ResizeBorderThickness = WindowState == WindowState.Maximized", StringComparison.Ordinal),
            "WinPE deve abrir maximizado e o desktop não pode deixar bordas de resize visíveis");
        // The two calls differ only in the second argument, which must move the shell height from
        // 810 to 756 with the other inputs unchanged.
        AssertEqual(756d, MainWindow.CalculateResponsiveShellHeight(true, true, 0, 0),
            "WinPE escuro deve usar a mesma superfície 16:9 legível do tema claro");
        AssertEqual(810d, MainWindow.CalculateResponsiveShellHeight(true, false, 0, 0),
            "modo escuro do desktop deve preservar o layout responsivo publicado");
        return Task.CompletedTask;
    }

    private static Task DefaultRestoreAndCompletionButtons(string _)
    {
        var window = File.ReadAllText(FindRepositoryFile("MainWindow.xaml"));
        var hudOverlay = File.ReadAllText(FindRepositoryFile(Path.Combine("Views", "CloneProcessHudOverlay.xaml")));
        var classicOverlay = File.ReadAllText(FindRepositoryFile(Path.Combine("Views", "CloneProcessOverlayClassic.xaml")));
        // Enter starts a restore only while the bound IsRestoreStartDefault value is true, because
        // the default-button flag follows that binding.
        Assert(window.Contains("IsDefault=\"{Binding IsRestoreStartDefault}\"", StringComparison.Ordinal),
            "botão Iniciar Restauração deve aceitar Enter apenas na etapa pronta");
        // Both overlay themes must bind IsDefault to IsCompleted. Changing only one theme fails
        // the test.
        Assert(hudOverlay.Contains("IsDefault=\"{Binding IsCompleted}\"", StringComparison.Ordinal)
            && classicOverlay.Contains("IsDefault=\"{Binding IsCompleted}\"", StringComparison.Ordinal),
            "botão Concluído deve aceitar Enter nos dois temas, somente no estado final");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Walks one clone through preparation, analysis, copying, resizing, verification and
    /// completion, checking visible state after each step.
    /// </summary>
    private static Task CloneStateFlow(string _)
    {
        var viewModel = NewViewModel();
        // The source reports used bytes and the target reports total size; the third argument is
        // passed as display text.
        viewModel.Begin(
            new DiskInfo { Model = "ADATA NVMe 256GB", UsedBytes = 135_600_000_000L },
            new DiskInfo { Model = "Samsung SSD 500GB", SizeBytes = 500_000_000_000L },
            "Usar todo o destino");
        AssertEqual(CloneProcessState.Preparing, viewModel.State, "a clonagem deve iniciar em preparação");
        Assert(viewModel.IsCancellationButtonVisible, "Cancelar deve estar visível na preparação");
        // Completion options must be fully opaque and available before any progress is reported,
        // not revealed at the end.
        AssertEqual(1d, viewModel.CompletionOptionsOpacity, "Ao concluir deve aparecer desde o início");
        Assert(viewModel.AreCompletionOptionsAvailable, "ações ao concluir devem estar disponíveis desde o início");
        // Detail cards use a 2% threshold, so they must start hidden at zero progress.
        AssertEqual(0d, viewModel.DetailCardsOpacity, "cards não devem aparecer antes de 2%");
        AssertEqual("Preparando", viewModel.StageTitle, "título inicial deve ser curto");
        AssertEqual("Só um instante...", viewModel.StageDescription, "descrição inicial deve ser curta");

        // At 1.5% the card threshold is not yet crossed. The move to Analyzing and the "Lendo"
        // title come from the engine's stage text, not from the percentage.
        viewModel.Report(Progress("Preparando plano", 1.5, 1, 100));
        AssertEqual(CloneProcessState.Analyzing, viewModel.State, "preparação do motor deve entrar em análise");
        AssertEqual("Lendo", viewModel.StageTitle, "texto técnico do motor deve virar título curto");
        AssertEqual(0d, viewModel.DetailCardsOpacity, "cards ainda devem ficar ocultos abaixo de 2%");

        // 3% is the first value above the 2% threshold.
        viewModel.Report(Progress("Copiando dados", 3, 3, 100));
        // Visual progress eases toward the reported value, so the test advances it to the target
        // before reading the opacity.
        AdvanceVisualToTarget(viewModel);
        AssertEqual(1d, viewModel.DetailCardsOpacity, "cards devem aparecer depois de 2%");
        viewModel.Report(Progress("Copiando dados", 24, 24, 100));
        AdvanceVisualToTarget(viewModel);
        AssertEqual(CloneProcessState.Copying, viewModel.State, "dados reais devem entrar em cópia");
        Assert(viewModel.DetailCardsOpacity > 0, "cards de velocidade e discos devem entrar durante a cópia");
        Assert(viewModel.TransferRateText.Contains("MB/s", StringComparison.Ordinal), "velocidade deve ficar visível durante a cópia");

        // 98.8% is still below 99, so the cards must stay fully visible.
        viewModel.Report(Progress("Copiando dados", 98.8, 98, 100));
        AdvanceVisualToTarget(viewModel);
        AssertEqual(1d, viewModel.DetailCardsOpacity, "cards devem permanecer inteiros até antes de 99%");
        // 99.4% falls in the final 99% band, where the cards must collapse completely to zero
        // opacity.
        viewModel.Report(Progress("Copiando dados", 99.4, 99, 100));
        AdvanceVisualToTarget(viewModel);
        AssertEqual(0d, viewModel.DetailCardsOpacity, "cards devem recolher completamente no trecho final de 99%");

        // The percentage drops from 99.4 to 82 here, yet the state still becomes Resizing. The
        // stage text drives the state, and this test makes no assertion on the reported
        // percentage.
        viewModel.Report(Progress("Ajustando partições", 82, 82, 100));
        AssertEqual(CloneProcessState.Resizing, viewModel.State, "ajuste deve entrar em redimensionamento");
        // Verification is entered by an explicit call rather than by a progress report, and
        // cancellation stays offered during it.
        viewModel.BeginVerifying();
        AssertEqual(CloneProcessState.Verifying, viewModel.State, "a conclusão deve passar por verificação");
        Assert(viewModel.IsCancellationButtonVisible, "Cancelar deve permanecer visível na verificação");
        // Completion is also explicit; it is the only step in this flow that makes the progress
        // text read 100%.
        viewModel.Complete();
        AssertEqual(CloneProcessState.Completed, viewModel.State, "verificação deve concluir");
        // Earlier reports up to 99.4% never showed 100%, so this value comes from Complete alone.
        AssertEqual("100%", viewModel.ProgressText, "100% só deve aparecer ao concluir");
        Assert(!viewModel.IsCancellationButtonVisible, "Cancelar deve sumir no estado terminal");
        AssertEqual("Concluído", viewModel.AcknowledgeButtonText, "o botão terminal deve voltar aos menus");
        return Task.CompletedTask;
    }
}
