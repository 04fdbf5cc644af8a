/*
 * Holds the main view model's services, state fields and bound collections, and builds it in a
 * fixed order. Stores are created from one shared AppPaths, settings are loaded, and language and
 * theme are chosen: from the runtime Windows PE manifest when running inside Windows PE, from the
 * saved settings otherwise. Timers are then created, every command is bound to its handler, and
 * finally history, automation plans, the initial disk scan and the license check are started.
 * Backing fields start with Portuguese defaults, and some are swapped for English ones before any
 * binding reads them. The constructor writes backing fields directly, so no setter saves settings
 * or raises notifications during construction.
 */
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using GallaRia.Models;
using GallaRia.Services;
using GallaRia.Views;
using Microsoft.Win32;

namespace GallaRia.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Service instances are created with the view model and used only through these fields.
    /// </summary>
    private readonly AppPaths _paths = new();
    private readonly FileSystemStatusService _statusService = new();
    private readonly BackupEngine _backupEngine = new();
    private readonly LorvimexEngineAdapter _lorvimexEngine = new();
    private readonly DiskImageEngine _legacyDiskImageEngine = new();
    private readonly DiskInventoryService _diskInventory = new();
    private readonly RestoreBatchCoordinator _restoreBatchCoordinator = new();
    private readonly DiskPreparationService _diskPreparationService = new();
    private readonly WinPeCreationService _winPeCreationService = new();
    private readonly QemuBootTestService _qemuBootTestService = new();
    private readonly ApiClient _apiClient = new();
    private readonly GoogleDesktopAuthService _googleAuthService = new();
    private readonly BackupAutomationScheduler _backupAutomationScheduler = new();
    /// <summary>
    /// Default output path for the WinPE ISO, under the current user's Documents folder.
    /// </summary>
    private string _winPeIsoPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Lorvimex-CloneMaster-WinPE.iso");
    /// <summary>
    /// Semaphores with one slot act as async locks, so only one disk refresh and one navigation
    /// history refresh can run at a time.
    /// </summary>
    private readonly SemaphoreSlim _diskRefreshGate = new(1, 1);
    private readonly SemaphoreSlim _navigationHistoryRefreshGate = new(1, 1);
    /// <summary>
    /// Source of a cancellation token whose scope is the lifetime of this view model.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCts = new();
    /// <summary>
    /// RunContinuationsAsynchronously makes code awaiting the first disk snapshot resume
    /// separately, and not inline on whichever thread completes it.
    /// </summary>
    private readonly TaskCompletionSource<bool> _initialDiskSnapshotReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// WPF bindings observe these collections, so changes to them are expected on the dispatcher
    /// thread.
    /// </summary>
    public ObservableCollection<HistoryItemViewModel> HistoryItems { get; } = new();
    public ObservableCollection<WinPeMediaStatusViewModel> WinPeMediaItems { get; } = new();
    public ObservableCollection<DiskInfo> Disks { get; } = new();
    public ObservableCollection<DiskInfo> WritableTargetDisks { get; } = new();
    public ObservableCollection<DiskInfo> DiskPickerDisks { get; } = new();
    public ObservableCollection<DeployTargetViewModel> DeployTargets { get; } = new();
    public ObservableCollection<ProtectedDiskOptionViewModel> ProtectedDiskOptions { get; } = new();
    public ObservableCollection<FilePickerItemViewModel> FilePickerItems { get; } = new();
    public ObservableCollection<FilePickerLocationViewModel> FilePickerLocations { get; } = new();
    public ObservableCollection<FilePickerBreadcrumbItemViewModel> FilePickerBreadcrumbs { get; } = new();
    public ObservableCollection<SmartInfoRowViewModel> SmartDiskInfoRows { get; } = new();
    public ObservableCollection<SmartAttributeRowViewModel> SmartAttributeRows { get; } = new();
    public ObservableCollection<string> CloneWarnings { get; } = new();
    public ObservableCollection<AppNotificationItemViewModel> AppNotifications { get; } = new();
    public ObservableCollection<BackupAutomationPlanViewModel> BackupAutomationPlans { get; } = new();

    private string _winPeNetworkStatusText = "Cabo desconectado";
    /// <summary>
    /// "Historico" is both the starting page and the page NavigateCommand falls back to when given
    /// no parameter.
    /// </summary>
    private string _currentPage = "Historico";
    private string _searchText = "";
    private string _selectedHistoryFilter = "Todos os backups";
    /// <summary>
    /// Replaced in the constructor by the saved mode after normalization.
    /// </summary>
    private string _historyViewMode = "Cards";
    private string _backupSourcePath = "";
    private string _backupDestinationPath = "";
    private string _backupName = "";
    private string _updateCheckStatus = "Use a verificação manual para consultar o servidor agora.";
    private string _updateProgressTitle = "Preparando atualização";
    private string _updateProgressMessage = "Consultando o servidor seguro da Lorvimex...";
    /// <summary>
    /// The update progress starts indeterminate, before any percentage is known.
    /// </summary>
    private bool _isUpdateProgressIndeterminate = true;
    private bool _encryptBackups = true;
    private bool _confirmBeforeRestore = true;
    private string _currentTheme = "light";
    private string _selectedLanguage = "pt-BR";
    private string _pendingTheme = "light";
    private string _winPeSelectedTheme = "dark-liquid";
    private string _restoreArchivePath = "";
    private string _restoreDestinationPath = "";
    private string _operationStatus = "Pronto.";
    private string _progressTitle = "Pronto";
    private string _progressEta = "Tempo estimado: --";
    private string _progressTransfer = "Transferência: aguardando dados...";
    /// <summary>
    /// Restore and clone both default to using the whole target disk, with "0" GB of reserved free
    /// space held as text.
    /// </summary>
    private CloneLayoutMode _restoreLayoutMode = CloneLayoutMode.UseAllTarget;
    private string _restoreReservedFreeSpaceGbText = "0";
    private bool _isLicenseChecking = true;
    private string _operationCompletionMessage = "";
    private string _accountDisplayName = "Usuário Lorvimex";
    private string _accountEmail = "";
    private string _accountLoginEmail = "";
    private string _accountLoginError = "";
    private string _accountLicenseTimeRemaining = "Licença não carregada.";
    private string _licenseKeyInput = "";
    private string _licenseActivationError = "";
    private string _activeLicenseKey = "";
    private string _licenseExpiredStatus = "Licença expirada.";
    private string _registrationEmail = "";
    private string _recoveryEmail = "";
    private string _recoveryCode = "";
    private string _authenticationMessage = "";
    private CloneLayoutMode _cloneLayoutMode = CloneLayoutMode.UseAllTarget;
    private string _cloneReservedFreeSpaceGbText = "0";
    private string _cloneValidationMessage = "";
    private string _diskPickerMode = "";
    private string _diskPickerTitle = "Discos";
    private string _diskPickerSubtitle = "";
    private string _diskPickerConfirmLabel = "Confirmar";
    private string _filePickerTitle = "Escolher imagem";
    private string _filePickerSubtitle = "Selecione uma imagem Lorvimex para restaurar.";
    private string _filePickerCurrentDirectory = "";
    private string _filePickerEditablePath = "";
    private string _filePickerStatus = "";
    private string _networkSharePath = @"\\servidor\imagens";
    private string _networkShareUser = "";
    private string _networkShareStatus = "Conecte uma pasta SMB para abrir imagens remotas.";
    /// <summary>
    /// Shares connected during this session are kept so they can be referred to again.
    /// </summary>
    private readonly List<string> _connectedNetworkShares = new();
    /// <summary>
    /// The backup page opens on the mode chooser, except inside Windows PE, where the constructor
    /// switches it to "Single".
    /// </summary>
    private string _backupWorkspaceMode = "Chooser";
    private string _scheduledPlanName = "Backup automático";
    private string _scheduledDestinationPath = "";
    /// <summary>
    /// By default the scheduled backup runs every 1 day at 20:00 and the mirror every 1 hour. The
    /// Portuguese units and names are swapped for English ones in the constructor when needed.
    /// </summary>
    private string _scheduledIntervalValue = "1";
    private string _scheduledIntervalUnit = "Dias";
    private string _scheduledDailyTime = "20:00";
    private string _mirrorPlanName = "Disco de contingência";
    private string _mirrorIntervalValue = "1";
    private string _mirrorIntervalUnit = "Horas";
    private string _mirrorDailyTime = "20:00";
    private string _automationStatus = "Configure uma rotina automática sem alterar o motor de backup.";
    private string _automationServiceStatusLabel = "Verificando Serviço Lorvimex...";
    private string _automationServiceStatusDetail = "Preparando a proteção automática.";
    private string _prepareDiskConfirmation = "";
    private string _prepareDiskStatus = "Selecione um disco e confirme a limpeza.";
    private string _winPeStatus = "Selecione um pendrive USB para criar o WinPE.";
    private string _winPeMediaOverview = "Nenhuma mídia WinPE licenciada conectada.";
    private string _qemuStatus = "Selecione um pendrive/SSD externo bootável para testar.";
    /// <summary>
    /// Back and forward stacks for the file picker. FilePickerBackCommand and
    /// FilePickerForwardCommand are enabled from FilePickerCanGoBack and FilePickerCanGoForward.
    /// </summary>
    private readonly Stack<string> _filePickerBackHistory = new();
    private readonly Stack<string> _filePickerForwardHistory = new();
    private string _operationKind = "";
    /// <summary>
    /// Identities are compared without regard to letter case, and the set drops duplicates. It is
    /// filled from the saved settings in the constructor.
    /// </summary>
    private readonly HashSet<string> _protectedDiskIdentities = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// ConcurrentDictionary allows reads and writes from more than one thread without an outside
    /// lock.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _knownDiskNumbers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// These lookups are keyed case-insensitively, so keys that differ only in letter case share
    /// one entry.
    /// </summary>
    private readonly Dictionary<string, TimeSpan?> _restoreTargetEtas = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTimeOffset> _slowRestoreLastAnnouncements = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _announcedLowLifeDisks = new(StringComparer.OrdinalIgnoreCase);

    public MainViewModel()
    {
        // Every store receives the same AppPaths, so they all resolve files under the same
        // application directories. The settings store has to exist before Load runs below.
        _historyStore = new HistoryStore(_paths);
        _settingsStore = new ApplicationSettingsStore(_paths);
        _deployTargetResultStore = new DeployTargetResultStore(_paths);
        _backupAutomationPlanStore = new BackupAutomationPlanStore(_paths);
        _accountStore = new AccountLocalStore(_paths);
        _winPeManifestService = new WinPeManifestService(_paths);
        // The runtime manifest and the PXE image directory are set up only inside Windows PE;
        // elsewhere both stay null. TryConnect is handed the manifest even when it is null.
        _runtimeWinPeManifest = WinPeCreationService.IsRunningInWindowsPe() ? WinPeManifestService.LoadRuntimeManifest() : null;
        _pxeImageDirectory = WinPeCreationService.IsRunningInWindowsPe() ? WinPePxeShareService.TryConnect(_runtimeWinPeManifest) : null;
        _settings = _settingsStore.Load();

        // Inside Windows PE the manifest's language wins, and the saved setting is used when the
        // manifest or its language is null. Outside it only the saved setting counts.
        var languageSource = WinPeCreationService.IsRunningInWindowsPe()
            ? _runtimeWinPeManifest?.AppLanguage ?? _settings.Language
            : _settings.Language;
        _selectedLanguage = LocalizationService.NormalizeLanguage(languageSource);
        // The localization service is initialized before anything in the constructor reads
        // translated text or IsEnglish.
        LocalizationService.Initialize(_selectedLanguage);
        // The defaults are swapped on backing fields, so this neither saves settings nor raises
        // notifications.
        if (LocalizationService.IsEnglish)
        {
            _scheduledIntervalUnit = "Days";
            _mirrorIntervalUnit = "Hours";
            _scheduledPlanName = "Automatic backup";
            _mirrorPlanName = "Contingency disk";
        }

        // Logs the saved language next to the active one and the settings file path, which shows
        // when a manifest language replaced the saved setting.
        App.Log($"Idioma do MainViewModel: salvo={_settings.Language}; ativo={LocalizationService.CurrentLanguage}; arquivo={_paths.SettingsFile}.");

        _backupDestinationPath = _settings.BackupDestinationPath;
        // The scheduled destination takes the backup destination, and falls back to the default
        // backup directory when that is blank.
        _scheduledDestinationPath = string.IsNullOrWhiteSpace(_backupDestinationPath) ? _paths.BackupDirectory : _backupDestinationPath;
        _historyViewMode = NormalizeHistoryViewMode(_settings.HistoryViewMode);

        // In PXE Windows PE with a server id, the destination comes from the share lookup and
        // becomes empty when none is found, replacing the saved path. In other Windows PE runs,
        // the saved path is replaced only when a WinPE backup directory is found.
        if (IsPxeWinPe && !string.IsNullOrWhiteSpace(_runtimeWinPeManifest?.PxeServerId))
        {
            _backupDestinationPath = WinPePxeShareService.FindBackupDirectory(_runtimeWinPeManifest, _pxeImageDirectory, null) ?? "";
        }
        else if (WinPeCreationService.IsRunningInWindowsPe())
        {
            var winPeBackupDirectory = WinPeManifestService.FindWinPeBackupDirectory();
            if (winPeBackupDirectory != null)
            {
                _backupDestinationPath = winPeBackupDirectory;
            }
        }

        _startWithWindows = _settings.StartWithWindows;
        // When startup is enabled outside Windows PE, the registration is re-applied on a
        // thread-pool thread so the constructor does not block. A failure is only logged and the
        // setting stays on.
        if (_startWithWindows && !WinPeCreationService.IsRunningInWindowsPe())
        {
            Task.Run(() =>
            {
                try
                {
                    WindowsStartupService.SetEnabled(true);
                    App.Log("Inicialização automática validada no Agendador de Tarefas.");
                }
                catch (Exception ex)
                {
                    App.Log("Falha ao reparar inicialização automática: " + ex.Message);
                }
            });
        }

        _automaticUpdates = _settings.AutomaticUpdates;
        _encryptBackups = _settings.EncryptBackups;
        _confirmBeforeRestore = _settings.ConfirmBeforeRestore;
        _autoSelectRestoreTargets = _settings.AutoSelectRestoreTargets;
        // A null list counts as empty and blank identities are skipped; the case-insensitive set
        // absorbs duplicates.
        foreach (var protectedIdentity in (_settings.ProtectedDiskIdentities ?? new List<string>()).Where(identity => !string.IsNullOrWhiteSpace(identity)))
        {
            _protectedDiskIdentities.Add(protectedIdentity);
        }

        // Whether the ADK tools are available is checked once, at construction.
        _isWinPeAdkMissing = !WinPeCreationService.AreAdkToolsAvailable();
        // Both theme sources are normalized, so an unknown or missing value still yields a usable
        // theme.
        _currentTheme = WinPeCreationService.IsRunningInWindowsPe()
            ? WinPeManifestService.NormalizeTheme(_runtimeWinPeManifest?.AppTheme)
            : NormalizeTheme(_settings.AppTheme);
        // The WinPE theme selection is derived from the current theme.
        _winPeSelectedTheme = NormalizeWinPeTheme(_currentTheme);
        if (WinPeCreationService.IsRunningInWindowsPe())
        {
            // Windows PE skips the mode chooser and opens the single-image backup directly.
            _backupWorkspaceMode = "Single";
        }

        // The pending theme starts equal to the current one, so the theme picker opens showing
        // what is applied.
        _pendingTheme = _currentTheme;

        // Every minute the countdown is updated and the remaining-license label is re-announced by
        // name.
        _licenseCountdownTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _licenseCountdownTimer.Tick += (_, _) =>
        {
            UpdateLicenseCountdown();
            OnPropertyChanged("WinPeLicenseRemainingLabel");
        };
        // The active license is re-checked every 15 minutes once this timer is running.
        _licenseRecheckTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(15) };
        _licenseRecheckTimer.Tick += async (_, _) => await RecheckActiveLicenseAsync();
        // Created here but not started; StartWinPeHistorySyncIfNeeded at the end of the
        // constructor decides whether it runs.
        _winPeHistorySyncTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
        _winPeHistorySyncTimer.Tick += async (_, _) => await RefreshWinPeHistoryInBackgroundAsync();
        // The network status timer runs only inside Windows PE. It is read once immediately so the
        // label is current before the first 2-second tick.
        _winPeNetworkStatusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _winPeNetworkStatusTimer.Tick += (_, _) => RefreshWinPeNetworkStatus();
        if (IsRunningInWindowsPe)
        {
            RefreshWinPeNetworkStatus();
            _winPeNetworkStatusTimer.Start();
        }

        // Always started. Each 5-second tick refreshes the visible path statuses first and
        // evaluates slow restore targets after that.
        _pathStatusRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _pathStatusRefreshTimer.Tick += async (_, _) =>
        {
            await RefreshVisibleStatusesAsync();
            EvaluateSlowRestoreTargets();
        };
        _pathStatusRefreshTimer.Start();

        // The process view model receives the cancel, acknowledge and completion-action callbacks,
        // so its buttons drive this view model's operation flow.
        OperationProcess = new OperationProcessViewModel(CancelOperation, AcknowledgeOperationProcess, RunSelectedCompletionAction);
        OperationProcess.PropertyChanged += (_, args) =>
        {
            // Only these three changes affect the overlay, so only they re-announce the progress
            // visibility and the main content state and update the top layer.
            if (args.PropertyName is "State" or "IsVisible" or "OverlayVisibility")
            {
                OnPropertyChanged("OperationProgressVisibility");
                OnPropertyChanged("IsMainContentEnabled");
                NotifyTopLayerStateChanged();
            }
        };

        // GetDefaultView returns the one view WPF shares for this collection, so the filter
        // applies to every binding that uses the collection directly.
        HistoryView = CollectionViewSource.GetDefaultView(HistoryItems);
        HistoryView.Filter = FilterHistoryItem;

        NavigateCommand = new RelayCommand(page => Navigate(page?.ToString() ?? "Historico"));
        RefreshHistoryCommand = new RelayCommand(_ => RefreshHistory());
        BrowseBackupSourceFileCommand = new RelayCommand(_ => BrowseBackupSourceFile());
        BrowseBackupSourceFolderCommand = new RelayCommand(_ => BrowseBackupSourceFolder());
        BrowseBackupDestinationCommand = new RelayCommand(_ => BrowseBackupDestination());
        // The update check is started without being awaited, and its button is disabled while a
        // check is running.
        CheckForUpdatesCommand = new RelayCommand(_ => _ = CheckForUpdatesManuallyAsync(), _ => !IsCheckingForUpdates);
        CreateBackupCommand = new RelayCommand(async _ => await CreateFileBackupAsync());
        RestoreFromHistoryCommand = new RelayCommand(item => PrepareRestore(item as HistoryItemViewModel));
        OpenHistoryLocationCommand = new RelayCommand(item => OpenHistoryLocation(item as HistoryItemViewModel));
        DeleteHistoryItemCommand = new RelayCommand(item => OpenHistoryDeleteConfirmation(item as HistoryItemViewModel));
        ToggleHistoryAdvancedFiltersCommand = new RelayCommand(_ => IsHistoryAdvancedFiltersOpen = !IsHistoryAdvancedFiltersOpen);
        CloseHistoryAdvancedFiltersCommand = new RelayCommand(_ => IsHistoryAdvancedFiltersOpen = false);
        ClearHistoryFiltersCommand = new RelayCommand(_ => ClearHistoryFilters());
        ToggleHistoryViewModeCommand = new RelayCommand(_ => HistoryViewMode = HistoryViewMode == HistoryViewCards ? HistoryViewList : HistoryViewCards);
        SetHistoryViewModeCommand = new RelayCommand(mode => HistoryViewMode = NormalizeHistoryViewMode(mode?.ToString()));
        BrowseRestoreArchiveCommand = new RelayCommand(_ => BrowseRestoreArchive());
        BrowseRestoreDestinationCommand = new RelayCommand(_ => BrowseRestoreDestination());
        RestoreBackupCommand = new RelayCommand(async _ => await RestoreBackupAsync());
        // Disabled while a disk refresh is already in progress.
        RefreshDisksCommand = new RelayCommand(async _ => await RefreshDisksAsync(null, true, true, default, false), _ => !IsRefreshingDisks);
        AnalyzeCloneCommand = new RelayCommand(_ => AnalyzeClone());
        OpenDiskPickerCommand = new RelayCommand(OpenDiskPicker);
        OpenSmartToolCommand = new RelayCommand(async _ => await OpenSmartToolAsync());
        OpenPrepareDiskToolCommand = new RelayCommand(async _ => await OpenPrepareDiskToolAsync());
        // These tool windows are unavailable inside Windows PE.
        OpenWinPeToolCommand = new RelayCommand(_ => OpenWinPeTool(), _ => !IsRunningInWindowsPe);
        OpenQemuToolCommand = new RelayCommand(_ => OpenQemuTool(), _ => !IsRunningInWindowsPe);
        OpenPxeToolCommand = new RelayCommand(_ => PxeToolRequested?.Invoke(this, EventArgs.Empty), _ => !IsRunningInWindowsPe);
        // Tool commands are disabled while a tool operation runs, so only one such operation can
        // be started at a time.
        CleanSelectedDiskCommand = new RelayCommand(async _ => await CleanSelectedDiskAsync(), _ => !IsToolOperationRunning && CanUseSelectedPrepareDisk());
        // WinPE creation is allowed either for ISO output or for a usable selected disk, never
        // inside Windows PE.
        CreateWinPeCommand = new RelayCommand(
            async _ => await CreateWinPeAsync(),
            _ => !IsToolOperationRunning && !IsRunningInWindowsPe && (IsWinPeIso || CanUseSelectedWinPeDisk()));
        SelectWinPeIsoPathCommand = new RelayCommand(_ => SelectWinPeIsoPath(), _ => !IsToolOperationRunning);
        UpdateWinPeCommand = new RelayCommand(
            async _ => await UpdateWinPePreservingImagesAsync(),
            _ => !IsToolOperationRunning && !IsRunningInWindowsPe && CanUseSelectedWinPeDisk());
        StartQemuBootTestCommand = new RelayCommand(
            _ => StartQemuBootTest(),
            _ => !IsToolOperationRunning && !IsRunningInWindowsPe && CanUseSelectedQemuDisk());
        // The wizard moves between steps 0 and 3: Previous is disabled at step 0 and Next at step
        // 3, e.g. from step 2 Next goes to 3 and then disables itself.
        WinPePreviousStepCommand = new RelayCommand(_ => WinPeWizardStep--, _ => WinPeWizardStep > 0 && !IsToolOperationRunning);
        WinPeNextStepCommand = new RelayCommand(_ => WinPeWizardStep++, _ => WinPeWizardStep < 3 && !IsToolOperationRunning);
        RefreshWinPeLicenseCommand = new RelayCommand(async _ => await RefreshConnectedWinPeLicenseAsync(), _ => !IsToolOperationRunning);
        // Opens the download page for a missing WinPE requirement, along with a label for it.
        OpenAdkDownloadCommand = new RelayCommand(_ => OpenWinPeRequirement("https://go.microsoft.com/fwlink/?linkid=2289980", "Windows ADK"));
        OpenWinPeAddonDownloadCommand = new RelayCommand(_ => OpenWinPeRequirement("https://go.microsoft.com/fwlink/?linkid=2289981", "complemento Windows PE"));
        CloseDiskPickerCommand = new RelayCommand(_ => IsDiskPickerOpen = false);
        ConfirmDiskPickerCommand = new RelayCommand(_ => ConfirmDiskPicker());
        OpenProtectedDiskPickerCommand = new RelayCommand(_ => IsProtectedDiskPickerOpen = true);
        CloseProtectedDiskPickerCommand = new RelayCommand(_ => IsProtectedDiskPickerOpen = false);
        CloseFilePickerCommand = new RelayCommand(_ => IsFilePickerOpen = false);
        ConfirmFilePickerCommand = new RelayCommand(_ => ConfirmFilePickerSelection());
        ActivateFilePickerItemCommand = new RelayCommand(item => ActivateFilePickerItem(item as FilePickerItemViewModel));
        OpenFilePickerParentCommand = new RelayCommand(_ => OpenFilePickerParent());
        RefreshFilePickerCommand = new RelayCommand(async _ => await RefreshFilePickerStorageAsync(true));
        FilePickerBackCommand = new RelayCommand(_ => NavigateFilePickerBack(), _ => FilePickerCanGoBack);
        FilePickerForwardCommand = new RelayCommand(_ => NavigateFilePickerForward(), _ => FilePickerCanGoForward);
        NavigateFilePickerBreadcrumbCommand = new RelayCommand(path => LoadFilePickerDirectory(path?.ToString()));
        CloseCloneConfirmationCommand = new RelayCommand(_ => IsCloneConfirmationOpen = false);
        ConfirmCloneCommand = new RelayCommand(async _ => await ExecuteCloneAsync());
        AcknowledgeOperationCommand = new RelayCommand(_ => AcknowledgeOperation());
        ConfirmCancelOperationCommand = new RelayCommand(_ => ConfirmCancelOperation());
        CloseCancelConfirmationCommand = new RelayCommand(_ => CloseCancelConfirmation());
        StartDiskBackupCommand = new RelayCommand(async _ => await StartDiskBackupAsync(), _ => CanStartDiskBackup);
        SelectBackupModeCommand = new RelayCommand(mode => SelectBackupMode(mode?.ToString()));
        BrowseScheduledDestinationCommand = new RelayCommand(_ => BrowseScheduledDestination());
        SaveScheduledBackupCommand = new RelayCommand(async _ => await SaveScheduledBackupAsync());
        SaveScheduledMirrorCommand = new RelayCommand(async _ => await SaveScheduledMirrorAsync());
        ToggleAutomationPlanCommand = new RelayCommand(async plan => await ToggleAutomationPlanAsync(plan as BackupAutomationPlanViewModel));
        DeleteAutomationPlanCommand = new RelayCommand(async plan => await DeleteAutomationPlanAsync(plan as BackupAutomationPlanViewModel));
        PauseOrResumeHistoryAutomationCommand = new RelayCommand(async item => await PauseOrResumeHistoryAutomationAsync(item as HistoryItemViewModel));
        CancelHistoryAutomationCommand = new RelayCommand(async item => await CancelHistoryAutomationAsync(item as HistoryItemViewModel));
        DeleteHistoryAutomationCommand = new RelayCommand(async item => await DeleteHistoryAutomationAsync(item as HistoryItemViewModel));
        // Starting a clone only opens the confirmation; the clone itself runs from
        // ConfirmCloneCommand.
        StartCloneCommand = new RelayCommand(_ => OpenCloneConfirmation(), _ => CanStartClone);
        // The reserved space is adjusted by one step down or up.
        DecreaseCloneReservedSpaceCommand = new RelayCommand(_ => AdjustCloneReservedSpace(-1));
        IncreaseCloneReservedSpaceCommand = new RelayCommand(_ => AdjustCloneReservedSpace(1));
        DecreaseRestoreReservedSpaceCommand = new RelayCommand(_ => AdjustRestoreReservedSpace(-1));
        IncreaseRestoreReservedSpaceCommand = new RelayCommand(_ => AdjustRestoreReservedSpace(1));
        // Both restore commands are gated on CanStartDiskRestore. The request goes first, and the
        // confirmation starts the actual restore.
        StartDiskRestoreCommand = new RelayCommand(async _ => await RequestDiskRestoreAsync(), _ => CanStartDiskRestore);
        CloseRestoreConfirmationCommand = new RelayCommand(_ => IsRestoreConfirmationOpen = false);
        ConfirmRestoreCommand = new RelayCommand(async _ => await StartDiskRestoreAsync(), _ => CanStartDiskRestore);
        CloseHistoryDeleteConfirmationCommand = new RelayCommand(_ => CloseHistoryDeleteConfirmation());
        ConfirmHistoryDeleteCommand = new RelayCommand(_ => ConfirmHistoryDelete());
        OpenAccountPanelCommand = new RelayCommand(_ => _ = OpenAccountPanelAsync());
        ToggleNotificationPanelCommand = new RelayCommand(_ => ToggleNotificationPanel());
        ToggleWinPeLanguageCommand = new RelayCommand(_ => ToggleWinPeLanguage(), _ => IsRunningInWindowsPe);
        // Marking as read and deleting share one handler and differ only in the action string they
        // pass.
        MarkNotificationReadCommand = new RelayCommand(item => UpdateAppNotificationAsync(item as AppNotificationItemViewModel, "read"));
        DeleteNotificationCommand = new RelayCommand(item => UpdateAppNotificationAsync(item as AppNotificationItemViewModel, "delete"));
        UpdateFromNotificationCommand = new RelayCommand(item => UpdateFromNotificationAsync(item as AppNotificationItemViewModel), _ => !IsCheckingForUpdates);
        DeferUpdateNotificationCommand = new RelayCommand(item => DeferUpdateNotification(item as AppNotificationItemViewModel));
        CloseAccountPanelCommand = new RelayCommand(_ => CloseAccountPanel());
        // Closable only inside Windows PE and only once a license key is active.
        CloseWinPeLicensePanelCommand = new RelayCommand(
            _ => CloseWinPeLicensePanel(),
            _ => IsRunningInWindowsPe && !string.IsNullOrWhiteSpace(_activeLicenseKey));
        LogoutAccountCommand = new RelayCommand(_ => _ = LogoutAccountAsync());
        SwitchAccountCommand = new RelayCommand(_ => SwitchAccount());
        EditAccountProfileCommand = new RelayCommand(_ => EditAccountProfile());
        ActivateLicenseCommand = new RelayCommand(_ => _ = ActivateLicenseAsync());
        GoogleLoginCommand = new RelayCommand(_ => _ = BeginGoogleLoginAsync());
        CloseWelcomeTrialModalCommand = new RelayCommand(_ => IsWelcomeTrialModalOpen = false);
        RefreshLicenseCommand = new RelayCommand(_ => _ = RefreshExpiredLicenseAsync());
        OpenLicensePurchaseCommand = new RelayCommand(_ => OpenLicensePurchasePage());
        ShowLoginCommand = new RelayCommand(_ => ShowAuthenticationPanel(AuthenticationView.Login));
        ShowRegistrationCommand = new RelayCommand(_ => OpenCustomerRegistrationPage());
        ShowForgotPasswordCommand = new RelayCommand(_ => ShowAuthenticationPanel(AuthenticationView.ForgotPassword));
        RequestRecoveryCodeCommand = new RelayCommand(_ => _ = RequestRecoveryCodeAsync());
        // The parameter must be the PasswordBox itself. The password is read from it here, since
        // PasswordBox.Password does not support data binding.
        ResetPasswordCommand = new RelayCommand(box => _ = ResetPasswordAsync(((System.Windows.Controls.PasswordBox)box!).Password));
        ShowManualLicenseCommand = new RelayCommand(_ => ShowAuthenticationPanel(AuthenticationView.ManualLicense));
        OpenRestoreAdvancedOptionsCommand = new RelayCommand(_ => IsRestoreAdvancedOptionsOpen = true);
        CloseRestoreAdvancedOptionsCommand = new RelayCommand(_ => IsRestoreAdvancedOptionsOpen = false);
        OpenThemePickerCommand = new RelayCommand(_ => OpenThemePicker());
        CloseThemePickerCommand = new RelayCommand(_ => IsThemePickerOpen = false);
        ApplyThemeCommand = new RelayCommand(_ => ApplyPendingTheme());
        // A direct theme choice stages and applies it in one step, while ApplyThemeCommand applies
        // whatever the picker has staged.
        SelectThemeCommand = new RelayCommand(theme =>
        {
            PendingTheme = NormalizeTheme(theme?.ToString());
            ApplyPendingTheme();
        });
        SelectWinPeThemeCommand = new RelayCommand(theme => SelectWinPeTheme(theme?.ToString()));
        CancelOperationCommand = new RelayCommand(_ => CancelOperation());

        // Subscriptions to static events keep this view model referenced for as long as the
        // handlers stay attached.
        AppNotificationCenter.Published += OnAppNotificationPublished;
        AppNotificationCenter.DismissedByPrefix += OnAppNotificationsDismissedByPrefix;
        _diskInventory.HealthStatusChanged += OnDiskHealthStatusChanged;

        // Initial loads run only after every command and timer exists, because these calls can
        // touch state those depend on.
        RefreshHistory();
        RefreshAutomationPlans();
        AutomationMonitorLauncher.EnsureRunning();
        // Starts the WinPE history sync timer only when it is needed.
        StartWinPeHistorySyncIfNeeded();
        // The initial disk scan is skipped only when this AppContext switch is present and true. A
        // missing or false switch runs it without awaiting.
        if (!AppContext.TryGetSwitch("Lorvimex.VisualProbe", out var visualProbe) || !visualProbe)
        {
            RefreshInitialDisksAsync();
        }

        // License verification starts last and is not awaited, so the constructor returns before
        // the check completes.
        _ = VerifyStartupLicenseAsync();
    }
}
