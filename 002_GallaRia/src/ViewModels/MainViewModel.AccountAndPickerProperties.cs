/*
 * Exposes the main window's view-model state for themes, overlays, account and license screens,
 * restore and clone options, progress, and the file and disk pickers as bindable properties.
 * Nearly every setter follows one pattern: it writes a backing field through SetField, stops early
 * when SetField returns false, and only then raises change notifications for the computed
 * properties that read that field. Overlay flags also call NotifyTopLayerStateChanged so that
 * state shared across overlays is recomputed after any dialog opens or closes. Radio-style bool
 * pairs and triples are views over a single enum field, and the selection helpers change it. Text
 * and visibility values are computed on every read and are never cached.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using GallaRia.Models;

namespace GallaRia.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// The value is passed through NormalizeTheme before it is compared, so two inputs that
    /// normalize to the same theme count as no change and raise nothing. The account license
    /// brushes are refreshed too, because every one of them branches on IsDarkLiquidTheme.
    /// </summary>
    public string CurrentTheme
    {
        get => _currentTheme;
        private set
        {
            var normalizedTheme = NormalizeTheme(value);
            if (!SetField(ref _currentTheme, normalizedTheme))
            {
                return;
            }

            OnPropertyChanged(nameof(IsDarkLiquidTheme));
            OnPropertyChanged(nameof(IsEquipmentLightTheme));
            OnPropertyChanged(nameof(CurrentThemeLabel));
            OnPropertyChanged(nameof(CurrentThemeDescription));
            NotifyAccountLicenseBrushesChanged();
        }
    }

    /// <summary>
    /// Holds the theme chosen in the picker separately from CurrentTheme, and it is publicly
    /// settable for binding. Changing it only refreshes the pending flags; the applied theme stays
    /// as it is until CurrentTheme is set elsewhere.
    /// </summary>
    public string PendingTheme
    {
        get => _pendingTheme;
        set
        {
            var normalizedTheme = NormalizeTheme(value);
            if (!SetField(ref _pendingTheme, normalizedTheme))
            {
                return;
            }

            OnPropertyChanged(nameof(IsPendingDarkLiquidTheme));
            OnPropertyChanged(nameof(IsPendingLightTheme));
            OnPropertyChanged(nameof(IsPendingEquipmentLightTheme));
        }
    }

    /// <summary>
    /// These flags compare against the theme constants after normalization, so at most one flag per
    /// group can be true at a time.
    /// </summary>
    public bool IsDarkLiquidTheme => CurrentTheme == DarkLiquidTheme;
    public bool IsEquipmentLightTheme => CurrentTheme == EquipmentLightTheme;
    public bool IsPendingDarkLiquidTheme => PendingTheme == DarkLiquidTheme;
    public bool IsPendingLightTheme => PendingTheme == LightTheme;
    public bool IsPendingEquipmentLightTheme => PendingTheme == EquipmentLightTheme;
    /// <summary>
    /// Uses NormalizeWinPeTheme instead of NormalizeTheme, so this selection can follow different
    /// normalization rules from the desktop theme. Its own flags and its label are raised only when
    /// the normalized value actually changes.
    /// </summary>
    public string WinPeSelectedTheme
    {
        get => _winPeSelectedTheme;
        private set
        {
            string normalizedTheme = NormalizeWinPeTheme(value);
            if (!SetField(ref _winPeSelectedTheme, normalizedTheme, nameof(WinPeSelectedTheme)))
            {
                return;
            }

            OnPropertyChanged(nameof(IsWinPeDarkTheme));
            OnPropertyChanged(nameof(IsWinPeLightTheme));
            OnPropertyChanged(nameof(IsWinPeEquipmentTheme));
            OnPropertyChanged(nameof(WinPeSelectedThemeLabel));
        }
    }

    public bool IsWinPeDarkTheme => WinPeSelectedTheme == DarkLiquidTheme;
    public bool IsWinPeLightTheme => WinPeSelectedTheme == LightTheme;
    public bool IsWinPeEquipmentTheme => WinPeSelectedTheme == EquipmentLightTheme;
    /// <summary>
    /// Only the dark theme gets its own label here. The equipment theme and the light theme both
    /// show "Modo Claro".
    /// </summary>
    public string WinPeSelectedThemeLabel => WinPeSelectedTheme == DarkLiquidTheme
        ? "Modo Escuro"
        : "Modo Claro";

    /// <summary>
    /// Like the WinPE label, this has just two outcomes. Any theme other than dark, including the
    /// equipment theme, falls to the light label.
    /// </summary>
    public string CurrentThemeLabel => CurrentTheme switch
    {
        DarkLiquidTheme => "Modo Escuro",
        _ => "Modo Claro"
    };

    /// <summary>
    /// The discard arm covers the light theme and any other normalized value, so every theme still
    /// gets a description.
    /// </summary>
    public string CurrentThemeDescription => CurrentTheme switch
    {
        DarkLiquidTheme => "Vidro escuro translúcido com bordas neon azul, roxo e rosa.",
        EquipmentLightTheme => "Painel claro com navegação azul-marinho inspirado no LORVIMEX Equipment-Test.",
        _ => "Visual claro atual preservado como padrão."
    };

    /// <summary>
    /// Each overlay flag raises its own Visibility property first and then calls
    /// NotifyTopLayerStateChanged, so shared top-layer state is always recomputed after the
    /// overlay's own visibility has been updated.
    /// </summary>
    public bool IsThemePickerOpen
    {
        get => _isThemePickerOpen;
        set
        {
            if (!SetField(ref _isThemePickerOpen, value))
            {
                return;
            }

            OnPropertyChanged(nameof(ThemePickerVisibility));
            NotifyTopLayerStateChanged();
        }
    }

    /// <summary>
    /// The description text below depends on this flag, so it is raised only when the flag actually
    /// flips.
    /// </summary>
    public bool VerifyRestoreAfterCompletion
    {
        get => _verifyRestoreAfterCompletion;
        set
        {
            if (!SetField(ref _verifyRestoreAfterCompletion, value))
            {
                return;
            }

            OnPropertyChanged(nameof(RestoreVerificationDescription));
        }
    }

    /// <summary>
    /// This text is also raised from the RestoreArchivePath setter, although in the code here it
    /// reads only the verification flag.
    /// </summary>
    public string RestoreVerificationDescription => VerifyRestoreAfterCompletion
        ? "Relê os dados restaurados no destino ao final. Mais seguro, mas leva mais tempo."
        : "Checagem final desativada. A restauração termina assim que a gravação concluir.";

    /// <summary>
    /// Two separate texts describe this flag: a long description and a short summary. Both are
    /// raised so that neither goes stale.
    /// </summary>
    public bool VerifyCloneAfterCompletion
    {
        get => _verifyCloneAfterCompletion;
        set
        {
            if (!SetField(ref _verifyCloneAfterCompletion, value))
            {
                return;
            }

            OnPropertyChanged(nameof(CloneVerificationDescription));
            OnPropertyChanged(nameof(CloneVerificationSummary));
        }
    }

    public string CloneVerificationDescription => VerifyCloneAfterCompletion
        ? "Relê o destino inteiro ao final e compara o SHA-256. Mais seguro, mas pode quase dobrar o tempo."
        : "Modo rápido ativo. A clonagem termina após gravar e finalizar o layout do destino.";

    public string CloneVerificationSummary => VerifyCloneAfterCompletion
        ? "Completa (releitura SHA-256)"
        : "Modo rápido (sem releitura final)";

    /// <summary>
    /// A new archive path changes every "RestoreSelected" display value, whether a restore can
    /// start, and the resize summary, so all of them are raised. After that,
    /// RefreshRestoreSourceIdentity runs; it is skipped entirely when the path is unchanged.
    /// </summary>
    public string RestoreArchivePath
    {
        get => _restoreArchivePath;
        set
        {
            if (!SetField(ref _restoreArchivePath, value))
            {
                return;
            }

            OnPropertyChanged(nameof(RestoreSelectedName));
            OnPropertyChanged(nameof(RestoreSelectedDetail));
            OnPropertyChanged(nameof(RestoreSelectedDateLabel));
            OnPropertyChanged(nameof(RestoreSelectedSizeLabel));
            OnPropertyChanged(nameof(RestoreSelectedEngineLabel));
            OnPropertyChanged(nameof(RestoreSelectedBadge));
            OnPropertyChanged(nameof(RestoreVerificationDescription));
            OnPropertyChanged(nameof(CanStartDiskRestore));
            OnPropertyChanged(nameof(RestoreResizeRequiredSummary));
            RefreshRestoreSourceIdentity();
        }
    }

    /// <summary>
    /// The plain setters from here on have no dependent properties. SetField alone handles the
    /// comparison and the notification.
    /// </summary>
    public string RestoreDestinationPath
    {
        get => _restoreDestinationPath;
        set => SetField(ref _restoreDestinationPath, value);
    }

    public string OperationStatus
    {
        get => _operationStatus;
        set => SetField(ref _operationStatus, value);
    }

    public string ProgressTitle
    {
        get => _progressTitle;
        set => SetField(ref _progressTitle, value);
    }

    public string ProgressEta
    {
        get => _progressEta;
        set => SetField(ref _progressEta, value);
    }

    public string ProgressTransfer
    {
        get => _progressTransfer;
        set => SetField(ref _progressTransfer, value);
    }

    /// <summary>
    /// ProgressPercentLabel is formatted from this value, so a new percentage raises the label as
    /// well. For example, going from 41.5 to 42 raises both properties, while setting 42 again
    /// raises neither.
    /// </summary>
    public double ProgressPercent
    {
        get => _progressPercent;
        set
        {
            if (!SetField(ref _progressPercent, value))
            {
                return;
            }

            OnPropertyChanged(nameof(ProgressPercentLabel));
        }
    }

    public string ProgressPercentLabel => FormatPercent(ProgressPercent);

    /// <summary>
    /// Starting a clone, backup or restore and editing the restore selection are all gated on this
    /// flag. InvalidateRequerySuggested makes WPF re-query CanExecute on its commands, so buttons
    /// enable or disable as soon as an operation starts or stops.
    /// </summary>
    public bool IsOperationRunning
    {
        get => _isOperationRunning;
        set
        {
            if (!SetField(ref _isOperationRunning, value))
            {
                return;
            }

            OnPropertyChanged(nameof(OperationProgressVisibility));
            OnPropertyChanged(nameof(OperationRunningVisibility));
            OnPropertyChanged(nameof(CanStartClone));
            OnPropertyChanged(nameof(CanStartDiskBackup));
            OnPropertyChanged(nameof(CanStartDiskRestore));
            OnPropertyChanged(nameof(CanModifyRestoreSelection));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Another overlay flag: it raises its visibility and then the shared top-layer state.
    /// </summary>
    public bool IsDiskPickerOpen
    {
        get => _isDiskPickerOpen;
        set
        {
            if (!SetField(ref _isDiskPickerOpen, value))
            {
                return;
            }

            OnPropertyChanged(nameof(DiskPickerVisibility));
            NotifyTopLayerStateChanged();
        }
    }

    public bool IsProtectedDiskPickerOpen
    {
        get => _isProtectedDiskPickerOpen;
        set
        {
            if (!SetField(ref _isProtectedDiskPickerOpen, value))
            {
                return;
            }

            OnPropertyChanged(nameof(ProtectedDiskPickerVisibility));
            NotifyTopLayerStateChanged();
        }
    }

    public bool IsFilePickerOpen
    {
        get => _isFilePickerOpen;
        set
        {
            if (!SetField(ref _isFilePickerOpen, value))
            {
                return;
            }

            OnPropertyChanged(nameof(FilePickerVisibility));
            NotifyTopLayerStateChanged();
        }
    }

    /// <summary>
    /// This flag has no dependent properties, so SetField alone is enough.
    /// </summary>
    public bool IsRestoreDiskSelectorExpanded
    {
        get => _isRestoreDiskSelectorExpanded;
        set => SetField(ref _isRestoreDiskSelectorExpanded, value);
    }

    public bool IsRestoreAdvancedOptionsOpen
    {
        get => _isRestoreAdvancedOptionsOpen;
        set
        {
            if (!SetField(ref _isRestoreAdvancedOptionsOpen, value))
            {
                return;
            }

            OnPropertyChanged(nameof(RestoreAdvancedOptionsVisibility));
            NotifyTopLayerStateChanged();
        }
    }

    /// <summary>
    /// Raised only on a change. Both the error-policy text and the ready summary describe this
    /// flag.
    /// </summary>
    public bool StopRestoreQueueOnError
    {
        get => _stopRestoreQueueOnError;
        set
        {
            if (!SetField(ref _stopRestoreQueueOnError, value))
            {
                return;
            }

            OnPropertyChanged(nameof(RestoreErrorPolicyDescription));
            OnPropertyChanged(nameof(RestoreReadyDescription));
        }
    }

    /// <summary>
    /// This property is one half of a radio pair that wraps _restoreExecutionMode. Setting it to
    /// false is ignored, so a button being unchecked cannot change the mode; only the newly checked
    /// button calls SetRestoreExecutionMode. Both getters read the same enum, so exactly one of the
    /// pair is true.
    /// </summary>
    public bool RestoreParallelMode
    {
        get => _restoreExecutionMode == RestoreExecutionMode.Parallel;
        set
        {
            if (value)
            {
                SetRestoreExecutionMode(RestoreExecutionMode.Parallel);
            }
        }
    }

    public bool RestoreSequentialMode
    {
        get => _restoreExecutionMode == RestoreExecutionMode.Sequential;
        set
        {
            if (value)
            {
                SetRestoreExecutionMode(RestoreExecutionMode.Sequential);
            }
        }
    }

    /// <summary>
    /// The clone, restore, history-delete and cancel confirmations all use the same overlay
    /// pattern: they raise their own Visibility and then NotifyTopLayerStateChanged.
    /// </summary>
    public bool IsCloneConfirmationOpen
    {
        get => _isCloneConfirmationOpen;
        set
        {
            if (!SetField(ref _isCloneConfirmationOpen, value))
            {
                return;
            }

            OnPropertyChanged(nameof(CloneConfirmationVisibility));
            NotifyTopLayerStateChanged();
        }
    }

    public bool IsRestoreConfirmationOpen
    {
        get => _isRestoreConfirmationOpen;
        set
        {
            if (!SetField(ref _isRestoreConfirmationOpen, value))
            {
                return;
            }

            OnPropertyChanged(nameof(RestoreConfirmationVisibility));
            NotifyTopLayerStateChanged();
        }
    }

    public bool IsHistoryDeleteConfirmationOpen
    {
        get => _isHistoryDeleteConfirmationOpen;
        set
        {
            if (!SetField(ref _isHistoryDeleteConfirmationOpen, value))
            {
                return;
            }

            OnPropertyChanged(nameof(HistoryDeleteConfirmationVisibility));
            NotifyTopLayerStateChanged();
        }
    }

    /// <summary>
    /// Returns an empty string while no history entry is pending deletion. Nothing in these setters
    /// raises these two properties, so whatever sets _pendingHistoryDeletion must raise them
    /// itself.
    /// </summary>
    public string PendingHistoryDeleteName => _pendingHistoryDeletion?.Name ?? "";

    public string PendingHistoryDeletePath => _pendingHistoryDeletion?.CheckedPath ?? "";

    /// <summary>
    /// The account panel, the license gate, license checking and the welcome modal all raise
    /// IsMainContentEnabled, because each of them can block the main content.
    /// </summary>
    public bool IsAccountPanelOpen
    {
        get => _isAccountPanelOpen;
        set
        {
            if (!SetField(ref _isAccountPanelOpen, value))
            {
                return;
            }

            OnPropertyChanged(nameof(AccountPanelVisibility));
            OnPropertyChanged(nameof(IsMainContentEnabled));
            NotifyTopLayerStateChanged();
        }
    }

    /// <summary>
    /// Unlike the other overlays, this panel does not call NotifyTopLayerStateChanged, so opening
    /// it leaves the top-layer state untouched.
    /// </summary>
    public bool IsNotificationPanelOpen
    {
        get => _isNotificationPanelOpen;
        set
        {
            if (!SetField(ref _isNotificationPanelOpen, value))
            {
                return;
            }

            OnPropertyChanged(nameof(NotificationPanelVisibility));
        }
    }

    /// <summary>
    /// The count is recomputed on each read by scanning every notification. No setter here raises
    /// it, so code that adds notifications or marks them read must raise it along with the badge
    /// properties.
    /// </summary>
    public int UnreadNotificationCount => AppNotifications.Count(item => !item.IsRead);

    /// <summary>
    /// The badge text is capped at two characters. For example, 12 unread gives "9+", 3 gives "3",
    /// and 0 gives "0", although the badge is collapsed in that case.
    /// </summary>
    public string UnreadNotificationText => UnreadNotificationCount > 9
        ? "9+"
        : UnreadNotificationCount.ToString();

    public Visibility NotificationBadgeVisibility => UnreadNotificationCount > 0
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>
    /// Logging in or out switches the login and profile views and changes both header texts, so all
    /// four are raised.
    /// </summary>
    public bool IsAccountLoggedIn
    {
        get => _isAccountLoggedIn;
        set
        {
            if (!SetField(ref _isAccountLoggedIn, value))
            {
                return;
            }

            OnPropertyChanged(nameof(AccountLoginVisibility));
            OnPropertyChanged(nameof(AccountProfileVisibility));
            OnPropertyChanged(nameof(AccountTitle));
            OnPropertyChanged(nameof(AccountSubtitle));
        }
    }

    /// <summary>
    /// AccountTitle is raised even while logged out, when it shows the fixed text. The extra
    /// notification does no harm.
    /// </summary>
    public string AccountDisplayName
    {
        get => _accountDisplayName;
        set
        {
            if (!SetField(ref _accountDisplayName, value))
            {
                return;
            }

            OnPropertyChanged(nameof(AccountTitle));
        }
    }

    public string AccountEmail
    {
        get => _accountEmail;
        set => SetField(ref _accountEmail, value);
    }

    public string AccountLoginEmail
    {
        get => _accountLoginEmail;
        set => SetField(ref _accountLoginEmail, value);
    }

    /// <summary>
    /// Its visibility is refreshed whenever the error text changes. Clearing the error is what
    /// should hide the visibility.
    /// </summary>
    public string AccountLoginError
    {
        get => _accountLoginError;
        set
        {
            if (!SetField(ref _accountLoginError, value))
            {
                return;
            }

            OnPropertyChanged(nameof(AccountLoginErrorVisibility));
        }
    }

    public bool IsAccountBusy
    {
        get => _isAccountBusy;
        set
        {
            if (!SetField(ref _isAccountBusy, value))
            {
                return;
            }

            OnPropertyChanged(nameof(AccountBusyVisibility));
        }
    }

    public string AccountLicenseTimeRemaining
    {
        get => _accountLicenseTimeRemaining;
        set => SetField(ref _accountLicenseTimeRemaining, value);
    }

    /// <summary>
    /// Only the brushes depend on this flag. They are also refreshed when CurrentTheme changes,
    /// because each brush branches on both values.
    /// </summary>
    public bool IsAccountLicenseWarning
    {
        get => _isAccountLicenseWarning;
        set
        {
            if (!SetField(ref _isAccountLicenseWarning, value))
            {
                return;
            }

            NotifyAccountLicenseBrushesChanged();
        }
    }

    /// <summary>
    /// Each license brush chooses among four cases: warning or normal, crossed with dark or any
    /// other theme. The non-dark branches use the shared brushes from System.Windows.Media.Brushes,
    /// except for the background, which creates a new SolidColorBrush on every read.
    /// </summary>
    public Brush AccountLicenseForeground => IsAccountLicenseWarning
        ? (IsDarkLiquidTheme ? BrushFrom(255, 245, 158, 11) : Brushes.IndianRed)
        : (IsDarkLiquidTheme ? BrushFrom(255, 56, 189, 248) : Brushes.Black);

    public Brush AccountLicenseBorderBrush => IsAccountLicenseWarning
        ? (IsDarkLiquidTheme ? BrushFrom(230, 245, 158, 11) : Brushes.LightCoral)
        : (IsDarkLiquidTheme ? BrushFrom(184, 56, 189, 248) : Brushes.LightGray);

    public Brush AccountLicenseBackground => IsAccountLicenseWarning
        ? (IsDarkLiquidTheme ? BrushFrom(36, 245, 158, 11) : new SolidColorBrush(Color.FromRgb(255, 241, 247)))
        : (IsDarkLiquidTheme ? BrushFrom(28, 56, 189, 248) : new SolidColorBrush(Color.FromRgb(248, 251, 255)));

    /// <summary>
    /// The license gate also raises IsMainContentEnabled and the shared top-layer state.
    /// </summary>
    public bool IsLicenseGateOpen
    {
        get => _isLicenseGateOpen;
        set
        {
            if (!SetField(ref _isLicenseGateOpen, value))
            {
                return;
            }

            OnPropertyChanged(nameof(LicenseGateVisibility));
            OnPropertyChanged(nameof(IsMainContentEnabled));
            NotifyTopLayerStateChanged();
        }
    }

    /// <summary>
    /// The license check also affects the WinPE status title, so that title is raised together with
    /// the overlay-related properties.
    /// </summary>
    public bool IsLicenseChecking
    {
        get => _isLicenseChecking;
        set
        {
            if (!SetField(ref _isLicenseChecking, value))
            {
                return;
            }

            OnPropertyChanged(nameof(LicenseCheckingVisibility));
            OnPropertyChanged(nameof(IsMainContentEnabled));
            OnPropertyChanged(nameof(WinPeLicenseStatusTitle));
            NotifyTopLayerStateChanged();
        }
    }

    public bool IsLicenseExpiredDialogOpen
    {
        get => _isLicenseExpiredDialogOpen;
        set
        {
            if (!SetField(ref _isLicenseExpiredDialogOpen, value))
            {
                return;
            }

            OnPropertyChanged(nameof(LicenseExpiredDialogVisibility));
            NotifyTopLayerStateChanged();
        }
    }

    public bool IsWelcomeTrialModalOpen
    {
        get => _isWelcomeTrialModalOpen;
        set
        {
            if (!SetField(ref _isWelcomeTrialModalOpen, value))
            {
                return;
            }

            OnPropertyChanged(nameof(WelcomeTrialModalVisibility));
            OnPropertyChanged(nameof(IsMainContentEnabled));
            NotifyTopLayerStateChanged();
        }
    }

    public string LicenseExpiredStatus
    {
        get => _licenseExpiredStatus;
        set => SetField(ref _licenseExpiredStatus, value);
    }

    public string LicenseKeyInput
    {
        get => _licenseKeyInput;
        set => SetField(ref _licenseKeyInput, value);
    }

    /// <summary>
    /// A new activation error changes its own visibility and all three WinPE license texts, so each
    /// of them is raised.
    /// </summary>
    public string LicenseActivationError
    {
        get => _licenseActivationError;
        set
        {
            if (!SetField(ref _licenseActivationError, value))
            {
                return;
            }

            OnPropertyChanged(nameof(LicenseActivationErrorVisibility));
            OnPropertyChanged(nameof(WinPeLicenseGateMessage));
            OnPropertyChanged(nameof(WinPeLicenseStatusTitle));
            OnPropertyChanged(nameof(WinPeLicenseInstruction));
        }
    }

    public string RegistrationEmail
    {
        get => _registrationEmail;
        set => SetField(ref _registrationEmail, value);
    }

    public string RecoveryEmail
    {
        get => _recoveryEmail;
        set => SetField(ref _recoveryEmail, value);
    }

    public string RecoveryCode
    {
        get => _recoveryCode;
        set => SetField(ref _recoveryCode, value);
    }

    public string AuthenticationMessage
    {
        get => _authenticationMessage;
        set
        {
            if (!SetField(ref _authenticationMessage, value))
            {
                return;
            }

            OnPropertyChanged(nameof(AuthenticationMessageVisibility));
        }
    }

    /// <summary>
    /// Moves password recovery between two steps, requesting a code and then resetting. The two
    /// visibilities are complements of each other, so exactly one step is shown at any time.
    /// </summary>
    public bool IsRecoveryCodeSent
    {
        get => _isRecoveryCodeSent;
        set
        {
            if (!SetField(ref _isRecoveryCodeSent, value))
            {
                return;
            }

            OnPropertyChanged(nameof(RecoveryRequestVisibility));
            OnPropertyChanged(nameof(RecoveryResetVisibility));
        }
    }

    /// <summary>
    /// These four visibilities read _authenticationView directly and are not raised anywhere here.
    /// Code that switches the authentication view must raise them, or the UI will keep showing the
    /// old panel.
    /// </summary>
    public Visibility AuthenticationLoginVisibility => _authenticationView == AuthenticationView.Login
        ? Visibility.Visible
        : Visibility.Collapsed;

    public Visibility AuthenticationRegistrationVisibility => _authenticationView == AuthenticationView.Register
        ? Visibility.Visible
        : Visibility.Collapsed;

    public Visibility AuthenticationForgotPasswordVisibility => _authenticationView == AuthenticationView.ForgotPassword
        ? Visibility.Visible
        : Visibility.Collapsed;

    public Visibility AuthenticationManualLicenseVisibility => _authenticationView == AuthenticationView.ManualLicense
        ? Visibility.Visible
        : Visibility.Collapsed;

    public Visibility RecoveryRequestVisibility => IsRecoveryCodeSent
        ? Visibility.Collapsed
        : Visibility.Visible;

    public Visibility RecoveryResetVisibility => IsRecoveryCodeSent
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>
    /// An error text that is empty or contains only whitespace counts as no message, so the message
    /// area stays collapsed.
    /// </summary>
    public Visibility AuthenticationMessageVisibility => string.IsNullOrWhiteSpace(AuthenticationMessage)
        ? Visibility.Collapsed
        : Visibility.Visible;

    /// <summary>
    /// Shows the display name only while logged in; otherwise it falls back to the fixed access
    /// prompt.
    /// </summary>
    public string AccountTitle => IsAccountLoggedIn ? AccountDisplayName : "Acesso da conta";
    public string AccountSubtitle => IsAccountLoggedIn
        ? "Conta conectada ao Lorvimex CloneMaster"
        : "Entre para consultar perfil e licença.";

    public bool IsOperationCompletionOpen
    {
        get => _isOperationCompletionOpen;
        set
        {
            if (!SetField(ref _isOperationCompletionOpen, value))
            {
                return;
            }

            OnPropertyChanged(nameof(OperationCompletionVisibility));
            NotifyTopLayerStateChanged();
        }
    }

    /// <summary>
    /// Only this class can set the message, so a completion dialog's text cannot be changed through
    /// binding.
    /// </summary>
    public string OperationCompletionMessage
    {
        get => _operationCompletionMessage;
        private set => SetField(ref _operationCompletionMessage, value);
    }

    public bool IsCancelConfirmationOpen
    {
        get => _isCancelConfirmationOpen;
        set
        {
            if (!SetField(ref _isCancelConfirmationOpen, value))
            {
                return;
            }

            OnPropertyChanged(nameof(CancelConfirmationVisibility));
            NotifyTopLayerStateChanged();
        }
    }

    /// <summary>
    /// The clone layout uses the same radio pattern as the restore execution mode. Its three
    /// properties are views over _cloneLayoutMode; setting false is ignored, and setting true goes
    /// through SetCloneLayoutMode.
    /// </summary>
    public bool CloneKeepOriginal
    {
        get => _cloneLayoutMode == CloneLayoutMode.KeepOriginal;
        set
        {
            if (value)
            {
                SetCloneLayoutMode(CloneLayoutMode.KeepOriginal);
            }
        }
    }

    public bool CloneUseAllTarget
    {
        get => _cloneLayoutMode == CloneLayoutMode.UseAllTarget;
        set
        {
            if (value)
            {
                SetCloneLayoutMode(CloneLayoutMode.UseAllTarget);
            }
        }
    }

    public bool CloneLeaveFreeSpace
    {
        get => _cloneLayoutMode == CloneLayoutMode.LeaveFreeSpace;
        set
        {
            if (value)
            {
                SetCloneLayoutMode(CloneLayoutMode.LeaveFreeSpace);
            }
        }
    }

    /// <summary>
    /// The reserved free space is stored as raw text, not as a parsed number. Each distinct value
    /// refreshes the three clone summaries and then reruns AnalyzeClone, so the validation and the
    /// clone analysis follow the new reservation.
    /// </summary>
    public string CloneReservedFreeSpaceGbText
    {
        get => _cloneReservedFreeSpaceGbText;
        set
        {
            if (!SetField(ref _cloneReservedFreeSpaceGbText, value))
            {
                return;
            }

            OnPropertyChanged(nameof(CloneLayoutSummary));
            OnPropertyChanged(nameof(ShortCloneLayoutSummary));
            OnPropertyChanged(nameof(CloneAvailableSpaceSummary));
            AnalyzeClone();
        }
    }

    /// <summary>
    /// These three properties are views over _restoreLayoutMode and use the same ignore-false radio
    /// pattern, applied through SetRestoreLayoutMode.
    /// </summary>
    public bool RestoreKeepOriginal
    {
        get => _restoreLayoutMode == CloneLayoutMode.KeepOriginal;
        set
        {
            if (value)
            {
                SetRestoreLayoutMode(CloneLayoutMode.KeepOriginal);
            }
        }
    }

    public bool RestoreUseAllTarget
    {
        get => _restoreLayoutMode == CloneLayoutMode.UseAllTarget;
        set
        {
            if (value)
            {
                SetRestoreLayoutMode(CloneLayoutMode.UseAllTarget);
            }
        }
    }

    public bool RestoreLeaveFreeSpace
    {
        get => _restoreLayoutMode == CloneLayoutMode.LeaveFreeSpace;
        set
        {
            if (value)
            {
                SetRestoreLayoutMode(CloneLayoutMode.LeaveFreeSpace);
            }
        }
    }

    /// <summary>
    /// Unlike the clone version, a restore reservation change only refreshes the summaries and does
    /// not rerun any analysis.
    /// </summary>
    public string RestoreReservedFreeSpaceGbText
    {
        get => _restoreReservedFreeSpaceGbText;
        set
        {
            if (!SetField(ref _restoreReservedFreeSpaceGbText, value))
            {
                return;
            }

            OnPropertyChanged(nameof(RestoreLayoutSummary));
            OnPropertyChanged(nameof(RestoreResizeAvailableSummary));
            OnPropertyChanged(nameof(RestoreReadyDescription));
        }
    }

    /// <summary>
    /// Whether a clone can start depends on this message, so a change to the message also raises
    /// CanStartClone. The setter is private, so only this class can set or clear the message.
    /// </summary>
    public string CloneValidationMessage
    {
        get => _cloneValidationMessage;
        private set
        {
            if (!SetField(ref _cloneValidationMessage, value))
            {
                return;
            }

            OnPropertyChanged(nameof(CloneValidationVisibility));
            OnPropertyChanged(nameof(CanStartClone));
        }
    }

    public string DiskPickerTitle
    {
        get => _diskPickerTitle;
        set => SetField(ref _diskPickerTitle, value);
    }

    public string DiskPickerSubtitle
    {
        get => _diskPickerSubtitle;
        set => SetField(ref _diskPickerSubtitle, value);
    }

    public string DiskPickerConfirmLabel
    {
        get => _diskPickerConfirmLabel;
        set => SetField(ref _diskPickerConfirmLabel, value);
    }

    /// <summary>
    /// Holds the picker's current selection. No command requery is triggered here, unlike with
    /// SelectedFilePickerItem.
    /// </summary>
    public DiskInfo? DiskPickerSelectedDisk
    {
        get => _diskPickerSelectedDisk;
        set => SetField(ref _diskPickerSelectedDisk, value);
    }

    /// <summary>
    /// After a navigation, the editable path box is synced to the new directory, except while the
    /// user is typing in it, so their input is not overwritten. FilePickerCanGoUp depends on the
    /// directory and is raised afterwards.
    /// </summary>
    public string FilePickerCurrentDirectory
    {
        get => _filePickerCurrentDirectory;
        set
        {
            if (!SetField(ref _filePickerCurrentDirectory, value))
            {
                return;
            }

            if (!IsFilePickerPathEditing)
            {
                FilePickerEditablePath = value;
            }

            OnPropertyChanged(nameof(FilePickerCanGoUp));
        }
    }

    /// <summary>
    /// This is kept separate from FilePickerCurrentDirectory, so typed text does not count as a
    /// navigation until it is committed elsewhere.
    /// </summary>
    public string FilePickerEditablePath
    {
        get => _filePickerEditablePath;
        set => SetField(ref _filePickerEditablePath, value);
    }

    public bool IsFilePickerPathEditing
    {
        get => _isFilePickerPathEditing;
        set => SetField(ref _isFilePickerPathEditing, value);
    }

    public string FilePickerTitle
    {
        get => _filePickerTitle;
        set => SetField(ref _filePickerTitle, value);
    }

    public string FilePickerSubtitle
    {
        get => _filePickerSubtitle;
        set => SetField(ref _filePickerSubtitle, value);
    }

    public string FilePickerStatus
    {
        get => _filePickerStatus;
        set => SetField(ref _filePickerStatus, value);
    }

    public string NetworkSharePath
    {
        get => _networkSharePath;
        set => SetField(ref _networkSharePath, value);
    }

    public string NetworkShareUser
    {
        get => _networkShareUser;
        set => SetField(ref _networkShareUser, value);
    }

    public string NetworkShareStatus
    {
        get => _networkShareStatus;
        private set => SetField(ref _networkShareStatus, value);
    }

    public bool IsNetworkShareConnecting
    {
        get => _isNetworkShareConnecting;
        private set => SetField(ref _isNetworkShareConnecting, value);
    }

    /// <summary>
    /// The confirm label depends on whether the selected item is a folder. Command requery is
    /// triggered because the confirm command's ability to run can change with the selection.
    /// </summary>
    public FilePickerItemViewModel? SelectedFilePickerItem
    {
        get => _selectedFilePickerItem;
        set
        {
            if (!SetField(ref _selectedFilePickerItem, value))
            {
                return;
            }

            OnPropertyChanged(nameof(FilePickerConfirmLabel));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// The picker navigates only when the location actually changes and is not null. Clearing the
    /// selection does not move the picker, and reselecting the current location does not reload it.
    /// </summary>
    public FilePickerLocationViewModel? SelectedFilePickerLocation
    {
        get => _selectedFilePickerLocation;
        set
        {
            if (SetField(ref _selectedFilePickerLocation, value) && value is not null)
            {
                LoadFilePickerDirectory(value.Path);
            }
        }
    }

    /// <summary>
    /// Directory.GetParent returns null for a root. For example, "C:\Images" has the parent "C:\",
    /// so the result is true, while "C:\" itself gives false.
    /// </summary>
    public bool FilePickerCanGoUp => Directory.GetParent(FilePickerCurrentDirectory) is not null;

    /// <summary>
    /// Back and forward availability come from the history stacks. These properties are not raised
    /// here, so code that pushes or pops history must raise them.
    /// </summary>
    public bool FilePickerCanGoBack => _filePickerBackHistory.Count > 0;

    public bool FilePickerCanGoForward => _filePickerForwardHistory.Count > 0;

    /// <summary>
    /// In folder mode the label is always "Usar esta pasta". In file mode, a selected directory
    /// gives "Abrir pasta", and a file or no selection gives "Selecionar imagem".
    /// </summary>
    public string FilePickerConfirmLabel => _filePickerMode == FilePickerMode.Folder
        ? "Usar esta pasta"
        : SelectedFilePickerItem?.IsDirectory == true
            ? "Abrir pasta"
            : "Selecionar imagem";
}
