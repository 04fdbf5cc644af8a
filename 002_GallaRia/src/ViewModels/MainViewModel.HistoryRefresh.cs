/*
 * Builds the restore page's bound state, the visibility of every page and overlay, and the history
 * list, and renews licenses on connected WinPE media. History rows come from LoadHistorySnapshot,
 * which imports images from local folders unless booted from PXE, merges stored records with
 * automation plans, sorts them newest first and computes a storage summary. ApplyHistorySnapshot
 * then swaps the rows into HistoryItems. The two background refresh paths load the snapshot
 * through Task.Run behind a shared gate, then compare it with the displayed rows before replacing
 * anything. The license renewal walks a chain of local and server checks before it rewrites each
 * matching medium.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using RestoreQueueExecutionMode = GallaRia.Models.RestoreExecutionMode;
using GallaRia.Models;
using GallaRia.Services;

namespace GallaRia.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Depends only on whether any deploy targets exist, not on whether any are selected.
    /// </summary>
    public Visibility RestoreTargetsListVisibility => DeployTargets.Count > 0
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>
    /// Both flags are required, so a checked target that can no longer be selected is left out; the
    /// query is lazy and is evaluated again on every read.
    /// </summary>
    public IEnumerable<DeployTargetViewModel> SelectedDeployTargets => DeployTargets.Where(target => target.IsSelected && target.CanSelect);

    public string RestoreTargetsSummary
    {
        get
        {
            // Lists disk models in target order, for example two selected targets give "2
            // disco(s): A, B"; identical models are repeated, not merged.
            var selectedModels = SelectedDeployTargets.Select(target => target.Disk.Model).ToArray();
            return selectedModels.Length == 0
                ? "Nenhum destino selecionado"
                : $"{selectedModels.Length} disco(s): {string.Join(", ", selectedModels)}";
        }
    }

    /// <summary>
    /// Picks singular or plural from the count, for example 1 gives "(1 disco)" and 3 gives "(3
    /// discos)".
    /// </summary>
    public string RestoreActionLabel => SelectedDeployCount > 0
        ? $"Iniciar Restauração ({SelectedDeployCount} {(SelectedDeployCount == 1 ? "disco" : "discos")})"
        : "Iniciar Restauração";

    /// <summary>
    /// The title bar account button's visibility works here as the test for "no overlay open", so
    /// the start button is the default only on an unobstructed Restore page.
    /// </summary>
    public bool IsRestoreStartDefault => CurrentPage == "Restore"
        && IsMainContentEnabled
        && TitleBarAccountButtonVisibility == Visibility.Visible;

    /// <summary>
    /// Because of short-circuiting, File.Exists returns false for a null or empty path before
    /// EndsWith could run on it; the extension test ignores case, and the file system is queried on
    /// every read.
    /// </summary>
    public bool CanStartDiskRestore => !IsOperationRunning
        && SelectedDeployCount > 0
        && File.Exists(RestoreArchivePath)
        && (RestoreArchivePath.EndsWith(".brdx", StringComparison.OrdinalIgnoreCase)
            || RestoreArchivePath.EndsWith(".brudimg", StringComparison.OrdinalIgnoreCase));

    public bool CanModifyRestoreSelection => !IsOperationRunning;

    public string RestoreReadyTitle => SelectedDeployCount > 0
        ? "Pronto para restaurar"
        : "Selecione um destino";

    /// <summary>
    /// Three cases: no destination selected, parallel mode, or sequential mode, where
    /// StopRestoreQueueOnError chooses between stopping and skipping.
    /// </summary>
    public string RestoreReadyDescription => SelectedDeployCount == 0
        ? "Escolha pelo menos um disco de destino para continuar."
        : _restoreExecutionMode == RestoreQueueExecutionMode.Parallel
            ? "Os destinos serão restaurados simultaneamente."
            : (StopRestoreQueueOnError
                ? "A fila será executada em sequência e parará se um destino falhar."
                : "A fila será executada em sequência e pulará destinos com falha.");

    /// <summary>
    /// Pages use Hidden rather than Collapsed, so inactive pages still take part in layout while
    /// the overlays below collapse completely.
    /// </summary>
    public Visibility HistoryVisibility => CurrentPage == "Historico" ? Visibility.Visible : Visibility.Hidden;
    public Visibility CloneVisibility => CurrentPage == "Clone" ? Visibility.Visible : Visibility.Hidden;
    public Visibility BackupVisibility => CurrentPage == "Backup" ? Visibility.Visible : Visibility.Hidden;
    public Visibility RestoreVisibility => CurrentPage == "Restore" ? Visibility.Visible : Visibility.Hidden;
    public Visibility ToolsVisibility => CurrentPage == "Tools" ? Visibility.Visible : Visibility.Hidden;
    public Visibility SettingsVisibility => CurrentPage == "Settings" ? Visibility.Visible : Visibility.Hidden;
    /// <summary>
    /// The inline indicator shows only while the OperationProcess overlay is not visible, so the
    /// two never show progress at the same time.
    /// </summary>
    public Visibility OperationProgressVisibility => IsOperationRunning && !OperationProcess.IsVisible ? Visibility.Visible : Visibility.Collapsed;
    public Visibility OperationRunningVisibility => IsOperationRunning ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Any blocking overlay or pending license check disables the main content.
    /// </summary>
    public bool IsMainContentEnabled => !OperationProcess.IsVisible
        && !IsLicenseGateOpen
        && !IsLicenseChecking
        && !IsWelcomeTrialModalOpen
        && !IsUpdateProgressVisible;

    /// <summary>
    /// Visible only when all sixteen flags are clear; IsRestoreStartDefault and the two buttons
    /// below reuse this value instead of repeating the list.
    /// </summary>
    public Visibility TitleBarAccountButtonVisibility => !OperationProcess.IsVisible
        && !IsDiskPickerOpen
        && !IsProtectedDiskPickerOpen
        && !IsFilePickerOpen
        && !IsRestoreAdvancedOptionsOpen
        && !IsCloneConfirmationOpen
        && !IsRestoreConfirmationOpen
        && !IsHistoryDeleteConfirmationOpen
        && !IsAccountPanelOpen
        && !IsLicenseGateOpen
        && !IsLicenseChecking
        && !IsLicenseExpiredDialogOpen
        && !IsWelcomeTrialModalOpen
        && !IsOperationCompletionOpen
        && !IsCancelConfirmationOpen
        && !IsThemePickerOpen
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>
    /// This button and the WinPE language button below are mutually exclusive: one appears only
    /// outside WinPE, the other only inside, and both hide whenever the account button hides.
    /// </summary>
    public Visibility DesktopNotificationButtonVisibility => IsRunningInWindowsPe || TitleBarAccountButtonVisibility != Visibility.Visible
        ? Visibility.Collapsed
        : Visibility.Visible;
    public Visibility WinPeLanguageButtonVisibility => !IsRunningInWindowsPe || TitleBarAccountButtonVisibility != Visibility.Visible
        ? Visibility.Collapsed
        : Visibility.Visible;
    public Visibility DiskPickerVisibility => IsDiskPickerOpen ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ProtectedDiskPickerVisibility => IsProtectedDiskPickerOpen ? Visibility.Visible : Visibility.Collapsed;
    public Visibility FilePickerVisibility => IsFilePickerOpen ? Visibility.Visible : Visibility.Collapsed;
    public Visibility RestoreAdvancedOptionsVisibility => IsRestoreAdvancedOptionsOpen ? Visibility.Visible : Visibility.Collapsed;
    public Visibility CloneConfirmationVisibility => IsCloneConfirmationOpen ? Visibility.Visible : Visibility.Collapsed;
    public Visibility RestoreConfirmationVisibility => IsRestoreConfirmationOpen ? Visibility.Visible : Visibility.Collapsed;
    public Visibility HistoryDeleteConfirmationVisibility => IsHistoryDeleteConfirmationOpen ? Visibility.Visible : Visibility.Collapsed;
    public Visibility AccountPanelVisibility => IsAccountPanelOpen ? Visibility.Visible : Visibility.Collapsed;
    public Visibility NotificationPanelVisibility => IsNotificationPanelOpen ? Visibility.Visible : Visibility.Collapsed;
    public Visibility UpdateProgressVisibility => IsUpdateProgressVisible ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Login and profile views are complementary, so exactly one of them is visible.
    /// </summary>
    public Visibility AccountLoginVisibility => IsAccountLoggedIn ? Visibility.Collapsed : Visibility.Visible;
    public Visibility AccountProfileVisibility => IsAccountLoggedIn ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// An error that is empty or whitespace-only counts as no error.
    /// </summary>
    public Visibility AccountLoginErrorVisibility => string.IsNullOrWhiteSpace(AccountLoginError) ? Visibility.Collapsed : Visibility.Visible;
    public Visibility AccountBusyVisibility => IsAccountBusy ? Visibility.Visible : Visibility.Collapsed;
    public Visibility LicenseGateVisibility => IsLicenseGateOpen ? Visibility.Visible : Visibility.Collapsed;
    public Visibility WelcomeTrialModalVisibility => IsWelcomeTrialModalOpen ? Visibility.Visible : Visibility.Collapsed;
    public Visibility LicenseExpiredDialogVisibility => IsLicenseExpiredDialogOpen ? Visibility.Visible : Visibility.Collapsed;
    public Visibility LicenseCheckingVisibility => IsLicenseChecking ? Visibility.Visible : Visibility.Collapsed;
    public Visibility LicenseActivationErrorVisibility => string.IsNullOrWhiteSpace(LicenseActivationError)
        ? Visibility.Collapsed
        : Visibility.Visible;
    public Visibility OperationCompletionVisibility => IsOperationCompletionOpen ? Visibility.Visible : Visibility.Collapsed;
    public Visibility CancelConfirmationVisibility => IsCancelConfirmationOpen ? Visibility.Visible : Visibility.Collapsed;
    public Visibility CloneValidationVisibility => string.IsNullOrWhiteSpace(CloneValidationMessage)
        ? Visibility.Collapsed
        : Visibility.Visible;
    public Visibility ThemePickerVisibility => IsThemePickerOpen ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Runs the whole load, including folder imports and path status checks, and the apply step on
    /// the calling thread.
    /// </summary>
    public void RefreshHistory()
    {
        ApplyHistorySnapshot(LoadHistorySnapshot());
    }

    /// <summary>
    /// Builds a fresh list and never touches HistoryItems, which is what lets the background
    /// refreshes run it through Task.Run.
    /// </summary>
    private HistoryRefreshSnapshot LoadHistorySnapshot()
    {
        // A PXE-booted WinPE reads its catalog from the boot share instead of scanning local folders.
        var runningFromPxe = IsPxeWinPe && !string.IsNullOrWhiteSpace(_runtimeWinPeManifest?.PxeServerId);
        // Outside a PXE boot, records are first imported from the backup directory and the backup
        // destination, and inside WinPE also from the WinPE backup and image directories.
        if (!runningFromPxe)
        {
            _historyStore.ImportImagesFromBackupDirectory();
            _historyStore.ImportImagesFromDirectory(BackupDestinationPath);

            if (WinPeCreationService.IsRunningInWindowsPe())
            {
                var winpeBackupDirectory = WinPeManifestService.FindWinPeBackupDirectory();
                if (winpeBackupDirectory != null)
                    _historyStore.ImportImagesFromDirectory(winpeBackupDirectory);
            }

            // Within this branch, the image directory is imported only when the manifest carries
            // no PXE server id.
            if (WinPeCreationService.IsRunningInWindowsPe())
            {
                var winpeImageDirectory = _pxeImageDirectory;
                if (string.IsNullOrWhiteSpace(_runtimeWinPeManifest?.PxeServerId))
                    _historyStore.ImportImagesFromDirectory(winpeImageDirectory);
            }
        }

        // Passes the PXE flag, manifest, image directory and the store's Load method as a
        // delegate; the returned records feed plan matching and, under PXE, the storage summary.
        var items = WinPePxeShareService.LoadRuntimeHistory(
            runningFromPxe,
            _runtimeWinPeManifest,
            _pxeImageDirectory,
            _historyStore.Load,
            null);

        // Automation plans are skipped under PXE, so no pending entries are added and no record
        // gets a plan attached.
        var automationPlans = runningFromPxe
            ? Array.Empty<BackupAutomationPlan>()
            : _backupAutomationPlanStore.Load();
        // Plan ids must be unique ignoring case, or ToDictionary throws. For example, records r1
        // from Monday and r2 from Tuesday for plan P map P to r2; on equal timestamps the stable
        // sort keeps the earlier record in input order.
        var plansById = automationPlans.ToDictionary(plan => plan.Id, StringComparer.OrdinalIgnoreCase);
        // Attach each plan only to its newest history row so retries do not repeat its details.
        var latestRecordIdByPlan = items
            .Where(record => !string.IsNullOrWhiteSpace(record.AutomationPlanId))
            .GroupBy(record => record.AutomationPlanId!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.OrderByDescending(record => record.CreatedAt).First().Id,
                StringComparer.OrdinalIgnoreCase);

        var combinedItems = new List<HistoryItemViewModel>();
        foreach (var item in items)
        {
            BackupAutomationPlan? automationPlan = null;
            // Only the record chosen above for its plan gets the plan object; older records of the
            // same plan get null.
            if (!string.IsNullOrWhiteSpace(item.AutomationPlanId)
                && latestRecordIdByPlan.TryGetValue(item.AutomationPlanId, out var latestRecordId)
                && latestRecordId.Equals(item.Id, StringComparison.OrdinalIgnoreCase))
            {
                plansById.TryGetValue(item.AutomationPlanId, out automationPlan);
            }

            // Path status is checked while loading, so on the background paths these checks also
            // run off the calling thread.
            combinedItems.Add(new HistoryItemViewModel(item, _statusService.Check(item.CheckedPath), automationPlan));
        }

        // Plans without any history row yet are shown as pending entries.
        foreach (var plan in automationPlans.Where(plan => !latestRecordIdByPlan.ContainsKey(plan.Id)))
        {
            // The "automation:" prefix keeps synthetic ids apart from record ids. Scheduled image
            // plans show as "Backup" and others as "Automacao", dated by the last run, or by
            // creation if the plan has never run, in local time.
            var pendingRecord = new HistoryItem
            {
                Id = "automation:" + plan.Id,
                Type = plan.Kind == BackupAutomationKind.ScheduledImage ? "Backup" : "Automacao",
                Name = plan.Name,
                SourcePath = plan.SourceModel,
                CreatedAt = (plan.LastRunAtUtc ?? plan.CreatedAtUtc).LocalDateTime,
                AutomationPlanId = plan.Id
            };
            // A pending plan has no file yet, so its status is fixed as unavailable.
            combinedItems.Add(new HistoryItemViewModel(pendingRecord, PathStatus.Unavailable(), plan));
        }

        // The sort is stable, so on equal timestamps stored records stay ahead of pending plan
        // entries.
        var sortedItems = combinedItems.OrderByDescending(item => item.CreatedAt).ToArray();

        // Under PXE the summary is derived from the loaded records; otherwise the store measures
        // the backup directory and the backup destination.
        var storageSummary = runningFromPxe
            ? WinPePxeShareService.SummarizeImages(items)
            : _historyStore.GetImageStorageSummary(new[] { _paths.BackupDirectory, BackupDestinationPath });
        return new HistoryRefreshSnapshot(sortedItems, storageSummary);
    }

    /// <summary>
    /// Replaces every row rather than merging, then refreshes the view and the storage summary;
    /// callers run it after their awaits, never inside Task.Run.
    /// </summary>
    private void ApplyHistorySnapshot(HistoryRefreshSnapshot snapshot)
    {
        HistoryItems.Clear();
        foreach (var item in snapshot.Items)
            HistoryItems.Add(item);

        RefreshHistoryView();
        ApplySystemSummary(snapshot.StorageSummary);
    }

    /// <summary>
    /// The refreshVersion and page passed in identify the navigation that started this refresh; the
    /// result is dropped if either has changed by the time loading ends.
    /// </summary>
    private async Task RefreshHistoryForNavigationAsync(int refreshVersion, string page)
    {
        try
        {
            // Both background refreshes wait on the same gate, and it is released in finally as
            // soon as loading ends, before any result is applied, so a failed or cancelled load
            // never keeps it held.
            await _navigationHistoryRefreshGate.WaitAsync(_lifetimeCts.Token);
            HistoryRefreshSnapshot snapshot;
            try
            {
                snapshot = await Task.Run(LoadHistorySnapshot, _lifetimeCts.Token);
            }
            finally
            {
                _navigationHistoryRefreshGate.Release();
            }

            // Volatile.Read fetches the latest version number, so a newer navigation makes this
            // result stale even if it finished first.
            if (refreshVersion != Volatile.Read(in _navigationRefreshVersion)
                || !string.Equals(CurrentPage, page, StringComparison.Ordinal))
            {
                return;
            }

            // Rows are replaced only when content differs, which avoids resetting the list when
            // nothing changed.
            if (!HistorySnapshotMatchesCurrent(snapshot))
            {
                ApplyHistorySnapshot(snapshot);
                return;
            }

            // Identical rows are kept; only the storage summary is updated.
            ApplySystemSummary(snapshot.StorageSummary);
        }
        catch (OperationCanceledException) when (_lifetimeCts.IsCancellationRequested)
        {
            // The window is closing; silently stop.
        }
        catch (Exception ex)
        {
            // Other failures are logged and swallowed, leaving the current rows in place.
            App.Log("Atualização silenciosa do histórico falhou: " + ex.Message);
        }
    }

    /// <summary>
    /// Skips while an operation runs, and the Interlocked.Exchange flag makes overlapping calls
    /// return at once; the flag is cleared in finally on every exit path after it was set.
    /// </summary>
    private async Task RefreshWinPeHistoryInBackgroundAsync()
    {
        if (IsOperationRunning || Interlocked.Exchange(ref _winPeHistoryRefreshRunning, 1) != 0)
            return;

        try
        {
            await _navigationHistoryRefreshGate.WaitAsync(_lifetimeCts.Token);
            HistoryRefreshSnapshot snapshot;
            try
            {
                // Keep the currently displayed rows visible while the snapshot loads.
                // The rows are replaced only when the content changed.
                snapshot = await Task.Run(LoadHistorySnapshot, _lifetimeCts.Token);
            }
            finally
            {
                _navigationHistoryRefreshGate.Release();
            }

            // IsOperationRunning is checked again because an operation may have started while the
            // snapshot was loading.
            if (!IsOperationRunning && !HistorySnapshotMatchesCurrent(snapshot))
            {
                ApplyHistorySnapshot(snapshot);
            }
        }
        catch (OperationCanceledException) when (_lifetimeCts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            App.Log("Atualização do histórico WinPE falhou: " + ex.Message);
        }
        finally
        {
            Volatile.Write(ref _winPeHistoryRefreshRunning, 0);
        }
    }

    /// <summary>
    /// Compares rows position by position, so identical rows in a different order count as a
    /// change; fields outside this list never trigger a replacement.
    /// </summary>
    private bool HistorySnapshotMatchesCurrent(HistoryRefreshSnapshot snapshot)
    {
        if (HistoryItems.Count != snapshot.Items.Count)
            return false;

        for (var index = 0; index < HistoryItems.Count; index++)
        {
            var current = HistoryItems[index];
            var next = snapshot.Items[index];
            // Ids are compared ignoring case, as in the plan matching; the other fields must be
            // exactly equal.
            if (!string.Equals(current.Item.Id, next.Item.Id, StringComparison.OrdinalIgnoreCase) ||
                current.Item.Name != next.Item.Name ||
                current.Item.ArchivePath != next.Item.ArchivePath ||
                current.Item.CreatedAt != next.Item.CreatedAt ||
                current.Item.TotalBytes != next.Item.TotalBytes ||
                current.StatusKind != next.StatusKind ||
                current.AutomationPlan?.State != next.AutomationPlan?.State)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Does nothing outside WinPE and leaves an already running timer alone, so repeated calls
    /// never restart its interval.
    /// </summary>
    private void StartWinPeHistorySyncIfNeeded()
    {
        if (!WinPeCreationService.IsRunningInWindowsPe())
            return;

        if (!_winPeHistorySyncTimer.IsEnabled)
            _winPeHistorySyncTimer.Start();
    }

    /// <summary>
    /// Renewal runs a chain of checks, each able to stop with a status message: not running in
    /// WinPE, a stored license key, an unexpired session, and server verification. The busy flag is
    /// set before the chain and cleared in finally, including on early returns.
    /// </summary>
    private async Task RefreshConnectedWinPeLicenseAsync()
    {
        IsToolOperationRunning = true;
        WinPeProgressPercent = 0;

        try
        {
            if (IsRunningInWindowsPe)
            {
                WinPeStatus = "A renovação exige a máquina autorizada e o usuário autenticado. Conecte esta mídia ao CloneMaster+ instalado.";
                return;
            }

            var localLicenseKey = _accountStore.LoadLicenseKey();
            if (string.IsNullOrWhiteSpace(localLicenseKey))
            {
                WinPeStatus = "Valide a licença desta máquina antes de atualizar uma mídia WinPE.";
                return;
            }

            var session = _accountStore.LoadSession();
            if (session is null || session.ExpiresAt <= DateTimeOffset.UtcNow)
            {
                WinPeStatus = "Entre novamente na sua conta antes de autenticar a mídia WinPE por mais 7 dias.";
                return;
            }

            WinPeStatus = "Validando a licença, a máquina e o usuário...";
            var verifyResult = await _apiClient.VerifyLicenseAsync(
                localLicenseKey,
                _accountStore.GetOrCreateDeviceFingerprint(),
                _lifetimeCts.Token,
                _accountStore.GetLegacyDeviceFingerprint());

            // A null Valid counts as failure; the server's own error text is preferred over the
            // transport error message.
            if (!verifyResult.IsSuccess || verifyResult.Value?.Valid != true)
            {
                WinPeStatus = verifyResult.Value?.Error ?? verifyResult.ErrorMessage;
                return;
            }

            // Only media whose hardware matches, whose manifest is current, and whose source
            // fingerprint and license key equal this machine's (compared case-sensitively) are
            // renewed.
            var manifests = _winPeManifestService.GetConnectedMedia(Disks)
                .Where(media => media.HardwareIdentityMatches
                    && WinPeManifestService.IsCurrentManifest(media.Manifest)
                    && string.Equals(media.Manifest.SourceDeviceFingerprint, _accountStore.GetOrCreateDeviceFingerprint(), StringComparison.Ordinal)
                    && string.Equals(media.Manifest.LicenseKey, localLicenseKey, StringComparison.Ordinal))
                .Select(media => media.Manifest)
                .ToArray();

            if (manifests.Length == 0)
            {
                WinPeStatus = "Nenhuma mídia WinPE válida foi encontrada para atualizar.";
                return;
            }

            var refreshed = 0;
            foreach (var manifest in manifests)
            {
                // Shows at most the first 12 characters of MediaUid; Math.Min keeps Substring in
                // range for shorter ids.
                WinPeStatus = "Autenticando usuário e máquina para "
                    + manifest.MediaUid.Substring(0, Math.Min(12, manifest.MediaUid.Length))
                    + "...";
                var request = new WinPeMediaRegistrationRequest(
                    manifest.LicenseKey,
                    manifest.MediaUid,
                    manifest.InstanceId,
                    manifest.MediaHardwareHash,
                    manifest.SourceMachineName,
                    manifest.LicenseExpiresAtUtc,
                    null,
                    false,
                    manifest.SourceDeviceFingerprint);
                // A failed registration sets the status and moves on to the next medium instead of
                // aborting the loop.
                var registration = await _apiClient.RegisterWinPeMediaAsync(request, _lifetimeCts.Token, session.Token);
                if (!registration.IsSuccess || registration.Value?.Active != true)
                {
                    WinPeStatus = registration.ErrorMessage;
                    continue;
                }

                // Without a server expiry, the new expiry is now plus LicenseRefreshInterval.
                var expiresAt = registration.Value.LicenseExpiresAt
                    ?? DateTimeOffset.UtcNow.Add(WinPeManifestService.LicenseRefreshInterval);
                // A result of zero or less means nothing was written, which is reported as write
                // protection.
                if (_winPeManifestService.ApplyServerLicenseRefresh(manifest, expiresAt, Disks, false) <= 0)
                    WinPeStatus = "O servidor autorizou a licença, mas a mídia está protegida contra gravação.";
                else
                    refreshed++;
            }

            // With zero renewals the last error or protection message stays; two renewals give "2
            // licenças WinPE conferidas...".
            WinPeStatus = refreshed switch
            {
                0 => WinPeStatus,
                1 => "Licença WinPE conferida no servidor e atualizada por mais 7 dias.",
                _ => $"{refreshed} licenças WinPE conferidas no servidor e atualizadas."
            };
            if (refreshed > 0)
                SpeechAnnouncementRequested?.Invoke("winpe-license-completed");

            // Reached only after the checks pass, so early returns leave the media overview
            // unchanged.
            RefreshWinPeMediaOverview();
        }
        finally
        {
            IsToolOperationRunning = false;
        }
    }

    /// <summary>
    /// Rebuilds the media rows from scratch on each call; the summary text switches on the count of
    /// connected media.
    /// </summary>
    private void RefreshWinPeMediaOverview()
    {
        var media = _winPeManifestService.GetConnectedMedia(Disks);
        WinPeMediaItems.Clear();
        foreach (var item in media)
            WinPeMediaItems.Add(new WinPeMediaStatusViewModel(item));
        WinPeMediaOverview = media.Count switch
        {
            0 => "Nenhuma mídia WinPE licenciada conectada.",
            1 => "1 mídia WinPE conectada. Confira UID, validade e duração das imagens.",
            _ => $"{media.Count} mídias WinPE conectadas. Confira cada UID antes de atualizar."
        };
    }

    /// <summary>
    /// Raises change notifications for the derived license properties, then asks WPF to re-query
    /// command CanExecute so buttons follow the new license state.
    /// </summary>
    private void NotifyWinPeLicenseStateChanged()
    {
        OnPropertyChanged(nameof(IsWinPeLicenseAuthorized));
        OnPropertyChanged(nameof(WinPeLicenseStatusTitle));
        OnPropertyChanged(nameof(WinPeLicenseGateMessage));
        OnPropertyChanged(nameof(WinPeLicenseRemainingLabel));
        OnPropertyChanged(nameof(WinPeLicenseRemainingVisibility));
        OnPropertyChanged(nameof(WinPeLicenseInstruction));
        OnPropertyChanged(nameof(LicenseGateVisibility));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Rechecks status for the rows already shown without reloading the store or plans, which is
    /// cheaper than RefreshHistory.
    /// </summary>
    public void RefreshVisibleStatuses()
    {
        foreach (var item in HistoryItems)
            item.UpdateStatus(_statusService.Check(item.CheckedPath));
        RefreshHistoryView();
    }
}
