/*
 * Runs the view model's long disk jobs (disk image backup, file backup and restore to several
 * disks) on one shared begin/end lifecycle. Each start method checks its input and calls
 * BeginOperation inside a try. It then awaits an engine with a progress reporter and the
 * operation's token, reports success, cancellation or failure, and always calls EndOperation in
 * finally. BeginOperation and EndOperation share the cross-process lease, the
 * CancellationTokenSource, the operation kind and a skip flag. Progress is applied on the
 * dispatcher to the progress screen and to the per-disk cards. Cancelling asks for confirmation
 * first, and a close request waits for EndOperation to raise SafeCloseReady.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using GallaRia.Models;
using GallaRia.Services;

namespace GallaRia.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Set only when BeginOperation rejects a second start, so that the rejected caller's finally
    /// block, which still runs EndOperation, leaves the running operation alone; EndOperation
    /// clears it again on that one call.
    /// </summary>
    private bool _skipNextEndOperation;

    // ── Ciclo de uma operação de disco ─────────────────────────────────────────────────────────

    private void BeginOperation(string status, string kind)
    {
        // The check runs before any state is touched, so a rejected start leaves the running
        // operation's token, lease and progress fields intact.
        if (IsOperationRunning)
        {
            // O finally de quem chamou não pode encerrar a operação que já está rodando.
            _skipNextEndOperation = true;
            // The throw lands in the caller's catch, and its finally calls EndOperation, which
            // then returns early because of the flag set above.
            throw new InvalidOperationException("Já existe uma operação em andamento. Aguarde a conclusão antes de iniciar outra.");
        }

        // A trava entre processos impede que o Serviço Lorvimex grave um disco ao mesmo tempo.
        _diskOperationLease = DiskOperationLease.Acquire(TimeSpan.FromSeconds(2));
        // A source left from an earlier operation is disposed before it is replaced; EndOperation
        // normally has already nulled it, so this usually sees null.
        _operationCts?.Dispose();
        _operationCts = new CancellationTokenSource();
        // The kind string is read by EvaluateSlowRestoreTargets, which only acts while it is
        // "Restore".
        _operationKind = kind;
        IsCancelConfirmationOpen = false;
        IsOperationCompletionOpen = false;
        OperationStatus = status;
        ProgressTitle = status;
        ProgressPercent = 0;
        ProgressEta = "Tempo estimado: calculando...";
        ProgressTransfer = "Transferência: aguardando dados...";
        // Set last, so that if the lease acquisition above throws, IsOperationRunning stays false
        // and the caller's EndOperation just resets the fields.
        IsOperationRunning = true;
    }

    /// <summary>
    /// Tears down what BeginOperation set up and then runs any work deferred until no operation is
    /// active. Callers invoke it from finally, so it runs after success, cancellation and failure
    /// alike.
    /// </summary>
    private void EndOperation()
    {
        if (_skipNextEndOperation)
        {
            _skipNextEndOperation = false;
            return;
        }

        // The lease is released before the token source is disposed, so the cross-process lock is
        // free as soon as the operation is marked stopped.
        IsOperationRunning = false;
        _operationKind = "";
        _parallelRestoreStartedAtUtc = null;
        IsCancelConfirmationOpen = false;
        _diskOperationLease?.Dispose();
        _diskOperationLease = null;
        _operationCts?.Dispose();
        _operationCts = null;
        // Makes WPF re-evaluate CanExecute on commands, which otherwise would keep start buttons
        // in the state they had while the operation ran.
        CommandManager.InvalidateRequerySuggested();

        // A disk refresh flagged as pending is started here, fire-and-forget, unless the view
        // model's lifetime token is already cancelled.
        if (_diskRefreshPending && !_lifetimeCts.IsCancellationRequested)
        {
            _diskRefreshPending = false;
            _ = RefreshDisksAsync(cancellationToken: _lifetimeCts.Token);
        }

        // Completes the deferred close begun by RequestSafeClose: the window listens for this
        // event once the cancelled operation has unwound.
        if (_closeRequested)
        {
            SafeCloseReady?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Progresso do motor entregue na interface com coalescência. <paramref name="updateRestoreTargets"/> leva o evento
    /// ao card do disco que o produziu; <paramref name="reportToOperationProcess"/> alimenta a tela de progresso.
    /// </summary>
    private IProgress<DiskImageProgress> CreateProgressReporter(bool updateRestoreTargets, bool reportToOperationProcess)
    {
        // Outside a running WPF application the dispatcher of the calling thread is used instead.
        var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        // Events whose Percent is 100 or more are flagged as terminal to the coalescing wrapper;
        // the delegate applies each delivered event with the two flags captured here.
        return new DispatcherCoalescingProgress<DiskImageProgress>(
            dispatcher,
            progress => ApplyOperationProgress(progress, updateRestoreTargets, reportToOperationProcess),
            isTerminal: progress => progress.Percent >= 100);
    }

    /// <summary>
    /// Applies one delivered progress event to the progress screen, to the disk cards, or both, as
    /// the reporter's flags say.
    /// </summary>
    private void ApplyOperationProgress(DiskImageProgress progress, bool updateRestoreTargets, bool reportToOperationProcess)
    {
        if (reportToOperationProcess)
        {
            // Percent is clamped, so an engine reporting 120 shows 100 and a negative value shows
            // 0.
            ProgressPercent = Math.Clamp(progress.Percent, 0, 100);
            // A blank Stage keeps the previous title and status instead of clearing them.
            if (!string.IsNullOrWhiteSpace(progress.Stage))
            {
                ProgressTitle = progress.Stage;
                OperationStatus = progress.Stage;
            }

            // Hours use TotalHours, so times over a day are not wrapped: 1 day 2 h 5 min 9 s shows
            // "26:05:09". A null or zero estimate falls back to "calculando".
            ProgressEta = progress.EstimatedRemaining is { } remaining && remaining > TimeSpan.Zero
                ? $"Tempo estimado: {(int)remaining.TotalHours:00}:{remaining.Minutes:00}:{remaining.Seconds:00}"
                : "Tempo estimado: calculando...";
            // With TotalBytes at zero or below the byte counts aren't meaningful yet, so the
            // waiting text is shown.
            ProgressTransfer = progress.TotalBytes > 0
                ? $"Transferência: {FormatBytes(progress.BytesProcessed)} de {FormatBytes(progress.TotalBytes)}"
                : "Transferência: aguardando dados...";
            OperationProcess.Report(progress);
        }

        if (updateRestoreTargets)
        {
            // Only cards the helper matches to the event's CurrentTarget are touched;
            // TargetProgress fills that field so events from a disk name it.
            foreach (var target in DeployTargets.Where(target => IsProgressForTarget(progress.CurrentTarget, target)))
            {
                // Math.Max keeps a card's bar from moving backwards: a card at 60 that receives a
                // 40 event stays at 60.
                target.Progress = Math.Max(target.Progress, Math.Clamp(progress.Percent, 0, 100));
                // The latest estimate per disk number, null included, is kept for
                // EvaluateSlowRestoreTargets.
                _restoreTargetEtas[target.Disk.Number] = progress.EstimatedRemaining;
            }
        }
    }

    private void CompleteOperationAndRunSelectedAction()
    {
        // The completion message is taken from OperationStatus after Complete, and only then is
        // the power action run, which can overwrite OperationStatus with its own message.
        OperationProcess.Complete();
        OperationCompletionMessage = OperationStatus;
        RunSelectedCompletionAction(OperationProcess.SelectedCompletionAction);
    }

    private void RunSelectedCompletionAction(CompletionAction action)
    {
        // None leaves the success status as it is.
        if (action == CompletionAction.None)
        {
            return;
        }

        try
        {
            // Errors from the power service are caught and shown as a status line, so a failed
            // shutdown or restart does not turn the finished operation into a failure.
            SystemPowerService.Execute(action, IsRunningInWindowsPe);
            OperationStatus = action == CompletionAction.Shutdown
                ? "O computador será desligado em instantes."
                : "O computador será reiniciado em instantes.";
        }
        catch (Exception exception)
        {
            // Any action that is not Shutdown is worded as a restart in both the success and the
            // failure text.
            OperationStatus = (action == CompletionAction.Shutdown
                ? "Não foi possível desligar o equipamento: "
                : "Não foi possível reiniciar o equipamento: ") + exception.Message;
        }
    }

    private void AcknowledgeOperation()
    {
        IsOperationCompletionOpen = false;
        OperationProcess.Acknowledge();
    }

    private void AcknowledgeOperationProcess() => AcknowledgeOperation();

    /// <summary>Primeiro pedido de cancelamento: abre a confirmação, pois o destino pode ficar incompleto.</summary>
    private void CancelOperation()
    {
        // Ignored when nothing is running or cancellation is already in progress, so repeated
        // clicks don't reopen the dialog.
        if (!IsOperationRunning || _operationCts is null || _operationCts.IsCancellationRequested)
        {
            return;
        }

        IsCancelConfirmationOpen = true;
    }

    private void CloseCancelConfirmation() => IsCancelConfirmationOpen = false;

    private void ConfirmCancelOperation()
    {
        IsCancelConfirmationOpen = false;
        // Not awaited: the dialog closes at once and the cancelling runs on its own.
        _ = CancelRunningOperationAsync();
    }

    private async Task CancelRunningOperationAsync()
    {
        // The source is captured into a local so the cancel and its await act on this operation's
        // source even if EndOperation nulls the field meanwhile.
        var cancellation = _operationCts;
        if (cancellation is null || cancellation.IsCancellationRequested)
        {
            return;
        }

        // Progress screen and status switch to "cancelling" before the token is signalled; the
        // running method's catch of OperationCanceledException later marks it cancelled.
        OperationProcess.BeginCancelling();
        OperationStatus = "Cancelando...";
        // CancelAsync roda os callbacks fora do Dispatcher: vários discos param sem travar a interface.
        await cancellation.CancelAsync();
    }

    /// <summary>Fecha a janela com segurança: sem operação ativa fecha já; com operação, cancela e avisa por SafeCloseReady.</summary>
    public bool RequestSafeClose()
    {
        // true means the caller may close now; false means it must wait for SafeCloseReady, which
        // EndOperation raises after the cancelled operation has finished.
        if (!IsOperationRunning)
        {
            return true;
        }

        _closeRequested = true;
        _ = CancelRunningOperationAsync();
        return false;
    }

    // ── Backup de disco (imagem BRDX) ──────────────────────────────────────────────────────────

    private async Task StartDiskBackupAsync()
    {
        // Validation happens before BeginOperation, so a rejected start needs no cleanup.
        if (!CanStartDiskBackup || SelectedSourceDisk is null)
        {
            OperationStatus = "Selecione o disco de origem e a pasta de destino.";
            return;
        }

        if (!TryGetBackupName(out var backupName))
        {
            return;
        }

        // Source, destination and start time are captured before the await, so selection changes
        // made in the UI during the backup don't affect this run or its history record.
        var source = SelectedSourceDisk;
        var destination = BackupDestinationPath;
        var startedAt = DateTimeOffset.UtcNow;
        try
        {
            BeginOperation("Criando imagem do disco...", "Backup");
            OperationProcess.BeginBackup(source.Model, destination, "BRDX Smart", source.CloneRequiredBytes);
            // Backup progress goes only to the progress screen; no restore card is involved.
            var progress = CreateProgressReporter(false, true);
            var imagePath = await _lorvimexEngine.CreateImageAsync(source, destination, progress, _operationCts!.Token, backupName, VerifyBackupAfterCompletion);
            // A cancel that arrives after the engine has returned still ends as a cancellation,
            // and nothing is recorded in history.
            _operationCts.Token.ThrowIfCancellationRequested();
            RecordCreatedImage(source, backupName, imagePath, startedAt);
            // The name field is cleared only after a successful backup, so after a failure or
            // cancel the user can retry with the same name.
            BackupName = string.Empty;
            OperationStatus = "Backup concluído: " + Path.GetFileName(imagePath);
            RefreshHistory();
            CompleteOperationAndRunSelectedAction();
        }
        catch (OperationCanceledException)
        {
            OperationStatus = "Operação cancelada.";
            OperationProcess.MarkCancelled();
        }
        catch (Exception exception)
        {
            OperationStatus = "Falha no backup: " + exception.Message;
            OperationProcess.Fail(exception.Message);
        }
        finally
        {
            EndOperation();
        }
    }

    private bool TryGetBackupName(out string backupName)
    {
        // A name of spaces alone trims to empty and is rejected like a missing one.
        backupName = BackupName.Trim();
        if (backupName.Length > 0)
        {
            return true;
        }

        _showBackupNameRequiredAlert = true;
        // The alert flag is a plain field, so the visibility property has to be raised by hand for
        // the view to show the alert.
        OnPropertyChanged(nameof(BackupNameRequiredAlertVisibility));
        OperationStatus = "Informe um nome para o backup antes de iniciar.";
        return false;
    }

    /// <summary>Grava a imagem no histórico; sob um manifesto WinPE, o diário da mídia guarda UID e duração.</summary>
    private void RecordCreatedImage(DiskInfo source, string name, string imagePath, DateTimeOffset startedAt)
    {
        // Size is read from the written image file itself; its length is stored as TotalBytes.
        var completedAt = DateTimeOffset.UtcNow;
        var totalBytes = new FileInfo(imagePath).Length;
        // A manifest record is asked for only when a Windows PE runtime manifest is loaded;
        // without one every record-based field below falls back to "" or null.
        var record = _runtimeWinPeManifest is null
            ? null
            : _winPeManifestService.RecordImageCreated(imagePath, startedAt, completedAt, totalBytes);
        // Duration is completed minus started: a start at 10:00:00.000 finishing at 10:02:30.500
        // stores 150500 milliseconds.
        _historyStore.Add(new HistoryItem
        {
            Type = "Backup",
            Name = name,
            SourcePath = source.DisplayName,
            ArchivePath = imagePath,
            CreatedAt = completedAt.LocalDateTime,
            ImageUid = record?.ImageUid ?? "",
            TotalBytes = totalBytes,
            OperationStartedAtUtc = startedAt,
            OperationCompletedAtUtc = completedAt,
            DurationMilliseconds = (long)(completedAt - startedAt).TotalMilliseconds,
            WinPeInstanceId = record?.WinPeInstanceId ?? "",
            WinPeMediaUid = record?.MediaUid ?? "",
            WinPeLicenseExpiresAtUtc = record?.LicenseExpiresAtUtc
        });
    }

    // ── Backup de arquivos (.lorvimex) ─────────────────────────────────────────────────────────

    private async Task CreateFileBackupAsync()
    {
        // The trimmed path must exist as either a file or a folder; anything else stops before an
        // operation begins.
        var source = BackupSourcePath.Trim();
        if (!File.Exists(source) && !Directory.Exists(source))
        {
            OperationStatus = "Selecione um arquivo ou pasta de origem.";
            return;
        }

        if (string.IsNullOrWhiteSpace(BackupDestinationPath))
        {
            OperationStatus = "Selecione a pasta de destino do backup.";
            return;
        }

        var startedAt = DateTimeOffset.UtcNow;
        try
        {
            BeginOperation("Criando backup de arquivos...", "Backup");
            // Trailing separators are removed before the name is taken, so "C:\Dados\" shows as
            // "Dados". The size passed is the file length, or 1 when the source is a folder.
            OperationProcess.BeginBackup(Path.GetFileName(source.TrimEnd('\\', '/')), BackupDestinationPath, "Pacote .lorvimex", File.Exists(source) ? new FileInfo(source).Length : 1L);
            var progress = CreateProgressReporter(false, true);
            var result = await _backupEngine.CreateBackupAsync(source, BackupDestinationPath, progress, _operationCts!.Token);
            // As with disk backups, a cancel that lands after the engine returns still counts as
            // cancelled and skips the history entry.
            _operationCts.Token.ThrowIfCancellationRequested();
            var completedAt = DateTimeOffset.UtcNow;
            // The history name comes from the archive the engine wrote, not from the source path.
            _historyStore.Add(new HistoryItem
            {
                Type = "Backup",
                Name = Path.GetFileNameWithoutExtension(result.ArchivePath),
                SourcePath = source,
                ArchivePath = result.ArchivePath,
                CreatedAt = completedAt.LocalDateTime,
                TotalBytes = result.TotalBytes,
                FileCount = result.FileCount,
                OperationStartedAtUtc = startedAt,
                OperationCompletedAtUtc = completedAt,
                DurationMilliseconds = (long)(completedAt - startedAt).TotalMilliseconds
            });
            OperationStatus = $"Backup concluído: {result.FileCount} arquivo(s) em {Path.GetFileName(result.ArchivePath)}.";
            RefreshHistory();
            CompleteOperationAndRunSelectedAction();
        }
        catch (OperationCanceledException)
        {
            OperationStatus = "Operação cancelada.";
            OperationProcess.MarkCancelled();
        }
        catch (Exception exception)
        {
            OperationStatus = "Falha no backup: " + exception.Message;
            OperationProcess.Fail(exception.Message);
        }
        finally
        {
            EndOperation();
        }
    }

    // ── Restauração de imagem em até quatro discos ─────────────────────────────────────────────

    private async Task StartDiskRestoreAsync()
    {
        // The confirmation dialog is closed first, so it is gone even when validation below stops
        // the start.
        IsRestoreConfirmationOpen = false;
        if (!CanStartDiskRestore)
        {
            OperationStatus = SupportErrorCodes.Format(SupportErrorCodes.RestoreValidation, "Selecione uma imagem .brdx ou .brudimg e ao menos um disco de destino.");
            return;
        }

        // The reserved-space value is validated even when the layout mode doesn't use it; a bad
        // value blocks the restore.
        if (!TryGetRestoreReservedFreeSpaceBytes(out var reservedBytes, out var reservedSpaceError))
        {
            OperationStatus = reservedSpaceError;
            return;
        }

        var imagePath = RestoreArchivePath;
        // Targets are copied into lists so the batch runs on the selection as it was when the
        // restore started.
        var selectedTargets = SelectedDeployTargets.ToList();
        var targets = selectedTargets.Select(target => target.Disk).ToList();
        // A single target always runs sequentially, even when parallel mode is chosen.
        var parallel = _restoreExecutionMode == RestoreExecutionMode.Parallel && targets.Count > 1;
        var layoutMode = _restoreLayoutMode;
        // The reserved byte count only applies in the leave-free-space layout; any other mode
        // passes 0.
        var reserved = layoutMode == CloneLayoutMode.LeaveFreeSpace ? reservedBytes : 0L;
        try
        {
            BeginOperation("Restaurando imagem...", "Restore");
            // The image is added to history when missing, and the list is refreshed only if
            // something was added.
            if (_historyStore.EnsureImageInHistory(imagePath))
            {
                RefreshHistory();
            }

            // Each selected card's earlier result is cleared and reset to waiting, so stale
            // outcomes don't show during the new run.
            foreach (var target in selectedTargets)
            {
                target.ResultCompletedAtUtc = null;
                target.ResultDetail = "";
                target.Progress = 0;
                target.Status = "Aguardando na fila";
            }

            // Per-disk estimates and announcement times from an earlier run are cleared, and a
            // start time is kept only for parallel runs, which is what enables slow-disk
            // announcements.
            _restoreTargetEtas.Clear();
            _slowRestoreLastAnnouncements.Clear();
            _parallelRestoreStartedAtUtc = parallel ? DateTimeOffset.UtcNow : null;
            OperationProcess.BeginRestore(
                Path.GetFileNameWithoutExtension(imagePath),
                string.Join(", ", targets.Select(disk => "Disco " + disk.Number)),
                RestoreModeLabel,
                new FileInfo(imagePath).Length,
                parallel);

            var token = _operationCts!.Token;
            // Sequential runs give each disk a reporter that updates both its card and the
            // progress screen. The coordinator is handed callbacks for queue states and for the
            // stop-on-error choice.
            var result = parallel
                ? await RestoreParallelAsync(imagePath, targets, layoutMode, reserved, token)
                : await _restoreBatchCoordinator.RestoreSequentialAsync(
                    targets,
                    (disk, cancellationToken) => RestoreTargetAsync(imagePath, disk, CreateProgressReporter(true, true), layoutMode, reserved, targets.Count, cancellationToken),
                    UpdateRestoreQueueState,
                    StopRestoreQueueOnError,
                    token);
            _operationCts.Token.ThrowIfCancellationRequested();
            // Failure details are saved before the outcome is judged, so failed, removed and
            // skipped disks keep a record either way.
            PersistFailedRestoreTargets(result);

            // Only a run where every target completed counts as success and runs the chosen
            // completion action.
            if (result.CompletedTargets == targets.Count)
            {
                OperationStatus = targets.Count == 1 ? "Restauração concluída." : $"Restauração concluída em {targets.Count} discos.";
                CompleteOperationAndRunSelectedAction();
            }
            else
            {
                // Counts are joined into one message; Trim drops the trailing space when there is
                // no first-failure text.
                var message = SupportErrorCodes.Format(
                    SupportErrorCodes.RestoreExecution,
                    $"Restauração finalizada: {result.CompletedTargets} concluído(s), {result.RemovedTargets} removido(s), {result.FailedTargets} falha(s), {result.SkippedTargets} não executado(s). {result.FirstFailureMessage}".Trim());
                OperationStatus = message;
                OperationProcess.Fail(message);
            }
        }
        catch (OperationCanceledException)
        {
            // Disks that finished before the cancel keep their completed result; the rest are
            // saved as cancelled.
            MarkIncompleteRestoreTargetsCancelled(selectedTargets);
            OperationStatus = "Operação cancelada.";
            OperationProcess.MarkCancelled();
        }
        catch (Exception exception)
        {
            var message = SupportErrorCodes.Format(SupportErrorCodes.RestoreExecution, exception.Message);
            OperationStatus = message;
            OperationProcess.Fail(message);
        }
        finally
        {
            EndOperation();
        }
    }

    private async Task<RestoreBatchResult> RestoreParallelAsync(
        string imagePath,
        IReadOnlyList<DiskInfo> targets,
        CloneLayoutMode layoutMode,
        long reservedBytes,
        CancellationToken cancellationToken)
    {
        // The main screen gets a combined view through the aggregator, while each disk gets a
        // reporter that updates only its own card (true, false).
        var aggregator = new ParallelRestoreProgressAggregator(targets, CreateProgressReporter(false, true));
        // Reporters are keyed by disk number so the per-disk delegate below finds the right one
        // for each disk.
        var reporters = targets.ToDictionary(disk => disk.Number, disk => aggregator.CreateReporter(disk, CreateProgressReporter(true, false)));
        try
        {
            return await _restoreBatchCoordinator.RestoreParallelAsync(
                targets,
                (disk, token) => RestoreTargetAsync(imagePath, disk, reporters[disk.Number], layoutMode, reservedBytes, targets.Count, token),
                UpdateRestoreQueueState,
                cancellationToken);
        }
        finally
        {
            // Flushing in finally pushes the aggregator's last combined state to the screen even
            // when the batch throws or is cancelled.
            aggregator.Flush();
        }
    }

    /// <summary>
    /// Restaura um destino. BRDX vai ao Lorvimex Engine; uma BRDX antiga num destino menor passa pelo método compatível
    /// com cópia compacta; .brudimg segue o motor legado.
    /// </summary>
    private async Task<RestoreTargetResult> RestoreTargetAsync(
        string imagePath,
        DiskInfo target,
        IProgress<DiskImageProgress> progress,
        CloneLayoutMode layoutMode,
        long reservedBytes,
        int batchTargetCount,
        CancellationToken cancellationToken)
    {
        // Wrapped so every event reaching the card and aggregator names this disk, even when the
        // engine leaves CurrentTarget blank.
        progress = new TargetProgress(target, progress);
        // Files ending in .brudimg, in any letter case, go to the legacy engine; they stay offline
        // after success only when the batch has more than one disk.
        if (imagePath.EndsWith(".brudimg", StringComparison.OrdinalIgnoreCase))
        {
            await _legacyDiskImageEngine.RestoreImageAsync(
                imagePath,
                target,
                progress,
                cancellationToken,
                new DiskCloneOptions(layoutMode, reservedBytes, VerifyRestoreAfterCompletion),
                keepOfflineAfterSuccess: batchTargetCount > 1);
            return new RestoreTargetResult(target);
        }

        var profile = _lorvimexEngine.ReadRestoreProfile(imagePath);
        // Space the restore may use: a 500 GB disk with 20 GB reserved gives 480 GB. With reserve
        // 0 it is the whole disk.
        var desiredDiskUse = target.SizeBytes - reservedBytes;
        // The compact path is taken only when the disk is smaller than the image's logical size,
        // the image is not the Canonical generation, and the engine says it cannot restore
        // directly within the usable space.
        if (target.SizeBytes < profile.LogicalSizeBytes
            && !(profile.Generation == BrdxImageGeneration.Canonical || _lorvimexEngine.CanRestoreDirectlyWithoutStaging(imagePath, desiredDiskUse)))
        {
            progress.Report(new DiskImageProgress { Stage = "BRDX antiga detectada: preparando a restauração compatível para o destino menor", CurrentTarget = target.DisplayName });
            // The compact session is disposed with await using once this disk is done, including
            // on failure or cancel.
            await using var session = await _lorvimexEngine.PrepareCompactRestoreAsync(imagePath, desiredDiskUse, progress, cancellationToken);
            await session.RestoreTargetAsync(target, progress, cancellationToken, VerifyRestoreAfterCompletion, batchTargetCount);
            return new RestoreTargetResult(target);
        }

        // Each call restores to this one disk; the batch size is passed along with it.
        var summary = await _lorvimexEngine.RestoreImageAsync(
            imagePath,
            [target],
            progress,
            cancellationToken,
            VerifyRestoreAfterCompletion,
            1,
            batchTargetCount,
            layoutMode,
            reservedBytes);
        // The engine can return without completing the disk; that is reported as a failure result,
        // not thrown.
        return summary.CompletedTargets > 0
            ? new RestoreTargetResult(target)
            : new RestoreTargetResult(target, RestoreFailureKind.Failed, "A imagem foi aplicada, mas o estado final do disco não pôde ser confirmado.");
    }

    private void UpdateRestoreQueueState(DiskInfo disk, RestoreQueueState state)
    {
        // Works on the card by disk number, not by object, and does nothing if the disk is no
        // longer in the list.
        void Apply()
        {
            var target = DeployTargets.FirstOrDefault(candidate => candidate.Disk.Number == disk.Number);
            if (target is null)
            {
                return;
            }

            switch (state)
            {
                case RestoreQueueState.Waiting:
                    target.Status = "Aguardando na fila";
                    break;
                case RestoreQueueState.Running:
                    target.Status = "Restaurando agora";
                    break;
                case RestoreQueueState.Completed:
                    // Completed is the only state saved to the result store here, at 100 percent;
                    // other states only change the card text, and failures are saved later by
                    // PersistFailedRestoreTargets.
                    PersistDeployTargetResult(target, "Concluído", 100d, "Restauração concluída com sucesso.");
                    break;
                case RestoreQueueState.Removed:
                    target.Status = "Removido";
                    // Removed and failed disks also raise the failure-announcement event with the
                    // disk number.
                    DiskFailureAnnouncementRequested?.Invoke(disk.Number);
                    break;
                case RestoreQueueState.Failed:
                    target.Status = "Falhou";
                    DiskFailureAnnouncementRequested?.Invoke(disk.Number);
                    break;
                case RestoreQueueState.Skipped:
                    target.Status = "Fila interrompida";
                    break;
            }
        }

        // Os estados chegam das tarefas de restauração; a interface é atualizada sem bloquear quem os envia.
        var dispatcher = Application.Current?.Dispatcher;
        // With no application dispatcher, or when already on its thread, the update runs at once;
        // otherwise it is queued and not awaited.
        if (dispatcher is null || dispatcher.CheckAccess()) Apply();
        else dispatcher.InvokeAsync(Apply);
    }

    /// <summary>
    /// The same status, progress, detail and time go to the card and to the result store, so both
    /// agree.
    /// </summary>
    private void PersistDeployTargetResult(DeployTargetViewModel target, string status, double progress, string detail)
    {
        var completedAt = DateTimeOffset.UtcNow;
        target.ApplyPersistentResult(status, progress, detail, completedAt);
        _deployTargetResultStore.Save(new DeployTargetResultRecord
        {
            DiskIdentity = GetDeployResultIdentity(target.Disk),
            DiskNumber = target.Disk.Number,
            DiskModel = target.Disk.Model,
            Status = status,
            Progress = progress,
            Detail = detail,
            CompletedAtUtc = completedAt
        });
    }

    private void PersistFailedRestoreTargets(RestoreBatchResult result)
    {
        // Only unsuccessful results are saved; completed disks were already saved when their
        // Completed state arrived.
        foreach (var failure in result.TargetResults.Where(item => !item.IsSuccess))
        {
            var target = DeployTargets.FirstOrDefault(candidate => candidate.Disk.Number == failure.Target.Number);
            if (target is null)
            {
                // A failure for a disk no longer in the card list is skipped rather than saved.
                continue;
            }

            // Removed and Skipped get their own wording; every other failure kind is shown as a
            // general failure.
            var (status, detail) = failure.FailureKind switch
            {
                RestoreFailureKind.Removed => ("Removido", "O disco foi removido durante a restauração."),
                RestoreFailureKind.Skipped => ("Fila interrompida", "Não executado: a fila parou após a falha de um destino anterior."),
                _ => ("Falhou", "A restauração deste disco falhou.")
            };
            // The card's current progress is kept, and the engine's error text wins over the
            // default detail when it is present.
            PersistDeployTargetResult(target, status, target.Progress, string.IsNullOrWhiteSpace(failure.Error) ? detail : failure.Error);
        }
    }

    /// <summary>Cancelamento: destinos concluídos mantêm o resultado; os demais ficam registrados como Cancelado.</summary>
    private void MarkIncompleteRestoreTargetsCancelled(IEnumerable<DeployTargetViewModel> targets)
    {
        // A disk is left alone only if it has a saved result and that result is completed; every
        // other selected disk is saved as cancelled at its current progress.
        foreach (var target in targets.Where(target => !(target.HasPersistentResult && target.Status == "Concluído")))
        {
            PersistDeployTargetResult(target, "Cancelado", target.Progress, "Restauração cancelada pelo usuário.");
        }
    }

    /// <summary>Chamado a cada cinco segundos: anuncia por voz o disco que segura a restauração paralela.</summary>
    private void EvaluateSlowRestoreTargets()
    {
        // Only runs during a restore that set a parallel start time, so sequential restores and
        // other operations are ignored.
        if (!IsOperationRunning || _operationKind != "Restore" || _parallelRestoreStartedAtUtc is not { } startedAt)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        var selected = SelectedDeployTargets.ToList();
        // The completed count is taken once per pass and given to the decision helper for every
        // disk.
        var completed = selected.Count(target => target.Status == "Concluído");
        foreach (var target in selected)
        {
            var key = target.Disk.Number;
            _slowRestoreLastAnnouncements.TryGetValue(key, out var lastAnnounced);
            _restoreTargetEtas.TryGetValue(key, out var eta);
            // A default stored time means this disk was never announced, so the helper receives
            // null instead.
            if (ShouldAnnounceSlowRestoreTarget(now, startedAt, lastAnnounced == default ? null : lastAnnounced, _restoreExecutionMode,
                    selected.Count, completed, target.Status, target.Progress, eta))
            {
                // The announcement time is saved before the event is raised, and the helper gets
                // it on the next pass.
                _slowRestoreLastAnnouncements[key] = now;
                SlowDiskAnnouncementRequested?.Invoke(target.Disk.Number);
            }
        }
    }

    /// <summary>Garante que cada evento de progresso diga de qual disco veio.</summary>
    private sealed class TargetProgress(DiskInfo target, IProgress<DiskImageProgress> inner) : IProgress<DiskImageProgress>
    {
        /// <summary>
        /// Events that already name a disk pass through unchanged; blank ones are copied field by
        /// field with this disk's display name added.
        /// </summary>
        public void Report(DiskImageProgress value) => inner.Report(string.IsNullOrWhiteSpace(value.CurrentTarget)
            ? new DiskImageProgress
            {
                Stage = value.Stage,
                BytesProcessed = value.BytesProcessed,
                TotalBytes = value.TotalBytes,
                Percent = value.Percent,
                BytesPerSecond = value.BytesPerSecond,
                EstimatedRemaining = value.EstimatedRemaining,
                CurrentTarget = target.DisplayName
            }
            : value);
    }
}
