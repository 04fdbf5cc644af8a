/*
 * Declares the bindable surface of the main view model: change-notification and request events,
 * the command properties, and the properties for history, backup, automation, settings and update
 * progress. Most setters go through SetField and act only when the value really changed. On a
 * change they raise notifications for the computed properties that read that value, refresh the
 * filtered history view, persist settings, or call CommandManager.InvalidateRequerySuggested so
 * WPF asks the commands' CanExecute again. Computed labels are rebuilt on every read and never
 * stored, so the setter that owns their source has to announce them by name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using GallaRia.Models;
using GallaRia.Services;
using Microsoft.Win32;

namespace GallaRia.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Raised through SetField and OnPropertyChanged. An empty property name, as the
    /// SelectedLanguage setter sends, tells WPF bindings that every property on this object may
    /// have changed.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler? SafeCloseReady;
    public event EventHandler? UpdateInstallerReady;
    /// <summary>
    /// Tool requests let the view open its windows without the view model knowing them;
    /// PxeToolRequested, for example, is raised directly by OpenPxeToolCommand.
    /// </summary>
    public event EventHandler? SmartToolRequested;
    public event EventHandler? PrepareDiskToolRequested;
    public event EventHandler? WinPeToolRequested;
    public event EventHandler? QemuToolRequested;
    public event EventHandler? PxeToolRequested;
    /// <summary>
    /// These carry the text of an announcement for the view to present; the view model only decides
    /// when to raise them.
    /// </summary>
    public event Action<string>? SpeechAnnouncementRequested;
    public event Action<string>? DiskFailureAnnouncementRequested;
    public event Action<string, bool>? DiskHealthWarningAnnouncementRequested;
    public event Action<string>? SlowDiskAnnouncementRequested;

    /// <summary>
    /// A new list is built on every read for the active language. The SelectedLanguage setter
    /// converts ScheduledIntervalUnit and MirrorIntervalUnit between the two sets, so the stored
    /// unit still matches an entry after a language switch.
    /// </summary>
    public IReadOnlyList<string> BackupIntervalUnits => LocalizationService.IsEnglish
        ? ["Minutes", "Hours", "Days"]
        : ["Minutos", "Horas", "Dias"];
    public ICollectionView HistoryView { get; }
    /// <summary>
    /// Shows the canonical filter keys in translated form. The SelectedHistoryFilter setter maps
    /// the English display texts back to those keys, so a choice made in either language lands on
    /// the same filter.
    /// </summary>
    public IReadOnlyList<string> HistoryFilterOptions =>
    [
        LocalizationService.Translate(HistoryFilterAll),
        LocalizationService.Translate(HistoryFilterSynced),
        LocalizationService.Translate(HistoryFilterMissing),
        LocalizationService.Translate(HistoryFilterUnavailable)
    ];
    public OperationProcessViewModel OperationProcess { get; }
    public string ApplicationVersion => "13.12";
    /// <summary>
    /// Recomputed on every read, so it reflects the process token at the moment the binding asks.
    /// </summary>
    public string AdministratorStatus => IsRunningAsAdministrator() ? "Sim" : "Não";
    /// <summary>
    /// The singular text is used only for exactly one image. N0 adds group separators from the
    /// current culture, e.g. 1234 reads "1,234 imagens" under en-US and 0 reads "0 imagens".
    /// </summary>
    public string StoredImageCountLabel => _storedImageCount == 1 ? "1 imagem" : $"{_storedImageCount:N0} imagens";
    public string StoredImageCountNumberLabel => $"{_storedImageCount:N0}";
    public string StoredImageTotalSizeLabel => FormatBytes(_storedImageTotalBytes);
    public string StoredImageStorageCapacityLabel => FormatBytes(CalculateProtectedStorageCapacity());
    /// <summary>
    /// Clamped at zero so that stored data above the capacity shows 0 and never a negative size.
    /// For example, a capacity of 500 GB with 520 GB stored gives 0 bytes.
    /// </summary>
    public string StoredImageAvailableSizeLabel => FormatBytes(Math.Max(0L, CalculateProtectedStorageCapacity() - _storedImageTotalBytes));

    public string UpdateCheckStatus
    {
        get => _updateCheckStatus;
        private set => SetField(ref _updateCheckStatus, value);
    }

    /// <summary>
    /// The requery is needed because CheckForUpdatesCommand and UpdateFromNotificationCommand read
    /// this flag in their CanExecute. Without it their buttons could stay stale until WPF re-polls
    /// on its own.
    /// </summary>
    public bool IsCheckingForUpdates
    {
        get => _isCheckingForUpdates;
        private set
        {
            if (SetField(ref _isCheckingForUpdates, value))
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>
    /// UpdateProgressVisibility and IsMainContentEnabled are derived from this flag, so both are
    /// re-announced whenever it flips.
    /// </summary>
    public bool IsUpdateProgressVisible
    {
        get => _isUpdateProgressVisible;
        private set
        {
            if (SetField(ref _isUpdateProgressVisible, value))
            {
                OnPropertyChanged(nameof(UpdateProgressVisibility));
                OnPropertyChanged(nameof(IsMainContentEnabled));
            }
        }
    }

    public string UpdateProgressTitle
    {
        get => _updateProgressTitle;
        private set => SetField(ref _updateProgressTitle, value);
    }

    public string UpdateProgressMessage
    {
        get => _updateProgressMessage;
        private set => SetField(ref _updateProgressMessage, value);
    }

    public int UpdateProgressPercent
    {
        get => _updateProgressPercent;
        private set => SetField(ref _updateProgressPercent, value);
    }

    public bool IsUpdateProgressIndeterminate
    {
        get => _isUpdateProgressIndeterminate;
        private set => SetField(ref _isUpdateProgressIndeterminate, value);
    }

    /// <summary>
    /// Counts only options that are both user-protected and still changeable; protected options
    /// whose protection cannot change are left out. For example, two such options out of three give
    /// "2 discos extras protegidos", and none gives the "Nenhum" text.
    /// </summary>
    public string ProtectedDiskSummary
    {
        get
        {
            var count = ProtectedDiskOptions.Count(option => option.IsUserProtected && option.CanChangeProtection);
            return count switch
            {
                0 => "Nenhum disco extra protegido",
                1 => "1 disco extra protegido",
                _ => $"{count} discos extras protegidos"
            };
        }
    }

    /// <summary>
    /// Each command is assigned once in the constructor. Some get a CanExecute predicate, and those
    /// are re-queried when the setters below call InvalidateRequerySuggested.
    /// </summary>
    public RelayCommand NavigateCommand { get; }
    public RelayCommand RefreshHistoryCommand { get; }
    public RelayCommand BrowseBackupSourceFileCommand { get; }
    public RelayCommand BrowseBackupSourceFolderCommand { get; }
    public RelayCommand BrowseBackupDestinationCommand { get; }
    public RelayCommand CheckForUpdatesCommand { get; }
    public RelayCommand CreateBackupCommand { get; }
    public RelayCommand RestoreFromHistoryCommand { get; }
    public RelayCommand OpenHistoryLocationCommand { get; }
    public RelayCommand DeleteHistoryItemCommand { get; }
    public RelayCommand ToggleHistoryAdvancedFiltersCommand { get; }
    public RelayCommand CloseHistoryAdvancedFiltersCommand { get; }
    public RelayCommand ClearHistoryFiltersCommand { get; }
    public RelayCommand ToggleHistoryViewModeCommand { get; }
    public RelayCommand SetHistoryViewModeCommand { get; }
    public RelayCommand BrowseRestoreArchiveCommand { get; }
    public RelayCommand BrowseRestoreDestinationCommand { get; }
    public RelayCommand RestoreBackupCommand { get; }
    public RelayCommand RefreshDisksCommand { get; }
    public RelayCommand AnalyzeCloneCommand { get; }
    public RelayCommand OpenDiskPickerCommand { get; }
    public RelayCommand OpenSmartToolCommand { get; }
    public RelayCommand OpenPrepareDiskToolCommand { get; }
    public RelayCommand OpenWinPeToolCommand { get; }
    public RelayCommand OpenQemuToolCommand { get; }
    public RelayCommand OpenPxeToolCommand { get; }
    public RelayCommand CleanSelectedDiskCommand { get; }
    public RelayCommand CreateWinPeCommand { get; }
    public RelayCommand SelectWinPeIsoPathCommand { get; }
    public RelayCommand UpdateWinPeCommand { get; }
    public RelayCommand StartQemuBootTestCommand { get; }
    public RelayCommand WinPePreviousStepCommand { get; }
    public RelayCommand WinPeNextStepCommand { get; }
    public RelayCommand RefreshWinPeLicenseCommand { get; }
    public RelayCommand OpenAdkDownloadCommand { get; }
    public RelayCommand OpenWinPeAddonDownloadCommand { get; }
    public RelayCommand CloseDiskPickerCommand { get; }
    public RelayCommand ConfirmDiskPickerCommand { get; }
    public RelayCommand OpenProtectedDiskPickerCommand { get; }
    public RelayCommand CloseProtectedDiskPickerCommand { get; }
    public RelayCommand CloseFilePickerCommand { get; }
    public RelayCommand ConfirmFilePickerCommand { get; }
    public RelayCommand ActivateFilePickerItemCommand { get; }
    public RelayCommand OpenFilePickerParentCommand { get; }
    public RelayCommand RefreshFilePickerCommand { get; }
    public RelayCommand FilePickerBackCommand { get; }
    public RelayCommand FilePickerForwardCommand { get; }
    public RelayCommand NavigateFilePickerBreadcrumbCommand { get; }
    public RelayCommand CloseCloneConfirmationCommand { get; }
    public RelayCommand ConfirmCloneCommand { get; }
    public RelayCommand AcknowledgeOperationCommand { get; }
    public RelayCommand ConfirmCancelOperationCommand { get; }
    public RelayCommand CloseCancelConfirmationCommand { get; }
    public RelayCommand StartDiskBackupCommand { get; }
    public RelayCommand SelectBackupModeCommand { get; }
    public RelayCommand BrowseScheduledDestinationCommand { get; }
    public RelayCommand SaveScheduledBackupCommand { get; }
    public RelayCommand SaveScheduledMirrorCommand { get; }
    public RelayCommand ToggleAutomationPlanCommand { get; }
    public RelayCommand DeleteAutomationPlanCommand { get; }
    public RelayCommand PauseOrResumeHistoryAutomationCommand { get; }
    public RelayCommand CancelHistoryAutomationCommand { get; }
    public RelayCommand DeleteHistoryAutomationCommand { get; }
    public RelayCommand StartCloneCommand { get; }
    public RelayCommand DecreaseCloneReservedSpaceCommand { get; }
    public RelayCommand IncreaseCloneReservedSpaceCommand { get; }
    public RelayCommand DecreaseRestoreReservedSpaceCommand { get; }
    public RelayCommand IncreaseRestoreReservedSpaceCommand { get; }
    public RelayCommand StartDiskRestoreCommand { get; }
    public RelayCommand CloseRestoreConfirmationCommand { get; }
    public RelayCommand ConfirmRestoreCommand { get; }
    public RelayCommand CloseHistoryDeleteConfirmationCommand { get; }
    public RelayCommand ConfirmHistoryDeleteCommand { get; }
    public RelayCommand OpenAccountPanelCommand { get; }
    public RelayCommand ToggleNotificationPanelCommand { get; }
    public RelayCommand ToggleWinPeLanguageCommand { get; }
    public RelayCommand MarkNotificationReadCommand { get; }
    public RelayCommand DeleteNotificationCommand { get; }
    public RelayCommand UpdateFromNotificationCommand { get; }
    public RelayCommand DeferUpdateNotificationCommand { get; }
    public RelayCommand CloseAccountPanelCommand { get; }
    public RelayCommand CloseWinPeLicensePanelCommand { get; }
    public RelayCommand LogoutAccountCommand { get; }
    public RelayCommand SwitchAccountCommand { get; }
    public RelayCommand EditAccountProfileCommand { get; }
    public RelayCommand ActivateLicenseCommand { get; }
    public RelayCommand GoogleLoginCommand { get; }
    public RelayCommand CloseWelcomeTrialModalCommand { get; }
    public RelayCommand RefreshLicenseCommand { get; }
    public RelayCommand OpenLicensePurchaseCommand { get; }
    public RelayCommand ShowLoginCommand { get; }
    public RelayCommand ShowRegistrationCommand { get; }
    public RelayCommand ShowForgotPasswordCommand { get; }
    public RelayCommand RequestRecoveryCodeCommand { get; }
    public RelayCommand ResetPasswordCommand { get; }
    public RelayCommand ShowManualLicenseCommand { get; }
    public RelayCommand OpenRestoreAdvancedOptionsCommand { get; }
    public RelayCommand CloseRestoreAdvancedOptionsCommand { get; }
    public RelayCommand OpenThemePickerCommand { get; }
    public RelayCommand CloseThemePickerCommand { get; }
    public RelayCommand ApplyThemeCommand { get; }
    public RelayCommand SelectThemeCommand { get; }
    public RelayCommand SelectWinPeThemeCommand { get; }
    public RelayCommand CancelOperationCommand { get; }

    /// <summary>
    /// Every page visibility and IsRestoreStartDefault depend on the page, so all of them are
    /// re-announced after a real change.
    /// </summary>
    public string CurrentPage
    {
        get => _currentPage;
        set
        {
            if (SetField(ref _currentPage, value))
            {
                OnPropertyChanged(nameof(HistoryVisibility));
                OnPropertyChanged(nameof(CloneVisibility));
                OnPropertyChanged(nameof(BackupVisibility));
                OnPropertyChanged(nameof(RestoreVisibility));
                OnPropertyChanged(nameof(ToolsVisibility));
                OnPropertyChanged(nameof(SettingsVisibility));
                OnPropertyChanged(nameof(IsRestoreStartDefault));

                // Inside Windows PE the first visit to Restore with no deploy targets starts a
                // background refresh of the targets without awaiting it. Later visits skip the
                // refresh as soon as any target exists.
                if (value == "Restore" && IsRunningInWindowsPe && DeployTargets.Count == 0)
                {
                    _ = RefreshWinPeRestoreTargetsAsync();
                }
            }
        }
    }

    /// <summary>
    /// Every keystroke that changes the text re-runs the history filter.
    /// </summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (SetField(ref _searchText, value))
            {
                RefreshHistoryView();
            }
        }
    }

    public string SelectedHistoryFilter
    {
        // Stores the canonical key and hands out its translation, so the bound selector always
        // shows text in the current language.
        get => LocalizationService.Translate(_selectedHistoryFilter);
        set
        {
            // Maps the English display texts to canonical keys and lets the keys themselves pass
            // through. Any other input, null included, falls back to HistoryFilterAll. For
            // example, "Synced" becomes HistoryFilterSynced and an unknown string becomes
            // HistoryFilterAll.
            var canonical = value switch
            {
                "All backups" => HistoryFilterAll,
                "Synced" => HistoryFilterSynced,
                "Missing files" => HistoryFilterMissing,
                "Unavailable" => HistoryFilterUnavailable,
                _ when value is HistoryFilterAll or HistoryFilterSynced or HistoryFilterMissing or HistoryFilterUnavailable => value,
                _ => HistoryFilterAll
            };
            // HasActiveHistoryFilters reads the stored key, so it is re-announced together with
            // the view refresh.
            if (SetField(ref _selectedHistoryFilter, canonical))
            {
                RefreshHistoryView();
                OnPropertyChanged(nameof(HasActiveHistoryFilters));
            }
        }
    }

    public string HistoryViewMode
    {
        get => _historyViewMode;
        set
        {
            // The value is normalized before the comparison, so an unrecognized mode cannot be
            // stored and a value that normalizes to the current mode is a no-op.
            var normalized = NormalizeHistoryViewMode(value);
            if (SetField(ref _historyViewMode, normalized))
            {
                // The new mode is saved immediately, so it survives a restart without any further
                // save.
                _settings.HistoryViewMode = normalized;
                _settingsStore.Save(_settings);
                OnPropertyChanged(nameof(HistoryCardsVisibility));
                OnPropertyChanged(nameof(HistoryListVisibility));
                OnPropertyChanged(nameof(HistoryViewToggleGlyph));
                OnPropertyChanged(nameof(HistoryViewToggleToolTip));
                OnPropertyChanged(nameof(IsHistoryCardView));
                OnPropertyChanged(nameof(HistoryTimelineVisibility));
            }
        }
    }

    /// <summary>
    /// All the toggle glyph, tooltip and visibility properties below derive from this comparison,
    /// which is why the HistoryViewMode setter re-announces each of them.
    /// </summary>
    public bool IsHistoryCardView => HistoryViewMode == HistoryViewCards;
    public Visibility HistoryCardsVisibility => IsHistoryCardView ? Visibility.Visible : Visibility.Collapsed;
    public Visibility HistoryListVisibility => IsHistoryCardView ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// The timeline appears only in card mode and only while the filtered view still has at least
    /// one item.
    /// </summary>
    public Visibility HistoryTimelineVisibility => IsHistoryCardView && !HistoryView.IsEmpty ? Visibility.Visible : Visibility.Collapsed;
    public string HistoryViewToggleGlyph => IsHistoryCardView ? "\uE80A" : "\uE8FD";
    public string HistoryViewToggleToolTip => IsHistoryCardView ? "Mostrar em lista" : "Mostrar em cards";

    public bool IsHistoryAdvancedFiltersOpen
    {
        get => _isHistoryAdvancedFiltersOpen;
        set => SetField(ref _isHistoryAdvancedFiltersOpen, value);
    }

    /// <summary>
    /// Each advanced filter toggle re-runs the view filter and re-announces
    /// HasActiveHistoryFilters, because that summary reads all three toggles.
    /// </summary>
    public bool HistoryOnlyRestorable
    {
        get => _historyOnlyRestorable;
        set
        {
            if (SetField(ref _historyOnlyRestorable, value))
            {
                RefreshHistoryView();
                OnPropertyChanged(nameof(HasActiveHistoryFilters));
            }
        }
    }

    public bool HistoryOnlyRecent
    {
        get => _historyOnlyRecent;
        set
        {
            if (SetField(ref _historyOnlyRecent, value))
            {
                RefreshHistoryView();
                OnPropertyChanged(nameof(HasActiveHistoryFilters));
            }
        }
    }

    public bool HistoryOnlyWithDuration
    {
        get => _historyOnlyWithDuration;
        set
        {
            if (SetField(ref _historyOnlyWithDuration, value))
            {
                RefreshHistoryView();
                OnPropertyChanged(nameof(HasActiveHistoryFilters));
            }
        }
    }

    /// <summary>
    /// True when the status filter differs from HistoryFilterAll or any toggle is on. The search
    /// text is deliberately not counted here.
    /// </summary>
    public bool HasActiveHistoryFilters =>
        _selectedHistoryFilter != HistoryFilterAll ||
        HistoryOnlyRestorable ||
        HistoryOnlyRecent ||
        HistoryOnlyWithDuration;

    /// <summary>
    /// Enumerates the filtered view, so the number matches what is visible and not the total held
    /// in HistoryItems.
    /// </summary>
    public string VisibleHistoryCountNumberLabel => $"{HistoryView.Cast<object>().Count():N0}";

    /// <summary>
    /// The singular form is used only for exactly one result; zero reads "0 resultados".
    /// </summary>
    public string VisibleHistoryCountLabel => HistoryView.Cast<object>().Count() == 1
        ? "1 resultado"
        : $"{HistoryView.Cast<object>().Count():N0} resultados";

    /// <summary>
    /// IsEmpty reflects the filter, so the empty state also appears when filters hide every item
    /// that exists.
    /// </summary>
    public Visibility HistoryEmptyVisibility => HistoryView.IsEmpty ? Visibility.Visible : Visibility.Collapsed;

    public string BackupSourcePath
    {
        get => _backupSourcePath;
        set => SetField(ref _backupSourcePath, value);
    }

    /// <summary>
    /// StartDiskBackupCommand is gated on CanStartDiskBackup, so a path change re-announces that
    /// property and forces a requery.
    /// </summary>
    public string BackupDestinationPath
    {
        get => _backupDestinationPath;
        set
        {
            if (SetField(ref _backupDestinationPath, value))
            {
                OnPropertyChanged(nameof(CanStartDiskBackup));
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public string BackupName
    {
        get => _backupName;
        set
        {
            if (SetField(ref _backupName, value))
            {
                // The name-required alert is only cleared here, once a non-blank name arrives. A
                // blank name leaves the alert as it was.
                if (!string.IsNullOrWhiteSpace(value) && _showBackupNameRequiredAlert)
                {
                    _showBackupNameRequiredAlert = false;
                    OnPropertyChanged(nameof(BackupNameRequiredAlertVisibility));
                }

                // Validation visibility and CanStartDiskBackup depend on the name, so both are
                // re-announced and the commands are re-queried.
                OnPropertyChanged(nameof(BackupNameValidationVisibility));
                OnPropertyChanged(nameof(CanStartDiskBackup));
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public bool VerifyBackupAfterCompletion
    {
        get => _verifyBackupAfterCompletion;
        set
        {
            if (SetField(ref _verifyBackupAfterCompletion, value))
            {
                OnPropertyChanged(nameof(BackupVerificationDescription));
            }
        }
    }

    public string BackupVerificationDescription =>
        VerifyBackupAfterCompletion
            ? "Confere toda a imagem depois de criar. Mais seguro, mas leva mais tempo."
            : "Conferência final desativada. O backup termina mais rápido.";

    /// <summary>
    /// Holds one of "Chooser", "Single", "Scheduled" or "Mirror", and each of the four visibilities
    /// below matches exactly one of them. Any other value would hide all four panels.
    /// </summary>
    public string BackupWorkspaceMode
    {
        get => _backupWorkspaceMode;
        private set
        {
            if (SetField(ref _backupWorkspaceMode, value))
            {
                OnPropertyChanged(nameof(BackupModeChooserVisibility));
                OnPropertyChanged(nameof(SingleImageBackupVisibility));
                OnPropertyChanged(nameof(ScheduledBackupVisibility));
                OnPropertyChanged(nameof(ScheduledMirrorVisibility));
            }
        }
    }

    public Visibility BackupModeChooserVisibility => BackupWorkspaceMode == "Chooser" ? Visibility.Visible : Visibility.Collapsed;
    public Visibility SingleImageBackupVisibility => BackupWorkspaceMode == "Single" ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ScheduledBackupVisibility => BackupWorkspaceMode == "Scheduled" ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ScheduledMirrorVisibility => BackupWorkspaceMode == "Mirror" ? Visibility.Visible : Visibility.Collapsed;

    public DiskInfo? SelectedAutomationSourceDisk
    {
        get => _selectedAutomationSourceDisk;
        set
        {
            if (SetField(ref _selectedAutomationSourceDisk, value))
            {
                OnPropertyChanged(nameof(AutomationSourceLabel));
            }
        }
    }

    public DiskInfo? SelectedMirrorSourceDisk
    {
        get => _selectedMirrorSourceDisk;
        set
        {
            if (SetField(ref _selectedMirrorSourceDisk, value))
            {
                // When the new source has the same disk Number as the current target, the target
                // is cleared so source and target cannot be the same disk. Clearing goes through
                // the target's own setter, which also resets the destructive acknowledgement.
                if (SelectedMirrorTargetDisk?.Number == value?.Number)
                {
                    SelectedMirrorTargetDisk = null;
                }
                OnPropertyChanged(nameof(MirrorSourceLabel));
            }
        }
    }

    public DiskInfo? SelectedMirrorTargetDisk
    {
        get => _selectedMirrorTargetDisk;
        set
        {
            if (SetField(ref _selectedMirrorTargetDisk, value))
            {
                // Any change of target, clearing included, resets the acknowledgement. A
                // confirmation given for one disk therefore never carries over to another.
                MirrorDestructiveAcknowledged = false;
                OnPropertyChanged(nameof(MirrorTargetLabel));
            }
        }
    }

    /// <summary>
    /// With no disk chosen, each label falls back to a prompt text.
    /// </summary>
    public string AutomationSourceLabel => SelectedAutomationSourceDisk?.DisplayName ?? "Selecionar disco de origem";
    public string MirrorSourceLabel => SelectedMirrorSourceDisk?.DisplayName ?? "Selecionar disco de origem";
    public string MirrorTargetLabel => SelectedMirrorTargetDisk?.DisplayName ?? "Selecionar disco de contingência";

    public string ScheduledPlanName
    {
        get => _scheduledPlanName;
        set => SetField(ref _scheduledPlanName, value);
    }

    public string ScheduledDestinationPath
    {
        get => _scheduledDestinationPath;
        set => SetField(ref _scheduledDestinationPath, value);
    }

    /// <summary>
    /// Interval values and daily times are held as the raw strings that were typed, with no
    /// validation in these setters.
    /// </summary>
    public string ScheduledIntervalValue
    {
        get => _scheduledIntervalValue;
        set => SetField(ref _scheduledIntervalValue, value);
    }

    public string ScheduledIntervalUnit
    {
        get => _scheduledIntervalUnit;
        set => SetField(ref _scheduledIntervalUnit, value);
    }

    public string ScheduledDailyTime
    {
        get => _scheduledDailyTime;
        set => SetField(ref _scheduledDailyTime, value);
    }

    public string MirrorPlanName
    {
        get => _mirrorPlanName;
        set => SetField(ref _mirrorPlanName, value);
    }

    public string MirrorIntervalValue
    {
        get => _mirrorIntervalValue;
        set => SetField(ref _mirrorIntervalValue, value);
    }

    public string MirrorIntervalUnit
    {
        get => _mirrorIntervalUnit;
        set => SetField(ref _mirrorIntervalUnit, value);
    }

    public string MirrorDailyTime
    {
        get => _mirrorDailyTime;
        set => SetField(ref _mirrorDailyTime, value);
    }

    public bool MirrorDestructiveAcknowledged
    {
        get => _mirrorDestructiveAcknowledged;
        set => SetField(ref _mirrorDestructiveAcknowledged, value);
    }

    public string AutomationStatus
    {
        get => _automationStatus;
        private set => SetField(ref _automationStatus, value);
    }

    public string AutomationServiceStatusLabel
    {
        get => _automationServiceStatusLabel;
        private set => SetField(ref _automationServiceStatusLabel, value);
    }

    public string AutomationServiceStatusDetail
    {
        get => _automationServiceStatusDetail;
        private set => SetField(ref _automationServiceStatusDetail, value);
    }

    public bool IsAutomationServiceRunning
    {
        get => _isAutomationServiceRunning;
        private set => SetField(ref _isAutomationServiceRunning, value);
    }

    /// <summary>
    /// Derived from the plan count on every read, so a change to the collection needs its own
    /// notification for this to update.
    /// </summary>
    public Visibility AutomationPlansVisibility => BackupAutomationPlans.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility AutomationCenterVisibility => Visibility.Visible;
    /// <summary>
    /// Singular text only for exactly one plan; zero plans read "0 rotinas automáticas".
    /// </summary>
    public string AutomationPlansCountLabel => BackupAutomationPlans.Count == 1
        ? "1 rotina automática"
        : $"{BackupAutomationPlans.Count} rotinas automáticas";

    public bool StartWithWindows
    {
        get => _startWithWindows;
        set
        {
            // An unchanged value returns early, so the startup registration is not rewritten for a
            // no-op.
            if (!SetField(ref _startWithWindows, value))
            {
                return;
            }

            try
            {
                // The startup registration is changed first and the settings are saved after it.
                WindowsStartupService.SetEnabled(value);
                SaveSettings();
            }
            catch (Exception exception)
            {
                // On any failure the backing field is reverted directly, so the setter does not
                // re-run. The explicit notification then snaps the bound checkbox back, and the
                // error text goes to OperationStatus.
                _startWithWindows = !value;
                OnPropertyChanged(nameof(StartWithWindows));
                OperationStatus = "Não foi possível alterar a inicialização automática: " + exception.Message;
            }
        }
    }

    /// <summary>
    /// Like the following toggles, each real change is persisted at once through SaveSettings.
    /// </summary>
    public bool AutomaticUpdates
    {
        get => _automaticUpdates;
        set
        {
            if (SetField(ref _automaticUpdates, value))
            {
                SaveSettings();
            }
        }
    }

    public bool EncryptBackups
    {
        get => _encryptBackups;
        set
        {
            if (SetField(ref _encryptBackups, value))
            {
                SaveSettings();
            }
        }
    }

    public bool ConfirmBeforeRestore
    {
        get => _confirmBeforeRestore;
        set
        {
            if (SetField(ref _confirmBeforeRestore, value))
            {
                SaveSettings();
            }
        }
    }

    public IReadOnlyList<LanguageOption> LanguageOptions => LocalizationService.SupportedLanguages;

    public string SelectedLanguage
    {
        get => _selectedLanguage;
        set
        {
            // Normalization runs before the comparison, so different spellings of the active
            // language are treated as no change.
            var normalized = LocalizationService.NormalizeLanguage(value);
            if (!SetField(ref _selectedLanguage, normalized))
            {
                return;
            }

            // The setting is saved before the localization service switches, so the saved and the
            // active language stay in step.
            _settings.Language = normalized;
            _settingsStore.Save(_settings);
            LocalizationService.SetLanguage(normalized);
            // Translates the stored unit between the two languages. Anything that is neither
            // minutes nor hours becomes days, e.g. "Days" switching to Portuguese becomes "Dias",
            // and "Minutos" switching to English becomes "Minutes".
            ScheduledIntervalUnit = LocalizationService.IsEnglish ? ScheduledIntervalUnit switch
            {
                "Minutos" => "Minutes",
                "Horas" => "Hours",
                _ => "Days"
            } : ScheduledIntervalUnit switch
            {
                "Minutes" => "Minutos",
                "Hours" => "Horas",
                _ => "Dias"
            };
            MirrorIntervalUnit = LocalizationService.IsEnglish ? MirrorIntervalUnit switch
            {
                "Minutos" => "Minutes",
                "Horas" => "Hours",
                _ => "Days"
            } : MirrorIntervalUnit switch
            {
                "Minutes" => "Minutos",
                "Hours" => "Horas",
                _ => "Dias"
            };
            // Plan names are renamed only while they still hold a default in either language. A
            // name the user typed is kept.
            if (ScheduledPlanName is "Backup automático" or "Automatic backup")
            {
                ScheduledPlanName = LocalizationService.IsEnglish ? "Automatic backup" : "Backup automático";
            }
            if (MirrorPlanName is "Disco de contingência" or "Contingency disk")
            {
                MirrorPlanName = LocalizationService.IsEnglish ? "Contingency disk" : "Disco de contingência";
            }
            // Child view models hold their own translated text, so they are told to rebuild it.
            OperationProcess.RefreshLanguage();
            foreach (var target in DeployTargets)
            {
                target.RefreshLanguage();
            }
            // The empty name makes WPF re-read every binding, which covers all the computed,
            // translated labels at once.
            OnPropertyChanged(string.Empty);
        }
    }

    public bool AutoSelectRestoreTargets
    {
        get => _autoSelectRestoreTargets;
        set
        {
            if (SetField(ref _autoSelectRestoreTargets, value))
            {
                // The setting is saved first, and then the deploy target selection is recomputed
                // under the new rule.
                SaveSettings();
                RefreshDeployTargets();
            }
        }
    }

    public bool IsRefreshingDisks
    {
        get => _isRefreshingDisks;
        private set
        {
            // RefreshDisksCommand is disabled while this flag is set, so each flip forces a
            // requery.
            if (SetField(ref _isRefreshingDisks, value))
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }
}
