/*
 * Validates clone source, target and layout choices, and refreshes the disk inventory shown in the
 * view. ValidateCloneSelection and GetCloneReadinessMessage apply the same checks in the same
 * order, but only the first resets an unusable target selection. Reserved free space is typed in
 * GB, where a comma or a dot both work as the decimal mark, and is converted with powers of 1024.
 * RefreshDisksAsync lets each call cancel the one before it through a generation counter and a
 * linked token source, runs them one at a time behind _diskRefreshGate, and applies a fast listing
 * followed by a SMART-enriched one. ApplyDiskSnapshot rebuilds the collections and keeps earlier
 * selections by disk identity.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using GallaRia.Models;
using GallaRia.Services;
using GallaRia.Views;
using Velopack;

namespace GallaRia.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// The checks run in this order: both disks selected, different disks, an allowed target, a
    /// known target size, used bytes that fit, a layout that suits a smaller target, then the
    /// reserved space. The first failure sets message and returns false.
    /// </summary>
    private bool ValidateCloneSelection(out string message)
    {
        message = "";

        if (SelectedSourceDisk is null || SelectedTargetDisk is null)
        {
            message = "Selecione origem e destino.";
            return false;
        }

        // Choosing the same disk twice also moves the target to the first candidate from
        // GetSafeTargetCandidates, or to null if there is none.
        if (SelectedSourceDisk.Number == SelectedTargetDisk.Number)
        {
            message = "Origem e destino não podem ser o mesmo disco.";
            SelectedTargetDisk = GetSafeTargetCandidates().FirstOrDefault();
            return false;
        }

        if (!CanUseAsConfiguredCloneTarget(SelectedTargetDisk))
        {
            message = GetCloneTargetProtectionMessage(SelectedTargetDisk);
            SelectedTargetDisk = GetSafeTargetCandidates().FirstOrDefault();
            return false;
        }

        if (SelectedTargetDisk.SizeBytes <= 0)
        {
            message = "Não foi possível identificar o tamanho do disco de destino.";
            return false;
        }

        // Compares the bytes the clone needs, not the source's full size.
        if (SelectedSourceDisk.CloneRequiredBytes > SelectedTargetDisk.SizeBytes)
        {
            message = $"O disco de destino não possui espaço suficiente para os {SelectedSourceDisk.CloneRequiredLabel} utilizados na origem.";
            return false;
        }

        // Example: a 500 GB source using 120 GB and a 256 GB target pass the previous check but
        // fail here while the layout is KeepOriginal.
        if (SelectedTargetDisk.SizeBytes < SelectedSourceDisk.SizeBytes && _cloneLayoutMode == CloneLayoutMode.KeepOriginal)
        {
            message = "O espaço usado cabe no destino. Selecione 'Usar todo o destino' para redimensionar a partição de dados durante a clonagem.";
            return false;
        }

        // Example: a 256 GiB target with 200 GiB reserved leaves 56 GiB, which is less than 120
        // GiB needed, so the reserve is rejected.
        if (_cloneLayoutMode == CloneLayoutMode.LeaveFreeSpace)
        {
            if (!TryGetReservedFreeSpaceBytes(out var reservedBytes, out message))
            {
                return false;
            }

            var availableBytes = SelectedTargetDisk.SizeBytes - reservedBytes;
            var minimumForCopy = SelectedSourceDisk.CloneRequiredBytes;
            if (availableBytes < minimumForCopy)
            {
                message = $"Espaço livre reservado alto demais. Deixe ao menos {FormatBytes(minimumForCopy)} disponíveis para a clonagem.";
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Runs the same checks without changing any selection. An empty string means either nothing is
    /// selected yet or the pair is ready.
    /// </summary>
    private string GetCloneReadinessMessage()
    {
        if (SelectedSourceDisk is null || SelectedTargetDisk is null)
        {
            return "";
        }

        if (SelectedSourceDisk.Number == SelectedTargetDisk.Number)
        {
            return "Origem e destino não podem ser o mesmo disco.";
        }

        if (!CanUseAsConfiguredCloneTarget(SelectedTargetDisk))
        {
            return GetCloneTargetProtectionMessage(SelectedTargetDisk);
        }

        if (SelectedTargetDisk.SizeBytes <= 0)
        {
            return "Não foi possível identificar o tamanho do disco de destino.";
        }

        if (SelectedSourceDisk.CloneRequiredBytes > SelectedTargetDisk.SizeBytes)
        {
            return $"O disco de destino não possui espaço suficiente para os {SelectedSourceDisk.CloneRequiredLabel} utilizados na origem.";
        }

        if (SelectedTargetDisk.SizeBytes < SelectedSourceDisk.SizeBytes && _cloneLayoutMode == CloneLayoutMode.KeepOriginal)
        {
            return "O espaço usado cabe no destino. Selecione 'Usar todo o destino' para redimensionar a partição de dados durante a clonagem.";
        }

        if (_cloneLayoutMode == CloneLayoutMode.LeaveFreeSpace)
        {
            if (!TryGetReservedFreeSpaceBytes(out var reservedBytes, out var message))
            {
                return message;
            }

            if (SelectedTargetDisk.SizeBytes - reservedBytes < SelectedSourceDisk.CloneRequiredBytes)
            {
                return $"Espaço livre reservado alto demais. Deixe ao menos {FormatBytes(SelectedSourceDisk.CloneRequiredBytes)} disponíveis para a clonagem.";
            }
        }

        return "";
    }

    /// <summary>
    /// A parse failure is ignored here, and the parser has already set bytes to 0, so the options
    /// carry no reserve.
    /// </summary>
    private DiskCloneOptions BuildCloneOptions()
    {
        TryGetReservedFreeSpaceBytes(out var reservedBytes, out _);
        return BuildCloneOptions(_cloneLayoutMode, reservedBytes, VerifyCloneAfterCompletion);
    }

    /// <summary>
    /// The reserve is kept only for LeaveFreeSpace; every other layout gets 0.
    /// </summary>
    internal static DiskCloneOptions BuildCloneOptions(CloneLayoutMode layoutMode, long reservedFreeSpaceBytes, bool verifyAfterCompletion)
    {
        return new DiskCloneOptions
        {
            LayoutMode = layoutMode,
            ReservedFreeSpaceBytes = layoutMode == CloneLayoutMode.LeaveFreeSpace ? reservedFreeSpaceBytes : 0,
            VerifyAfterCompletion = verifyAfterCompletion
        };
    }

    private bool TryGetReservedFreeSpaceBytes(out long bytes, out string message)
    {
        return TryParseReservedFreeSpaceBytes(CloneReservedFreeSpaceGbText, out bytes, out message);
    }

    private bool TryGetRestoreReservedFreeSpaceBytes(out long bytes, out string message)
    {
        return TryParseReservedFreeSpaceBytes(RestoreReservedFreeSpaceGbText, out bytes, out message);
    }

    /// <summary>
    /// Blank text is valid and means 0 bytes. A comma becomes a dot and parsing uses the invariant
    /// culture, so "1,5" gives 1.5 × 1024³ = 1,610,612,736 bytes. Negative values are rejected.
    /// </summary>
    private static bool TryParseReservedFreeSpaceBytes(string? text, out long bytes, out string message)
    {
        bytes = 0;
        message = "";

        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        if (!double.TryParse(text.Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var gb)
            || gb < 0)
        {
            message = "Informe um espaço livre válido em GB.";
            return false;
        }

        bytes = (long)Math.Round(gb * 1024d * 1024d * 1024d);
        return true;
    }

    private void AdjustCloneReservedSpace(int deltaGb)
    {
        CloneReservedFreeSpaceGbText = AdjustReservedSpaceText(CloneReservedFreeSpaceGbText, deltaGb);
    }

    private void AdjustRestoreReservedSpace(int deltaGb)
    {
        RestoreReservedFreeSpaceGbText = AdjustReservedSpaceText(RestoreReservedFreeSpaceGbText, deltaGb);
    }

    /// <summary>
    /// Unparsable text counts as 0, and the result never goes below 0. The output uses the current
    /// culture with at most one decimal, so 0.5 minus 1 gives "0".
    /// </summary>
    private static string AdjustReservedSpaceText(string? currentText, int deltaGb)
    {
        if (!double.TryParse(currentText?.Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var currentGb))
        {
            currentGb = 0;
        }

        var nextGb = Math.Max(0d, currentGb + deltaGb);
        return nextGb.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// With topologyCheckOnly, nothing is shown and no status is set unless the fast listing
    /// differs from the last applied one.
    /// </summary>
    private async Task RefreshDisksAsync(
        string? completedCloneTargetNumber = null,
        bool forceHardwareScan = false,
        bool retryWhenEmpty = false,
        CancellationToken cancellationToken = default,
        bool topologyCheckOnly = false)
    {
        // Each call takes a new generation. Results from a call whose generation is no longer the
        // latest are discarded at both apply points.
        var generation = Interlocked.Increment(ref _diskRefreshGeneration);
        if (!topologyCheckOnly)
        {
            IsRefreshingDisks = true;
        }

        if (forceHardwareScan)
        {
            OperationStatus = "Solicitando nova varredura de hardware e atualizando discos...";
        }

        // Links the caller's token to the lifetime token and cancels whichever refresh was active
        // before, so only the newest keeps running.
        using var refreshCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetimeCts.Token);
        Interlocked.Exchange(ref _activeDiskRefreshCts, refreshCts)?.Cancel();
        var refreshToken = refreshCts.Token;
        var refreshStarted = Stopwatch.StartNew();

        var gateEntered = false;
        try
        {
            await _diskRefreshGate.WaitAsync(refreshToken);
            gateEntered = true;

            var previousSource = SelectedSourceDisk;
            var previousTarget = SelectedTargetDisk;
            var disks = await EnumerateDisksForRefreshAsync(forceHardwareScan, retryWhenEmpty, refreshToken);
            // After a clone the target can still report RAW for a while, so it re-lists with a
            // forced scan up to three times, waiting 500, 1000 and then 1500 ms.
            if (!string.IsNullOrWhiteSpace(completedCloneTargetNumber))
            {
                for (var attempt = 1; attempt <= 3; attempt++)
                {
                    var target = disks.FirstOrDefault(disk => disk.Number == completedCloneTargetNumber);
                    if (target is null || !target.PartitionStyle.Equals("RAW", StringComparison.OrdinalIgnoreCase))
                    {
                        break;
                    }

                    await Task.Delay(500 * attempt, refreshToken);
                    disks = await _diskInventory.ListDisksFastAsync(true, refreshToken);
                }
            }

            if (generation != Volatile.Read(ref _diskRefreshGeneration) || refreshToken.IsCancellationRequested)
            {
                return;
            }

            // While a restore is running, the refresh is only marked pending and the current lists
            // are not touched.
            if (IsOperationRunning && _operationKind == "Restore")
            {
                _diskRefreshPending = true;
                return;
            }

            // An empty result keeps the old list. Outside a topology-only check it also completes
            // the first-snapshot signal with false.
            if (disks.Count == 0)
            {
                if (topologyCheckOnly && Disks.Count > 0)
                {
                    return;
                }

                _initialDiskSnapshotReady.TrySetResult(false);
                OperationStatus = Disks.Count > 0
                    ? "Atualização de discos não retornou dados; mantendo a última lista detectada."
                    : "Não foi possível enumerar os discos. Tente atualizar novamente.";
                CommandManager.InvalidateRequerySuggested();
                return;
            }

            // The fast snapshot is skipped when the topology matches the last one.
            // _lastFastDiskSnapshot is updated only after the SMART phase has been applied.
            var fastTopologyChanged = _lastFastDiskSnapshot is null ||
                !HasSameDiskTopology(_lastFastDiskSnapshot, disks);
            if (topologyCheckOnly && !fastTopologyChanged)
            {
                SmartDebugLog.Write("*", "hotplug", $"inventario inalterado discos={disks.Count}");
                return;
            }

            IsRefreshingDisks = true;
            if (fastTopologyChanged)
            {
                ApplyDiskSnapshot(disks, previousSource, previousTarget, "rapido");
                SmartDebugLog.Write("*", "refresh-ui", $"snapshotRapido generation={generation} discos={disks.Count} elapsedMs={refreshStarted.ElapsedMilliseconds}");
            }

            _initialDiskSnapshotReady.TrySetResult(true);
            OperationStatus = "Discos detectados. Carregando informações SMART...";
            var enriched = await _diskInventory.EnrichDisksAsync(disks, refreshToken);
            if (generation != Volatile.Read(ref _diskRefreshGeneration) || refreshToken.IsCancellationRequested)
            {
                return;
            }

            if (IsOperationRunning && _operationKind == "Restore")
            {
                _diskRefreshPending = true;
                return;
            }

            // Prefers the selections current at this point, which may have changed during
            // enrichment, over those captured at the start.
            ApplyDiskSnapshot(enriched, SelectedSourceDisk ?? previousSource, SelectedTargetDisk ?? previousTarget, "smart");
            _lastFastDiskSnapshot = disks;
            OperationStatus = "Discos atualizados.";
            SmartDebugLog.Write("*", "refresh-ui", $"snapshotSmart generation={generation} discos={enriched.Count} elapsedMs={refreshStarted.ElapsedMilliseconds}");
        }
        catch (OperationCanceledException) when (refreshToken.IsCancellationRequested)
        {
            // Both catch blocks complete the first-snapshot signal according to whether any disks
            // are already listed; TrySetResult ignores calls after the first.
            _initialDiskSnapshotReady.TrySetResult(Disks.Count > 0);
            SmartDebugLog.Write("*", "refresh-ui", $"cancelado generation={generation}");
        }
        catch (Exception ex)
        {
            _initialDiskSnapshotReady.TrySetResult(Disks.Count > 0);
            SmartDebugLog.Write("*", "refresh-ui", $"falha generation={generation}: {ex.Message}");
            OperationStatus = Disks.Count > 0
                ? "Não foi possível concluir a atualização; mantendo a última lista de discos."
                : $"Não foi possível enumerar os discos: {ex.Message}";
        }
        finally
        {
            // The gate is released only if it was entered, because cancellation can happen while
            // waiting for it.
            if (gateEntered)
            {
                _diskRefreshGate.Release();
            }

            // Clears the shared token source only if it is still this call's, so a newer refresh's
            // source is left in place.
            Interlocked.CompareExchange(ref _activeDiskRefreshCts, null, refreshCts);
            if (generation == Volatile.Read(ref _diskRefreshGeneration))
            {
                IsRefreshingDisks = false;
            }
            ScheduleDiskTopologyRefresh();
        }
    }

    /// <summary>
    /// Compares the lists in order, field by field, over identity, size, bus, model, offline and
    /// role flags. SMART data is not compared, and different counts make the result false.
    /// </summary>
    internal static bool HasSameDiskTopology(IReadOnlyList<DiskInfo> previous, IReadOnlyList<DiskInfo> current)
    {
        return previous
                .Select(disk => (
                    disk.StableIdentity,
                    disk.PnpDeviceId,
                    disk.Serial,
                    disk.SizeBytes,
                    disk.BusType,
                    disk.Model,
                    disk.IsOffline,
                    Flags: (disk.IsBoot, disk.IsSystem, disk.IsAppHostDisk,
                        disk.IsPhysicalRebootSource, disk.SourcePartitionStyle, disk.FileSystemSummary)))
                .SequenceEqual(current.Select(disk =>
                    (disk.StableIdentity, disk.PnpDeviceId, disk.Serial, disk.SizeBytes, disk.BusType, disk.Model,
                        disk.IsOffline,
                        (disk.IsBoot, disk.IsSystem, disk.IsAppHostDisk,
                            disk.IsPhysicalRebootSource, disk.SourcePartitionStyle, disk.FileSystemSummary))));
    }

    private void ApplyDiskSnapshot(
        IReadOnlyList<DiskInfo> disks,
        DiskInfo? previousSource,
        DiskInfo? previousTarget,
        string phase)
    {
        // Removes duplicates by StableIdentity, or by disk number when PnpDeviceId is blank,
        // keeping the first of each group. Disks are sorted by number, with non-numeric numbers
        // last.
        var uniqueDisks = disks
            .GroupBy(disk => string.IsNullOrWhiteSpace(disk.PnpDeviceId)
                ? $"NUMBER:{disk.Number}"
                : disk.StableIdentity, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(disk => int.TryParse(disk.Number, out var number) ? number : int.MaxValue)
            .ToList();

        SmartDebugLog.Write("*", "snapshot-ui", $"fase={phase} entrada={disks.Count} unicos={uniqueDisks.Count} ids=\"{string.Join(";", uniqueDisks.Select(disk => disk.StableIdentity))}\"");

        Disks.Clear();
        WritableTargetDisks.Clear();
        foreach (var disk in uniqueDisks)
        {
            _knownDiskNumbers[disk.StableIdentity] = disk.Number;
            Disks.Add(disk);
            if (CanUseAsWritableTarget(disk))
            {
                WritableTargetDisks.Add(disk);
            }
        }

        RefreshProtectedDiskOptions();
        // The source falls back to a boot, system or host disk, then to the first online disk. The
        // target is looked up only among the candidates from GetSafeTargetCandidates.
        SelectedSourceDisk = FindRefreshedDisk(Disks, previousSource)
            ?? Disks.FirstOrDefault(disk => disk.IsBoot || disk.IsSystem || disk.IsAppHostDisk)
            ?? Disks.FirstOrDefault(disk => !disk.IsOffline);
        SelectedTargetDisk = FindRefreshedDisk(GetSafeTargetCandidates(), previousTarget)
            ?? GetSafeTargetCandidates().FirstOrDefault();

        var selectedSmart = SelectedSmartDisk;
        if (selectedSmart is not null)
        {
            // The SMART selection becomes null if its disk is no longer listed.
            SelectedSmartDisk = Disks.FirstOrDefault(disk => disk.StableIdentity == selectedSmart.StableIdentity);
        }

        var selectedPrepare = SelectedPrepareDisk;
        var selectedPrepareDisk = selectedPrepare is null
            ? null
            : Disks.FirstOrDefault(disk => disk.StableIdentity == selectedPrepare.StableIdentity && CanUseAsWritableTarget(disk));
        // Prepare, WinPE and QEMU selections are kept only if the disk can still be written to,
        // and the last two also only if it is USB. Otherwise they fall back to the first matching
        // writable disk.
        SelectedPrepareDisk = selectedPrepareDisk ?? WritableTargetDisks.FirstOrDefault();

        var selectedWinPe = SelectedWinPeDisk;
        var selectedWinPeDisk = selectedWinPe is null
            ? null
            : Disks.FirstOrDefault(disk => disk.StableIdentity == selectedWinPe.StableIdentity && disk.IsUsb && CanUseAsWritableTarget(disk));
        SelectedWinPeDisk = selectedWinPeDisk ?? WritableTargetDisks.FirstOrDefault(disk => disk.IsUsb);

        var selectedQemu = SelectedQemuDisk;
        var selectedQemuDisk = selectedQemu is null
            ? null
            : Disks.FirstOrDefault(disk => disk.StableIdentity == selectedQemu.StableIdentity && disk.IsUsb && CanUseAsWritableTarget(disk));
        SelectedQemuDisk = selectedQemuDisk ?? WritableTargetDisks.FirstOrDefault(disk => disk.IsUsb);

        EnsureSmartToolSelection();
        RefreshSmartToolRows();
        RefreshDeployTargets();

        // Low-health announcements are made only for the enriched snapshot.
        if (phase.Equals("smart", StringComparison.OrdinalIgnoreCase))
        {
            AnnounceNewLowLifeDisks(uniqueDisks);
        }

        OnPropertyChanged(nameof(SelectedSourceName));
        OnPropertyChanged(nameof(SelectedSourceSize));
        OnPropertyChanged(nameof(SelectedSourceUsageSummary));
        OnPropertyChanged(nameof(SelectedTargetName));
        OnPropertyChanged(nameof(SelectedTargetSize));
        OnPropertyChanged(nameof(SelectedTargetCapacitySummary));
        OnPropertyChanged(nameof(CloneRequiredSummary));
        NotifySmartToolChanged();
        AnalyzeClone();
    }

    /// <summary>
    /// Tries an exact StableIdentity match first, then a match on size and normalized serial. That
    /// second match counts only if it is unique, so two identical candidates give null.
    /// </summary>
    private static DiskInfo? FindRefreshedDisk(IEnumerable<DiskInfo> candidates, DiskInfo? previous)
    {
        if (previous is null)
        {
            return null;
        }

        var diskArray = candidates.ToArray();
        var exact = diskArray.FirstOrDefault(disk => disk.StableIdentity.Equals(previous.StableIdentity, StringComparison.OrdinalIgnoreCase));
        if (exact is not null)
        {
            return exact;
        }

        var previousSerial = NormalizeDiskIdentityPart(previous.SerialNumber);
        if (previousSerial.Length == 0)
        {
            return null;
        }

        var matches = diskArray
            .Where(disk =>
                disk.SizeBytes == previous.SizeBytes
                && NormalizeDiskIdentityPart(disk.SerialNumber).Equals(previousSerial, StringComparison.OrdinalIgnoreCase))
            .Take(2)
            .ToArray();

        return matches.Length == 1 ? matches[0] : null;
    }

    /// <summary>
    /// Only disks with a known health below 70% count. Identities that are no longer low are
    /// forgotten so that they can be announced again later, and HashSet.Add stops repeat
    /// announcements.
    /// </summary>
    private void AnnounceNewLowLifeDisks(IReadOnlyCollection<DiskInfo> snapshot)
    {
        var currentlyLow = snapshot
            .Where(disk => disk.SmartHealthPercent is < 70d)
            .Select(GetHealthAnnouncementIdentity)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        _announcedLowLifeDisks.RemoveWhere(identity => !currentlyLow.Contains(identity));

        foreach (var disk in snapshot.Where(disk => disk.SmartHealthPercent is < 70d))
        {
            var identity = GetHealthAnnouncementIdentity(disk);
            if (!_announcedLowLifeDisks.Add(identity))
            {
                continue;
            }

            DiskHealthWarningAnnouncementRequested?.Invoke(disk.Number, true);
        }
    }

    /// <summary>
    /// Without a persistent identity, the key includes the rounded health, so a drop from 65% to
    /// 60% is announced again.
    /// </summary>
    private static string GetHealthAnnouncementIdentity(DiskInfo disk)
    {
        return string.IsNullOrWhiteSpace(disk.PersistentResultIdentity)
            ? $"{disk.StableIdentity}|LIFE:{disk.SmartHealthPercent:0}"
            : disk.PersistentResultIdentity;
    }

    /// <summary>
    /// Keeps only letters and digits, in upper case: "ab-12 34" becomes "AB1234", and null becomes
    /// "".
    /// </summary>
    private static string NormalizeDiskIdentityPart(string? value)
    {
        return new string((value ?? "")
            .Where(char.IsLetterOrDigit)
            .Select(char.ToUpperInvariant)
            .ToArray());
    }

    /// <summary>
    /// A forced or retrying refresh tries up to 4 times, waiting 700, 1050 and 1400 ms before the
    /// later attempts, and every attempt after the first forces a scan. It returns an empty list if
    /// all attempts come back empty.
    /// </summary>
    private async Task<IReadOnlyList<DiskInfo>> EnumerateDisksForRefreshAsync(
        bool forceHardwareScan,
        bool retryWhenEmpty,
        CancellationToken cancellationToken)
    {
        var maxAttempts = forceHardwareScan || retryWhenEmpty ? 4 : 1;
        IReadOnlyList<DiskInfo> disks = Array.Empty<DiskInfo>();

        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (attempt > 1)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(350 * attempt), cancellationToken);
            }

            var forceThisAttempt = forceHardwareScan || attempt > 1;
            disks = await _diskInventory.ListDisksFastAsync(forceThisAttempt, cancellationToken);
            if (disks.Count > 0)
            {
                if (attempt > 1)
                {
                    SmartDebugLog.Write("*", "refresh-ui", $"enumeracao recuperada tentativa={attempt} discos={disks.Count}");
                }

                return disks;
            }

            SmartDebugLog.Write("*", "refresh-ui", $"enumeracao vazia tentativa={attempt}/{maxAttempts} force={forceThisAttempt}");
        }

        return disks;
    }

    /// <summary>
    /// Under Windows PE a second forced pass follows after 1.4 seconds. Cancellation at shutdown is
    /// swallowed.
    /// </summary>
    private async Task RefreshInitialDisksAsync()
    {
        try
        {
            await RefreshDisksAsync(forceHardwareScan: IsRunningInWindowsPe, retryWhenEmpty: IsRunningInWindowsPe, cancellationToken: _lifetimeCts.Token);
            if (IsRunningInWindowsPe)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(1400), _lifetimeCts.Token);
                await RefreshDisksAsync(forceHardwareScan: true, retryWhenEmpty: true, cancellationToken: _lifetimeCts.Token);
            }
        }
        catch (OperationCanceledException) when (_lifetimeCts.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Interlocked.Exchange keeps two calls from overlapping, and the flag is reset in finally.
    /// </summary>
    private async Task RefreshWinPeRestoreTargetsAsync()
    {
        if (!IsRunningInWindowsPe || IsOperationRunning || Interlocked.Exchange(ref _winPeRestoreRefreshRunning, 1) != 0)
        {
            return;
        }

        try
        {
            await RefreshDisksAsync(forceHardwareScan: true, retryWhenEmpty: true, cancellationToken: _lifetimeCts.Token);
        }
        catch (OperationCanceledException) when (_lifetimeCts.IsCancellationRequested)
        {
        }
        finally
        {
            Volatile.Write(ref _winPeRestoreRefreshRunning, 0);
        }
    }
}
