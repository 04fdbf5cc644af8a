/*
 * Bindable state for the main window's disk tools: clone and backup source/target, SMART view,
 * disk wipe, WinPE media creation, the emulator boot test, the WinPE runtime license gate and the
 * restore-image summary. Setters go through SetField, and only when the value really changes do
 * they reset related status text, raise change notifications for the computed properties that
 * depend on them, and call CommandManager.InvalidateRequerySuggested so WPF re-queries command
 * CanExecute. Most read-only properties are recomputed on every read from the selected disks,
 * backing fields and helpers of the same partial class. They reach the UI only when some setter
 * raises their name. Running inside Windows PE switches sizes, visible tools, grid columns and
 * which license gate is shown.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using GallaRia;
using GallaRia.Models;
using GallaRia.Services;
using ExecutionMode = GallaRia.Models.RestoreExecutionMode;

namespace GallaRia.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Source selection drives several other views. A real change clears the old clone validation
    /// text, reconciles the target against the new source, rebuilds the deploy target list and
    /// re-runs clone analysis.
    /// </summary>
    public DiskInfo? SelectedSourceDisk
    {
        get => _selectedSourceDisk;
        set
        {
            if (SetField(ref _selectedSourceDisk, value))
            {
                CloneValidationMessage = "";
                // This runs before the deploy-target refresh and clone analysis, so both of those
                // see any target change it makes rather than a stale source/target pair.
                EnsureTargetIsDifferentFromSource();
                RefreshDeployTargets();
                AnalyzeClone();
                // CanStartDiskBackup has no setter and reads SelectedSourceDisk, so its change has
                // to be raised here by hand.
                OnPropertyChanged(nameof(CanStartDiskBackup));
                // Commands bound through CommandManager only re-check CanExecute when asked.
                // Without this call, buttons that depend on the source would keep their old
                // enabled state.
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>
    /// Changing the target only clears validation text and re-runs clone analysis. Deploy targets
    /// and backup readiness depend on the source alone, so they are left as they are.
    /// </summary>
    public DiskInfo? SelectedTargetDisk
    {
        get => _selectedTargetDisk;
        set
        {
            if (SetField(ref _selectedTargetDisk, value))
            {
                CloneValidationMessage = "";
                AnalyzeClone();
            }
        }
    }

    /// <summary>
    /// A new SMART disk rebuilds the per-attribute rows first, then raises the SMART display
    /// properties that read SelectedSmartDisk.
    /// </summary>
    public DiskInfo? SelectedSmartDisk
    {
        get => _selectedSmartDisk;
        set
        {
            if (SetField(ref _selectedSmartDisk, value))
            {
                RefreshSmartToolRows();
                NotifySmartToolChanged();
            }
        }
    }

    /// <summary>
    /// The disk number is part of the expected wipe phrase. Clearing the typed confirmation on
    /// every change keeps a phrase typed for one disk from being reused for another.
    /// </summary>
    public DiskInfo? SelectedPrepareDisk
    {
        get => _selectedPrepareDisk;
        set
        {
            if (SetField(ref _selectedPrepareDisk, value))
            {
                PrepareDiskConfirmation = "";
                // Three cases are possible. With no disk selected the user is asked to pick one. A
                // disk blocked as a configured target gets the protection message. Any other disk
                // gets the phrase to type, e.g. disk 2 yields "Digite LIMPAR DISCO 2 para liberar
                // a limpeza."
                PrepareDiskStatus = value is null
                    ? "Selecione um disco e confirme a limpeza."
                    : IsBlockedAsConfiguredTarget(value)
                        ? GetToolProtectionMessage(value)
                        : $"Digite {PrepareDiskExpectedConfirmation} para liberar a limpeza.";
                // PrepareDiskExpectedConfirmation is computed from SelectedPrepareDisk, so it is
                // raised manually after the selection changes.
                OnPropertyChanged(nameof(PrepareDiskExpectedConfirmation));
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>
    /// The status text is chosen in order: no disk, then blocked disk, then USB ready, then a
    /// prompt to pick USB. A non-USB disk stays selected and only gets the prompt text.
    /// </summary>
    public DiskInfo? SelectedWinPeDisk
    {
        get => _selectedWinPeDisk;
        set
        {
            if (SetField(ref _selectedWinPeDisk, value))
            {
                WinPeStatus = value is null
                    ? "Selecione um pendrive USB para criar o WinPE."
                    : IsBlockedAsConfiguredTarget(value)
                        ? GetToolProtectionMessage(value)
                        : value.IsUsb
                        ? "Pronto para criar WinPE. Todo o conteúdo do pendrive será apagado."
                        : "Selecione um dispositivo USB.";
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>
    /// Uses the same decision order as the WinPE disk: null, then blocked as configured target,
    /// then USB ready, otherwise a request for a USB device.
    /// </summary>
    public DiskInfo? SelectedQemuDisk
    {
        get => _selectedQemuDisk;
        set
        {
            if (SetField(ref _selectedQemuDisk, value))
            {
                QemuStatus = value is null ? "Selecione um pendrive/SSD externo bootável para testar." : IsBlockedAsConfiguredTarget(value) ? GetToolProtectionMessage(value) : value.IsUsb ? "Pronto para iniciar QEMU em snapshot temporário, sem persistir alterações." : "Selecione um dispositivo USB.";
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>
    /// A plain setter with no command requery. Whatever compares this text to
    /// PrepareDiskExpectedConfirmation has to be re-queried some other way.
    /// </summary>
    public string PrepareDiskConfirmation
    {
        get => _prepareDiskConfirmation;
        set => SetField(ref _prepareDiskConfirmation, value);
    }

    public string PrepareDiskStatus
    {
        get => _prepareDiskStatus;
        private set => SetField(ref _prepareDiskStatus, value);
    }

    /// <summary>
    /// When the value is unchanged the setter returns early, so none of the dependent notifications
    /// are raised.
    /// </summary>
    public bool IsWinPeIso
    {
        get => _isWinPeIso;
        set
        {
            if (!SetField(ref _isWinPeIso, value))
            {
                return;
            }

            // While a tool operation is running, its progress text in WinPeStatus is kept and not
            // replaced by the mode hint.
            if (!IsToolOperationRunning)
            {
                WinPeStatus = value
                    ? "Escolha o arquivo de destino para criar a ISO WinPE."
                    : "Selecione um pendrive USB para criar o WinPE.";
            }

            // Every one of these is computed from IsWinPeIso. WinPeStepDescription is raised too,
            // even though it currently reads only the wizard step.
            OnPropertyChanged(nameof(IsWinPeUsb));
            OnPropertyChanged(nameof(WinPeUsbVisibility));
            OnPropertyChanged(nameof(WinPeIsoVisibility));
            OnPropertyChanged(nameof(WinPeCreateButtonLabel));
            OnPropertyChanged(nameof(WinPeStepDescription));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Inverse view of IsWinPeIso for a radio-button pair. Assigning false does nothing, so when
    /// the ISO option checks itself and unchecks this one, the mode is not flipped back.
    /// </summary>
    public bool IsWinPeUsb
    {
        get => !IsWinPeIso;
        set
        {
            if (value)
            {
                IsWinPeIso = false;
            }
        }
    }

    public string WinPeIsoPath
    {
        get => _winPeIsoPath;
        set => SetField(ref _winPeIsoPath, value);
    }

    public Visibility WinPeUsbVisibility => IsWinPeIso ? Visibility.Collapsed : Visibility.Visible;
    public Visibility WinPeIsoVisibility => IsWinPeIso ? Visibility.Visible : Visibility.Collapsed;
    public string WinPeCreateButtonLabel => IsWinPeIso ? "Criar ISO WinPE" : "Criar pendrive WinPE";

    /// <summary>
    /// The dialog is seeded with only the file name part of the current path. ShowDialog returns a
    /// nullable bool, and only an explicit true stores the chosen path. Cancel or close leaves
    /// WinPeIsoPath unchanged.
    /// </summary>
    private void SelectWinPeIsoPath()
    {
        var dialog = new SaveFileDialog
        {
            Title = "Salvar ISO WinPE",
            Filter = "Imagem ISO (*.iso)|*.iso",
            DefaultExt = ".iso",
            AddExtension = true,
            FileName = Path.GetFileName(WinPeIsoPath),
            OverwritePrompt = true,
        };

        if (dialog.ShowDialog() == true)
        {
            WinPeIsoPath = dialog.FileName;
        }
    }

    public string WinPeStatus
    {
        get => _winPeStatus;
        private set => SetField(ref _winPeStatus, value);
    }

    /// <summary>
    /// Incoming values are clamped before storing, e.g. 120 becomes 100 and -5 becomes 0. The label
    /// is raised only when the clamped value differs from the stored one.
    /// </summary>
    public int WinPeProgressPercent
    {
        get => _winPeProgressPercent;
        private set
        {
            if (SetField(ref _winPeProgressPercent, Math.Clamp(value, 0, 100)))
            {
                OnPropertyChanged(nameof(WinPeProgressPercentLabel));
            }
        }
    }

    /// <summary>
    /// While tools are being prepared, the label shows a preparation message instead of a
    /// percentage, so both setters raise it.
    /// </summary>
    public bool IsWinPePreparingTools
    {
        get => _isWinPePreparingTools;
        private set
        {
            if (SetField(ref _isWinPePreparingTools, value))
            {
                OnPropertyChanged(nameof(WinPeProgressPercentLabel));
            }
        }
    }

    public string WinPeProgressPercentLabel => IsWinPePreparingTools ? "Preparando ambiente…" : $"{WinPeProgressPercent}%";
    /// <summary>
    /// Reads _isWinPeAdkMissing directly and has no setter here. It refreshes only when its name is
    /// raised where that field is assigned.
    /// </summary>
    public Visibility WinPeAdkDownloadVisibility => _isWinPeAdkMissing ? Visibility.Visible : Visibility.Collapsed;

    public string WinPeMediaOverview
    {
        get => _winPeMediaOverview;
        private set => SetField(ref _winPeMediaOverview, value);
    }

    /// <summary>
    /// Steps run from 0 to 3, and out-of-range values are clamped, e.g. 5 becomes 3 and -1 becomes
    /// 0, so Back on the first step or Next on the last is harmless. A real change raises every
    /// property derived from the step and re-queries commands.
    /// </summary>
    public int WinPeWizardStep
    {
        get => _winPeWizardStep;
        set
        {
            var normalized = Math.Clamp(value, 0, 3);
            if (SetField(ref _winPeWizardStep, normalized))
            {
                OnPropertyChanged(nameof(WinPeIntroStepVisibility));
                OnPropertyChanged(nameof(WinPeEnvironmentStepVisibility));
                OnPropertyChanged(nameof(WinPeMediaStepVisibility));
                OnPropertyChanged(nameof(WinPeCreateStepVisibility));
                OnPropertyChanged(nameof(WinPeBackVisibility));
                OnPropertyChanged(nameof(WinPeNextVisibility));
                OnPropertyChanged(nameof(WinPeCreateVisibility));
                OnPropertyChanged(nameof(WinPeStepTitle));
                OnPropertyChanged(nameof(WinPeStepDescription));
                OnPropertyChanged(nameof(WinPeStepProgressText));
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>
    /// Exactly one of the four step panels is visible for any clamped step value.
    /// </summary>
    public Visibility WinPeIntroStepVisibility => WinPeWizardStep == 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility WinPeEnvironmentStepVisibility => WinPeWizardStep == 1 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility WinPeMediaStepVisibility => WinPeWizardStep == 2 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility WinPeCreateStepVisibility => WinPeWizardStep == 3 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility WinPeBackVisibility => WinPeWizardStep > 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility WinPeNextVisibility => WinPeWizardStep < 3 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility WinPeCreateVisibility => WinPeWizardStep == 3 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Shows the zero-based step as one-based, e.g. step 0 reads "1 de 4".
    /// </summary>
    public string WinPeStepProgressText => $"{WinPeWizardStep + 1} de 4";

    /// <summary>
    /// The discard arm covers step 3, the only value left after clamping.
    /// </summary>
    public string WinPeStepTitle => WinPeWizardStep switch
    {
        0 => "Bem-vindo",
        1 => "Ambiente WinPE",
        2 => "Mídia bootável",
        _ => "Criar",
    };

    public string WinPeStepDescription => WinPeWizardStep switch
    {
        0 => "Crie um ambiente de recuperação com o CloneMaster+ pronto para backup, clonagem e restauração.",
        1 => "Usa Windows ADK e adiciona o aplicativo ao ambiente Windows PE.",
        2 => "Escolha um pendrive USB ou salve um arquivo ISO inicializável.",
        _ => "Revise a seleção e inicie a criação da mídia.",
    };

    public string QemuStatus
    {
        get => _qemuStatus;
        private set => SetField(ref _qemuStatus, value);
    }

    /// <summary>
    /// Commands are re-queried on every change, so tool buttons can disable themselves while an
    /// operation runs.
    /// </summary>
    public bool IsToolOperationRunning
    {
        get => _isToolOperationRunning;
        private set
        {
            if (SetField(ref _isToolOperationRunning, value))
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>
    /// Calls the service on every read. Nothing is cached here, so each binding evaluation asks
    /// again.
    /// </summary>
    public bool IsRunningInWindowsPe => WinPeCreationService.IsRunningInWindowsPe();
    /// <summary>
    /// PXE mode needs all three: running in WinPE, a loaded runtime manifest, and that manifest
    /// using the PXE feature profile. Outside WinPE it is always false.
    /// </summary>
    public bool IsPxeWinPe => IsRunningInWindowsPe
                              && _runtimeWinPeManifest is not null
                              && WinPeManifestService.UsesPxeFeatureProfile(_runtimeWinPeManifest);
    public Visibility NonWinPeToolVisibility => IsRunningInWindowsPe ? Visibility.Collapsed : Visibility.Visible;
    public Visibility WinPeOnlyVisibility => IsRunningInWindowsPe ? Visibility.Visible : Visibility.Collapsed;
    public Visibility PxeHistoryOptionsVisibility => IsPxeWinPe ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Inside WinPE the history list uses taller items and larger fonts.
    /// </summary>
    public double HistoryItemHeight => IsRunningInWindowsPe ? 146 : 122;
    public double HistoryCardMinimumHeight => IsRunningInWindowsPe ? 128 : 104;
    public double HistoryItemTitleFontSize => IsRunningInWindowsPe ? 16.5 : 15;
    public double HistoryItemMetadataFontSize => IsRunningInWindowsPe ? 12.5 : 11.5;
    public Visibility WinPeNetworkStatusVisibility => IsRunningInWindowsPe ? Visibility.Visible : Visibility.Collapsed;

    public bool IsWinPeNetworkConnected
    {
        get => _isWinPeNetworkConnected;
        private set => SetField(ref _isWinPeNetworkConnected, value);
    }

    public string WinPeNetworkStatusText
    {
        get => _winPeNetworkStatusText;
        private set => SetField(ref _winPeNetworkStatusText, value);
    }

    public Visibility DesktopLicenseGateVisibility => IsRunningInWindowsPe ? Visibility.Collapsed : Visibility.Visible;
    public Visibility WinPeLicenseGateVisibility => IsRunningInWindowsPe ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// True only when a runtime manifest is loaded and its OwnerLifetime flag is true. A missing
    /// manifest counts as false.
    /// </summary>
    private bool IsRuntimeWinPeOwnerLifetime => _runtimeWinPeManifest?.OwnerLifetime == true;
    /// <summary>
    /// Authorized only in WinPE with a non-blank license key and an expiry later than the current
    /// UTC time. The clock is read on each evaluation, so this can become false without any change
    /// notification.
    /// </summary>
    public bool IsWinPeLicenseAuthorized => IsRunningInWindowsPe && !string.IsNullOrWhiteSpace(_activeLicenseKey) && _winPeLicenseExpiresAt.HasValue && _winPeLicenseExpiresAt.GetValueOrDefault() > DateTimeOffset.UtcNow;
    /// <summary>
    /// Priority is authorized (lifetime or standard), then a check in progress, then not
    /// authorized.
    /// </summary>
    public string WinPeLicenseStatusTitle => IsWinPeLicenseAuthorized ? (IsRuntimeWinPeOwnerLifetime ? "Mídia vitalícia autorizada" : "Mídia autorizada") : IsLicenseChecking ? "Verificando autorização" : "Mídia não autorizada";

    /// <summary>
    /// When not authorized, a non-blank activation error is shown in place of the generic
    /// "verifying" text.
    /// </summary>
    public string WinPeLicenseGateMessage => IsWinPeLicenseAuthorized
        ? IsRuntimeWinPeOwnerLifetime
            ? "A autorização vitalícia do proprietário está válida e vinculada ao dispositivo original."
            : "A licença offline desta mídia está válida e vinculada ao dispositivo original."
        : !string.IsNullOrWhiteSpace(LicenseActivationError)
            ? LicenseActivationError!
            : "Esta mídia está verificando a autorização emitida durante a criação.";

    /// <summary>
    /// A missing expiry is checked before the lifetime flag, so a lifetime manifest without an
    /// expiry still reports the deadline as unavailable.
    /// </summary>
    public string WinPeLicenseRemainingLabel
    {
        get
        {
            if (_winPeLicenseExpiresAt is not { } expiresAt)
            {
                return "Prazo de atualização indisponível.";
            }

            if (IsRuntimeWinPeOwnerLifetime)
            {
                return "Licença vitalícia · nenhuma atualização de licença necessária.";
            }

            // Example: 3 days 5 hours 40 minutes left gives totalDays 3 and Hours 5, which reads
            // "3 dias e 5 horas". Exactly 1 switches to the singular.
            var remaining = expiresAt - DateTimeOffset.UtcNow;
            // An expired or exactly-now expiry asks for renewal immediately instead of showing
            // zero or negative time.
            if (remaining <= TimeSpan.Zero)
            {
                return "A atualização da licença é necessária agora.";
            }

            var totalDays = Math.Max(0, (int)Math.Floor(remaining.TotalDays));
            return $"Próxima atualização em {totalDays} dia{(totalDays == 1 ? "" : "s")} e {remaining.Hours} hora{(remaining.Hours == 1 ? "" : "s")} · até {expiresAt.ToLocalTime():dd/MM/yyyy HH:mm}.";
        }
    }

    public string WinPeLicenseInstruction => IsWinPeLicenseAuthorized
        ? (IsRuntimeWinPeOwnerLifetime
            ? "Esta mídia permanece autorizada sem renovação; a identidade física e o UID continuam protegidos."
            : "Antes desse prazo, conecte a mídia à máquina onde ela foi criada e use Atualizar licença do WinPE.")
        : "Conecte esta mídia na máquina onde ela foi criada e use Atualizar licença do WinPE.";

    public Visibility WinPeLicenseRemainingVisibility =>
        IsWinPeLicenseAuthorized ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// WinPE shows fewer tools, so the grid uses 2 columns instead of 5.
    /// </summary>
    public int ToolGridColumnCount => IsRunningInWindowsPe ? 2 : 5;

    public string ToolsSubtitle => IsRunningInWindowsPe
        ? "No WinPE ficam disponíveis apenas SMART do HD e Preparar HD. Configurações, criação de pendrive e QEMU permanecem ocultos."
        : "Acesse utilitários para diagnóstico, preparação de discos, criação de pendrive bootável e testes em QEMU.";

    /// <summary>
    /// The phrase the user has to type to unlock the wipe. It ends with the disk number, or "--"
    /// when no disk is selected.
    /// </summary>
    public string PrepareDiskExpectedConfirmation => SelectedPrepareDisk is null
        ? "LIMPAR DISCO --"
        : $"LIMPAR DISCO {SelectedPrepareDisk.Number}";

    public string SelectedSourceName => SelectedSourceDisk?.Model ?? "Origem não definida";
    public string SelectedSourceSize => SelectedSourceDisk?.SizeLabel ?? "--";
    public string SelectedSourceUsageSummary => SelectedSourceDisk is null
        ? "Usado: --"
        : $"Usado: {SelectedSourceDisk.CloneRequiredLabel} de {SelectedSourceDisk.SizeLabel}";

    public string SelectedTargetName => SelectedTargetDisk?.Model ?? "Destino não definido";
    public string SelectedTargetSize => SelectedTargetDisk?.SizeLabel ?? "--";
    public string SelectedTargetCapacitySummary => SelectedTargetDisk is null
        ? "Capacidade: --"
        : $"Capacidade: {SelectedTargetDisk.SizeLabel}";

    public Visibility SmartDashboardVisibility => SelectedSmartDisk is null ? Visibility.Collapsed : Visibility.Visible;
    public Visibility SmartEmptyVisibility => SelectedSmartDisk is null ? Visibility.Visible : Visibility.Collapsed;

    public string SmartDiskTitle => SelectedSmartDisk is null
        ? "Nenhum disco selecionado"
        : $"{SelectedSmartDisk.Model} {SelectedSmartDisk.SizeLabel}".Trim();

    public string SmartDiskSubtitle => SelectedSmartDisk is null
        ? "Atualize a lista para carregar os discos detectados."
        : $"Disco {SelectedSmartDisk.Number} · {SelectedSmartDisk.BusType} · {SelectedSmartDisk.RoleLabel}";

    public string SmartHealthDisplayLabel => SelectedSmartDisk?.SmartHealthLabel ?? "Indisponível";

    /// <summary>
    /// A known percentage is shown with no decimal places. Without one, disks that still report
    /// SMART data show "SMART OK" and all others show "--".
    /// </summary>
    public string SmartHealthPercentDisplay =>
        SelectedSmartDisk?.SmartHealthPercent is { } percent
            ? $"{percent:0}%"
            : SelectedSmartDisk?.HasSmartData == true ? "SMART OK" : "--";

    public string SmartHealthBrush => SelectedSmartDisk?.PickerHealthBrush ?? "#95a5a6";
    public double SmartHealthBarValue => SelectedSmartDisk?.SmartHealthPercent ?? 0;

    /// <summary>
    /// The pattern accepts only positive temperatures. A null, zero or negative reading shows the
    /// "--" placeholder.
    /// </summary>
    public string SmartTemperatureDisplay =>
        SelectedSmartDisk?.SmartTemperatureCelsius is > 0 and var c ? $"{c} °C" : "-- °C";

    public string SmartTemperatureBrush => SelectedSmartDisk?.TemperatureBrush ?? "#95a5a6";
    public string SmartAssessmentText => SelectedSmartDisk?.SmartHealthReasons ?? "SMART ainda não carregado.";

    public string CloneRequiredSummary => SelectedSourceDisk is null
        ? "Espaço utilizado na origem: --"
        : $"Espaço utilizado na origem: {SelectedSourceDisk.CloneRequiredLabel}";

    /// <summary>
    /// Usable space starts at the full target size. In leave-free-space mode the reserve is
    /// subtracted and floored at zero, e.g. a 500 GB disk with 50 GB reserved gives 450 GB, and a
    /// reserve larger than the disk gives 0.
    /// </summary>
    public string CloneAvailableSpaceSummary
    {
        get
        {
            if (SelectedTargetDisk is null)
            {
                return "Espaço disponível para clonagem: --";
            }

            var available = SelectedTargetDisk.SizeBytes;
            if (_cloneLayoutMode == CloneLayoutMode.LeaveFreeSpace)
            {
                // If the reserve text cannot be turned into bytes, a placeholder is shown instead
                // of a misleading size.
                if (!TryGetReservedFreeSpaceBytes(out var reserved, out _))
                {
                    return "Espaço disponível para clonagem: --";
                }

                available = Math.Max(0, SelectedTargetDisk.SizeBytes - reserved);
            }

            var freeLabel = FormatBytes(available);
            return $"Espaço disponível para clonagem: {freeLabel}";
        }
    }

    /// <summary>
    /// Besides no running operation and both disks chosen, the readiness helper has to return a
    /// blank message. Any text it returns blocks the clone.
    /// </summary>
    public bool CanStartClone => !IsOperationRunning
        && SelectedSourceDisk is not null
        && SelectedTargetDisk is not null
        && string.IsNullOrWhiteSpace(GetCloneReadinessMessage());

    public bool CanStartDiskBackup => !IsOperationRunning && SelectedSourceDisk is not null && !string.IsNullOrWhiteSpace(BackupDestinationPath);
    public Visibility BackupNameValidationVisibility => string.IsNullOrWhiteSpace(BackupName) ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The alert shows only after the flag is raised and while the name is still blank. Typing a
    /// name hides it even if the flag stays set.
    /// </summary>
    public Visibility BackupNameRequiredAlertVisibility => (_showBackupNameRequiredAlert && string.IsNullOrWhiteSpace(BackupName)) ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The discard arm reads like KeepOriginal, so an unknown mode is described as keeping the
    /// original layout.
    /// </summary>
    public string CloneLayoutSummary => _cloneLayoutMode switch
    {
        CloneLayoutMode.KeepOriginal => "Manter tamanho original das partições",
        CloneLayoutMode.UseAllTarget => "Redimensionar a partição de dados para usar o destino",
        CloneLayoutMode.LeaveFreeSpace => $"Expandir deixando {CloneReservedFreeSpaceGbText} GB livres ao final",
        _ => "Manter tamanho original das partições"
    };

    public string ShortCloneLayoutSummary => _cloneLayoutMode switch
    {
        CloneLayoutMode.KeepOriginal => "Original",
        CloneLayoutMode.UseAllTarget => "Usar tudo",
        CloneLayoutMode.LeaveFreeSpace => $"{CloneReservedFreeSpaceGbText} GB livres",
        _ => "Original"
    };

    public string CloneSourceWarning => SelectedSourceDisk?.IsProtectedSystemDisk == true
        ? "A origem é o disco do sistema. A leitura online pode exigir administrador e pode não ser consistente sem VSS/WinPE."
        : "Confira origem, destino e layout antes de confirmar. A clonagem apaga o destino selecionado.";
    public string RestoreSelectedName => string.IsNullOrWhiteSpace(RestoreArchivePath)
        ? "Nenhuma imagem selecionada"
        : Path.GetFileNameWithoutExtension(RestoreArchivePath);

    /// <summary>
    /// The image kind comes from the extension, compared case-insensitively. Anything that is not
    /// .brdx or .brudimg is treated as a file package. The modification date is added only when the
    /// file exists.
    /// </summary>
    public string RestoreSelectedDetail
    {
        get
        {
            if (string.IsNullOrWhiteSpace(RestoreArchivePath))
            {
                return "Escolha uma imagem .brdx (Lorvimex Engine) ou .brudimg legada.";
            }

            var kind = RestoreArchivePath.EndsWith(".brdx", StringComparison.OrdinalIgnoreCase)
                ? "Imagem BRDX do Lorvimex Engine"
                : RestoreArchivePath.EndsWith(".brudimg", StringComparison.OrdinalIgnoreCase)
                ? "Imagem legada de disco"
                : "Pacote de arquivos";
            return File.Exists(RestoreArchivePath)
                ? $"{kind} · Modificado em {File.GetLastWriteTime(RestoreArchivePath):dd/MM/yyyy HH:mm}"
                : kind;
        }
    }

    /// <summary>
    /// File.Exists returns false for null, empty or missing paths, so these labels fall back to
    /// "--" instead of throwing.
    /// </summary>
    public string RestoreSelectedDateLabel => File.Exists(RestoreArchivePath)
        ? File.GetLastWriteTime(RestoreArchivePath).ToString("dd/MM/yyyy HH:mm")
        : "--";

    public string RestoreSelectedSizeLabel => File.Exists(RestoreArchivePath)
        ? FormatBytes(new FileInfo(RestoreArchivePath).Length)
        : "--";

    public string RestoreSelectedEngineLabel => RestoreArchivePath.EndsWith(".brdx", StringComparison.OrdinalIgnoreCase)
        ? "BRDX Engine"
        : RestoreArchivePath.EndsWith(".brudimg", StringComparison.OrdinalIgnoreCase)
        ? "Legado"
        : "Arquivos";

    public string RestoreSelectedBadge => RestoreArchivePath.EndsWith(".brdx", StringComparison.OrdinalIgnoreCase)
        ? "Imagem do sistema"
        : "Imagem";

    /// <summary>
    /// Counts only targets that are both checked and still selectable. The "/4" in the labels is
    /// fixed text and does not come from this count.
    /// </summary>
    public int SelectedDeployCount => DeployTargets.Count(target => target.IsSelected && target.CanSelect);
    public string SelectedDeployCountLabel => $"{SelectedDeployCount}/4 discos selecionados";
    public string SelectedDeployCountSummary => $"{SelectedDeployCount} de 4 discos";
    public string RestoreModeLabel => _restoreExecutionMode == ExecutionMode.Sequential
        ? "Em sequência"
        : "Ao mesmo tempo";

    /// <summary>
    /// Here an unknown mode falls back to "use all target", unlike the clone summary, which falls
    /// back to keeping the original layout.
    /// </summary>
    public string RestoreLayoutSummary => _restoreLayoutMode switch
    {
        CloneLayoutMode.KeepOriginal => "Sem dimensionamento",
        CloneLayoutMode.UseAllTarget => "Usar todo o destino",
        CloneLayoutMode.LeaveFreeSpace => $"Reservar {RestoreReservedFreeSpaceGbText} GB livres",
        _ => "Usar todo o destino"
    };

    public string RestoreResizeRequiredSummary => File.Exists(RestoreArchivePath)
        ? $"Imagem selecionada: {RestoreSelectedSizeLabel}"
        : "Selecione uma imagem para calcular o espaço necessário.";

    /// <summary>
    /// The check for no selected targets must come first, because Min on an empty array throws.
    /// Otherwise the smallest selected disk limits what the restore can fit.
    /// </summary>
    public string RestoreResizeAvailableSummary
    {
        get
        {
            var targets = SelectedDeployTargets.Select(target => target.Disk).ToArray();
            if (targets.Length == 0)
            {
                return "Selecione ao menos um destino.";
            }

            var smallest = targets.Min(target => target.SizeBytes);
            return $"Menor destino selecionado: {FormatBytes(smallest)}";
        }
    }

    public string RestoreTargetSelectionHint => _restoreExecutionMode == ExecutionMode.Sequential
        ? "Escolha até 4 discos; eles serão processados um por vez, na ordem exibida."
        : "Escolha até 4 discos para receber a imagem simultaneamente.";

    /// <summary>
    /// Describes the queue behaviour chosen by StopRestoreQueueOnError: halt at the first failed
    /// target, or log the failure and continue with the next one.
    /// </summary>
    public string RestoreErrorPolicyDescription => StopRestoreQueueOnError
        ? "A fila para no primeiro destino com falha."
        : "Se um destino falhar, a fila registra a falha e avança para o próximo.";

    /// <summary>
    /// Shows the empty-state message only when the deploy list has no entries at all, whether
    /// selectable or not.
    /// </summary>
    public Visibility RestoreTargetsEmptyVisibility => DeployTargets.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
}
