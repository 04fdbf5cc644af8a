/*
 * Drives the progress overlay shown while a disk clone, backup or restore runs, exposing bindable
 * text, visibility and animation values for a WPF view. A Begin method moves the state machine
 * from Idle to Preparing, Report feeds progress samples that are mapped onto states and formatted,
 * AdvanceAnimation eases a displayed percentage toward the reported one, and Complete,
 * BeginCancelling, MarkCancelled or Fail end the run. Every state change is checked against the
 * AllowedTransitions table, and Acknowledge must return the model to Idle before another Begin
 * call is accepted. Changes are published through PropertyChanged in three batches of different
 * width, depending on what moved.
 */
using GallaRia.Models;
using GallaRia.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;

namespace GallaRia.ViewModels;

/// <summary>
/// Holds one operation at a time; each public mutator checks the current state first and returns
/// without change when the call does not fit it, except Begin, which throws, so late or repeated
/// reports cannot disturb the overlay.
/// </summary>
public sealed class OperationProcessViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// The cancel and acknowledge commands only forward to these callbacks, so running a command
    /// never changes this model's state by itself; the owner decides what follows.
    /// </summary>
    private readonly Action requestCancellation;
    private readonly Action acknowledge;
    /// <summary>
    /// Optional; when null, picking shutdown or restart after completion only records the choice.
    /// </summary>
    private readonly Action<CompletionAction>? requestCompletedAction;

    private CloneProcessState state = CloneProcessState.Idle;
    private ProcessOperationKind operationKind;
    /// <summary>
    /// Text fields hold untranslated Portuguese source strings; translation happens each time the
    /// matching property is read via L, which is why RefreshLanguage only needs to re-raise
    /// notifications.
    /// </summary>
    private string stageTitle = "Preparando";
    private string stageDescription = "Só um instante...";
    private string sourceName = "Disco de origem";
    private string targetName = "Disco de destino";
    private string layoutSummary = "Usar todo o destino";
    private string activeRestoreTargetLabel = string.Empty;
    private CompletionAction selectedCompletionAction = CompletionAction.None;
    /// <summary>
    /// overallProgress is the highest percent reported so far; visualProgress trails it and is
    /// eased forward by AdvanceAnimation, so the view moves smoothly between sparse samples.
    /// </summary>
    private double overallProgress;
    private double visualProgress;
    private long bytesCopied;
    private long totalBytes;
    private double transferRateBytesPerSecond;
    private TimeSpan? estimatedRemainingTime;
    /// <summary>
    /// Smoothed projection of the whole run length in seconds, used by EstimateOverallRemaining;
    /// null until the first estimate after the warm-up.
    /// </summary>
    private double? projectedTotalSeconds;
    /// <summary>
    /// Stopwatch timestamp taken at Begin; zero means no run has been timed, which Complete and
    /// EstimateOverallRemaining check.
    /// </summary>
    private long operationStartedAt;
    private TimeSpan elapsedDuration;
    /// <summary>
    /// Only meaningful for restores; switches the progress title, rate label and target label to
    /// their combined form.
    /// </summary>
    private bool isParallelRestore;

    /// <summary>
    /// Percent bands of VisualProgress over which the detail cards slide in and back out; see
    /// DetailedLayoutProgress. The retract end, 99.4, also caps reported progress, so the cards are
    /// fully gone before Complete jumps to 100.
    /// </summary>
    private const double DetailCardsAppearStartPercent = 2.0;
    private const double DetailCardsAppearEndPercent = 3.0;
    private const double DetailCardsRetractStartPercent = 99.0;
    private const double DetailCardsRetractEndPercent = 99.4;

    /// <summary>
    /// Allowed next states for each state. Runs only move forward: Preparing may skip straight to
    /// any later phase, every active phase may go to Cancelling or Failed, Cancelling ends in
    /// Cancelled or Failed, and the three terminal states lead only back to Idle. A state missing
    /// from the table makes the lookup in CanTransitionTo throw.
    /// </summary>
    private static readonly IReadOnlyDictionary<CloneProcessState, HashSet<CloneProcessState>> AllowedTransitions =
        new Dictionary<CloneProcessState, HashSet<CloneProcessState>>
        {
            [CloneProcessState.Idle] = [CloneProcessState.Preparing],
            [CloneProcessState.Preparing] =
            [
                CloneProcessState.Analyzing,
                CloneProcessState.Copying,
                CloneProcessState.Verifying,
                CloneProcessState.Completed,
                CloneProcessState.Cancelling,
                CloneProcessState.Failed
            ],
            [CloneProcessState.Analyzing] =
            [
                CloneProcessState.Copying,
                CloneProcessState.Resizing,
                CloneProcessState.Verifying,
                CloneProcessState.Completed,
                CloneProcessState.Cancelling,
                CloneProcessState.Failed
            ],
            [CloneProcessState.Copying] =
            [
                CloneProcessState.Resizing,
                CloneProcessState.Verifying,
                CloneProcessState.Completed,
                CloneProcessState.Cancelling,
                CloneProcessState.Failed
            ],
            [CloneProcessState.Resizing] =
            [
                CloneProcessState.Verifying,
                CloneProcessState.Completed,
                CloneProcessState.Cancelling,
                CloneProcessState.Failed
            ],
            [CloneProcessState.Verifying] =
            [
                CloneProcessState.Completed,
                CloneProcessState.Cancelling,
                CloneProcessState.Failed
            ],
            [CloneProcessState.Cancelling] = [CloneProcessState.Cancelled, CloneProcessState.Failed],
            [CloneProcessState.Cancelled] = [CloneProcessState.Idle],
            [CloneProcessState.Completed] = [CloneProcessState.Idle],
            [CloneProcessState.Failed] = [CloneProcessState.Idle]
        };

    public OperationProcessViewModel(Action requestCancellation, Action acknowledge, Action<CompletionAction>? requestCompletedAction = null)
    {
        this.requestCancellation = requestCancellation;
        this.acknowledge = acknowledge;
        this.requestCompletedAction = requestCompletedAction;

        // CanExecute reads IsCancelEnabled and IsTerminal, which change with state;
        // RaiseVisualProperties calls CommandManager.InvalidateRequerySuggested so WPF re-queries
        // them.
        CancelCommand = new RelayCommand(_ => this.requestCancellation(), _ => IsCancelEnabled);
        AcknowledgeCommand = new RelayCommand(_ => this.acknowledge(), _ => IsTerminal);
        // The toggles have no CanExecute; ToggleCompletionAction itself ignores presses when the
        // options are unavailable.
        ToggleShutdownCommand = new RelayCommand(_ => ToggleCompletionAction(CompletionAction.Shutdown));
        ToggleRestartCommand = new RelayCommand(_ => ToggleCompletionAction(CompletionAction.Restart));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public RelayCommand CancelCommand { get; }
    public RelayCommand AcknowledgeCommand { get; }
    public RelayCommand ToggleShutdownCommand { get; }
    public RelayCommand ToggleRestartCommand { get; }

    public CloneProcessState State => state;
    public ProcessOperationKind OperationKind => operationKind;
    /// <summary>
    /// Idle is the only hidden state; every other state, terminal ones included, keeps the overlay
    /// up until Acknowledge.
    /// </summary>
    public bool IsVisible => State != CloneProcessState.Idle;
    public bool IsCompleted => State == CloneProcessState.Completed;
    /// <summary>
    /// AcknowledgeCommand can run only in these three states.
    /// </summary>
    public bool IsTerminal => State is CloneProcessState.Cancelled or CloneProcessState.Failed or CloneProcessState.Completed;
    public bool IsShutdownSelected => SelectedCompletionAction == CompletionAction.Shutdown;
    public bool IsRestartSelected => SelectedCompletionAction == CompletionAction.Restart;
    public double OverallProgress => overallProgress;
    public double VisualProgress => visualProgress;
    public long BytesCopied => bytesCopied;
    public long TotalBytes => totalBytes;
    public double TransferRateBytesPerSecond => transferRateBytesPerSecond;
    public TimeSpan? EstimatedRemainingTime => estimatedRemainingTime;
    public TimeSpan ElapsedDuration => elapsedDuration;
    public string StageTitle => L(stageTitle);
    public string StageDescription => L(stageDescription);
    public string SourceName => L(sourceName);
    public string TargetName => L(targetName);
    /// <summary>
    /// For a parallel restore the combined title puts the raw target name on a second line, and the
    /// whole built string goes through L as one key.
    /// </summary>
    public string ProgressContextTitle => OperationKind switch
    {
        ProcessOperationKind.Backup => L("Progresso do backup"),
        ProcessOperationKind.Restore when isParallelRestore => L($"Progresso combinado" + Environment.NewLine + "" + targetName + " ativos!"),
        ProcessOperationKind.Restore => L("Progresso da restauração"),
        _ => L("Progresso da clonagem")
    };

    /// <summary>
    /// Restore summaries collapse to "Em sequência" or "Ao mesmo tempo" depending on whether the
    /// stored text mentions sequência; other kinds use the shortened layout label.
    /// </summary>
    public string LayoutSummary => L(OperationKind == ProcessOperationKind.Restore ? GetRestoreModeSummary(layoutSummary) : ShortenLayoutSummary(layoutSummary));
    public string ActiveRestoreTargetLabel => L(activeRestoreTargetLabel);
    /// <summary>
    /// Shown only for restores that have received a CurrentTarget from Report.
    /// </summary>
    public Visibility ActiveRestoreTargetVisibility => OperationKind == ProcessOperationKind.Restore && !string.IsNullOrWhiteSpace(ActiveRestoreTargetLabel)
        ? Visibility.Visible
        : Visibility.Collapsed;

    public string SourceRoleLabel => L(OperationKind switch
    {
        ProcessOperationKind.Backup => "Origem",
        ProcessOperationKind.Restore => "Imagem",
        _ => "Origem"
    });

    public string TargetRoleLabel => L(OperationKind switch
    {
        ProcessOperationKind.Backup => "Arquivo",
        ProcessOperationKind.Restore => "Destino",
        _ => "Destino"
    });

    public string DetailCardTitle => L("Modo");

    public string CompletionTitle => L(OperationKind switch
    {
        ProcessOperationKind.Backup => "Backup concluído",
        ProcessOperationKind.Restore => "Restauração concluída",
        _ => "Clonagem concluída"
    });

    public string CompletionSubtitle => L("com sucesso!");

    /// <summary>
    /// Empty outside Completed, so the duration line appears only after Complete has measured
    /// ElapsedDuration.
    /// </summary>
    public string CompletionDurationText => State == CloneProcessState.Completed
        ? L("Tempo total:") + " " + FormatTime(ElapsedDuration)
        : string.Empty;

    public CompletionAction SelectedCompletionAction
    {
        get => selectedCompletionAction;
        set
        {
            // Skipping equal values avoids raising the full notification batch for no change.
            if (selectedCompletionAction == value)
            {
                return;
            }

            selectedCompletionAction = value;
            RaiseVisualProperties();
        }
    }

    /// <summary>
    /// Outside Completed the text comes from FormatPercent, which floors values of 10 or more, so
    /// the 99.4 cap shows as 99% and only Complete reaches "100%".
    /// </summary>
    public string ProgressText => State == CloneProcessState.Completed ? "100%" : FormatPercent(OverallProgress);
    public string VisualProgressText => State == CloneProcessState.Completed ? "100%" : FormatPercent(VisualProgress);
    /// <summary>
    /// During a run TotalBytes is at least 1, so the placeholder shows only while idle, before any
    /// Begin or after Acknowledge zeroes the total.
    /// </summary>
    public string BytesText => TotalBytes > 0
        ? $"{FormatBytes(BytesCopied)} / {FormatBytes(TotalBytes)}"
        : L("Calculando...");

    /// <summary>
    /// Divides by 1024 twice, so 5,242,880 bytes per second shows as 5.0 MB/s; a zero or negative
    /// rate shows dashes.
    /// </summary>
    public string TransferRateText => TransferRateBytesPerSecond <= 0
        ? "-- MB/s"
        : $"{TransferRateBytesPerSecond / 1024d / 1024d:0.0} MB/s";
    public string TransferRateLabel => L(OperationKind == ProcessOperationKind.Restore && isParallelRestore ? "Taxa combinada" : "Taxa");

    /// <summary>
    /// A null or zero estimate shows the "calculating" text while running and nothing once
    /// terminal.
    /// </summary>
    public string EtaText => EstimatedRemainingTime is { } remaining && remaining > TimeSpan.Zero
        ? L("Tempo restante:") + " " + FormatTime(remaining)
        : IsTerminal ? string.Empty : L("Tempo restante: calculando...");

    public Visibility EtaVisibility => ActiveProgressVisibility;
    public string CancelButtonText => L(State == CloneProcessState.Cancelling ? "Cancelando..." : "Cancelar");
    public string AcknowledgeButtonText => L(State == CloneProcessState.Completed ? "Concluído" : "Voltar");
    /// <summary>
    /// True for every active state plus Cancelling; the button stays visible while cancelling, but
    /// IsCancelEnabled, the command's CanExecute, is false then, so cancel cannot be requested
    /// twice.
    /// </summary>
    public bool IsCancellationButtonVisible => State is CloneProcessState.Preparing or CloneProcessState.Analyzing
        or CloneProcessState.Copying or CloneProcessState.Resizing or CloneProcessState.Verifying or CloneProcessState.Cancelling;
    public bool IsCancelEnabled => IsCancellationButtonVisible && State != CloneProcessState.Cancelling;
    public Visibility OverlayVisibility => IsVisible ? Visibility.Visible : Visibility.Collapsed;
    public Visibility CancelButtonVisibility => IsCancellationButtonVisible ? Visibility.Visible : Visibility.Collapsed;
    public Visibility AcknowledgeButtonVisibility => IsTerminal ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Progress details share the cancel button's visibility rule, so they hide as soon as a
    /// terminal state is reached.
    /// </summary>
    public Visibility ActiveProgressVisibility => IsCancellationButtonVisible ? Visibility.Visible : Visibility.Collapsed;
    public Visibility SuccessVisibility => State == CloneProcessState.Completed ? Visibility.Visible : Visibility.Collapsed;
    public Visibility TerminalMessageVisibility => State is CloneProcessState.Cancelled or CloneProcessState.Failed
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>
    /// Returns a 0 to 1 factor for the detail-card layout from VisualProgress. Example: 2.5% gives
    /// SmoothStep(0.5) = 0.5 while appearing, 50% gives 1, 99.2% gives 1 − SmoothStep(0.5) = 0.5,
    /// and 99.4% or more gives 0. Cancelled and Failed force 0.
    /// </summary>
    public double DetailedLayoutProgress
    {
        get
        {
            if (State is CloneProcessState.Cancelled or CloneProcessState.Failed)
            {
                return 0;
            }

            if (VisualProgress < DetailCardsAppearStartPercent)
            {
                return 0;
            }

            if (VisualProgress < DetailCardsAppearEndPercent)
            {
                return SmoothStep((VisualProgress - DetailCardsAppearStartPercent) / (DetailCardsAppearEndPercent - DetailCardsAppearStartPercent));
            }

            if (VisualProgress < DetailCardsRetractStartPercent)
            {
                return 1;
            }

            return 1 - SmoothStep((VisualProgress - DetailCardsRetractStartPercent) / (DetailCardsRetractEndPercent - DetailCardsRetractStartPercent));
        }
    }

    /// <summary>
    /// At full layout the visual shifts 112 units left and shrinks to 0.86 scale, making room for
    /// the cards.
    /// </summary>
    public double VisualHorizontalShift => -112 * DetailedLayoutProgress;
    public double VisualScale => 1 - 0.14 * DetailedLayoutProgress;
    public double DetailCardsOpacity => DetailedLayoutProgress;
    public double CompletionOptionsOpacity => State == CloneProcessState.Cancelled || State == CloneProcessState.Failed ? 0 : 1;
    /// <summary>
    /// False only for Cancelled and Failed; in Idle and during a run the options can be toggled.
    /// </summary>
    public bool AreCompletionOptionsAvailable => !IsTerminal || State == CloneProcessState.Completed;
    /// <summary>
    /// While running, intensity grows linearly with VisualProgress: 0% gives 0.25, 20% gives 0.5,
    /// and 60% or more reaches the cap of 1.
    /// </summary>
    public double ProcessParticleIntensity => State switch
    {
        CloneProcessState.Cancelling => 0.2,
        CloneProcessState.Cancelled => 0.05,
        CloneProcessState.Failed => 0.05,
        CloneProcessState.Completed => 0.38,
        _ => Math.Clamp(0.25 + (VisualProgress / 80.0), 0.25, 1)
    };
    /// <summary>
    /// Zero freezes motion after cancel or failure; Completed keeps full motion.
    /// </summary>
    public double MotionFactor => State switch
    {
        CloneProcessState.Cancelling => 0.16,
        CloneProcessState.Cancelled or CloneProcessState.Failed => 0,
        _ => 1
    };

    /// <summary>
    /// A clone takes its size from the source disk's CloneRequiredBytes and shows the disk models
    /// as names.
    /// </summary>
    public void Begin(DiskInfo source, DiskInfo target, string selectedLayout) =>
        BeginOperation(ProcessOperationKind.Clone, source.Model, target.Model, selectedLayout, source.CloneRequiredBytes);

    public void BeginBackup(string source, string target, string formatSummary, long expectedBytes) =>
        BeginOperation(ProcessOperationKind.Backup, source, target, formatSummary, expectedBytes);

    /// <summary>
    /// The flag is set before BeginOperation, which keeps it for restores and clears it for other
    /// kinds.
    /// </summary>
    public void BeginRestore(string source, string target, string targetsSummary, long expectedBytes, bool parallelRestore = false)
    {
        isParallelRestore = parallelRestore;
        BeginOperation(ProcessOperationKind.Restore, source, target, targetsSummary, expectedBytes);
    }

    private void BeginOperation(ProcessOperationKind kind, string source, string target, string selectedLayout, long expectedBytes)
    {
        // A new run needs Idle, so a finished run must be acknowledged first.
        if (State != CloneProcessState.Idle)
        {
            throw new InvalidOperationException($"Não é possível iniciar a clonagem visual no estado {State}.");
        }

        operationKind = kind;
        sourceName = source;
        targetName = target;
        layoutSummary = selectedLayout;
        // Clamped to at least 1 so a zero or negative expected size never yields a zero total.
        totalBytes = Math.Max(1, expectedBytes);
        bytesCopied = 0;
        overallProgress = 0;
        visualProgress = 0;
        transferRateBytesPerSecond = 0;
        estimatedRemainingTime = null;
        projectedTotalSeconds = null;
        operationStartedAt = Stopwatch.GetTimestamp();
        elapsedDuration = TimeSpan.Zero;
        selectedCompletionAction = CompletionAction.None;
        activeRestoreTargetLabel = string.Empty;
        if (kind != ProcessOperationKind.Restore)
        {
            isParallelRestore = false;
        }
        // Texts are set before TransitionTo because the transition raises notifications, and the
        // view should read the Preparing texts in that same batch.
        stageTitle = GetFriendlyStageTitle(OperationKind, CloneProcessState.Preparing);
        stageDescription = DescribeStage(CloneProcessState.Preparing, OperationKind);
        TransitionTo(CloneProcessState.Preparing);
    }

    /// <summary>
    /// Applies one progress sample: maps its stage text to a state, advances progress, bytes, rate
    /// and ETA, then picks the texts. Samples arriving while idle, terminal or cancelling are
    /// dropped, so late reports from a stopping worker cannot revive the display.
    /// </summary>
    public void Report(DiskImageProgress progress)
    {
        if (!IsVisible || IsTerminal || State == CloneProcessState.Cancelling)
        {
            return;
        }

        // MapStage runs before overallProgress is updated, so its payload test sees only earlier
        // samples. A mapped state not allowed from the current one is ignored; for example,
        // "Preparando" text during Copying maps to Analyzing, which Copying does not permit, so
        // the state stays Copying.
        var mappedState = MapStage(progress.Stage);
        var stateChanged = mappedState != State && CanTransitionTo(mappedState);
        if (stateChanged)
        {
            // Assigned directly because CanTransitionTo already passed; notifications are raised
            // once at the end.
            state = mappedState;
        }

        // Progress never goes backwards and is capped at 99.4, so a sample claiming 100 still
        // leaves the final jump to Complete.
        overallProgress = Math.Max(OverallProgress, Math.Clamp(progress.Percent, 0, DetailCardsRetractEndPercent));
        // A sample with both byte counts at zero keeps the previous counts, so stage-only samples
        // do not blank the byte display.
        if (progress.TotalBytes > 0 || progress.BytesProcessed > 0)
        {
            bytesCopied = Math.Max(0, progress.BytesProcessed);
            totalBytes = Math.Max(1, progress.TotalBytes);
        }

        transferRateBytesPerSecond = Math.Max(0, progress.BytesPerSecond);
        // The raw per-phase remaining time is blended into an overall estimate; see
        // EstimateOverallRemaining.
        estimatedRemainingTime = EstimateOverallRemaining(progress.EstimatedRemaining);
        if (OperationKind == ProcessOperationKind.Restore && !string.IsNullOrWhiteSpace(progress.CurrentTarget))
        {
            // Parallel restores show the whole trimmed target text; single ones cut it to the
            // short disk label.
            activeRestoreTargetLabel = isParallelRestore ? progress.CurrentTarget.Trim() : GetShortDiskLabel(progress.CurrentTarget);
        }
        stageTitle = GetFriendlyStageTitle(OperationKind, State);
        stageDescription = DescribeStage(State, OperationKind);
        // For restore resizing, the sample's own stage text replaces the generic description.
        if (OperationKind == ProcessOperationKind.Restore && mappedState == CloneProcessState.Resizing)
        {
            stageTitle = GetFriendlyStageTitle(OperationKind, CloneProcessState.Resizing);
            stageDescription = progress.Stage.Trim();
        }

        // Backup samples can override both texts with one of three named phases; a null result
        // keeps the state-based texts.
        if (OperationKind == ProcessOperationKind.Backup)
        {
            var backupPhase = GetBackupPhasePresentation(progress.Stage);
            if (backupPhase is not null)
            {
                stageTitle = backupPhase.Value.title;
                stageDescription = backupPhase.Value.description;
            }
        }

        // A state change can affect almost every bound property, so the full batch is raised;
        // otherwise only the progress-related subset.
        if (stateChanged)
        {
            RaiseVisualProperties();
        }
        else
        {
            RaiseReportProperties();
        }
    }

    /// <summary>
    /// Eases visualProgress toward overallProgress with an exponential step whose speed grows with
    /// the gap. Example: with a gap of 10 and a 0.016 s frame, speed = 8 + min(10, 1.8) = 9.8 and
    /// step = 1 − e^(−0.157) ≈ 0.145, so the visual value advances about 1.45 points. The speed
    /// tops out at 18.
    /// </summary>
    public void AdvanceAnimation(double elapsedSeconds)
    {
        if (!IsVisible || IsTerminal || elapsedSeconds <= 0) return;

        var remaining = overallProgress - visualProgress;
        if (remaining <= 0.0001) return;

        var speed = 8.0 + Math.Min(10, remaining * 0.18);
        var step = 1 - Math.Exp(-elapsedSeconds * speed);
        var nextVisual = visualProgress + (remaining * step);
        // A gap under 0.008 snaps to the target so the easing ends instead of approaching forever;
        // Math.Min keeps the visual value from overshooting.
        visualProgress = remaining < 0.008 ? overallProgress : Math.Min(overallProgress, nextVisual);
        RaiseAnimatedProgressProperties();
    }

    /// <summary>
    /// Forces the verifying phase: progress jumps to at least 96 but stays within the 99.4 cap, and
    /// the rate and ETA are cleared.
    /// </summary>
    public void BeginVerifying()
    {
        if (!IsVisible || IsTerminal || State == CloneProcessState.Cancelling)
        {
            return;
        }

        if (State != CloneProcessState.Verifying)
        {
            // TransitionTo raises a batch with the old texts; the RaiseVisualProperties call below
            // republishes after the fields are updated.
            TransitionTo(CloneProcessState.Verifying);
        }

        overallProgress = Math.Min(DetailCardsRetractEndPercent, Math.Max(96, OverallProgress));
        transferRateBytesPerSecond = 0;
        estimatedRemainingTime = null;
        stageTitle = GetFriendlyStageTitle(OperationKind, CloneProcessState.Verifying);
        stageDescription = DescribeStage(CloneProcessState.Verifying, OperationKind);
        RaiseVisualProperties();
    }

    /// <summary>
    /// Only states whose table entry contains Completed can finish; from Idle, Cancelling or a
    /// terminal state the call does nothing.
    /// </summary>
    public void Complete()
    {
        if (State == CloneProcessState.Verifying || CanTransitionTo(CloneProcessState.Completed))
        {
            TransitionTo(CloneProcessState.Completed);
        }
        else
        {
            return;
        }

        // Elapsed time is measured from the Begin timestamp; a zero timestamp means nothing was
        // timed.
        elapsedDuration = operationStartedAt > 0 ? Stopwatch.GetElapsedTime(operationStartedAt) : TimeSpan.Zero;
        overallProgress = 100;
        visualProgress = 100;
        // The byte count is raised to the total so BytesText ends showing a full transfer.
        bytesCopied = Math.Max(bytesCopied, totalBytes);
        transferRateBytesPerSecond = 0;
        estimatedRemainingTime = TimeSpan.Zero;
        stageTitle = OperationKind switch
        {
            ProcessOperationKind.Backup => "Backup concluído",
            ProcessOperationKind.Restore => "Restauração concluída",
            _ => "Clonagem concluída"
        };
        stageDescription = "com sucesso!";
        RaiseVisualProperties();
    }

    /// <summary>
    /// Enters Cancelling from any active state; repeated calls and calls from idle or terminal
    /// states are ignored.
    /// </summary>
    public void BeginCancelling()
    {
        if (!IsCancellationButtonVisible || State == CloneProcessState.Cancelling)
        {
            return;
        }

        TransitionTo(CloneProcessState.Cancelling);
        transferRateBytesPerSecond = 0;
        estimatedRemainingTime = null;
        stageTitle = "Cancelando...";
        stageDescription = "Só um instante enquanto encerramos tudo com segurança.";
        RaiseVisualProperties();
    }

    /// <summary>
    /// Cancelled can only follow Cancelling in the table, so a call from an active state passes
    /// through Cancelling first, raising notifications for both steps. From Idle or a terminal
    /// state it returns without change.
    /// </summary>
    public void MarkCancelled()
    {
        if (State != CloneProcessState.Cancelling)
        {
            if (IsCancellationButtonVisible)
            {
                TransitionTo(CloneProcessState.Cancelling);
            }
            else
            {
                return;
            }
        }

        TransitionTo(CloneProcessState.Cancelled);
        transferRateBytesPerSecond = 0;
        estimatedRemainingTime = null;
        stageTitle = OperationKind switch
        {
            ProcessOperationKind.Backup => "Backup cancelado",
            ProcessOperationKind.Restore => "Restauração cancelada",
            _ => "Clonagem cancelada"
        };
        stageDescription = "A operação foi encerrada com segurança.";
        RaiseVisualProperties();
    }

    /// <summary>
    /// Every visible non-terminal state, Cancelling included, lists Failed, so the transition
    /// succeeds for any state that passes the guard.
    /// </summary>
    public void Fail(string message)
    {
        if (!IsVisible || IsTerminal)
        {
            return;
        }

        TransitionTo(CloneProcessState.Failed);
        transferRateBytesPerSecond = 0;
        estimatedRemainingTime = null;
        stageTitle = OperationKind switch
        {
            ProcessOperationKind.Backup => "Backup interrompido",
            ProcessOperationKind.Restore => "Restauração interrompida",
            _ => "Clonagem interrompida"
        };
        // The message is shown as the description and, like the other texts, goes through L when
        // read.
        stageDescription = message;
        RaiseVisualProperties();
    }

    /// <summary>
    /// Clears the run figures and returns to Idle, which hides the overlay. Names, layout and stage
    /// texts stay as they are; the next Begin overwrites them.
    /// </summary>
    public void Acknowledge()
    {
        if (!IsTerminal)
        {
            return;
        }

        TransitionTo(CloneProcessState.Idle);
        overallProgress = 0;
        visualProgress = 0;
        bytesCopied = 0;
        totalBytes = 0;
        transferRateBytesPerSecond = 0;
        estimatedRemainingTime = null;
        operationStartedAt = 0;
        elapsedDuration = TimeSpan.Zero;
        selectedCompletionAction = CompletionAction.None;
        activeRestoreTargetLabel = string.Empty;
        isParallelRestore = false;
        RaiseVisualProperties();
    }

    /// <summary>
    /// Texts are translated on every read, so re-raising all notifications is enough to redraw them
    /// in the new language.
    /// </summary>
    public void RefreshLanguage() => RaiseVisualProperties();

    /// <summary>
    /// Pressing the selected option again clears it; pressing the other one switches. After
    /// completion a non-empty choice is passed to the callback at once; during a run it is only
    /// stored.
    /// </summary>
    private void ToggleCompletionAction(CompletionAction requested)
    {
        if (!AreCompletionOptionsAvailable)
        {
            return;
        }

        SelectedCompletionAction = SelectedCompletionAction == requested
            ? CompletionAction.None
            : requested;

        if (State == CloneProcessState.Completed && SelectedCompletionAction != CompletionAction.None)
        {
            requestCompletedAction?.Invoke(SelectedCompletionAction);
        }
    }

    /// <summary>
    /// Maps free stage text to a state by substring checks in a fixed order. Finishing or verifying
    /// words win first, so text like "Cópia concluída" maps to Verifying, not Copying; then
    /// preparation, then adjusting words, then transfer words.
    /// </summary>
    private CloneProcessState MapStage(string stage)
    {
        // Transfer words mean Copying only once some progress or bytes exist or the text mentions
        // data; before that the phase counts as Analyzing.
        bool progressHasPayload() => overallProgress > 0 || bytesCopied > 0 || stage.Contains("dados", StringComparison.OrdinalIgnoreCase);

        if (stage.Contains("conclu", StringComparison.OrdinalIgnoreCase)
            || stage.Contains("verific", StringComparison.OrdinalIgnoreCase))
        {
            return CloneProcessState.Verifying;
        }

        if (stage.Contains("prepar", StringComparison.OrdinalIgnoreCase))
        {
            return CloneProcessState.Analyzing;
        }

        if (stage.Contains("adapt", StringComparison.OrdinalIgnoreCase)
            || stage.Contains("expand", StringComparison.OrdinalIgnoreCase)
            || stage.Contains("finaliz", StringComparison.OrdinalIgnoreCase)
            || stage.Contains("parti", StringComparison.OrdinalIgnoreCase)
            || stage.Contains("redimension", StringComparison.OrdinalIgnoreCase)
            || stage.Contains("índice", StringComparison.OrdinalIgnoreCase)
            || stage.Contains("indice", StringComparison.OrdinalIgnoreCase)
            || stage.Contains("layout", StringComparison.OrdinalIgnoreCase))
        {
            return CloneProcessState.Resizing;
        }

        if (stage.Contains("clon", StringComparison.OrdinalIgnoreCase)
            || stage.Contains("copi", StringComparison.OrdinalIgnoreCase)
            || stage.Contains("transfer", StringComparison.OrdinalIgnoreCase)
            || stage.Contains("captur", StringComparison.OrdinalIgnoreCase)
            || stage.Contains("salv", StringComparison.OrdinalIgnoreCase)
            || stage.Contains("grava", StringComparison.OrdinalIgnoreCase)
            || stage.Contains("restaur", StringComparison.OrdinalIgnoreCase)
            || stage.Contains("aplic", StringComparison.OrdinalIgnoreCase))
        {
            return progressHasPayload() ? CloneProcessState.Copying : CloneProcessState.Analyzing;
        }

        // Unrecognized text moves a fresh Preparing run to Analyzing and otherwise keeps the
        // current state.
        return State == CloneProcessState.Preparing ? CloneProcessState.Analyzing : State;
    }

    /// <summary>
    /// Turns a per-phase remaining time into an overall one. Before 2 s of run time or 3% progress,
    /// the phase value passes through. Otherwise the total run time is projected from elapsed time
    /// and progress, raised to the phase figure if longer, and smoothed: rises move 28% of the way
    /// and drops 10%. Example: 60 s at 20% projects 300 s, leaving 240 s; at 70 s and 22% the raw
    /// 318.2 s moves the projection to about 305.1 s, leaving 235.1 s.
    /// </summary>
    private TimeSpan? EstimateOverallRemaining(TimeSpan? phaseRemaining)
    {
        if (operationStartedAt <= 0)
        {
            return phaseRemaining;
        }

        var elapsed = Stopwatch.GetElapsedTime(operationStartedAt);
        if (elapsed < TimeSpan.FromSeconds(2) || OverallProgress < 3)
        {
            return phaseRemaining;
        }

        var byElapsed = elapsed.TotalSeconds * 100.0 / Math.Clamp(OverallProgress, 1, DetailCardsRetractEndPercent);
        if (phaseRemaining is { TotalSeconds: > 0 } remaining)
        {
            byElapsed = Math.Max(byElapsed, elapsed.TotalSeconds + remaining.TotalSeconds);
        }

        if (projectedTotalSeconds is null)
        {
            projectedTotalSeconds = byElapsed;
        }
        else
        {
            var weight = byElapsed > projectedTotalSeconds.Value ? 0.28 : 0.10;
            projectedTotalSeconds += (byElapsed - projectedTotalSeconds.Value) * weight;
        }

        var estimated = Math.Max(0, projectedTotalSeconds.Value - elapsed.TotalSeconds);
        // The result is never shorter than the phase's own remaining time.
        if (phaseRemaining is { } phaseValue && phaseValue.TotalSeconds > estimated)
        {
            estimated = phaseValue.TotalSeconds;
        }

        return TimeSpan.FromSeconds(estimated);
    }

    /// <summary>
    /// Matches backup stage text to one of three phases. Checks run in order, so finishing text
    /// wins over verifying, and writing text wins over preparation text.
    /// </summary>
    private static (string title, string description)? GetBackupPhasePresentation(string stage)
    {
        if (stage.Contains("finaliz", StringComparison.OrdinalIgnoreCase))
        {
            return ("Finalizando", "Fase 3 de 3 · Verificação rápida de integridade");
        }

        if (stage.Contains("verific", StringComparison.OrdinalIgnoreCase)
            || stage.Contains("compacta validada", StringComparison.OrdinalIgnoreCase))
        {
            return ("Conferindo", "Fase 3 de 3 · Conferindo a integridade da imagem");
        }

        if (stage.Contains("Gravando BRDX", StringComparison.OrdinalIgnoreCase)
            || stage.Contains("Backup inteligente", StringComparison.OrdinalIgnoreCase)
            || stage.Contains("Backup RAW", StringComparison.OrdinalIgnoreCase))
        {
            return ("Salvando a imagem", "Fase 2 de 3 · Compactando e gravando a BRDX");
        }

        if (stage.Contains("layout", StringComparison.OrdinalIgnoreCase)
            || stage.Contains("NTFS", StringComparison.OrdinalIgnoreCase)
            || stage.Contains("Analisando", StringComparison.OrdinalIgnoreCase)
            || stage.Contains("Preparando", StringComparison.OrdinalIgnoreCase))
        {
            return ("Preparando a imagem", "Fase 1 de 3 · Preparando o layout portátil");
        }

        return null;
    }

    /// <summary>
    /// Generic title per state and kind; states without an entry, such as the terminal ones, fall
    /// back to a neutral title.
    /// </summary>
    private static string GetFriendlyStageTitle(ProcessOperationKind kind, CloneProcessState currentState) => currentState switch
    {
        CloneProcessState.Preparing => "Preparando",
        CloneProcessState.Analyzing => "Lendo",
        CloneProcessState.Copying => kind switch
        {
            ProcessOperationKind.Backup => "Salvando",
            ProcessOperationKind.Restore => "Restaurando",
            _ => "Clonando"
        },
        CloneProcessState.Resizing => kind == ProcessOperationKind.Backup ? "Finalizando" : "Ajustando",
        CloneProcessState.Verifying => "Conferindo",
        CloneProcessState.Cancelling => "Cancelando...",
        _ => "Processando"
    };

    /// <summary>
    /// Generic description per state and kind, with the same neutral fallback as the titles.
    /// </summary>
    private static string DescribeStage(CloneProcessState currentState, ProcessOperationKind kind) => currentState switch
    {
        CloneProcessState.Preparing => "Só um instante...",
        CloneProcessState.Analyzing => kind == ProcessOperationKind.Restore ? "Abrindo a imagem..." : "Lendo a origem...",
        CloneProcessState.Copying => kind switch
        {
            ProcessOperationKind.Backup => "Criando a imagem...",
            ProcessOperationKind.Restore => "Gravando no disco...",
            _ => "Copiando os dados..."
        },
        CloneProcessState.Resizing => kind == ProcessOperationKind.Backup ? "Terminando a imagem..." : "Arrumando o destino...",
        CloneProcessState.Verifying => "Checando tudo...",
        _ => "Em andamento..."
    };

    /// <summary>
    /// Checks run in order and the first match wins. Unmatched values over 18 characters keep their
    /// first 15 plus "...", so the result is exactly 18 characters long.
    /// </summary>
    private static string ShortenLayoutSummary(string value)
    {
        if (value.Contains("todo o destino", StringComparison.OrdinalIgnoreCase)
            || value.Contains("usar tudo", StringComparison.OrdinalIgnoreCase))
        {
            return "Usar tudo";
        }

        if (value.Contains("original", StringComparison.OrdinalIgnoreCase))
        {
            return "Original";
        }

        if (value.Contains("livre", StringComparison.OrdinalIgnoreCase))
        {
            // A free-space label is kept as it is when it fits in 18 characters.
            return value.Length > 18 ? "Com espaço livre" : value;
        }

        if (value.Contains("multi", StringComparison.OrdinalIgnoreCase))
        {
            return "Vários discos";
        }

        if (value.Contains("brdx", StringComparison.OrdinalIgnoreCase)
            || value.Contains("imagem", StringComparison.OrdinalIgnoreCase))
        {
            return "Imagem";
        }

        return value.Length > 18 ? string.Concat(value.AsSpan(0, 15), "...") : value;
    }

    private bool IsSequentialRestore =>
        layoutSummary.Contains("sequência", StringComparison.OrdinalIgnoreCase)
        || layoutSummary.Contains("sequencia", StringComparison.OrdinalIgnoreCase);

    private static string GetRestoreModeSummary(string value) =>
        value.Contains("sequência", StringComparison.OrdinalIgnoreCase)
        || value.Contains("sequencia", StringComparison.OrdinalIgnoreCase)
            ? "Em sequência"
            : "Ao mesmo tempo";

    /// <summary>
    /// Cuts a label of the form "Disco N - details" at the first " - ", so "Disco 2 - 500 GB" gives
    /// "Disco 2"; labels not starting with "Disco " come back only trimmed.
    /// </summary>
    private static string GetShortDiskLabel(string value)
    {
        var trimmed = value.Trim();
        if (!trimmed.StartsWith("Disco ", StringComparison.OrdinalIgnoreCase))
        {
            return trimmed;
        }

        var hyphenIndex = trimmed.IndexOf(" - ", StringComparison.Ordinal);
        return hyphenIndex > 0 ? trimmed[..hyphenIndex] : trimmed;
    }

    /// <summary>
    /// User-visible text goes through LocalizationService.Translate, with the Portuguese text as
    /// the lookup input.
    /// </summary>
    private static string L(string value) => LocalizationService.Translate(value);

    private bool CanTransitionTo(CloneProcessState next) => AllowedTransitions[State].Contains(next);

    /// <summary>
    /// The checked way to change state: an illegal move throws instead of being ignored, and a
    /// legal one raises the full notification batch at once.
    /// </summary>
    private void TransitionTo(CloneProcessState next)
    {
        if (!CanTransitionTo(next))
        {
            throw new InvalidOperationException($"Transição inválida de {State} para {next}.");
        }

        state = next;
        RaiseVisualProperties();
    }

    /// <summary>
    /// Raises every bound property, then asks WPF to re-query command CanExecute so the cancel and
    /// acknowledge buttons follow the new state.
    /// </summary>
    private void RaiseVisualProperties()
    {
        foreach (var propertyName in new[]
        {
            nameof(State), nameof(OperationKind), nameof(IsVisible), nameof(IsCompleted), nameof(IsTerminal), nameof(OverlayVisibility),
            nameof(OverallProgress), nameof(VisualProgress), nameof(BytesCopied), nameof(TotalBytes), nameof(TransferRateBytesPerSecond), nameof(EstimatedRemainingTime), nameof(ElapsedDuration),
            nameof(StageTitle), nameof(StageDescription), nameof(SourceName), nameof(TargetName), nameof(ProgressContextTitle), nameof(LayoutSummary), nameof(ActiveRestoreTargetLabel), nameof(ActiveRestoreTargetVisibility), nameof(SourceRoleLabel), nameof(TargetRoleLabel), nameof(DetailCardTitle),
            nameof(CompletionTitle), nameof(CompletionSubtitle), nameof(CompletionDurationText), nameof(SelectedCompletionAction), nameof(IsShutdownSelected), nameof(IsRestartSelected),
            nameof(ProgressText), nameof(VisualProgressText), nameof(BytesText), nameof(TransferRateText), nameof(TransferRateLabel), nameof(EtaText), nameof(EtaVisibility), nameof(CancelButtonText), nameof(AcknowledgeButtonText),
            nameof(IsCancellationButtonVisible), nameof(IsCancelEnabled), nameof(CancelButtonVisibility), nameof(AcknowledgeButtonVisibility), nameof(ActiveProgressVisibility), nameof(SuccessVisibility), nameof(TerminalMessageVisibility),
            nameof(DetailedLayoutProgress), nameof(VisualHorizontalShift), nameof(VisualScale), nameof(DetailCardsOpacity), nameof(CompletionOptionsOpacity),
            nameof(AreCompletionOptionsAvailable), nameof(ProcessParticleIntensity), nameof(MotionFactor)
        })
        {
            OnPropertyChanged(propertyName);
        }

        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Narrower batch for samples that do not change the state; visibility, button and animation
    /// properties are left alone.
    /// </summary>
    private void RaiseReportProperties()
    {
        foreach (var propertyName in new[]
        {
            nameof(OverallProgress), nameof(BytesCopied), nameof(TotalBytes), nameof(TransferRateBytesPerSecond), nameof(EstimatedRemainingTime), nameof(StageTitle), nameof(StageDescription),
            nameof(ActiveRestoreTargetLabel), nameof(ActiveRestoreTargetVisibility),
            nameof(ProgressText), nameof(BytesText), nameof(TransferRateText), nameof(TransferRateLabel), nameof(EtaText)
        })
        {
            OnPropertyChanged(propertyName);
        }
    }

    /// <summary>
    /// Only the properties that depend on VisualProgress, raised on every animation step.
    /// </summary>
    private void RaiseAnimatedProgressProperties()
    {
        foreach (var propertyName in new[]
        {
            nameof(VisualProgress), nameof(VisualProgressText), nameof(DetailedLayoutProgress),
            nameof(VisualHorizontalShift), nameof(VisualScale), nameof(DetailCardsOpacity), nameof(ProcessParticleIntensity)
        })
        {
            OnPropertyChanged(propertyName);
        }
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit reaches TB, formatting with the
    /// pt-BR culture; 1,536 bytes gives "1,5 KB" and 500 gives "500 B".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] suffixes = ["B", "KB", "MB", "GB", "TB"];
        double value = Math.Max(0, bytes);
        var suffixIndex = 0;
        while (value >= 1024 && suffixIndex < suffixes.Length - 1)
        {
            value /= 1024;
            suffixIndex++;
        }

        var culture = CultureInfo.GetCultureInfo("pt-BR");
        return suffixIndex == 0 ? value.ToString("0", culture) + " " + suffixes[suffixIndex] : value.ToString("0.0", culture) + " " + suffixes[suffixIndex];
    }

    /// <summary>
    /// 3,725 s gives "1h 02min" and 75 s gives "1min 15s"; under a minute only seconds show, and
    /// negative values show "0s".
    /// </summary>
    private static string FormatTime(TimeSpan value)
    {
        if (value.TotalHours >= 1)
        {
            return $"{(int)value.TotalHours}h {value.Minutes:00}min";
        }

        if (value.TotalMinutes >= 1)
        {
            return $"{(int)value.TotalMinutes}min {value.Seconds:00}s";
        }

        return $"{Math.Max(0, value.Seconds)}s";
    }

    /// <summary>
    /// Clamps to 0–1 and applies 3t² − 2t³ so values ease in and out; 0.5 maps to 0.5 and 0.25 to
    /// about 0.156.
    /// </summary>
    private static double SmoothStep(double value)
    {
        value = Math.Clamp(value, 0, 1);
        return value * value * (3 - (2 * value));
    }

    /// <summary>
    /// Precision falls as the value grows: two decimals below 1, one below 10, floored whole
    /// numbers above, so 99.9 shows 99%. Tiny positive values show "&lt;0,01%" instead of rounding
    /// to zero.
    /// </summary>
    private static string FormatPercent(double percent)
    {
        if (percent <= 0)
        {
            return "0%";
        }

        if (percent < 0.01)
        {
            return "<0,01%";
        }

        if (percent < 1)
        {
            return $"{percent:0.00}%";
        }

        if (percent < 10)
        {
            return $"{percent:0.0}%";
        }

        return $"{Math.Floor(percent):0}%";
    }

    /// <summary>
    /// Every batch helper funnels through here; with no handler attached nothing is raised.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
