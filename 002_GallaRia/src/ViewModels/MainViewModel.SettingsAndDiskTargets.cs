/*
 * Holds the settings, disk-target and history logic of the main view model. Changed values are
 * copied into the shared `_settings` object and written through `_settingsStore`, after which the
 * dependent labels are re-announced through `OnPropertyChanged`. Hot-plug notices are coalesced by
 * flags into one delayed topology refresh. Once the disk list changes,
 * `RebuildWritableTargetDisks` and `RefreshDeployTargets` rebuild the target lists, with protected
 * disks and the running WinPE media filtered out. History actions select an image for restore,
 * open its location in Explorer, or delete it after a two-step confirmation.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using GallaRia.Models;
using GallaRia.Services;
using Microsoft.Win32;

namespace GallaRia.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Stores the value and raises PropertyChanged only when it differs under the default equality
    /// comparer. It returns true when it did, so callers can chain follow-up work on a real change.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Re-announces the computed properties that depend on the top-layer state so bindings re-read
    /// them.
    /// </summary>
    private void NotifyTopLayerStateChanged()
    {
        OnPropertyChanged(nameof(TitleBarAccountButtonVisibility));
        OnPropertyChanged(nameof(DesktopNotificationButtonVisibility));
        OnPropertyChanged(nameof(WinPeLanguageButtonVisibility));
        OnPropertyChanged(nameof(IsRestoreStartDefault));
    }

    private void NotifyAccountLicenseBrushesChanged()
    {
        OnPropertyChanged(nameof(AccountLicenseForeground));
        OnPropertyChanged(nameof(AccountLicenseBorderBrush));
        OnPropertyChanged(nameof(AccountLicenseBackground));
    }

    /// <summary>
    /// Freezing makes the brush immutable, so it can be shared across bindings and threads.
    /// </summary>
    private static Brush BrushFrom(byte alpha, byte red, byte green, byte blue)
    {
        var brush = new SolidColorBrush(Color.FromArgb(alpha, red, green, blue));
        brush.Freeze();
        return brush;
    }

    private static string FormatBytes(long bytes) => DiskInventoryService.FormatBytes(bytes);

    /// <summary>
    /// The precision grows coarser as the value grows: 0.456 shows two decimals, 5.27 shows one,
    /// and 57.9 is floored to "57%". Values at or below zero show "0%", and values above 100 are
    /// clamped, so 150 shows "100%".
    /// </summary>
    private static string FormatPercent(double percent) => percent switch
    {
        <= 0 => "0%",
        < 1 => $"{percent:0.00}%",
        < 10 => $"{percent:0.0}%",
        _ => $"{Math.Floor(Math.Min(100, percent)):0}%"
    };

    /// <summary>O tema Equipment Light foi removido: ele e qualquer valor desconhecido migram para o Claro.</summary>
    private static string NormalizeTheme(string? theme)
    {
        // The input is trimmed and compared ignoring case, so " darkliquid " style input still
        // matches. Null, blank and every other name fall through to the light theme.
        if (string.Equals(theme?.Trim(), DarkLiquidTheme, StringComparison.OrdinalIgnoreCase))
        {
            return DarkLiquidTheme;
        }

        return LightTheme;
    }

    /// <summary>A mídia WinPE segue o tema em uso no programa.</summary>
    private static string NormalizeWinPeTheme(string? theme) => NormalizeTheme(theme);

    private void OpenThemePicker()
    {
        // The picker edits a pending copy, so the current theme stays unchanged until
        // ApplyPendingTheme runs.
        PendingTheme = CurrentTheme;
        IsThemePickerOpen = true;
    }

    private void ApplyPendingTheme()
    {
        CurrentTheme = PendingTheme;
        // The WinPE theme is derived from the newly applied app theme, and both are written in a
        // single save.
        WinPeSelectedTheme = NormalizeWinPeTheme(CurrentTheme);
        _settings.AppTheme = CurrentTheme;
        _settings.WinPeTheme = WinPeSelectedTheme;
        _settingsStore.Save(_settings);
        IsThemePickerOpen = false;
    }

    private void SelectWinPeTheme(string? theme)
    {
        WinPeSelectedTheme = NormalizeWinPeTheme(theme);
        _settings.WinPeTheme = WinPeSelectedTheme;
        _settingsStore.Save(_settings);
    }

    /// <summary>
    /// Copies every bound setting back into the shared settings object before one save, so a
    /// partial edit is never persisted.
    /// </summary>
    private void SaveSettings()
    {
        _settings.BackupDestinationPath = BackupDestinationPath;
        _settings.StartWithWindows = StartWithWindows;
        _settings.AutomaticUpdates = AutomaticUpdates;
        _settings.EncryptBackups = EncryptBackups;
        _settings.ConfirmBeforeRestore = ConfirmBeforeRestore;
        _settings.AutoSelectRestoreTargets = AutoSelectRestoreTargets;
        _settings.Language = SelectedLanguage;
        // The protected identities are sorted case-insensitively, so the saved list keeps a stable
        // order regardless of set order.
        _settings.ProtectedDiskIdentities = _protectedDiskIdentities.Order(StringComparer.OrdinalIgnoreCase).ToList();
        _settingsStore.Save(_settings);
    }

    /// <summary>
    /// Returns false off Windows and when the identity query throws a security-related exception,
    /// so callers treat any doubt as not elevated.
    /// </summary>
    private static bool IsRunningAsAdministrator()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or System.Security.SecurityException)
        {
            return false;
        }
    }

    /// <summary>Capacidade total da unidade que guarda as imagens (a pasta de destino ou a pasta padrão).</summary>
    private long CalculateProtectedStorageCapacity()
    {
        try
        {
            // A blank destination falls back to the default backup directory. The path is made
            // absolute before its root is taken, so a relative path such as "imgs" resolves
            // against the current directory's drive.
            var directory = string.IsNullOrWhiteSpace(BackupDestinationPath) ? _paths.BackupDirectory : BackupDestinationPath;
            var root = Path.GetPathRoot(Path.GetFullPath(directory));
            // For example, "D:\Backups" yields the root "D:\" and that drive's total size.
            // Capacity 0 means the size is unknown, both here and in the catch below.
            return string.IsNullOrWhiteSpace(root) ? 0 : new DriveInfo(root).TotalSize;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return 0;
        }
    }

    private void RefreshSystemSummary()
    {
        // Passes both the default directory and the configured destination, so the summary covers
        // images in either location.
        ApplySystemSummary(_historyStore.GetImageStorageSummary(_paths.BackupDirectory, BackupDestinationPath));
    }

    private void ApplySystemSummary(ImageStorageSummary summary)
    {
        // The raw totals are cached in fields, and the label properties below are computed from
        // them when the bindings re-read.
        _storedImageCount = summary.ImageCount;
        _storedImageTotalBytes = summary.TotalBytes;
        OnPropertyChanged(nameof(StoredImageCountLabel));
        OnPropertyChanged(nameof(StoredImageCountNumberLabel));
        OnPropertyChanged(nameof(StoredImageTotalSizeLabel));
        OnPropertyChanged(nameof(StoredImageStorageCapacityLabel));
        OnPropertyChanged(nameof(StoredImageAvailableSizeLabel));
    }

    private void BrowseBackupSourceFile()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Selecionar arquivo para backup",
            CheckFileExists = true
        };
        if (dialog.ShowDialog() == true)
        {
            BackupSourcePath = dialog.FileName;
        }
    }

    private void BrowseBackupSourceFolder()
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Selecionar pasta para backup",
            UseDescriptionForTitle = true,
            SelectedPath = Directory.Exists(BackupSourcePath) ? BackupSourcePath : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            BackupSourcePath = dialog.SelectedPath;
        }
    }

    private void BrowseBackupDestination()
    {
        // Inside WinPE the in-app folder picker is used instead of the WinForms dialog, and this
        // branch returns without saving or refreshing.
        if (IsRunningInWindowsPe)
        {
            OpenFilePicker(FilePickerMode.Folder, Directory.Exists(BackupDestinationPath) ? BackupDestinationPath : _paths.BackupDirectory);
            return;
        }

        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Selecionar destino padrão",
            UseDescriptionForTitle = true,
            SelectedPath = Directory.Exists(BackupDestinationPath) ? BackupDestinationPath : _paths.BackupDirectory
        };
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            // After a new destination is chosen, the settings are saved first and then history and
            // the storage summary are reloaded from the new location.
            BackupDestinationPath = dialog.SelectedPath;
            SaveSettings();
            RefreshHistory();
            RefreshSystemSummary();
        }
    }

    // ── Discos de destino: proteção, ferramentas, clone e restauração ────────────────────────────

    public void NotifyDiskTopologyChanged()
    {
        // After StopDiskMonitoring has cancelled the lifetime token, notifications are ignored.
        if (_lifetimeCts.IsCancellationRequested)
        {
            return;
        }

        // While a refresh is running or already scheduled, the change is only flagged.
        // ScheduleDiskTopologyRefresh picks the flag up afterwards, so a burst of hot-plug events
        // causes one extra refresh at most, not one per event.
        if (IsRefreshingDisks || _diskTopologyRefreshScheduled)
        {
            _diskVolumeRefreshPending = true;
            return;
        }

        _diskTopologyRefreshScheduled = true;
        // Fire-and-forget: the caller returns immediately and the delayed refresh runs on its own.
        _ = RefreshAfterTopologyChangeAsync();
    }

    private async Task RefreshAfterTopologyChangeAsync()
    {
        try
        {
            // Espera a enumeração de hot-plug assentar antes de consultar o inventário.
            await Task.Delay(TimeSpan.FromMilliseconds(1500), _lifetimeCts.Token);
            // The flag is cleared before the refresh starts, so a notice that arrives while the
            // refresh is running is flagged as pending rather than lost.
            _diskTopologyRefreshScheduled = false;
            await RefreshDisksAsync(topologyCheckOnly: true, cancellationToken: _lifetimeCts.Token);
        }
        catch (OperationCanceledException) when (_lifetimeCts.IsCancellationRequested)
        {
        }
        finally
        {
            // Also clears the flag when the delay is cancelled, so the schedule state never stays
            // stuck as true.
            _diskTopologyRefreshScheduled = false;
        }
    }

    public void StopDiskMonitoring()
    {
        // Unsubscribes first, so no health announcement is raised during shutdown.
        _diskInventory.HealthStatusChanged -= OnDiskHealthStatusChanged;
        // The exchange takes the active refresh source and nulls the field in one atomic step, so
        // only one caller cancels it.
        Interlocked.Exchange(ref _activeDiskRefreshCts, null)?.Cancel();
        _lifetimeCts.Cancel();
        StopWinPeHistorySync();
        StopLicenseCountdown();
        StopLicenseRecheckTimer();
    }

    /// <summary>Uma mudança de hot-plug chegou durante a atualização: consulta a topologia outra vez ao final.</summary>
    private void ScheduleDiskTopologyRefresh()
    {
        // Only re-runs when a change was actually deferred. The flag is reset before re-entering
        // NotifyDiskTopologyChanged, so the same deferral never triggers twice.
        if (!_diskVolumeRefreshPending || _lifetimeCts.IsCancellationRequested)
        {
            return;
        }

        _diskVolumeRefreshPending = false;
        NotifyDiskTopologyChanged();
    }

    private async Task WaitForInitialDiskSnapshotAsync()
    {
        try
        {
            // Continues once the first disk snapshot is ready, after 30 seconds, or on lifetime
            // cancellation, whichever comes first. It never reports which of these happened.
            await Task.WhenAny(_initialDiskSnapshotReady.Task, Task.Delay(TimeSpan.FromSeconds(30), _lifetimeCts.Token));
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void OnDiskHealthStatusChanged(object? sender, DiskHealthStatusChangedEventArgs e)
    {
        void Announce()
        {
            // Announces only a transition into Critical. A disk that was already Critical, or
            // whose new status is anything else, stays silent.
            if (e.Current.OverallStatus != DiskHealthStatus.Critical || e.PreviousStatus == DiskHealthStatus.Critical)
            {
                return;
            }

            // Uses the known disk number when the identity has been mapped; otherwise the raw
            // identity is passed on.
            var number = _knownDiskNumbers.TryGetValue(e.DiskIdentity, out var known) ? known : e.DiskIdentity;
            DiskHealthWarningAnnouncementRequested?.Invoke(number, false);
        }

        var dispatcher = Application.Current?.Dispatcher;
        // Runs inline on the UI thread or when there is no application dispatcher; otherwise the
        // announcement is queued to the UI thread.
        if (dispatcher is null || dispatcher.CheckAccess()) Announce();
        else dispatcher.InvokeAsync(Announce);
    }

    internal static bool IsRuntimeWinPeMediaDisk(DiskInfo disk, WinPeManifest? manifest) =>
        manifest is not null && WinPeManifestService.IsRuntimeMediaDisk(disk, manifest);

    private bool IsUserProtectedDisk(DiskInfo disk) =>
        _protectedDiskIdentities.Contains(BackupAutomationPlan.IdentityFor(disk));

    /// <summary>Disco que nenhuma ferramenta pode gravar: sistema/aplicativo, protegido nas configurações ou a própria mídia WinPE.</summary>
    private bool IsBlockedAsConfiguredTarget(DiskInfo disk) =>
        disk.IsProtectedSystemDisk || IsUserProtectedDisk(disk) || IsRuntimeWinPeMediaDisk(disk, _runtimeWinPeManifest);

    /// <summary>
    /// Checks run in priority order: system disk, running WinPE media, then user protection. An
    /// empty string means no block applies.
    /// </summary>
    private string GetToolProtectionMessage(DiskInfo disk) =>
        disk.IsProtectedSystemDisk ? "Bloqueado: disco do sistema ou do aplicativo."
        : IsRuntimeWinPeMediaDisk(disk, _runtimeWinPeManifest) ? "Bloqueado: esta é a mídia WinPE em uso."
        : IsUserProtectedDisk(disk) ? "Bloqueado: este disco foi protegido nas configurações."
        : "";

    private bool CanUseAsConfiguredCloneTarget(DiskInfo disk) =>
        CanUseAsCloneTarget(disk) && !IsBlockedAsConfiguredTarget(disk);

    /// <summary>
    /// The fallback chain explains why a disk failed CanUseAsConfiguredCloneTarget. Configured
    /// blocks are reported first, then a pending inventory check, then read-only status. The size
    /// message is the default when none of the other reasons apply.
    /// </summary>
    private string GetCloneTargetProtectionMessage(DiskInfo disk) =>
        IsBlockedAsConfiguredTarget(disk) ? GetToolProtectionMessage(disk)
        : disk.IsSafetyAssessmentPending ? "Verificando disco… aguarde a confirmação do inventário antes de usá-lo como destino."
        : disk.IsReadOnly ? "O disco de destino está somente leitura."
        : "Não foi possível identificar o tamanho do disco de destino.";

    private IReadOnlyList<DiskInfo> GetSafeTargetCandidates() =>
        Disks.Where(disk => disk.Number != SelectedSourceDisk?.Number && CanUseAsConfiguredCloneTarget(disk)).ToList();

    private bool CanUseAsWritableTarget(DiskInfo disk) =>
        CanUseAsRestoreTarget(disk) && !IsBlockedAsConfiguredTarget(disk);

    private bool CanUseSelectedPrepareDisk() =>
        SelectedPrepareDisk is { } disk && CanUseAsWritableTarget(disk);

    /// <summary>
    /// WinPE media creation, and the QEMU disk below, accept only USB disks, on top of the usual
    /// writable-target rules.
    /// </summary>
    private bool CanUseSelectedWinPeDisk() =>
        SelectedWinPeDisk is { IsUsb: true } disk && CanUseAsWritableTarget(disk);

    private bool CanUseSelectedQemuDisk() =>
        SelectedQemuDisk is { IsUsb: true } disk && CanUseAsWritableTarget(disk);

    private void EnsureTargetIsDifferentFromSource()
    {
        if (SelectedSourceDisk is not null && SelectedTargetDisk?.Number == SelectedSourceDisk.Number)
        {
            // When the target equals the source, the target is replaced by the first safe
            // candidate, or by null when there is none.
            SelectedTargetDisk = GetSafeTargetCandidates().FirstOrDefault();
        }
    }

    private void RefreshProtectedDiskOptions()
    {
        ProtectedDiskOptions.Clear();
        foreach (var disk in Disks)
        {
            // Each option gets a callback, so toggling it in the UI routes straight into
            // SetUserProtectedDisk.
            ProtectedDiskOptions.Add(new ProtectedDiskOptionViewModel(disk, IsUserProtectedDisk(disk), (option, isProtected) => SetUserProtectedDisk(option.Disk, isProtected)));
        }

        OnPropertyChanged(nameof(ProtectedDiskSummary));
    }

    private void SetUserProtectedDisk(DiskInfo disk, bool isProtected)
    {
        var identity = BackupAutomationPlan.IdentityFor(disk);
        // HashSet Add and Remove return false when nothing changes, so a repeated toggle skips the
        // save and the list rebuilds below.
        var changed = isProtected ? _protectedDiskIdentities.Add(identity) : _protectedDiskIdentities.Remove(identity);
        if (!changed)
        {
            return;
        }

        // The order matters: the setting is saved first, then the writable lists and deploy cards
        // are rebuilt with the new protection state, and only then is the clone target
        // re-validated and re-analyzed.
        SaveSettings();
        RebuildWritableTargetDisks();
        RefreshDeployTargets();
        if (SelectedTargetDisk is { } target && !CanUseAsConfiguredCloneTarget(target))
        {
            SelectedTargetDisk = GetSafeTargetCandidates().FirstOrDefault();
        }

        AnalyzeClone();
        OnPropertyChanged(nameof(ProtectedDiskSummary));
        CommandManager.InvalidateRequerySuggested();
    }

    private void RebuildWritableTargetDisks()
    {
        WritableTargetDisks.Clear();
        foreach (var disk in Disks.Where(CanUseAsWritableTarget))
        {
            WritableTargetDisks.Add(disk);
        }

        // Existing selections are kept while they remain valid. Only an invalid selection is
        // replaced by the first eligible disk, or by null when none is eligible.
        if (!CanUseSelectedPrepareDisk())
        {
            SelectedPrepareDisk = WritableTargetDisks.FirstOrDefault();
        }

        if (!CanUseSelectedWinPeDisk())
        {
            SelectedWinPeDisk = WritableTargetDisks.FirstOrDefault(disk => disk.IsUsb);
        }

        if (!CanUseSelectedQemuDisk())
        {
            SelectedQemuDisk = WritableTargetDisks.FirstOrDefault(disk => disk.IsUsb);
        }
    }

    private static string GetDeployResultIdentity(DiskInfo disk) => disk.PersistentResultIdentity;

    /// <summary>
    /// Reconstrói os cards de destino a partir dos discos detectados. O último resultado de cada card volta
    /// somente pela identidade confiável da mídia (serial + tamanho), nunca pela baia USB.
    /// </summary>
    private void RefreshDeployTargets()
    {
        // Keeps the last result per persistent media identity. Cards without a result or without
        // an identity are skipped. When two cards share one identity, the first card's state wins.
        var previousStates = DeployTargets
            .Where(target => target.HasPersistentResult && GetDeployResultIdentity(target.Disk).Length > 0)
            .GroupBy(target => GetDeployResultIdentity(target.Disk), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.Select(target => (target.Status, target.Progress, target.ResultDetail, target.ResultCompletedAtUtc)).First(),
                StringComparer.OrdinalIgnoreCase);
        // The selection is remembered by stable identity, a different key from the persistent
        // result identity used above.
        var previouslySelected = DeployTargets
            .Where(target => target.IsSelected)
            .Select(target => target.Disk.StableIdentity)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var candidates = Disks.Where(disk => !IsRuntimeWinPeMediaDisk(disk, _runtimeWinPeManifest)).ToList();
        var selectable = candidates.Where(CanSelectDeployTarget);
        // Auto-select mode, or running inside WinPE, selects every selectable disk; otherwise only
        // previously selected disks stay selected. Either way, only the first MaximumDeployTargets
        // disks in Disks order are kept, matched by disk number.
        var toSelect = (AutoSelectRestoreTargets || WinPeCreationService.IsRunningInWindowsPe()
                ? selectable
                : selectable.Where(disk => previouslySelected.Contains(disk.StableIdentity)))
            .Take(MaximumDeployTargets)
            .Select(disk => disk.Number)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var target in DeployTargets)
        {
            // The handlers are detached from the old cards before the list is cleared, so
            // discarded cards no longer trigger selection notifications.
            target.PropertyChanged -= OnDeployTargetPropertyChanged;
        }

        DeployTargets.Clear();
        foreach (var disk in candidates)
        {
            var target = new DeployTargetViewModel(disk, toSelect.Contains(disk.Number), OnDeployTargetSelectionRequested, IsUserProtectedDisk(disk));
            var resultIdentity = GetDeployResultIdentity(disk);
            // An in-memory result that carries a completion time takes precedence. Otherwise the
            // card falls back to the result store.
            if (previousStates.TryGetValue(resultIdentity, out var previous) && previous.ResultCompletedAtUtc is { } completedAt)
            {
                target.ApplyPersistentResult(previous.Status, previous.Progress, previous.ResultDetail, completedAt);
            }
            else if (_deployTargetResultStore.Find(resultIdentity) is { } stored)
            {
                target.ApplyPersistentResult(stored.Status, stored.Progress, stored.Detail, stored.CompletedAtUtc);
            }

            target.PropertyChanged += OnDeployTargetPropertyChanged;
            DeployTargets.Add(target);
        }

        OnPropertyChanged(nameof(RestoreTargetsListVisibility));
        OnPropertyChanged(nameof(RestoreTargetsEmptyVisibility));
        NotifyDeploySelectionChanged();
    }

    private bool CanSelectDeployTarget(DiskInfo disk) =>
        CanUseAsRestoreTarget(disk) && !IsBlockedAsConfiguredTarget(disk);

    /// <summary>
    /// Delegates to CanChangeDeploySelection with the live card list, the running state and the
    /// cap. The returned bool decides whether the card may change its selection.
    /// </summary>
    private bool OnDeployTargetSelectionRequested(DeployTargetViewModel candidate) =>
        CanChangeDeploySelection(candidate, DeployTargets, IsOperationRunning, MaximumDeployTargets);

    private void OnDeployTargetPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a selection change affects the counts and labels; other card property changes are
        // ignored here.
        if (e.PropertyName == nameof(DeployTargetViewModel.IsSelected))
        {
            NotifyDeploySelectionChanged();
        }
    }

    private void NotifyDeploySelectionChanged()
    {
        OnPropertyChanged(nameof(SelectedDeployCount));
        OnPropertyChanged(nameof(SelectedDeployCountLabel));
        OnPropertyChanged(nameof(SelectedDeployCountSummary));
        OnPropertyChanged(nameof(RestoreTargetsSummary));
        OnPropertyChanged(nameof(RestoreActionLabel));
        OnPropertyChanged(nameof(RestoreReadyTitle));
        OnPropertyChanged(nameof(RestoreReadyDescription));
        OnPropertyChanged(nameof(RestoreResizeAvailableSummary));
        OnPropertyChanged(nameof(CanStartDiskRestore));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>Ao trocar de imagem, os cards são reavaliados para a nova origem.</summary>
    private void RefreshRestoreSourceIdentity()
    {
        RefreshDeployTargets();
    }

    private void SetCloneLayoutMode(CloneLayoutMode mode)
    {
        // An early return skips the notifications and the re-analysis when the mode is unchanged.
        if (_cloneLayoutMode == mode)
        {
            return;
        }

        _cloneLayoutMode = mode;
        OnPropertyChanged(nameof(CloneKeepOriginal));
        OnPropertyChanged(nameof(CloneUseAllTarget));
        OnPropertyChanged(nameof(CloneLeaveFreeSpace));
        OnPropertyChanged(nameof(CloneLayoutSummary));
        OnPropertyChanged(nameof(ShortCloneLayoutSummary));
        OnPropertyChanged(nameof(CloneAvailableSpaceSummary));
        // A clone layout change re-runs the clone analysis. The restore setters below only refresh
        // their own labels.
        AnalyzeClone();
    }

    private void SetRestoreLayoutMode(CloneLayoutMode mode)
    {
        if (_restoreLayoutMode == mode)
        {
            return;
        }

        _restoreLayoutMode = mode;
        OnPropertyChanged(nameof(RestoreKeepOriginal));
        OnPropertyChanged(nameof(RestoreUseAllTarget));
        OnPropertyChanged(nameof(RestoreLeaveFreeSpace));
        OnPropertyChanged(nameof(RestoreLayoutSummary));
        OnPropertyChanged(nameof(RestoreResizeAvailableSummary));
        OnPropertyChanged(nameof(RestoreReadyDescription));
    }

    private void SetRestoreExecutionMode(RestoreExecutionMode mode)
    {
        if (_restoreExecutionMode == mode)
        {
            return;
        }

        _restoreExecutionMode = mode;
        OnPropertyChanged(nameof(RestoreParallelMode));
        OnPropertyChanged(nameof(RestoreSequentialMode));
        OnPropertyChanged(nameof(RestoreModeLabel));
        OnPropertyChanged(nameof(RestoreTargetSelectionHint));
        OnPropertyChanged(nameof(RestoreReadyDescription));
    }

    /// <summary>Reavalia a clonagem escolhida: mensagem de bloqueio, avisos e textos do resumo.</summary>
    private void AnalyzeClone()
    {
        // Warnings are rebuilt from scratch on each call. The readiness message is listed first,
        // then the system-source warning, then the offline-target note.
        CloneWarnings.Clear();
        CloneValidationMessage = GetCloneReadinessMessage();
        if (!string.IsNullOrWhiteSpace(CloneValidationMessage))
        {
            CloneWarnings.Add(CloneValidationMessage);
        }

        if (SelectedSourceDisk?.IsProtectedSystemDisk == true)
        {
            CloneWarnings.Add(CloneSourceWarning);
        }

        if (SelectedTargetDisk is { IsOffline: true })
        {
            CloneWarnings.Add("O destino está offline; ele será preparado para escrita durante a clonagem.");
        }

        OnPropertyChanged(nameof(SelectedSourceName));
        OnPropertyChanged(nameof(SelectedSourceSize));
        OnPropertyChanged(nameof(SelectedSourceUsageSummary));
        OnPropertyChanged(nameof(SelectedTargetName));
        OnPropertyChanged(nameof(SelectedTargetSize));
        OnPropertyChanged(nameof(SelectedTargetCapacitySummary));
        OnPropertyChanged(nameof(CloneRequiredSummary));
        OnPropertyChanged(nameof(CloneAvailableSpaceSummary));
        OnPropertyChanged(nameof(CloneSourceWarning));
        OnPropertyChanged(nameof(CanStartClone));
        CommandManager.InvalidateRequerySuggested();
    }

    private void ConfirmDiskPicker()
    {
        var disk = DiskPickerSelectedDisk;
        if (disk is null)
        {
            // Confirming with nothing selected simply closes the picker.
            IsDiskPickerOpen = false;
            return;
        }

        switch (_diskPickerMode)
        {
            case "CloneSource":
            case "BackupSource":
                SelectedSourceDisk = disk;
                break;
            case "CloneTarget":
            case "ToolTarget":
                // A blocked target leaves the picker open and explains the reason in the status
                // line, so the user can pick another disk.
                if (!CanUseAsConfiguredCloneTarget(disk))
                {
                    OperationStatus = GetCloneTargetProtectionMessage(disk);
                    return;
                }

                SelectedTargetDisk = disk;
                break;
            case "ScheduledBackupSource":
                SelectedAutomationSourceDisk = disk;
                break;
            case "MirrorSource":
                SelectedMirrorSourceDisk = disk;
                break;
            case "MirrorTarget":
                SelectedMirrorTargetDisk = disk;
                break;
        }

        // Modes not listed in the switch only close the picker, and nothing is assigned.
        IsDiskPickerOpen = false;
    }

    // ── Histórico ──────────────────────────────────────────────────────────────────────────────

    private void PrepareRestore(HistoryItemViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        if (!item.CanRestore)
        {
            OperationStatus = "A imagem deste registro não está disponível para restauração.";
            return;
        }

        // Records the archive path and switches to the restore page. The restore itself does not
        // start here.
        RestoreArchivePath = item.Item.ArchivePath;
        CurrentPage = "Restore";
        OperationStatus = $"Imagem selecionada: {item.Name}";
    }

    private void OpenHistoryLocation(HistoryItemViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        var path = item.CheckedPath;
        try
        {
            if (File.Exists(path))
            {
                // For an existing file, Explorer opens with the file highlighted; the quotes keep
                // paths that contain spaces intact.
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
            }
            else if (Directory.Exists(path) || Directory.Exists(Path.GetDirectoryName(path)))
            {
                // Opens the folder itself, or for a missing file its still-existing parent folder,
                // through the shell.
                Process.Start(new ProcessStartInfo(Directory.Exists(path) ? path : Path.GetDirectoryName(path)!) { UseShellExecute = true });
            }
            else
            {
                OperationStatus = "O local deste registro não está acessível.";
            }
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            OperationStatus = "Não foi possível abrir o local: " + exception.Message;
        }
    }

    private void OpenHistoryDeleteConfirmation(HistoryItemViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        // The item is held until the user confirms, and the dialog's name and path labels read
        // from it.
        _pendingHistoryDeletion = item;
        OnPropertyChanged(nameof(PendingHistoryDeleteName));
        OnPropertyChanged(nameof(PendingHistoryDeletePath));
        IsHistoryDeleteConfirmationOpen = true;
    }

    private void CloseHistoryDeleteConfirmation()
    {
        IsHistoryDeleteConfirmationOpen = false;
        _pendingHistoryDeletion = null;
        OnPropertyChanged(nameof(PendingHistoryDeleteName));
        OnPropertyChanged(nameof(PendingHistoryDeletePath));
    }

    private void ConfirmHistoryDelete()
    {
        // The item is captured before closing, because CloseHistoryDeleteConfirmation clears the
        // pending field.
        var item = _pendingHistoryDeletion;
        CloseHistoryDeleteConfirmation();
        if (item is null)
        {
            return;
        }

        try
        {
            var result = _historyStore.DeleteImageAndRemove(item.Item);
            // The result distinguishes an actual file deletion from a record whose file was
            // already gone.
            OperationStatus = result.DeletedFile
                ? $"Imagem “{item.Name}” excluída permanentemente."
                : $"Registro “{item.Name}” removido; o arquivo já não existia.";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            OperationStatus = "Não foi possível excluir a imagem: " + exception.Message;
        }

        // History and the storage summary are reloaded whether the delete succeeded or failed.
        RefreshHistory();
        RefreshSystemSummary();
    }
}
