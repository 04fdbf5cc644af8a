/*
 * Handles page navigation, history filtering, scheduled backup and mirror plans, update checks and
 * the disk tool dialogs of the main view model. Navigation redirects pages unavailable in Windows
 * PE to Backup, and moving to History starts a refresh tagged with a version number. The history
 * predicate is a static method that takes every input as a parameter, including today's date. Each
 * automation action first registers or removes the plan in the scheduler, then saves or deletes it
 * in the plan store, then reloads the plan list and history, and shows any exception text in
 * AutomationStatus. Tool openers wait for the initial disk snapshot, repair the disk selection,
 * and raise an event for the view.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using GallaRia.Models;
using GallaRia.Services;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using System.Windows;
using System.Security.Principal;
using System.Windows.Controls;
namespace GallaRia.ViewModels
{
public sealed partial class MainViewModel : INotifyPropertyChanged
{
    private async Task RefreshVisibleStatusesAsync()
    {
        // Runs only on the History page. The Interlocked swap from 0 to 1 lets one refresh run at
        // a time, and calls that overlap return at once.
        if (CurrentPage != "Historico" || Interlocked.CompareExchange(ref _visibleStatusRefreshRunning, 1, 0) != 0)
            return;
        try
        {
            // The item and path pairs are copied on the calling thread, so the background checks
            // never enumerate the live collection.
            var snapshot = HistoryItems.Select(item => (item, item.CheckedPath)).ToArray();
            // Path checks run on the thread pool. Results are applied after the await, back on the
            // captured context, followed by a single view refresh.
            var results = await Task.Run(() => snapshot.Select(entry => (entry.item, _statusService.Check(entry.CheckedPath))).ToArray(), _lifetimeCts.Token);
            foreach (var result in results)
                result.item.UpdateStatus(result.Item2);
            RefreshHistoryView();
        }
        catch (OperationCanceledException) when (_lifetimeCts.IsCancellationRequested)
        {
        }
        finally
        {
            // Reset in finally so a failure or cancellation does not block later refreshes;
            // non-cancellation exceptions still propagate.
            Volatile.Write(ref _visibleStatusRefreshRunning, 0);
        }
    }

    public void StopWinPeHistorySync()
    {
        if (_winPeHistorySyncTimer.IsEnabled)
            _winPeHistorySyncTimer.Stop();
        _winPeNetworkStatusTimer.Stop();
        _pathStatusRefreshTimer.Stop();
    }

    private void RefreshWinPeNetworkStatus()
    {
        if (!IsRunningInWindowsPe)
            return;
        try
        {
            // Only wired Ethernet interfaces that are Up count as connected, so Wi-Fi and loopback
            // are ignored. Any exception while enumerating interfaces is treated as disconnected.
            IsWinPeNetworkConnected = NetworkInterface.GetAllNetworkInterfaces().Any(networkInterface =>
                networkInterface.OperationalStatus == OperationalStatus.Up &&
                networkInterface.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.GigabitEthernet);
        }
        catch
        {
            IsWinPeNetworkConnected = false;
        }
        WinPeNetworkStatusText = IsWinPeNetworkConnected ? "Cabo conectado" : "Cabo desconectado";
    }

    /// <summary>
    /// Objects that are not history items are excluded from the view.
    /// </summary>
    private bool FilterHistoryItem(object value) =>
        value is HistoryItemViewModel item &&
        ShouldIncludeHistoryItem(item, SearchText, _selectedHistoryFilter, HistoryOnlyRestorable, HistoryOnlyRecent, HistoryOnlyWithDuration, DateTime.Today);

    /// <summary>
    /// An item is kept only if every enabled condition passes. A blank search skips the text test;
    /// otherwise the search must appear, case-insensitively, in the name, the checked path or the
    /// engine label.
    /// </summary>
    internal static bool ShouldIncludeHistoryItem(
        HistoryItemViewModel item,
        string searchText,
        string selectedFilter,
        bool onlyRestorable,
        bool onlyRecent,
        bool onlyWithDuration,
        DateTime today)
    {
        if (!string.IsNullOrWhiteSpace(searchText) &&
            !item.Name.Contains(searchText, StringComparison.OrdinalIgnoreCase) &&
            !item.CheckedPath.Contains(searchText, StringComparison.OrdinalIgnoreCase) &&
            !item.EngineLabel.Contains(searchText, StringComparison.OrdinalIgnoreCase))
            return false;
        if (onlyRestorable && !item.CanRestore)
            return false;
        // Compares dates only. With the given today, an item created 30 days earlier is kept and
        // one created 31 days earlier is dropped.
        if (onlyRecent && item.CreatedAt.Date < today.AddDays(-30))
            return false;
        if (onlyWithDuration && !item.HasRecordedDuration)
            return false;
        // Synced requires a plan in the Active state. Missing and Unavailable match only items
        // without a plan. Any other filter key, including All, lets the item through.
        return selectedFilter switch
        {
            HistoryFilterSynced => item.AutomationPlan is { State: BackupAutomationState.Active },
            HistoryFilterMissing => !item.HasAutomationPlan && item.StatusKind == PathStatusKind.Missing,
            HistoryFilterUnavailable => !item.HasAutomationPlan && item.StatusKind == PathStatusKind.Unavailable,
            _ => true
        };
    }

    /// <summary>
    /// Refresh re-runs the filter; the count and visibility labels derived from the filtered view
    /// are raised afterwards.
    /// </summary>
    private void RefreshHistoryView()
    {
        HistoryView.Refresh();
        OnPropertyChanged(nameof(VisibleHistoryCountNumberLabel));
        OnPropertyChanged(nameof(VisibleHistoryCountLabel));
        OnPropertyChanged(nameof(HistoryEmptyVisibility));
        OnPropertyChanged(nameof(HistoryTimelineVisibility));
    }

    /// <summary>
    /// Backing fields are set directly and their notifications raised by hand, followed by one view
    /// refresh at the end.
    /// </summary>
    private void ClearHistoryFilters()
    {
        _selectedHistoryFilter = HistoryFilterAll;
        _historyOnlyRestorable = false;
        _historyOnlyRecent = false;
        _historyOnlyWithDuration = false;
        OnPropertyChanged(nameof(SelectedHistoryFilter));
        OnPropertyChanged(nameof(HistoryOnlyRestorable));
        OnPropertyChanged(nameof(HistoryOnlyRecent));
        OnPropertyChanged(nameof(HistoryOnlyWithDuration));
        OnPropertyChanged(nameof(HasActiveHistoryFilters));
        RefreshHistoryView();
    }

    private static string NormalizeHistoryViewMode(string mode)
    {
        // Anything other than the list mode, compared case-insensitively and including null,
        // becomes cards.
        return string.Equals(mode, HistoryViewList, StringComparison.OrdinalIgnoreCase)
            ? HistoryViewList
            : HistoryViewCards;
    }

    private void Navigate(string page)
    {
        // The pattern binds as PE and (Clone or Settings), so both tools are replaced by Backup
        // only in Windows PE.
        if (IsRunningInWindowsPe && page is "Clone" or "Settings")
            page = "Backup";
        var changed = !string.Equals(CurrentPage, page, StringComparison.Ordinal);
        CurrentPage = page;
        // The workspace mode is reset on every Backup navigation, even when Backup was already the
        // current page.
        if (page == "Backup")
            BackupWorkspaceMode = IsRunningInWindowsPe ? "Single" : "Chooser";
        if (!changed)
            return;

        // Each real page change bumps the version before the History refresh starts; the refresh
        // runs fire-and-forget and is handed this version.
        var version = Interlocked.Increment(ref _navigationRefreshVersion);
        if (page == "Historico")
            _ = RefreshHistoryForNavigationAsync(version, page);
    }

    private void SelectBackupMode(string mode)
    {
        if (IsRunningInWindowsPe)
        {
            BackupWorkspaceMode = "Single";
            AutomationStatus = "No Windows PE, o Backup usa somente o modo Imagem única.";
            return;
        }
        // Unknown modes fall back to Chooser, and the status text follows the mode that was
        // finally set.
        BackupWorkspaceMode = mode is "Single" or "Scheduled" or "Mirror" ? mode : "Chooser";
        AutomationStatus = BackupWorkspaceMode switch
        {
            "Scheduled" => "Crie imagens completas automaticamente no intervalo escolhido.",
            "Mirror" => "A réplica é periódica e substitui todo o conteúdo do disco de contingência; não é RAID em tempo real.",
            _ => "Escolha como deseja proteger seus dados."
        };
    }

    private void BrowseScheduledDestination()
    {
        // Starts in the current destination when it exists, otherwise in the default backup
        // directory.
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = LocalizationService.Translate("Selecione onde as imagens automáticas serão salvas"),
            UseDescriptionForTitle = true,
            SelectedPath = Directory.Exists(ScheduledDestinationPath) ? ScheduledDestinationPath : _paths.BackupDirectory
        };
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            ScheduledDestinationPath = dialog.SelectedPath;
    }

    private async Task SaveScheduledBackupAsync()
    {
        try
        {
            // Validation failures throw and are shown through the catch below as AutomationStatus.
            if (SelectedAutomationSourceDisk is null)
                throw new InvalidOperationException("Selecione o disco que será salvo nas imagens automáticas.");
            if (string.IsNullOrWhiteSpace(ScheduledPlanName))
                throw new InvalidOperationException("Informe um nome para o backup agendado.");
            if (string.IsNullOrWhiteSpace(ScheduledDestinationPath))
                throw new InvalidOperationException("Selecione a pasta de destino.");
            // The folder is created before the plan exists, so it remains even if a later step
            // throws.
            Directory.CreateDirectory(ScheduledDestinationPath);
            var schedule = ParseAutomationSchedule(ScheduledIntervalValue, ScheduledIntervalUnit, ScheduledDailyTime);
            var plan = CreateAutomationPlan(ScheduledPlanName, BackupAutomationKind.ScheduledImage, SelectedAutomationSourceDisk, schedule.Value, schedule.Unit, schedule.DailyTime);
            // Stored as a full path, so a relative entry is resolved against the current directory
            // now.
            plan.DestinationDirectory = Path.GetFullPath(ScheduledDestinationPath);
            // Registration comes before saving; if the scheduler throws, the plan is never written
            // to the store.
            await _backupAutomationScheduler.RegisterAsync(plan, _lifetimeCts.Token);
            _backupAutomationPlanStore.Save(plan);
            AutomationStatus = $"Backup agendado criado: {BackupAutomationScheduler.Describe(plan)}.";
            RefreshAutomationPlans();
            RefreshHistory();
        }
        catch (Exception ex)
        {
            AutomationStatus = ex.Message;
        }
    }

    private async Task SaveScheduledMirrorAsync()
    {
        try
        {
            if (SelectedMirrorSourceDisk is null || SelectedMirrorTargetDisk is null)
                throw new InvalidOperationException("Selecione os discos de origem e de contingência.");
            if (SelectedMirrorTargetDisk.IsProtectedSystemDisk)
                throw new InvalidOperationException("O disco de contingência está protegido e não pode ser sobrescrito.");
            // Disks are compared by Number, so the same physical disk cannot be both source and
            // target.
            if (SelectedMirrorSourceDisk.Number == SelectedMirrorTargetDisk.Number)
                throw new InvalidOperationException("Origem e contingência precisam ser discos diferentes.");
            // Compares the bytes the source needs for a clone against the target's total size, not
            // against its free space.
            if (SelectedMirrorSourceDisk.CloneRequiredBytes > SelectedMirrorTargetDisk.SizeBytes)
                throw new InvalidOperationException("O disco de contingência não possui espaço suficiente para os dados usados na origem.");
            if (!MirrorDestructiveAcknowledged)
                throw new InvalidOperationException("Confirme que o disco de contingência poderá ser apagado em todas as execuções.");
            if (string.IsNullOrWhiteSpace(MirrorPlanName))
                throw new InvalidOperationException("Informe um nome para o espelhamento agendado.");
            var schedule = ParseAutomationSchedule(MirrorIntervalValue, MirrorIntervalUnit, MirrorDailyTime);
            var plan = CreateAutomationPlan(MirrorPlanName, BackupAutomationKind.ScheduledMirror, SelectedMirrorSourceDisk, schedule.Value, schedule.Unit, schedule.DailyTime);
            plan.TargetIdentity = BackupAutomationPlan.IdentityFor(SelectedMirrorTargetDisk);
            plan.TargetSerial = SelectedMirrorTargetDisk.SerialNumber;
            plan.TargetModel = SelectedMirrorTargetDisk.Model;
            plan.TargetSizeBytes = SelectedMirrorTargetDisk.SizeBytes;
            await _backupAutomationScheduler.RegisterAsync(plan, _lifetimeCts.Token);
            _backupAutomationPlanStore.Save(plan);
            // The acknowledgment is cleared after each success, so every new mirror plan requires
            // a fresh confirmation.
            MirrorDestructiveAcknowledged = false;
            AutomationStatus = $"Espelhamento agendado criado: {BackupAutomationScheduler.Describe(plan)}.";
            RefreshAutomationPlans();
            RefreshHistory();
        }
        catch (Exception ex)
        {
            AutomationStatus = ex.Message;
        }
    }

    /// <summary>
    /// Builds a plan from the chosen source disk. The name is trimmed, the current language is
    /// recorded, and verification after completion is always on.
    /// </summary>
    private BackupAutomationPlan CreateAutomationPlan(string name, BackupAutomationKind kind, DiskInfo source,
        int intervalValue, BackupIntervalUnit intervalUnit, TimeSpan dailyTime) => new()
        {
            Name = name.Trim(),
            Language = LocalizationService.CurrentLanguage,
            Kind = kind,
            SourceIdentity = BackupAutomationPlan.IdentityFor(source),
            SourceSerial = source.SerialNumber,
            SourceModel = source.Model,
            SourceSizeBytes = source.SizeBytes,
            IntervalValue = intervalValue,
            IntervalUnit = intervalUnit,
            DailyStartTime = dailyTime,
            VerifyAfterCompletion = true
        };

    /// <summary>
    /// Parses and checks the schedule fields. For example, "15", "Horas" and "08:30" give (15,
    /// Hours, 8h30).
    /// </summary>
    private static (int Value, BackupIntervalUnit Unit, TimeSpan DailyTime) ParseAutomationSchedule(
        string valueText, string unitText, string dailyTimeText)
    {
        // Zero, negatives and non-numbers are rejected, so the interval is at least 1.
        if (!int.TryParse(valueText, out var value) || value < 1)
            throw new InvalidOperationException("Informe um intervalo válido, maior que zero.");
        // Accepts both the Portuguese and the English unit labels.
        BackupIntervalUnit unit = unitText switch
        {
            "Minutos" or "Minutes" => BackupIntervalUnit.Minutes,
            "Horas" or "Hours" => BackupIntervalUnit.Hours,
            "Dias" or "Days" => BackupIntervalUnit.Days,
            _ => throw new InvalidOperationException("Selecione minutos, horas ou dias.")
        };
        // The time must fall within one day; "1.00:00" parses as a full day and is rejected by the
        // range check.
        if (!TimeSpan.TryParse(dailyTimeText, out var dailyTime) || dailyTime < TimeSpan.Zero || dailyTime >= TimeSpan.FromDays(1))
            throw new InvalidOperationException("Informe o horário diário no formato HH:mm.");
        return (value, unit, dailyTime);
    }

    private async Task ToggleAutomationPlanAsync(BackupAutomationPlanViewModel viewModel)
    {
        if (viewModel is null)
            return;
        try
        {
            // The scheduler call happens before the plan's fields change; if it throws, the plan
            // is neither changed nor saved.
            if (viewModel.Plan.Enabled)
            {
                await _backupAutomationScheduler.RemoveAsync(viewModel.Plan.Id, _lifetimeCts.Token);
                viewModel.Plan.Enabled = false;
                viewModel.Plan.State = BackupAutomationState.Paused;
                viewModel.Plan.LastRunStatus = "Pausado";
                viewModel.Plan.LastRunMessage = "Agendamento pausado pelo usuário.";
                AutomationStatus = $"Agendamento “{viewModel.Name}” pausado.";
            }
            else
            {
                await _backupAutomationScheduler.RegisterAsync(viewModel.Plan, _lifetimeCts.Token);
                viewModel.Plan.Enabled = true;
                viewModel.Plan.State = BackupAutomationState.Active;
                AutomationStatus = $"Agendamento “{viewModel.Name}” reativado.";
            }
            _backupAutomationPlanStore.Save(viewModel.Plan);
            RefreshAutomationPlans();
            RefreshHistory();
        }
        catch (Exception ex)
        {
            AutomationStatus = ex.Message;
        }
    }

    private async Task DeleteAutomationPlanAsync(BackupAutomationPlanViewModel viewModel)
    {
        if (viewModel is null)
            return;
        try
        {
            await _backupAutomationScheduler.RemoveAsync(viewModel.Plan.Id, _lifetimeCts.Token);
            _backupAutomationPlanStore.Delete(viewModel.Plan.Id);
            AutomationStatus = $"Agendamento “{viewModel.Name}” removido.";
            RefreshAutomationPlans();
            RefreshHistory();
        }
        catch (Exception ex)
        {
            AutomationStatus = ex.Message;
        }
    }

    private async Task PauseOrResumeHistoryAutomationAsync(HistoryItemViewModel? item)
    {
        var plan = item?.AutomationPlan;
        if (plan is null)
            return;
        try
        {
            // Only Paused and Active plans change state; a plan in any other state, such as
            // Cancelled, is just saved and refreshed unchanged.
            if (plan.State == BackupAutomationState.Paused)
            {
                await _backupAutomationScheduler.RegisterAsync(plan, _lifetimeCts.Token);
                plan.Enabled = true;
                plan.State = BackupAutomationState.Active;
                plan.LastRunStatus = "Agendado";
                plan.LastRunMessage = "Agendamento retomado pelo usuário.";
                AutomationStatus = $"Agendamento “{plan.Name}” retomado.";
            }
            else if (plan.State == BackupAutomationState.Active)
            {
                await _backupAutomationScheduler.RemoveAsync(plan.Id, _lifetimeCts.Token);
                plan.Enabled = false;
                plan.State = BackupAutomationState.Paused;
                plan.LastRunStatus = "Pausado";
                plan.LastRunMessage = "Agendamento pausado pelo usuário.";
                AutomationStatus = $"Agendamento “{plan.Name}” pausado.";
            }
            _backupAutomationPlanStore.Save(plan);
            RefreshAutomationPlans();
            RefreshHistory();
        }
        catch (Exception ex)
        {
            AutomationStatus = ex.Message;
        }
    }

    private async Task CancelHistoryAutomationAsync(HistoryItemViewModel? item)
    {
        var plan = item?.AutomationPlan;
        if (plan is null)
            return;
        try
        {
            // Unlike deletion, the plan stays in the store marked Cancelled, so it still appears
            // with that state.
            await _backupAutomationScheduler.RemoveAsync(plan.Id, _lifetimeCts.Token);
            plan.Enabled = false;
            plan.State = BackupAutomationState.Cancelled;
            plan.LastRunStatus = "Cancelado";
            plan.LastRunMessage = "Agendamento cancelado definitivamente pelo usuário.";
            _backupAutomationPlanStore.Save(plan);
            AutomationStatus = $"Agendamento “{plan.Name}” cancelado definitivamente.";
            RefreshAutomationPlans();
            RefreshHistory();
        }
        catch (Exception ex)
        {
            AutomationStatus = ex.Message;
        }
    }

    private async Task DeleteHistoryAutomationAsync(HistoryItemViewModel? item)
    {
        var plan = item?.AutomationPlan;
        if (plan is null)
            return;
        try
        {
            await _backupAutomationScheduler.RemoveAsync(plan.Id, _lifetimeCts.Token);
            // Only the plan record is deleted here; image files are not touched by this method.
            _backupAutomationPlanStore.Delete(plan.Id);
            AutomationStatus = $"Tarefa “{plan.Name}” apagada. As imagens concluídas foram preservadas.";
            RefreshAutomationPlans();
            RefreshHistory();
        }
        catch (Exception ex)
        {
            AutomationStatus = ex.Message;
        }
    }

    private void RefreshAutomationPlans()
    {
        var service = AutomationServiceStatusService.GetStatus();
        AutomationServiceStatusLabel = service.Label;
        AutomationServiceStatusDetail = service.Detail;
        IsAutomationServiceRunning = service.Running;
        BackupAutomationPlans.Clear();
        // The list is rebuilt from the store each time, sorted by name case-insensitively in the
        // current culture, with new view models.
        foreach (var plan in _backupAutomationPlanStore.Load().OrderBy(plan => plan.Name, StringComparer.CurrentCultureIgnoreCase))
            BackupAutomationPlans.Add(new BackupAutomationPlanViewModel(plan));
        OnPropertyChanged(nameof(AutomationPlansVisibility));
        OnPropertyChanged(nameof(AutomationPlansCountLabel));
    }

    private async Task CheckForUpdatesManuallyAsync()
    {
        // A check already in progress, manual or at startup, makes this call return at once.
        if (IsCheckingForUpdates)
            return;
        IsCheckingForUpdates = true;
        IsUpdateProgressVisible = true;
        UpdateCheckStatus = "Procurando atualizações...";
        var progress = new Progress<UpdateProgress>(ApplyUpdateProgress);
        // When the installer has started, the progress panel is left visible after the check ends.
        var installerStarted = false;
        try
        {
            var result = await AutoUpdateService.CheckForUpdatesManuallyAsync(_lifetimeCts.Token, progress);
            installerStarted = result.InstallerStarted;
            UpdateCheckStatus = result.Message;
            if (installerStarted)
                UpdateInstallerReady?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            IsCheckingForUpdates = false;
            if (!installerStarted)
                IsUpdateProgressVisible = false;
        }
    }

    public async Task CheckForUpdatesOnStartupAsync()
    {
        if (IsCheckingForUpdates)
            return;
        IsCheckingForUpdates = true;
        var installerStarted = false;
        // At startup the progress panel appears only once a download or installer stage is
        // reported, so a check that finds nothing stays hidden.
        var progress = new Progress<UpdateProgress>(update =>
        {
            if (update.Stage.StartsWith("Baixando", StringComparison.OrdinalIgnoreCase)
                || update.Stage.StartsWith("Verificando instalador", StringComparison.OrdinalIgnoreCase)
                || update.Stage.StartsWith("Instalador pronto", StringComparison.OrdinalIgnoreCase))
            {
                IsUpdateProgressVisible = true;
            }
            ApplyUpdateProgress(update);
        });
        try
        {
            var result = await AutoUpdateService.CheckForUpdatesOnStartupAsync(_lifetimeCts.Token, progress);
            installerStarted = result.InstallerStarted;
            UpdateCheckStatus = result.Message;
            if (installerStarted)
                UpdateInstallerReady?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            IsCheckingForUpdates = false;
            if (!installerStarted)
                IsUpdateProgressVisible = false;
        }
    }

    public bool TryOpenRestoreArchive(string archivePath)
    {
        if (string.IsNullOrWhiteSpace(archivePath))
            return false;
        string safePath;
        try
        {
            // An invalid path makes GetFullPath throw, which is reported as false.
            safePath = System.IO.Path.GetFullPath(archivePath);
        }
        catch
        {
            return false;
        }
        var extension = System.IO.Path.GetExtension(safePath);
        // && binds tighter than ||, so the call fails if the file does not exist or if its
        // extension is none of the three, compared case-insensitively.
        if (!File.Exists(safePath) ||
            !extension.Equals(".brdx", StringComparison.OrdinalIgnoreCase) &&
            !extension.Equals(".brudimg", StringComparison.OrdinalIgnoreCase) &&
            !extension.Equals(".lorvimex", StringComparison.OrdinalIgnoreCase))
            return false;
        RestoreArchivePath = safePath;
        // The opened image is added to history before the Restore page is shown.
        _historyStore.EnsureImageInHistory(safePath);
        CurrentPage = "Restore";
        OperationStatus = $"Imagem selecionada: {System.IO.Path.GetFileName(safePath)}";
        return true;
    }

    private async Task OpenSmartToolAsync()
    {
        await WaitForInitialDiskSnapshotAsync();
        EnsureSmartToolSelection();
        RefreshSmartToolRows();
        NotifySmartToolChanged();
        // The tool opens at once with the inventory already collected, and a hardware rescan then
        // updates it.
        SpeechAnnouncementRequested?.Invoke("smart-analysis-completed");
        // Abra a ferramenta instantaneamente com o inventário completo já coletado na abertura do app.
        SmartToolRequested?.Invoke(this, EventArgs.Empty);

        if (Disks.Count > 0)
        {
            await RefreshDisksAsync(forceHardwareScan: true, cancellationToken: _lifetimeCts.Token);
        }
        else
        {
            // With no disks yet, up to three rescans run with waits of 250, 500 and 750 ms after
            // each empty result, stopping as soon as a disk appears.
            for (var attempt = 1; attempt <= 3 && Disks.Count == 0; attempt++)
            {
                await RefreshDisksAsync(forceHardwareScan: true, cancellationToken: _lifetimeCts.Token);
                if (Disks.Count == 0)
                    await Task.Delay(TimeSpan.FromMilliseconds(250 * attempt), _lifetimeCts.Token);
            }
        }
        // Selection and rows are rebuilt again, because the rescan may have replaced the disk
        // list.
        EnsureSmartToolSelection();
        RefreshSmartToolRows();
        NotifySmartToolChanged();
    }

    private async Task OpenPrepareDiskToolAsync()
    {
        await WaitForInitialDiskSnapshotAsync();
        if (!CanUseSelectedPrepareDisk())
            SelectedPrepareDisk = WritableTargetDisks.FirstOrDefault();
        // Only in Windows PE does an empty selection produce the support-coded status; the dialog
        // opens either way.
        if (SelectedPrepareDisk is null && IsRunningInWindowsPe)
            PrepareDiskStatus = SupportErrorCodes.Format("WPE-TOOL-001", "O inventário inicial não encontrou um disco de destino disponível. Use Atualizar discos e tente novamente.");
        PrepareDiskToolRequested?.Invoke(this, EventArgs.Empty);
    }

    private void ToggleWinPeLanguage()
    {
        if (!IsRunningInWindowsPe)
            return;
        // Toggles between the two languages only; any other current value becomes en-US.
        SelectedLanguage = SelectedLanguage == "en-US" ? "pt-BR" : "en-US";
        IsNotificationPanelOpen = false;
    }

    private void OpenWinPeTool()
    {
        WinPeSelectedTheme = NormalizeWinPeTheme(CurrentTheme);
        UpdateWinPeAdkAvailability();
        if (!CanUseSelectedWinPeDisk())
            SelectedWinPeDisk = WritableTargetDisks.FirstOrDefault(disk => disk.IsUsb);
        RefreshWinPeMediaOverview();
        WinPeToolRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OpenQemuTool()
    {
        if (!CanUseSelectedQemuDisk())
            SelectedQemuDisk = WritableTargetDisks.FirstOrDefault(disk => disk.IsUsb);
        QemuToolRequested?.Invoke(this, EventArgs.Empty);
    }

    private async Task CleanSelectedDiskAsync()
    {
        if (!CanUseSelectedPrepareDisk())
        {
            // An unusable disk is reported either as no selection or with the disk's protection
            // reason.
            PrepareDiskStatus = SelectedPrepareDisk is null ? "Selecione um disco não protegido." : GetToolProtectionMessage(SelectedPrepareDisk);
            return;
        }

        IsToolOperationRunning = true;
        try
        {
            var progress = new Progress<string>(message => PrepareDiskStatus = message);
            // The typed confirmation text is passed through to the service, and the service's
            // progress messages replace the status as they arrive.
            var result = await _diskPreparationService.CleanDiskAsync(SelectedPrepareDisk!, PrepareDiskConfirmation, progress, _lifetimeCts.Token);
            // In Windows PE only failures get the support code prefix; success messages are shown
            // as returned.
            PrepareDiskStatus = !result.Success && IsRunningInWindowsPe
                ? SupportErrorCodes.Format("WPE-TOOL-001", result.Message)
                : result.Message;
            // The confirmation is cleared and the disks rescanned only after a successful clean.
            if (result.Success)
            {
                PrepareDiskConfirmation = "";
                await RefreshDisksAsync(forceHardwareScan: true, cancellationToken: _lifetimeCts.Token);
                SpeechAnnouncementRequested?.Invoke("disk-preparation-completed");
            }
        }
        finally
        {
            // Reset in finally, so an exception from the service or the rescan does not leave the
            // tools locked.
            IsToolOperationRunning = false;
        }
    }
}
}
