/*
 * Drives the progress-screen view model and the services around it through public calls, and
 * asserts on the resulting state, text and visibility. Each method builds its own view model or
 * service and replays a sequence such as begin, report, verify, complete, cancel or fail, checking
 * after each step, so the order of calls is part of what is tested. Several checks read project
 * and source files as text and look for required or forbidden fragments, so they fail on a rename
 * even when behavior is unchanged. Two tests need WPF itself: one lays out the real overlay
 * control and one runs a private dispatcher on its own STA thread.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using GallaRia.Models;
using GallaRia.ViewModels;

namespace GallaRia.Tests;

public static partial class OperationProcessSelfTests
{
    /// <summary>
    /// Runs a sequential restore and then a combined one through the same calls, checking labels at
    /// each stage. The fifth BeginRestore argument is false here and true for the second model, and
    /// only the true case is expected to show the two-line combined title.
    /// </summary>
    private static Task RestoreStateFlow(string name)
    {
        var model = NewViewModel();
        // The total of 20_000 matches the totals in the reports below, so 7600 and 14800 bytes
        // line up with the 38 and 74 percent passed alongside them.
        model.BeginRestore("dados.lorvimex", @"C:\Restaurado", "Em sequência · Usar todo o destino", 20_000, false);

        AssertEqual(ProcessOperationKind.Restore, model.OperationKind, "tipo visual de restauração incorreto");
        AssertEqual("Imagem", model.SourceRoleLabel, "rótulo de imagem incorreto");
        AssertEqual("Destino", model.TargetRoleLabel, "rótulo de destino incorreto");
        AssertEqual("Modo", model.DetailCardTitle, "card lateral do restore deve identificar o modo");
        AssertEqual("Em sequência", model.LayoutSummary, "card lateral deve mostrar o modo em uso");

        model.Report(Progress("Restaurando arquivos do pacote", 38, 7600, 20000, "Disco 1 - SSD de teste"));
        // Two reports are sent so that state is checked after progress has advanced, not only on
        // the first event.
        model.Report(Progress("Restaurando arquivos do pacote", 74, 14800, 20000, "Disco 1 - SSD de teste"));
        AssertEqual(CloneProcessState.Copying, model.State, "restauração deve refletir a aplicação real");
        AssertEqual("Restaurando", model.StageTitle, "restore deve usar texto curto na tela");
        // The target label is expected to keep only the text before " - ", so "Disco 1 - SSD de
        // teste" becomes "Disco 1".
        AssertEqual("Disco 1", model.ActiveRestoreTargetLabel, "restore sequencial deve destacar o disco ativo");
        AssertEqual(System.Windows.Visibility.Visible, model.ActiveRestoreTargetVisibility, "disco ativo deve aparecer acima da porcentagem no modo sequencial");

        // Verifying comes before Complete, as at the real end of a run, and the final title is
        // checked only after Complete.
        model.BeginVerifying();
        model.Complete();
        AssertEqual("Restauração concluída", model.CompletionTitle, "título final de restauração incorreto");

        var parallel = NewViewModel();
        parallel.BeginRestore("imagem.brdx", "2 destinos", "Ao mesmo tempo · Usar todo o destino", 40_000, true);
        // The expected text is joined with Environment.NewLine, so the view model must build it
        // with that same separator to match.
        AssertEqual("Progresso combinado" + Environment.NewLine + "2 destinos ativos!", parallel.ProgressContextTitle, "título do restore paralelo deve colocar o resumo dos discos em uma segunda linha");
        parallel.Report(Progress("Restaurando discos em paralelo", 25, 10_000, 40_000, "Progresso combinado" + Environment.NewLine + "2 discos ativos"));
        // Only checks that a line break survives in the label, not its exact wording.
        Assert(parallel.ActiveRestoreTargetLabel.Contains(Environment.NewLine, StringComparison.Ordinal), "status combinado deve manter os discos abaixo do título, sem corte lateral");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks that a step after verification that moves no bytes is shown as adjusting, keeps the
    /// counters and does not claim success early.
    /// </summary>
    private static Task RestoreLayoutAfterVerification(string name)
    {
        var model = NewViewModel();
        model.BeginRestore("lab.brdx", "VHD de laboratório", "Usar todo o destino", 20_000);

        model.Report(Progress("Restaurando dados", 90, 20_000, 20_000));
        model.Report(Progress("Verificando disco restaurado", 98, 20_000, 20_000));
        // This report carries 0 of 0 bytes, yet the assertions below expect 20_000 of 20_000 from
        // the earlier reports, so zero totals must be treated as no data and not as new values.
        model.Report(Progress("Expandindo o Windows para usar todo o destino", 99, 0, 0));

        AssertEqual("Ajustando", model.StageTitle, "expansão não deve continuar anunciada como verificação");
        Assert(model.StageDescription.Contains("Expandindo o Windows", StringComparison.Ordinal), "a descrição deve identificar o trabalho real de expansão");
        AssertEqual(20_000, model.BytesCopied, "fase sem transferência não deve apagar o contador concluído");
        AssertEqual(20_000, model.TotalBytes, "fase sem transferência não deve trocar o total por um byte");
        // Progress reported as 99 must stay below 100 and non-terminal.
        Assert(!model.IsTerminal && model.OverallProgress < 100, "99% de ajuste não pode ser anunciado como sucesso antes do motor");

        model.Complete();
        // Only Complete brings progress to 100 and the completed state.
        Assert(model.IsCompleted && model.OverallProgress == 100, "sucesso deve depender da confirmação final do motor");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Covers the fade of the rate and disk cards inside the last percent: 98.9 keeps full opacity,
    /// 99.2 gives a partial value and 99.4 with all bytes done gives zero. AdvanceVisualToTarget is
    /// called after each report before any visual value is read.
    /// </summary>
    private static Task DetailCardsRetractAtNinetyNine(string name)
    {
        var model = NewViewModel();
        model.BeginBackup("Origem", "Destino", "Imagem", 100);

        model.Report(Progress("Salvando dados", 98.9, 98, 100));
        AdvanceVisualToTarget(model);
        // Exact comparison with 1d, so even a tiny fade before 99 percent fails.
        AssertEqual(1d, model.DetailCardsOpacity, "taxa/discos devem continuar visíveis antes de 99%");
        AssertEqual(1d, model.MotionFactor, "movimento não deve reduzir antes do trecho final");

        model.Report(Progress("Salvando dados", 99.2, 99, 100));
        AdvanceVisualToTarget(model);
        var opacity = model.DetailCardsOpacity;
        Assert(opacity > 0 && opacity < 1, "recolhimento deve ser rápido, mas ainda suavizado dentro de 99%");

        model.Report(Progress("Salvando dados", 99.4, 100, 100));
        AdvanceVisualToTarget(model);
        AssertEqual(0d, model.DetailCardsOpacity, "taxa/discos devem sumir de vez ao final do trecho de 99%");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Tests the power choice as a three-way toggle, and that after completion a click asks for the
    /// action at once through the third constructor delegate.
    /// </summary>
    private static Task CompletionActionExclusivity(string name)
    {
        var requestedAfterCompletion = CompletionAction.None;
        // The first two delegates do nothing; the third records the requested action so it can be
        // checked after Complete.
        var model = new OperationProcessViewModel(() => { }, () => { }, action => requestedAfterCompletion = action);
        model.BeginBackup("Origem", "Destino", "Pacote", 100);
        model.Report(Progress("Salvando dados", 25, 25, 100));

        AssertEqual(CompletionAction.None, model.SelectedCompletionAction, "ação inicial deve ser nenhuma");
        model.ToggleShutdownCommand.Execute(null);
        Assert(model.IsShutdownSelected && !model.IsRestartSelected, "Desligar deve ser exclusivo");
        // Restart pressed while Shutdown is selected must replace it, not add to it.
        model.ToggleRestartCommand.Execute(null);
        Assert(!model.IsShutdownSelected && model.IsRestartSelected, "Reiniciar deve desligar Desligar");
        // Pressing the selected option again clears the choice back to None.
        model.ToggleRestartCommand.Execute(null);
        Assert(!model.IsShutdownSelected && !model.IsRestartSelected, "clicar novamente deve voltar para nenhuma ação");

        model.Complete();
        Assert(model.AreCompletionOptionsAvailable, "ações de energia devem continuar clicáveis após chegar a 100%");
        // The last toggle left the choice at None, so this click selects Restart and is expected
        // to request it right away because the run has finished.
        model.ToggleRestartCommand.Execute(null);
        AssertEqual(CompletionAction.Restart, requestedAfterCompletion, "clicar em Reiniciar após a conclusão deve solicitar a ação imediatamente");

        // Only the returned start info is inspected; these lines launch no process.
        var psi = Services.SystemPowerService.CreateStartInfo(CompletionAction.Restart, winPeSession: true);
        var shutdown = Services.SystemPowerService.CreateStartInfo(CompletionAction.Shutdown, winPeSession: true);
        // EndsWith ignores case, so any path or casing ending in the tool name passes.
        Assert(psi.FileName.EndsWith("wpeutil.exe", StringComparison.OrdinalIgnoreCase), "WinPE deve usar wpeutil para reiniciar");
        AssertEqual("reboot", psi.Arguments, "argumento de reinício do WinPE incorreto");
        AssertEqual("shutdown", shutdown.Arguments, "argumento de desligamento do WinPE incorreto");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Cancellation is checked as two steps: BeginCancelling shows an intermediate state and
    /// MarkCancelled records the engine's confirmation. Acknowledge then returns to Idle.
    /// </summary>
    private static Task CancellationAndFailure(string name)
    {
        var model = NewViewModel();
        model.BeginBackup("Origem", "Destino", "Pacote", 100);
        model.Report(Progress("Salvando dados", 45, 45, 100));
        // Cancellation begins at 45 percent, so the checks below also cover leaving a run that is
        // in progress.
        model.BeginCancelling();
        AssertEqual(CloneProcessState.Cancelling, model.State, "cancelamento deve ter estado intermediário");
        Assert(!model.IsCancelEnabled, "novos cliques devem ser bloqueados durante cancelamento");

        model.MarkCancelled();
        AssertEqual(CloneProcessState.Cancelled, model.State, "motor deve confirmar cancelamento");
        Assert(!model.IsCompleted, "cancelamento nunca pode mostrar sucesso");

        model.Acknowledge();
        AssertEqual(CloneProcessState.Idle, model.State, "Voltar deve fechar a camada visual");

        var failed = NewViewModel();
        failed.BeginRestore("Imagem", "Destino", "Um destino", 100);
        // Fail is called right after BeginRestore, with no progress reported, and its message
        // becomes the stage description.
        failed.Fail("Falha simulada");
        AssertEqual(CloneProcessState.Failed, failed.State, "falha deve ser terminal");
        AssertEqual("Falha simulada", failed.StageDescription, "a causa deve ser exibida");
        failed.Acknowledge();
        // The same instance is reused, so acknowledging a failure must leave it able to start a
        // new run.
        failed.BeginBackup("Nova origem", "Novo destino", "Nova tentativa", 100);
        AssertEqual(CloneProcessState.Preparing, failed.State, "uma nova tentativa deve iniciar depois de reconhecer a falha");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Contract checks on source text for cancellation and startup registration, plus the two
    /// generated registration scripts.
    /// </summary>
    private static Task CancellationAndStartupRegression(string name)
    {
        var mainViewModelSource = System.IO.File.ReadAllText(FindRepositoryFile(System.IO.Path.Combine("ViewModels", "MainViewModel.cs")));
        var diskIoSource = System.IO.File.ReadAllText(FindRepositoryFile(System.IO.Path.Combine("Engine", "LorvimexRandomAccessDevice.cs")));
        // Requires this exact awaited call text, so a change of form in that file fails the test.
        Assert(mainViewModelSource.Contains("await cancellation.CancelAsync()", StringComparison.Ordinal), "cancelar vários discos não pode executar callbacks síncronos no Dispatcher");
        // All three fragments must appear in the same file for the assertion to pass.
        Assert(diskIoSource.Contains("completed == cancellationTask", StringComparison.Ordinal)
               && diskIoSource.Contains("handle.Dispose();", StringComparison.Ordinal)
               && diskIoSource.Contains("FlushAsync(CancellationToken", StringComparison.Ordinal),
               "cancelamento de E/S física deve fechar o handle pendente imediatamente");

        // Both scripts are built from the same method; only the one with the elevation argument
        // must register a logon task, and the other is only checked for the unregister command.
        var elevatedScript = Services.WindowsStartupService.BuildRegistrationScript(enabled: true);
        var standardScript = Services.WindowsStartupService.BuildRegistrationScript(enabled: false);
        Assert(elevatedScript.Contains("New-ScheduledTaskTrigger -AtLogOn", StringComparison.Ordinal)
               && elevatedScript.Contains("-RunLevel Highest", StringComparison.Ordinal)
               && elevatedScript.Contains("-LogonType Interactive", StringComparison.Ordinal)
               && elevatedScript.Contains("Register-ScheduledTask", StringComparison.Ordinal),
               "app elevado deve iniciar por tarefa interativa no logon, não por HKCU Run");
        Assert(standardScript.Contains("Unregister-ScheduledTask", StringComparison.Ordinal), "desativar inicialização deve remover a tarefa agendada");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Binds the real overlay's Visibility to the view model and forces layout, so the checks cover
    /// the control and not only the view model.
    /// </summary>
    private static Task OverlayBinding(string name)
    {
        var model = NewViewModel();
        var overlay = new Views.CloneProcessHudOverlay { DataContext = model };
        // The binding is given an explicit Source, so it does not depend on DataContext reaching
        // the overlay.
        System.Windows.Data.BindingOperations.SetBinding(
            overlay,
            System.Windows.UIElement.VisibilityProperty,
            new System.Windows.Data.Binding(nameof(OperationProcessViewModel.OverlayVisibility))
            {
                Source = model
            });

        // The overlay is not hosted in a window, so Measure and Arrange at a fixed 1280×720 are
        // what make layout run at all.
        overlay.Measure(new System.Windows.Size(1280, 720));
        overlay.Arrange(new System.Windows.Rect(0, 0, 1280, 720));
        overlay.UpdateLayout();
        AssertEqual(System.Windows.Visibility.Collapsed, overlay.Visibility, "a camada deve iniciar oculta");

        model.BeginBackup("Origem", "Destino", "Pacote .lorvimex", 100);
        var binding = overlay.GetBindingExpression(System.Windows.UIElement.VisibilityProperty);
        // UpdateTarget reads the source value again explicitly; the null-conditional covers
        // GetBindingExpression returning null when no binding is set.
        binding?.UpdateTarget();
        overlay.UpdateLayout();
        AssertEqual(System.Windows.Visibility.Visible, overlay.Visibility, "a camada deve aparecer ao iniciar o backup");
        AssertEqual(System.Windows.Visibility.Visible, model.CancelButtonVisibility, "Cancelar deve aparecer no binding ativo");
        // WPF hit-tests an area only where a non-null brush is painted, so non-null backgrounds,
        // even transparent ones, are what let the overlay catch clicks meant for content below.
        Assert(
            overlay.IsHitTestVisible
            && overlay.Background is not null
            && overlay.ModalSurface.Background is not null,
            "a superfície transparente da overlay deve bloquear cliques no conteúdo inferior");

        model.Report(Progress("Salvando dados", 60, 60, 100));
        model.BeginVerifying();
        model.Complete();
        var completionBinding = overlay.GetBindingExpression(System.Windows.UIElement.VisibilityProperty);
        completionBinding?.UpdateTarget();
        overlay.UpdateLayout();
        Assert(model.IsCompleted && model.SuccessVisibility == System.Windows.Visibility.Visible,
            "a conclusão deve expor apenas o estado visual de sucesso");
        // Cancel was visible while running and must be collapsed once the state is terminal.
        AssertEqual(System.Windows.Visibility.Collapsed, model.CancelButtonVisibility, "Cancelar deve sumir somente no terminal");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks that the neon asset is referenced in both the project and the player, then feeds
    /// state sequences to the effect coordinator with a recording player.
    /// </summary>
    private static Task CompletionSound(string name)
    {
        var projectSource = System.IO.File.ReadAllText(FindRepositoryFile("Lorvimex.CloneMaster.11.csproj"));
        var playerSource = System.IO.File.ReadAllText(FindRepositoryFile(System.IO.Path.Combine("Services", "CompletionSoundPlayer.cs")));
        Assert(projectSource.Contains(@"assets\completion-neon.wav", StringComparison.Ordinal)
               && playerSource.Contains("completion-neon.wav", StringComparison.Ordinal),
               "o tema renovado deve usar o som de conclusão neon incluído no pacote");

        var player = new RecordingCompletionSoundPlayer();
        // The coordinator is disposable, so using releases it at the end of the method.
        using var coordinator = new Services.CompletionEffectCoordinator(player);
        coordinator.Observe(CloneProcessState.Preparing);
        coordinator.Observe(CloneProcessState.Completed);
        // Completed observed twice in a row must count as a single playback.
        coordinator.Observe(CloneProcessState.Completed);
        AssertEqual(1, player.SuccessPlayCount, "a explosão deve reproduzir o som uma única vez");

        // Idle after Completed is expected to stop playback exactly once.
        coordinator.Observe(CloneProcessState.Idle);
        AssertEqual(1, player.StopCount, "voltar aos menus deve interromper o áudio");

        // Preparing comes before Failed so the failure follows a running state, as in a real run;
        // repeated Failed still plays only once.
        coordinator.Observe(CloneProcessState.Preparing);
        coordinator.Observe(CloneProcessState.Failed);
        coordinator.Observe(CloneProcessState.Failed);
        AssertEqual(1, player.ErrorPlayCount, "uma falha deve reproduzir o som de erro uma única vez");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Covers the announcement texts in both locales, the timing rule for slow-disk alerts, the
    /// packaged speech files and source checks on how announcements and cancellation are wired.
    /// </summary>
    private static Task SpeechAnnouncementContract(string name)
    {
        // Exact string comparison, so the final period and capitals are part of the contract.
        AssertEqual("Restauração concluída.", Services.SpeechAnnouncementService.BuildCompletionText(ProcessOperationKind.Restore, "pt-BR"), "locução portuguesa da restauração está incorreta");
        AssertEqual("Restore completed.", Services.SpeechAnnouncementService.BuildCompletionText(ProcessOperationKind.Restore, "en-US"), "locução inglesa da restauração está incorreta");
        AssertEqual("O disco número 12 falhou.", Services.SpeechAnnouncementService.BuildDiskFailureText("12", "pt-BR"), "locução portuguesa da falha não identifica o disco");
        AssertEqual("Disk number 12 failed.", Services.SpeechAnnouncementService.BuildDiskFailureText("12", "en-US"), "locução inglesa da falha não identifica o disco");
        AssertEqual("O disco número 7 está muito lento e continua em processo.", Services.SpeechAnnouncementService.BuildSlowDiskText("7", "pt-BR"), "locução de lentidão não identifica o disco");
        // lowRemainingLife true selects the wear text; false for disk 8 selects the
        // critical-health text, which must not read as a failure.
        AssertEqual("Disco 7 com vida útil abaixo de 70%.", Services.SpeechAnnouncementService.BuildDiskHealthWarningText("7", lowRemainingLife: true, "pt-BR"), "alerta português de vida útil não identifica corretamente o estado do disco");
        AssertEqual("Disk 7 has less than 70 percent remaining life.", Services.SpeechAnnouncementService.BuildDiskHealthWarningText("7", lowRemainingLife: true, "en-US"), "alerta inglês de vida útil não identifica corretamente o estado do disco");
        AssertEqual("O disco número 8 está com a saúde crítica. Verifique o disco.", Services.SpeechAnnouncementService.BuildDiskHealthWarningText("8", lowRemainingLife: false, "pt-BR"), "estado SMART crítico sem desgaste não deve ser anunciado como falha concluída");

        var now = DateTimeOffset.UtcNow;
        // The three calls differ only in timing: started 4 minutes ago with no earlier alert
        // passes, 3.9 minutes fails, and started 10 minutes ago but alerted 59 seconds ago is
        // suppressed. This puts the first alert at four minutes and the repeat gap at one minute.
        Assert(MainViewModel.ShouldAnnounceSlowRestoreTarget(now, now - TimeSpan.FromMinutes(4), null, GallaRia.Models.RestoreExecutionMode.Parallel, 4, 3, "Restaurando agora", 72, TimeSpan.FromMinutes(8)),
               "disco que segura três destinos concluídos após quatro minutos deve ser anunciado");
        Assert(!MainViewModel.ShouldAnnounceSlowRestoreTarget(now, now - TimeSpan.FromMinutes(3.9), null, GallaRia.Models.RestoreExecutionMode.Parallel, 4, 3, "Restaurando agora", 72, TimeSpan.FromMinutes(8)),
               "alerta de lentidão não deve ocorrer antes de quatro minutos");
        Assert(!MainViewModel.ShouldAnnounceSlowRestoreTarget(now, now - TimeSpan.FromMinutes(10), now - TimeSpan.FromSeconds(59), GallaRia.Models.RestoreExecutionMode.Parallel, 4, 3, "Restaurando agora", 72, TimeSpan.FromMinutes(8)),
               "alerta do mesmo disco não deve repetir antes de um minuto");

        // Two GetDirectoryName calls go from speech/pt-BR/completion-restore.wav up to the speech
        // folder, so the search below covers every language folder.
        var soundRoot = System.IO.Path.GetDirectoryName(System.IO.Path.GetDirectoryName(FindRepositoryFile(System.IO.Path.Combine("assets", "speech", "pt-BR", "completion-restore.wav"))))!;
        var soundFiles = System.IO.Directory.GetFiles(soundRoot, "*.wav", System.IO.SearchOption.AllDirectories);
        // Exact count, so adding or removing any wav file in that tree fails the test.
        AssertEqual(46, soundFiles.Length, "pacote deve conter as locuções e os dez dígitos nos dois idiomas");
        foreach (var soundFile in soundFiles)
        {
            // Reads the RIFF header: a 4-byte "RIFF" tag, a 4-byte chunk size that is skipped,
            // then a 4-byte "WAVE" form type.
            using var stream = System.IO.File.OpenRead(soundFile);
            using var reader = new System.IO.BinaryReader(stream);
            AssertEqual("RIFF", System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4)), $"locução não é um WAV RIFF válido: {soundFile}");
            _ = reader.ReadInt32();
            AssertEqual("WAVE", System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4)), $"locução não é um WAV válido: {soundFile}");
        }

        // Uses the two-digit number "12" so the composed prompt must join the prefix, several
        // digit clips and the failure clip.
        using var composedDisk = Services.SpeechAnnouncementService.ComposeDiskAnnouncement("pt-BR", "12", "disk-failed");
        // 44 bytes is the size of a canonical PCM WAV header, so a longer stream means audio data
        // follows it.
        Assert(composedDisk is not null && composedDisk.Length > 44, "locução composta não reuniu prefixo, número de vários dígitos e falha");
        // leaveOpen keeps composedDisk open when the reader is disposed; the stream is released by
        // its own using.
        using (var reader = new System.IO.BinaryReader(composedDisk, System.Text.Encoding.ASCII, leaveOpen: true))
        {
            AssertEqual("RIFF", System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4)), "locução numérica composta não gerou WAV RIFF");
        }

        var projectSource = System.IO.File.ReadAllText(FindRepositoryFile("Lorvimex.CloneMaster.11.csproj"));
        var windowSource = System.IO.File.ReadAllText(FindRepositoryFile("MainWindow.xaml.cs"));
        var viewModelSource = System.IO.File.ReadAllText(FindRepositoryFile(System.IO.Path.Combine("ViewModels", "MainViewModel.cs")));
        Assert(projectSource.Contains(@"assets\speech\**\*.wav", StringComparison.Ordinal) && projectSource.Contains("ExcludeFromSingleFile=\"true\"", StringComparison.Ordinal),
               "locuções externas devem acompanhar o publish e a cópia do aplicativo para o WinPE");
        Assert(windowSource.Contains("AnnounceCompletion", StringComparison.Ordinal) && windowSource.Contains("AnnounceDiskFailure", StringComparison.Ordinal) && windowSource.Contains("AnnounceDiskHealthWarning", StringComparison.Ordinal) && windowSource.Contains("AnnounceSlowDisk", StringComparison.Ordinal),
               "janela principal deve encaminhar conclusão, falha, saúde e lentidão para a voz");
        // One fragment must be absent, so bringing back a status computed from the percent fails,
        // while the rest require completed targets to be kept and the others saved as cancelled.
        Assert(viewModelSource.Contains("PersistDeployTargetResult(", StringComparison.Ordinal)
               && viewModelSource.Contains("\"Cancelado\"", StringComparison.Ordinal)
               && viewModelSource.Contains("MarkIncompleteRestoreTargetsCancelled", StringComparison.Ordinal)
               && viewModelSource.Contains("target.Status = \"Restaurando agora\";", StringComparison.Ordinal)
               && !viewModelSource.Contains("target.Status = progress.Percent >= 100 ? \"Concluído\"", StringComparison.Ordinal)
               && viewModelSource.Contains("_operationCts.Token.ThrowIfCancellationRequested();", StringComparison.Ordinal),
               "cancelamento deve preservar concluídos e persistir os demais cards como Cancelado");

        return Task.CompletedTask;
    }

    /// <summary>
    /// Two USB disks with the same identity must keep separate per-disk progress and still combine
    /// correctly.
    /// </summary>
    private static Task ParallelProgressIsStable(string name)
    {
        // Discos USB idênticos podem compartilhar o mesmo modelo e número de série.
        var disks = new[]
        {
            new DiskInfo {
                Number = "1",
                Model = "Blueedless-NVME",
                BusType = "USB",
                SerialNumber = "D",
                SizeBytes = 256_060_514_304
            },
            new DiskInfo {
                Number = "10",
                Model = "Blueedless-NVME",
                BusType = "USB",
                SerialNumber = "D",
                SizeBytes = 256_060_514_304
            }
        };
        // Equal identities are asserted first so the test stops if the two disks no longer
        // collide.
        AssertEqual(disks[0].StableIdentity, disks[1].StableIdentity, "a regressão deve reproduzir o identificador USB duplicado");

        var combined = new System.Collections.Generic.List<DiskImageProgress>();
        var displayed = new System.Collections.Generic.List<DiskImageProgress>();
        // The aggregator gets the disk list and the combined sink; each reporter gets the per-disk
        // sink that both disks share.
        var aggregator = new Services.ParallelRestoreProgressAggregator(
            disks,
            new InlineProgress<DiskImageProgress>(combined.Add),
            TimeSpan.Zero);
        var firstReporter = aggregator.CreateReporter(disks[0], new InlineProgress<DiskImageProgress>(displayed.Add));
        var secondReporter = aggregator.CreateReporter(disks[1], new InlineProgress<DiskImageProgress>(displayed.Add));

        firstReporter.Report(new DiskImageProgress { Stage = "Restaurando", BytesProcessed = 50, TotalBytes = 100, Percent = 50, BytesPerSecond = 20 });
        secondReporter.Report(new DiskImageProgress { Stage = "Restaurando", BytesProcessed = 10, TotalBytes = 100, Percent = 10, BytesPerSecond = 5 });

        // The lists are read right after Report, so both sinks are expected to collect
        // synchronously. 50 + 10 = 60 of 200 total bytes gives 30 percent.
        var current = combined[^1];
        AssertEqual(30, current.Percent, "50% e 10% em discos iguais devem resultar em 30% combinados");
        AssertEqual(60, current.BytesProcessed, "bytes combinados devem somar todos os destinos");
        Assert(current.BytesPerSecond > 0 && current.EstimatedRemaining > TimeSpan.Zero,
               "taxa e ETA combinados devem permanecer disponíveis");
        Assert(current.CurrentTarget?.Contains("Progresso combinado", StringComparison.Ordinal) == true,
               "a interface deve explicar que o valor representa todos os discos");
        Assert(current.CurrentTarget?.StartsWith("Progresso combinado" + Environment.NewLine, StringComparison.Ordinal) == true,
               "o status dos discos deve ficar abaixo do título combinado");

        // Um evento antigo que chega depois não deve puxar a barra total para trás.
        firstReporter.Report(new DiskImageProgress { Stage = "Restaurando", BytesProcessed = 40, TotalBytes = 100, Percent = 40, BytesPerSecond = 2 });
        // Taken as-is, the late 40 would give (40 + 10) / 200 = 25 percent; the test only requires
        // the total not to drop below the earlier 30.
        Assert(combined[^1].Percent >= current.Percent, "um evento atrasado de um disco não pode fazer a porcentagem total retroceder");

        // displayed[0] is the first event sent, from the first reporter, so it must name disk 1.
        AssertEqual(disks[0].DisplayName, displayed[0].CurrentTarget ?? "", "o cartão individual deve continuar associado ao disco correto");
        // Disks 1 and 10 share an identity, and "1" is also the leading character of "10", so the
        // match must keep them apart on both counts.
        Assert(MainViewModel.IsProgressForTarget(disks[1].DisplayName, new DeployTargetViewModel(disks[1], false, null, false))
               && !MainViewModel.IsProgressForTarget(disks[1].DisplayName, new DeployTargetViewModel(disks[0], false, null, false)),
               "um evento do disco 10 não pode atualizar o disco 1");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks that 1000 reports sent in a row reach the UI thread as a few callbacks and that the
    /// last value still arrives.
    /// </summary>
    private static Task DispatcherProgressIsCoalesced(string name)
    {
        int callbackCount = 0;
        int lastValue = -1;
        Exception? threadFailure = null;
        // The dispatcher runs on a separate thread so the test thread can wait on it with a
        // timeout.
        var thread = new Thread(() =>
        {
            try
            {
                var dispatcher = Dispatcher.CurrentDispatcher;
                // 50 ms interval, and the last argument marks 999 as the terminal value.
                var progress = new Services.DispatcherCoalescingProgress<int>(
                    dispatcher,
                    value =>
                    {
                        callbackCount++;
                        lastValue = value;
                        // Shutting down from the callback at 999 is what ends Dispatcher.Run
                        // below; Background priority lets work queued at higher priority run
                        // first.
                        if (value == 999)
                            dispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
                    },
                    TimeSpan.FromMilliseconds(50),
                    value => value == 999);

                // All 1000 reports are made before Run, so nothing can be delivered until the loop
                // starts.
                for (var value = 0; value < 1000; value++)
                    progress.Report(value);

                Dispatcher.Run();
            }
            catch (Exception ex)
            {
                // Caught and stored, because an exception left unhandled on a worker thread would
                // end the whole process; it is thrown again on the test thread.
                threadFailure = ex;
            }
        });
        // STA, as WPF requires for threads that run a dispatcher.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // A five-second limit turns a dispatcher that never shuts down into a failure instead of a
        // hang.
        Assert(thread.Join(TimeSpan.FromSeconds(5)), "progresso coalescido não encerrou o Dispatcher de teste");
        if (threadFailure is not null)
            throw new InvalidOperationException("falha no Dispatcher de teste", threadFailure);

        // Both counters are read only after Join has returned, which makes the worker's writes
        // visible here.
        AssertEqual(999, lastValue, "o frame terminal mais recente deve chegar à UI");
        // Fewer than 20 callbacks for 1000 reports shows that values were merged, not queued one
        // by one.
        Assert(callbackCount < 20, $"1000 eventos produziram {callbackCount} callbacks; a fila da UI não foi coalescida");

        return Task.CompletedTask;
    }
}
