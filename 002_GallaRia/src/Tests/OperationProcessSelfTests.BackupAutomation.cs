/*
 * Exercises backup automation, localization and the progress screen end to end. Each private
 * static method builds real stores and view models over a folder under the given root, drives them
 * through a sequence of states, and asserts the resulting labels, flags and values, failing with a
 * Portuguese message that names the broken behaviour. Two checks also read XAML, C#, project and
 * installer files as plain text and test only for exact ordinal substrings, so they guard the
 * wiring between layers rather than runtime behaviour. Every method returns an already completed
 * Task, so the work runs synchronously despite the signature.
 */
using GallaRia.Models;
using GallaRia.Services;
using GallaRia.ViewModels;

namespace GallaRia.Tests;

public static partial class OperationProcessSelfTests {
    /// <summary>
    /// Round-trips one plan through the store, then checks the schedule description, the pause and
    /// resume labels, the runner's due and upcoming decisions, the shared notification events, and
    /// the textual wiring of UI, service, tray monitor and installer. The plan view model wraps the
    /// same loaded instance, so mutating loaded later is expected to change its labels without
    /// rebuilding the view model.
    /// </summary>
    private static Task BackupAutomationContract(string root) {
        // A dedicated subfolder keeps the plan and notification files of this check apart from the
        // files other checks create under the same root.
        var runtimeRoot = Path.Combine(root, "backup-automation");
        var paths = new AppPaths(runtimeRoot);
        var store = new BackupAutomationPlanStore(paths);
        // An interval of 2 with unit Days and a start of 20:30 is what the description assertion
        // expects to render as "A cada 2 dias às 20:30". Of the other fields, only Id and Kind are
        // compared after the round trip.
        var plan = new BackupAutomationPlan {
            Id = "plan-lab",
            Name = "Imagem diária",
            Kind = BackupAutomationKind.ScheduledImage,
            SourceIdentity = "MEDIA:LAB|SIZE:1024",
            SourceModel = "Disco de laboratório",
            SourceSizeBytes = 1024L,
            DestinationDirectory = Path.Combine(runtimeRoot, "images"),
            IntervalValue = 2,
            IntervalUnit = BackupIntervalUnit.Days,
            DailyStartTime = new TimeSpan(20, 30, 0)
        };
        // Single() after Load requires the store to hold exactly this one plan, so a duplicate
        // entry or an empty result makes the check throw here.
        store.Save(plan);
        var loaded = store.Load().Single();
        AssertEqual(plan.Id, loaded.Id, "plano automático não preservou a identidade");
        AssertEqual(BackupAutomationKind.ScheduledImage, loaded.Kind, "plano automático mudou de tipo");
        // The same Portuguese sentence is the catalog key checked under English in
        // LanguageSelectionPersists, so rewording it here breaks both checks.
        AssertEqual("A cada 2 dias às 20:30", BackupAutomationScheduler.Describe(loaded), "descrição do intervalo diário ficou ambígua");
        var scheduledViewModel = new BackupAutomationPlanViewModel(loaded);
        AssertEqual("Pausar tarefa", scheduledViewModel.ToggleActionLabel, "rotina ativa deve oferecer pausa explícita");
        // Enabled and State are changed together, and the same view model instance is then
        // expected to report the paused status and the resume action.
        loaded.Enabled = false;
        loaded.State = BackupAutomationState.Paused;
        AssertEqual("Pausado", scheduledViewModel.StatusLabel, "rotina pausada deve aparecer como pausada no Histórico");
        AssertEqual("Retomar tarefa", scheduledViewModel.ToggleActionLabel, "rotina pausada deve poder ser retomada sem recriação");
        // The plan is put back to enabled and active. The history item built from loaded further
        // down relies on this to get the synced tag.
        loaded.Enabled = true;
        loaded.State = BackupAutomationState.Active;
        // IsDue is probed on both sides of now: one minute in the past must count as due, five
        // minutes ahead must not. Five minutes ahead must also fall inside the window where
        // ShouldNotifyUpcoming announces an imminent run.
        loaded.NextRunAtUtc = DateTimeOffset.UtcNow.AddMinutes(-1);
        Assert(BackupAutomationRunner.IsDue(loaded, DateTimeOffset.UtcNow), "Serviço Lorvimex deve reconhecer uma rotina vencida");
        loaded.NextRunAtUtc = DateTimeOffset.UtcNow.AddMinutes(5);
        Assert(!BackupAutomationRunner.IsDue(loaded, DateTimeOffset.UtcNow), "Serviço Lorvimex não pode antecipar uma rotina futura");
        Assert(BackupAutomationRunner.ShouldNotifyUpcoming(loaded, DateTimeOffset.UtcNow), "Serviço Lorvimex deve avisar antes de iniciar uma rotina próxima");
        // The event store is built over the same AppPaths as the plan store. The test expects
        // exactly one stored event after a single Publish, with its message kept intact.
        var notificationEvents = new AutomationNotificationEventStore(paths);
        notificationEvents.Publish("Teste Lorvimex", "Rotina pronta", "info");
        AssertEqual("Rotina pronta", notificationEvents.Load().Single().Message, "monitor não conseguiu compartilhar notificações com o serviço");
        // From here on, the check reads repository files as text, so it needs the source tree to
        // be present alongside the built tests.
        var xaml = File.ReadAllText(FindRepositoryFile("MainWindow.xaml"));
        var viewModel = File.ReadAllText(FindRepositoryFile(Path.Combine("ViewModels", "MainViewModel.cs")));
        var runner = File.ReadAllText(FindRepositoryFile(Path.Combine("Services", "BackupAutomationRunner.cs")));
        var notify = File.ReadAllText(FindRepositoryFile(Path.Combine("Services", "AutomationNotificationService.cs")));
        var serviceWorker = File.ReadAllText(FindRepositoryFile(Path.Combine("automation", "Lorvimex.Automation.Service", "AutomationWorker.cs")));
        var serviceProgram = File.ReadAllText(FindRepositoryFile(Path.Combine("automation", "Lorvimex.Automation.Service", "Program.cs")));
        var monitorProgram = File.ReadAllText(FindRepositoryFile(Path.Combine("automation", "SoltaNex", "Program.cs")));
        var product = File.ReadAllText(FindRepositoryFile(Path.Combine("installer", "WixBurn", "Lorvimex.ProductMsi", "Product.wxs")));
        var project = File.ReadAllText(FindRepositoryFile("Lorvimex.CloneMaster.11.csproj"));
        // Every comparison is ordinal, so any change of accents, casing or spacing in these XAML
        // labels fails the check even when the on-screen meaning is unchanged.
        Assert(xaml.Contains("IMAGEM ÚNICA", StringComparison.Ordinal) && xaml.Contains("BACKUP AGENDADO", StringComparison.Ordinal) && xaml.Contains("ESPELHAMENTO AGENDADO", StringComparison.Ordinal) && xaml.Contains("Não é RAID em tempo real", StringComparison.Ordinal), "a Central de Backup deve nomear e diferenciar claramente os três modos");
        // Mixes positive and negative substrings. The view model must pick the Single workspace in
        // Windows PE and the chooser elsewhere, and the runner must construct the production
        // adapter directly rather than hold the named engine field.
        Assert(viewModel.Contains("BackupWorkspaceMode = IsRunningInWindowsPe ? \"Single\" : \"Chooser\"", StringComparison.Ordinal) && !runner.Contains("_lorvimexEngine", StringComparison.Ordinal) && runner.Contains("new LorvimexEngineAdapter()", StringComparison.Ordinal), "o WinPE deve abrir somente Imagem única e o agendador deve reutilizar o adaptador de produção");
        // The negative checks on the two old section headings expect routines to appear only
        // inside the history cards. The three command names tie the card menu to pause, cancel and
        // delete.
        Assert(xaml.Contains("x:Key=\"BackButtonStyle\"", StringComparison.Ordinal) && xaml.Contains("x:Key=\"ModernComboBoxStyle\"", StringComparison.Ordinal) && xaml.Contains("x:Key=\"HistoryActionsContextMenu\"", StringComparison.Ordinal) && xaml.Contains("Cancelar definitivamente", StringComparison.Ordinal) && xaml.Contains("Apagar tarefa", StringComparison.Ordinal) && !xaml.Contains("ROTINAS AUTOMÁTICAS", StringComparison.Ordinal) && !xaml.Contains("ROTINAS CONFIGURADAS", StringComparison.Ordinal) && viewModel.Contains("PauseOrResumeHistoryAutomationCommand", StringComparison.Ordinal) && viewModel.Contains("CancelHistoryAutomationCommand", StringComparison.Ordinal) && viewModel.Contains("DeleteHistoryAutomationCommand", StringComparison.Ordinal), "Histórico deve integrar rotinas aos cards e oferecer pausa, cancelamento e exclusão nos três pontos");
        // The three items cover the status rules. A synced archive tied to an active plan shows
        // "Sincronizado", a synced archive with no plan shows an empty label, and a missing
        // archive with no plan shows only "Não encontrado".
        var manualHistoryItem = new HistoryItemViewModel(new HistoryItem { Name = "Imagem diária", ArchivePath = Path.Combine(runtimeRoot, "images", "daily.brdx") }, PathStatus.Synced(), loaded);
        var singleImageItem = new HistoryItemViewModel(new HistoryItem { Name = "Imagem única", ArchivePath = Path.Combine(runtimeRoot, "images", "single.brdx") }, PathStatus.Synced(), null);
        var missingItem = new HistoryItemViewModel(new HistoryItem { Name = "Imagem removida", ArchivePath = Path.Combine(runtimeRoot, "images", "missing.brdx") }, PathStatus.Missing(), null);
        AssertEqual("Sincronizado", manualHistoryItem.StatusLabel, "somente uma rotina ativa deve receber a tag Sincronizado");
        AssertEqual("", singleImageItem.StatusLabel, "imagem única existente não deve exibir tag de sincronização");
        AssertEqual("Não encontrado", missingItem.StatusLabel, "imagem única removida deve exibir somente Não encontrado");
        // Method and class names in the runner and notification service are pinned as text, so
        // renaming any of them requires updating this assertion.
        Assert(runner.Contains("ShowStartingAsync", StringComparison.Ordinal) && runner.Contains("ShowCompletedAsync", StringComparison.Ordinal) && runner.Contains("ShowFailedAsync", StringComparison.Ordinal) && notify.Contains("NotifyIcon", StringComparison.Ordinal), "executor automático deve avisar início, sucesso e falha mesmo com a interface fechada");
        // The command-line switch, the Windows service registration, the worker method name and
        // the notification file name must all appear. This ties the runner, the service worker and
        // the tray monitor together without the main interface running.
        Assert(runner.Contains("--run-due-automation-plans", StringComparison.Ordinal) && serviceProgram.Contains("AddWindowsService", StringComparison.Ordinal) && serviceWorker.Contains("RunDuePlansAsync", StringComparison.Ordinal) && monitorProgram.Contains("automation-notifications.json", StringComparison.Ordinal), "Serviço Lorvimex e monitor de bandeja devem executar e notificar rotinas sem a interface aberta");
        // The project must exclude the automation folder from compilation through an MSBuild
        // Compile Remove item, so the service and monitor sources stay out of the main application
        // build.
        Assert(product.Contains("ServiceInstall", StringComparison.Ordinal) && product.Contains("GallaRiaAutomationMonitor", StringComparison.Ordinal) && project.Contains("Compile Remove=\"automation\\**\\*.cs\"", StringComparison.Ordinal), "instalador deve registrar o serviço/monitor sem incorporar seus fontes ao aplicativo principal");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks localization in order. First, the chosen language must persist through the settings
    /// store. Then strings and visual trees must translate under English, including switches back
    /// and forth between languages. Last, the language wiring in XAML, the view model, the splash
    /// code and the installer is checked as text.
    /// </summary>
    private static Task LanguageSelectionPersists(string root) {
        // A GUID-named folder makes Load start from the store's defaults for an empty folder, so
        // no earlier run can leak a language value into this check.
        var store = new ApplicationSettingsStore(new AppPaths(Path.Combine(root, $"language-{Guid.NewGuid():N}")));
        var settings = store.Load();
        settings.Language = "en-US";
        store.Save(settings);
        AssertEqual("en-US", store.Load().Language, "idioma escolhido deve sobreviver ao reinício");
        // Initialize and SetLanguage change process-wide state. The finally block resets to pt-BR,
        // so a failed assertion cannot leave English active for the checks that run afterwards.
        try {
            LocalizationService.Initialize("en-US");
            // Each assertion passes a complete Portuguese sentence, with its punctuation and
            // embedded numbers such as partition 3, and expects the complete English sentence
            // back.
            AssertEqual("Settings", LocalizationService.Translate("Configurações"), "catálogo inglês não traduziu Configurações");
            AssertEqual("View available restore points and backups.", LocalizationService.Translate("Veja os pontos de restauração e backups disponíveis."), "catálogo inglês não cobriu a descrição do Histórico");
            AssertEqual("Choose how partitions will be adjusted on the target disk.", LocalizationService.Translate("Escolha como as partições serão ajustadas no disco de destino."), "catálogo inglês não cobriu as opções avançadas");
            AssertEqual("Write protection will be removed during restore", LocalizationService.Translate("Proteção de escrita será removida ao restaurar"), "tratamento de destino BitLocker/somente leitura ficou sem tradução inglesa");
            AssertEqual("BitLocker detected on partition 3; locating unlocked NTFS volume", LocalizationService.Translate("BitLocker detectado na partição 3; localizando volume NTFS desbloqueado"), "mapeamento Smart do backup BitLocker ficou sem tradução inglesa");
            AssertEqual("BitLocker unlocked; NTFS used-block map validated", LocalizationService.Translate("BitLocker desbloqueado; mapa NTFS de blocos usados validado"), "conclusão da análise Smart BitLocker ficou sem tradução inglesa");
            AssertEqual("Partition 3 uses BitLocker, but it is not unlocked as NTFS. Unlock the volume in Windows/WinPE and try again. CloneMaster will not automatically fall back to a full RAW backup.", LocalizationService.Translate("A partição 3 usa BitLocker, mas não está desbloqueada como NTFS. Desbloqueie o volume no Windows/WinPE e tente novamente. O CloneMaster não fará fallback RAW integral automaticamente."), "erro de BitLocker bloqueado ficou parcialmente em português");
            AssertEqual("BitLocker partition 3 was opened, but the NTFS used-block map could not be validated. No full RAW image was created.", LocalizationService.Translate("A partição BitLocker 3 foi aberta, mas o mapa NTFS de blocos usados não pôde ser validado. Nenhuma imagem RAW integral foi criada."), "erro de bitmap BitLocker ficou parcialmente em português");
            AssertEqual("Expanding Windows to use the entire target", LocalizationService.Translate("Expandindo o Windows para usar todo o destino"), "etapa de expansão do restore ficou em português");
            AssertEqual("Restored layout not recognized: RAW", LocalizationService.Translate("Layout restaurado não reconhecido: RAW"), "falha real de reenumeração do layout ficou em português");
            AssertEqual("PowerShell returned a disk error with no readable details.", LocalizationService.Translate("O PowerShell retornou um erro de disco sem detalhes legíveis."), "fallback de erro do PowerShell ficou em português");
            AssertEqual("The data was written, but Windows did not complete the final target layout adjustment.", LocalizationService.Translate("Os dados foram gravados, mas o Windows não concluiu o ajuste final do layout dos destinos."), "resumo de falha real do layout ficou em português");
            // The summary embeds counts. The English result must carry 2, 0, 1 and 0 into the same
            // positions, so numbers inside a sentence have to survive translation.
            AssertEqual("Restore finished: 2 completed, 0 removed, 1 failure(s) and 0 not run.", LocalizationService.Translate("Restauração finalizada: 2 concluído(s), 0 removido(s), 1 falha(s) e 0 não executado(s)."), "resumo terminal do restore não foi traduzido integralmente");
            AssertEqual("WinPE does not use sign-in. Authorization is issued by the installed CloneMaster when this media is created or updated.", LocalizationService.Translate("O WinPE não usa login. A autorização é emitida pelo CloneMaster instalado no momento da criação ou atualização desta mídia."), "catálogo inglês não cobriu licença e atualização do WinPE");
            AssertEqual("Back to backup modes", LocalizationService.Translate("Voltar aos modos de backup"), "botão de retorno dos modos automáticos ficou em português");
            AssertEqual("SCHEDULED MIRROR", LocalizationService.Translate("ESPELHAMENTO AGENDADO"), "título do espelhamento ficou em português");
            AssertEqual("Every 2 days at 20:30", LocalizationService.Translate("A cada 2 dias às 20:30"), "descrição do intervalo automático misturou idiomas");
            AssertEqual("Cancel schedule", LocalizationService.Translate("Cancelar agendamento"), "ação de cancelar rotina ficou em português");
            AssertEqual("Automatic execution canceled", LocalizationService.Translate("Execução automática cancelada"), "estado cancelado da rotina ficou em português");
            // The routine name and source are already English here. Only the surrounding template
            // is expected to change, and the typographic quotes must be kept.
            AssertEqual("Routine “Daily image” will start now. Source: Lab disk.", LocalizationService.Translate("A rotina “Daily image” iniciará agora. Origem: Lab disk."), "notificação de início automático misturou idiomas");
            // A small tree mixes the text holders ApplyToTree is expected to reach: a TextBlock's
            // Text and ToolTip, a Run inline inside another TextBlock, and a Button's string
            // Content.
            var run = new System.Windows.Documents.Run("Versão ");
            var paragraph = new System.Windows.Controls.TextBlock();
            paragraph.Inlines.Add(run);
            var textBlock = new System.Windows.Controls.TextBlock { Text = "Seus dados sempre seguros e acessíveis.", ToolTip = "Mais opções" };
            var button = new System.Windows.Controls.Button { Content = "Restaurar" };
            var panel = new System.Windows.Controls.StackPanel();
            panel.Children.Add(textBlock);
            panel.Children.Add(paragraph);
            panel.Children.Add(button);
            LocalizationService.ApplyToTree(panel);
            AssertEqual("Your data is always safe and accessible.", textBlock.Text, "árvore visual não traduziu TextBlock");
            // ToolTip and Content are object-typed. The as-cast with ?? turns a non-string value
            // into an empty string, so the comparison fails instead of throwing.
            AssertEqual("More options", textBlock.ToolTip as string ?? "", "árvore visual não traduziu ToolTip");
            AssertEqual("Version ", run.Text, "árvore visual não traduziu texto composto por Run");
            AssertEqual("Restore", button.Content as string ?? "", "árvore visual não traduziu ContentControl");
            AssertEqual("No image selected", LocalizationService.Translate("Nenhuma imagem selecionada"), "frase dinâmica de restore ficou parcialmente traduzida");
            // After ApplyToTree, the element is expected to keep accepting later Text changes.
            // Assigning an image name must leave that name in place rather than bring back the
            // translated placeholder.
            var dynamicTextBlock = new System.Windows.Controls.TextBlock { Text = "Nenhuma imagem selecionada" };
            LocalizationService.ApplyToTree(dynamicTextBlock);
            AssertEqual("No image selected", dynamicTextBlock.Text, "placeholder da imagem não foi traduzido para inglês");
            dynamicTextBlock.Text = "Cliente-Backup-2026";
            AssertEqual("Cliente-Backup-2026", dynamicTextBlock.Text, "nome da imagem selecionada foi substituído pelo placeholder inglês anterior");
            AssertEqual("SMART: unavailable", LocalizationService.Translate("SMART: indisponível"), "estado SMART indisponível ficou parcialmente traduzido");
            AssertEqual("2. Select target(s)", LocalizationService.Translate("2. Selecionar destino(s)"), "etapa de destino do restore ficou parcialmente traduzida");
            AssertEqual("Access utilities for diagnostics, disk preparation, bootable USB creation, and QEMU testing.", LocalizationService.Translate("Acesse utilitários para diagnóstico, preparação de discos, criação de pendrive bootável e testes em QEMU."), "subtítulo de ferramentas ficou parcialmente traduzido");
            AssertEqual("Source not defined", LocalizationService.Translate("Origem não definida"), "origem dinâmica do backup ficou parcialmente traduzida");
            AssertEqual("Fast mode is active. Cloning finishes after writing and finalizing the target layout.", LocalizationService.Translate("Modo rápido ativo. A clonagem termina após gravar e finalizar o layout do destino."), "descrição dinâmica da clonagem ficou parcialmente traduzida");
            AssertEqual("Install Windows ADK with Deployment Tools, then install the Windows PE add-on.", LocalizationService.Translate("Instale o Windows ADK com Deployment Tools e depois o complemento Windows PE."), "ferramenta WinPE ainda misturou português e inglês");
            // Switching to pt-BR and applying to an English legacy text checks that translation
            // also runs from English back to Portuguese.
            var legacyInglish = new System.Windows.Controls.TextBlock { Text = "Health Status" };
            LocalizationService.SetLanguage("pt-BR");
            LocalizationService.ApplyToTree(legacyInglish);
            AssertEqual("Estado de saúde", legacyInglish.Text, "texto legado em inglês da ferramenta SMART não voltou para português");
            // Applying twice in Portuguese must leave the sentence untouched. The preposition "no"
            // inside it must not be read as the English answer No and replaced.
            var apostrophe = new System.Windows.Controls.TextBlock { Text = "Gravando no disco..." };
            LocalizationService.ApplyToTree(apostrophe);
            LocalizationService.ApplyToTree(apostrophe);
            AssertEqual("Gravando no disco...", apostrophe.Text, "o hook português não pode traduzir a preposição no como a resposta inglesa No");
            // Assigning a new sentence after ApplyToTree must also keep the preposition, so any
            // translation hooked to later text changes follows the same rule.
            apostrophe.Text = "Gravando no destino...";
            AssertEqual("Gravando no destino...", apostrophe.Text, "mensagens antigas também devem preservar a preposição no");
            // By contrast, a TextBlock whose whole text is No must still become Não.
            var isolatedNo = new System.Windows.Controls.TextBlock { Text = "No" };
            LocalizationService.ApplyToTree(isolatedNo);
            AssertEqual("Não", isolatedNo.Text, "a resposta inglesa isolada No deve continuar traduzida");
            apostrophe.Text = "Gravando no disco...";
            // Round trip from pt-BR to en-US and back on the same element. The Portuguese sentence
            // must return unchanged after being shown in English, so the element's Portuguese
            // source text has to remain recoverable.
            LocalizationService.SetLanguage("en-US");
            LocalizationService.ApplyToTree(apostrophe);
            AssertEqual("Writing to the disk...", apostrophe.Text, "a descrição de gravação deve ter tradução inglesa completa");
            LocalizationService.SetLanguage("pt-BR");
            LocalizationService.ApplyToTree(apostrophe);
            AssertEqual("Gravando no disco...", apostrophe.Text, "a troca de idioma deve restaurar o texto português sem corrompê-lo");
            LocalizationService.SetLanguage("en-US");
            // Status is set to a Portuguese word after construction, and under en-US DisplayStatus
            // is expected to yield the English word.
            var removedTarget = new DeployTargetViewModel(new DiskInfo { Number = "8", Model = "QEMU Lab Disk", SizeBytes = 137438953472L }, false, null, false);
            removedTarget.Status = "Removido";
            AssertEqual("Removed", removedTarget.DisplayStatus, "status dinâmico Removido do card não foi traduzido");
            // Under English, BeginRestore must already produce the translated stage title and
            // description, without any ApplyToTree call on the progress view model.
            var process = NewViewModel();
            process.BeginRestore("Imagem Windows", "Disco 8", "Ao mesmo tempo", 100L, false);
            AssertEqual("Preparing", process.StageTitle, "título dinâmico da tela de progresso não foi traduzido");
            AssertEqual("Just a moment...", process.StageDescription, "descrição dinâmica da tela de progresso não foi traduzida");
            // An unrecognized stored code falls back to pt-BR, so settings holding an unknown
            // language value keep the Portuguese interface.
            AssertEqual("pt-BR", LocalizationService.NormalizeLanguage("idioma-antigo"), "configuração legada sem idioma deve continuar em pt-BR");
        } finally {
            LocalizationService.Initialize("pt-BR");
        }
        // These text checks run after the finally block and do not depend on which language is
        // active.
        var mainXaml = File.ReadAllText(FindRepositoryFile("MainWindow.xaml"));
        var mainViewModel = File.ReadAllText(FindRepositoryFile(Path.Combine("ViewModels", "MainViewModel.cs")));
        var installerXaml = File.ReadAllText(FindRepositoryFile(Path.Combine("installer", "WixBurn", "Lorvimex.Bootstrapper", "MainWindow.xaml")));
        var installerLocalization = File.ReadAllText(FindRepositoryFile(Path.Combine("installer", "WixBurn", "Lorvimex.Bootstrapper", "InstallerLocalization.cs")));
        var appCode = File.ReadAllText(FindRepositoryFile("App.xaml.cs"));
        // Pins the language picker's bindings, style key, icon text and SelectedMark element. The
        // Chevron check expects the template to define no element with that name, and the view
        // model must copy SelectedLanguage into the settings it saves.
        Assert(mainXaml.Contains("ItemsSource=\"{Binding LanguageOptions}\"", StringComparison.Ordinal) && mainXaml.Contains("SelectedLanguage, Mode=TwoWay", StringComparison.Ordinal) && mainXaml.Contains("x:Key=\"LanguageComboBoxStyle\"", StringComparison.Ordinal) && mainXaml.Contains("Style=\"{StaticResource LanguageComboBoxStyle}\"", StringComparison.Ordinal) && mainXaml.Contains("Text=\"&#xE774;\"", StringComparison.Ordinal) && mainXaml.Contains("x:Name=\"SelectedMark\"", StringComparison.Ordinal) && !mainXaml.Contains("x:Name=\"Chevron\"", StringComparison.Ordinal) && mainViewModel.Contains("_settings.Language = SelectedLanguage", StringComparison.Ordinal), "configurações deve expor, estilizar e persistir o seletor pt-BR/en-US");
        // In Windows PE, the view model takes the language from the runtime media manifest, and
        // the XAML exposes a language toggle command next to separate visibility bindings for it
        // and the notification button.
        Assert(mainXaml.Contains("Command=\"{Binding ToggleWinPeLanguageCommand}\"", StringComparison.Ordinal) && mainXaml.Contains("Visibility=\"{Binding WinPeLanguageButtonVisibility}\"", StringComparison.Ordinal) && mainXaml.Contains("Visibility=\"{Binding DesktopNotificationButtonVisibility}\"", StringComparison.Ordinal) && mainViewModel.Contains("_runtimeWinPeManifest?.AppLanguage", StringComparison.Ordinal), "WinPE deve carregar o idioma da mídia e trocar o sino pelo seletor de idioma");
        // The splash window must apply the saved language after layout, so the first window the
        // user sees is already translated.
        Assert(appCode.Contains("LocalizationService.ApplyAfterLayout(splash)", StringComparison.Ordinal), "splash deve aplicar o idioma salvo antes de mostrar a janela principal");
        // The installer is expected to offer the same language options and to reference both
        // settings.json and the current-user registry hive, which lets the app pick up the
        // installer's choice.
        Assert(installerXaml.Contains("ItemsSource=\"{Binding LanguageOptions}\"", StringComparison.Ordinal) && installerLocalization.Contains("settings.json", StringComparison.Ordinal) && installerLocalization.Contains("Registry.CurrentUser", StringComparison.Ordinal), "instalador deve selecionar o idioma e compartilhá-lo com o aplicativo");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Separates the real value from the animated ring. Report sets OverallProgress at once, while
    /// VisualProgress moves only when AdvanceAnimation is called with a frame duration.
    /// </summary>
    private static Task SmoothVisualProgress(string root) {
        var process = NewViewModel();
        process.BeginBackup("Origem", "Destino", "Imagem", 100);
        process.Report(Progress("Salvando dados", 60d, 60, 100));
        AssertEqual(60d, process.OverallProgress, "valor real deve chegar imediatamente ao ViewModel");
        // Before any frame, the ring stays at 0 even though the real value is already 60.
        AssertEqual(0d, process.VisualProgress, "anel não deve saltar antes do primeiro quadro");
        // One frame at 60 frames per second must move the ring part of the way from 0 toward 60,
        // never all the way.
        process.AdvanceAnimation(1d / 60d);
        var firstStep = process.VisualProgress;
        Assert(firstStep > 0d && firstStep < 60d, "primeiro quadro deve avançar sem saltar diretamente para o destino");
        var previous = process.VisualProgress;
        // A second frame must raise the ring again and keep it at or below the real value, so the
        // easing neither stalls nor overshoots.
        process.AdvanceAnimation(1d / 60d);
        Assert(process.VisualProgress > previous && process.VisualProgress <= process.OverallProgress, "progresso interpolado deve avançar monotonicamente e nunca ultrapassar o real");
        // After the helper steps the animation, the ring must be within 0.0001 of the real value.
        // The tolerance allows for floating-point rounding, and the check requires the easing to
        // converge rather than approach forever.
        AdvanceVisualToTarget(process);
        Assert(Math.Abs(process.VisualProgress - process.OverallProgress) < 0.0001, "interpolação deve alcançar o valor real sem ficar atrasada indefinidamente");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Drives one backup through the titles and descriptions the progress screen shows: generic
    /// saving, the three numbered phases, then verification and completion.
    /// </summary>
    private static Task BackupStateFlow(string root) {
        var process = NewViewModel();
        // Starting a backup must select the Backup kind, the source role label and the single rate
        // label that set this screen apart from other operations.
        process.BeginBackup("Documentos", "D:\\Backups", "Pacote .lorvimex", 10000);
        AssertEqual(ProcessOperationKind.Backup, process.OperationKind, "tipo visual de backup incorreto");
        AssertEqual("Origem", process.SourceRoleLabel, "rótulo de origem do backup incorreto");
        AssertEqual("Taxa", process.TransferRateLabel, "backup deve exibir somente Taxa no card de velocidade");
        // Two reports with the same stage text must yield the Copying state and the short title
        // "Salvando".
        process.Report(Progress("Salvando arquivos no pacote", 30, 3000, 10000));
        process.Report(Progress("Salvando arquivos no pacote", 62, 6200, 10000));
        AssertEqual(CloneProcessState.Copying, process.State, "backup deve refletir a gravação real");
        AssertEqual("Salvando", process.StageTitle, "backup deve usar texto curto na tela");

        // This report goes back to 48 percent after 62, with 14800 of 14800 units, yet the
        // expected title is the phase-one text. The expected titles follow the stage text, not the
        // counters.
        process.Report(Progress("Preparando layout portátil", 48, 14800, 14800));
        AssertEqual("Preparando a imagem", process.StageTitle, "fase inicial canônica deve ser identificada claramente");
        Assert(process.StageDescription.Contains("Fase 1 de 3", StringComparison.Ordinal), "fase inicial deve informar sua posição no processo completo");
        // "Backup inteligente ativo" must map to the second phase, and the description must state
        // its position as "Fase 2 de 3".
        process.Report(Progress("Backup inteligente ativo", 80, 7400, 14800));
        AssertEqual("Salvando a imagem", process.StageTitle, "gravação da BRDX deve ser identificada como segunda fase");
        Assert(process.StageDescription.Contains("Fase 2 de 3", StringComparison.Ordinal), "gravação deve informar sua posição no processo completo");
        // Finalizing has its own visual state, Resizing, and an exact description for phase 3 of
        // 3. The remaining-time text must already carry its explicit prefix at this point.
        process.Report(Progress("Finalizando imagem", 95, 50, 100));
        AssertEqual(CloneProcessState.Resizing, process.State, "finalização deve ter uma etapa visual própria");
        AssertEqual("Finalizando", process.StageTitle, "finalização deve usar texto curto");
        AssertEqual("Fase 3 de 3 · Verificação rápida de integridade", process.StageDescription, "finalização rápida deve explicar que está calculando a integridade");
        Assert(process.EtaText.StartsWith("Tempo restante:", StringComparison.Ordinal), "tempo restante deve ficar explícito");
        // BeginVerifying is called before Complete. Complete must then produce the backup-specific
        // completion title and a total-time text with its prefix.
        process.BeginVerifying();
        process.Complete();
        AssertEqual("Backup concluído", process.CompletionTitle, "título final de backup incorreto");
        Assert(process.CompletionDurationText.StartsWith("Tempo total:", StringComparison.Ordinal), "conclusão deve mostrar o tempo total da operação");
        return Task.CompletedTask;
    }
}
