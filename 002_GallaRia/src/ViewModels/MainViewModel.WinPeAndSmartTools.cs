/*
 * Builds and updates WinPE boot media, either as a USB disk or an ISO file, starts a boot test of
 * a USB disk, fills the SMART dashboard tables and opens the shared disk picker. Creating and
 * updating media both follow the same chain: local guards, then the stored license and session,
 * then a server account check, then license verification and media registration for non-owner
 * accounts, then the long-running service call. Progress and outcome are reported only through
 * bound status and percent properties. IsToolOperationRunning is raised before the first await and
 * cleared in a finally block, so it covers every exit path. The SMART helpers all append to
 * SmartAttributeRows, which RefreshSmartToolRows clears first.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using GallaRia.Models;
using GallaRia.Services;

namespace GallaRia.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged
{

        /// <summary>
        /// Creates WinPE media for the selected USB disk or as an ISO, depending on IsWinPeIso.
        /// Each failed step writes a message to WinPeStatus and returns early, and the outer
        /// finally still clears the running flag. Owner accounts skip license verification and
        /// server registration.
        /// </summary>
        private async Task CreateWinPeAsync()
        {
            // The mode and destination are read once, before any await, so a UI change while the
            // operation runs cannot switch it between ISO and USB partway through.
            bool createIso = IsWinPeIso;
            string isoDestination = WinPeIsoPath;
            // Refreshes the missing-ADK flag before checking anything; a missing ADK does not stop
            // creation, because the tools are ensured further down.
            UpdateWinPeAdkAvailability();
            // The disk check only matters when writing to USB. The nested message picks between no
            // selection, a disk blocked as a configured target, and a disk that cannot be used for
            // another reason.
            if (!createIso && !CanUseSelectedWinPeDisk())
            {
                WinPeStatus = SelectedWinPeDisk == null
                    ? "Selecione uma mídia USB não protegida."
                    : IsBlockedAsConfiguredTarget(SelectedWinPeDisk)
                        ? GetToolProtectionMessage(SelectedWinPeDisk)
                        : "Selecione um dispositivo USB.";
                return;
            }

            // Set before the try so the finally below resets it on every path, including the early
            // returns for validation failures.
            IsToolOperationRunning = true;
            WinPeProgressPercent = 0;
            try
            {
                if (createIso)
                {
                    // The ISO path must be non-blank, fully qualified and end in .iso, compared
                    // without case. For example, D:\pe.ISO passes, while pe.iso fails because it
                    // is relative.
                    if (string.IsNullOrWhiteSpace(isoDestination) ||
                        !Path.IsPathFullyQualified(isoDestination) ||
                        !Path.GetExtension(isoDestination).Equals(".iso", StringComparison.OrdinalIgnoreCase))
                    {
                        WinPeStatus = "Escolha onde salvar o arquivo .iso.";
                        return;
                    }
                }

                // An existing file is only replaced after the user answers Yes; closing the dialog
                // or answering No returns without changing anything.
                if (createIso && System.IO.File.Exists(isoDestination) &&
                    System.Windows.MessageBox.Show($"Substituir a ISO existente?\n{isoDestination}",
                        "Criar ISO WinPE", System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
                {
                    return;
                }

                // A stored license key is required even for owner accounts, whose key is replaced
                // by the one activated further down.
                string licenseKey = _accountStore.LoadLicenseKey();
                if (string.IsNullOrWhiteSpace(licenseKey))
                {
                    WinPeStatus = "Valide a licença desta máquina antes de gravar uma mídia WinPE.";
                    return;
                }

                // The session's local expiry is checked first so an expired token is never sent to
                // the server.
                AccountSession? session = _accountStore.LoadSession();
                if (session == null || session.ExpiresAt <= DateTimeOffset.UtcNow)
                {
                    WinPeStatus = "Entre novamente na sua conta antes de autorizar a criação de uma nova mídia WinPE.";
                    return;
                }

                WinPeStatus = "Confirmando a conta autenticada antes de emitir a mídia WinPE...";
                // Confirms the token with the server; a local session alone is not enough to
                // proceed.
                var meResult = await _apiClient.GetMeAsync(session.Token, _lifetimeCts.Token);
                if (!meResult.IsSuccess || meResult.Value == null)
                {
                    // Only an unauthorized reply clears the stored session; other failures keep it
                    // and show the server's error message.
                    if (meResult.IsUnauthorized)
                    {
                        _accountStore.ClearSession();
                    }
                    WinPeStatus = meResult.IsUnauthorized
                        ? "Sessão expirada. Entre novamente antes de criar o WinPE."
                        : meResult.ErrorMessage;
                    return;
                }

                // The owner check uses the email returned by the server, not anything stored
                // locally.
                bool ownerLifetime = OwnerLicensePolicy.IsOwnerEmail(meResult.Value.User.Email);
                if (ownerLifetime)
                {
                    ActivateOwnerLifetimeLicense(
                        meResult.Value.User.Email,
                        "Conta proprietária confirmada para criar WinPE vitalício.");
                    // Reloads the key because ActivateOwnerLifetimeLicense is expected to have
                    // stored one; the null-forgiving operator relies on that.
                    licenseKey = _accountStore.LoadLicenseKey()!;
                }
                else
                {
                    WinPeStatus = "Validando a licença antes de emitir a autorização individual da mídia...";
                    // Sends both the current and the legacy device fingerprint along with the key.
                    // The call counts as a pass only when it succeeds and reports Valid as true; a
                    // missing result counts as a failure.
                    var licenseResult = await _apiClient.VerifyLicenseAsync(
                        licenseKey, _accountStore.GetOrCreateDeviceFingerprint(), _lifetimeCts.Token,
                        _accountStore.GetLegacyDeviceFingerprint());
                    if (!licenseResult.IsSuccess || licenseResult.Value?.Valid != true)
                    {
                        // Prefers the license service's own error text and falls back to the
                        // transport error message.
                        WinPeStatus = licenseResult.Value?.Error ?? licenseResult.ErrorMessage;
                        return;
                    }
                }

                DiskInfo selectedDisk = SelectedWinPeDisk!;
                // An ISO manifest is built without a disk, while a USB manifest is tied to the
                // selected disk. Both receive the chosen WinPE theme, the language and the owner
                // flag.
                var manifestResult = createIso
                    ? _winPeManifestService.CreateManifestForIso(
                        WinPeSelectedTheme, SelectedLanguage, ownerLifetime)
                    : _winPeManifestService.CreateManifestForCurrentInstall(
                        selectedDisk, WinPeSelectedTheme, SelectedLanguage, ownerLifetime);
                if (!manifestResult.Success || manifestResult.Manifest == null)
                {
                    WinPeStatus = manifestResult.Message;
                    return;
                }

                // Non-owner media are registered with the server before anything is written, using
                // the manifest's identifiers, hardware hash, source machine, expiry and
                // fingerprint, and the session token.
                if (!ownerLifetime)
                {
                    WinPeStatus = "Autenticando no servidor o usuário e a máquina para a nova mídia WinPE...";
                    var registrationResult = await _apiClient.RegisterWinPeMediaAsync(
                        new WinPeMediaRegistrationRequest(
                            manifestResult.Manifest.LicenseKey,
                            manifestResult.Manifest.MediaUid,
                            manifestResult.Manifest.InstanceId,
                            manifestResult.Manifest.MediaHardwareHash,
                            manifestResult.Manifest.SourceMachineName,
                            manifestResult.Manifest.LicenseExpiresAtUtc,
                            null,
                            true,
                            manifestResult.Manifest.SourceDeviceFingerprint),
                        _lifetimeCts.Token,
                        session.Token);
                    if (!registrationResult.IsSuccess)
                    {
                        WinPeStatus = registrationResult.ErrorMessage;
                        return;
                    }
                }

                // Progress<T> posts its callbacks through the context captured here, so service
                // updates reach the bound status and percent properties from whatever thread
                // reports them.
                var progress = new Progress<string>(message => WinPeStatus = message);
                var percentageProgress = new Progress<int>(percent => WinPeProgressPercent = percent);
                // Marks the ADK preparation phase on its own; the finally clears the flag even
                // when preparation throws or is cancelled.
                IsWinPePreparingTools = true;
                ToolOperationResult adkResult;
                try
                {
                    // Ensures the ADK tools exist before writing, and may download or install them
                    // while reporting through the same status progress.
                    adkResult = await WinPeCreationService.EnsureAdkToolsAvailableAsync(
                        progress, _lifetimeCts.Token);
                }
                finally
                {
                    IsWinPePreparingTools = false;
                }
                if (!adkResult.Success)
                {
                    WinPeStatus = adkResult.Message;
                    return;
                }

                // Both branches receive the manifest, the cancellation token and the session
                // token. The USB branch also takes the disk and the theme.
                ToolOperationResult result;
                if (createIso)
                {
                    result = await _winPeCreationService.CreateIsoAsync(
                        isoDestination, manifestResult.Manifest,
                        progress, percentageProgress, _lifetimeCts.Token, session.Token);
                }
                else
                {
                    result = await _winPeCreationService.CreateAsync(
                        selectedDisk!, progress, percentageProgress, _lifetimeCts.Token,
                        WinPeSelectedTheme, manifestResult.Manifest, null, session.Token);
                }
                // The result message is shown whether the operation succeeded or failed.
                WinPeStatus = result.Message;
                // Re-checks the ADK afterwards because the preparation step may have installed it,
                // which changes the download button's visibility.
                UpdateWinPeAdkAvailability();
                if (result.Success)
                {
                    if (!createIso)
                    {
                        // Only USB creation changes the disk layout, so the disk list is reloaded
                        // only in that case.
                        await RefreshDisksAsync(null, true, true, _lifetimeCts.Token, false);
                    }
                    RefreshWinPeMediaOverview();
                    WinPeProgressPercent = 100;
                    // Shows the result message again after the refresh calls above, so it is the
                    // final text on screen.
                    WinPeStatus = result.Message;
                    // Raises the speech event with the completion key that the listener uses to
                    // pick what to announce.
                    SpeechAnnouncementRequested?.Invoke("winpe-creation-completed");
                }
            }
            finally
            {
                // Runs on every exit, so the UI is unlocked after success, failure, a validation
                // return or an exception.
                IsToolOperationRunning = false;
            }
        }

        /// <summary>
        /// Rewrites an existing WinPE USB with a refreshed manifest and keeps its images. Only the
        /// machine and license that issued the media may do this, and the server renews the license
        /// unless the media is an owner's lifetime media.
        /// </summary>
        private async Task UpdateWinPePreservingImagesAsync()
        {
            // Unlike creation, a missing ADK stops the update, because this path never installs
            // the tools.
            UpdateWinPeAdkAvailability();
            if (_isWinPeAdkMissing || !CanUseSelectedWinPeDisk())
            {
                WinPeStatus = _isWinPeAdkMissing
                    ? "Instale o Windows ADK e o complemento Windows PE antes de atualizar."
                    : "Selecione a mídia WinPE USB que será atualizada.";
                return;
            }

            // The checks in this part are synchronous and run before the running flag is set, so
            // their early returns need no cleanup.
            DiskInfo selectedDisk = SelectedWinPeDisk!;
            string localFingerprint = _accountStore.GetOrCreateDeviceFingerprint();
            string? localLicenseKey = _accountStore.LoadLicenseKey();
            // Takes the first media on the selected disk whose hardware identity still matches and
            // whose manifest passes the current-version check. A cloned or outdated stick gives
            // null.
            WinPeConnectedMedia? connectedMedia = _winPeManifestService.GetConnectedMedia([selectedDisk])
                .FirstOrDefault(media => media.HardwareIdentityMatches &&
                                         WinPeManifestService.IsCurrentManifest(media.Manifest));
            if (connectedMedia == null)
            {
                WinPeStatus = "A mídia selecionada não possui um manifesto WinPE atual e compatível.";
                return;
            }
            // Both comparisons are ordinal. A null local key matches only a null manifest key, so
            // a machine with no stored license cannot update media issued with one.
            if (!string.Equals(connectedMedia.Manifest.SourceDeviceFingerprint, localFingerprint, StringComparison.Ordinal) ||
                !string.Equals(connectedMedia.Manifest.LicenseKey, localLicenseKey, StringComparison.Ordinal))
            {
                WinPeStatus = "A atualização deve ser feita pela máquina e licença que emitiram esta mídia.";
                return;
            }

            // The session is checked locally before the server is contacted, the same way creation
            // does it.
            AccountSession? session = _accountStore.LoadSession();
            if (session == null || session.ExpiresAt <= DateTimeOffset.UtcNow)
            {
                WinPeStatus = "Entre novamente na sua conta antes de atualizar o WinPE.";
                return;
            }

            // Set before the try so the finally clears it on every exit path, including the early
            // returns after the server calls.
            IsToolOperationRunning = true;
            WinPeProgressPercent = 0;
            try
            {
                WinPeStatus = "Confirmando a conta autenticada antes de atualizar o WinPE...";
                var meResult = await _apiClient.GetMeAsync(session.Token, _lifetimeCts.Token);
                if (!meResult.IsSuccess || meResult.Value == null)
                {
                    // As in creation, only an unauthorized reply clears the stored session.
                    if (meResult.IsUnauthorized) _accountStore.ClearSession();
                    WinPeStatus = meResult.IsUnauthorized
                        ? "Sessão expirada. Entre novamente antes de atualizar o WinPE."
                        : meResult.ErrorMessage;
                    return;
                }

                bool ownerLifetime = OwnerLicensePolicy.IsOwnerEmail(meResult.Value.User.Email);
                // Lifetime media can only be updated while signed in as the owner; an owner
                // account may still update ordinary media.
                if (connectedMedia.Manifest.OwnerLifetime && !ownerLifetime)
                {
                    WinPeStatus = "Esta mídia vitalícia só pode ser atualizada pela conta proprietária autenticada.";
                    return;
                }
                // The new manifest keeps the lifetime flag only when both the media and the
                // account are owner-lifetime, so the flag is never added to ordinary media.
                bool manifestOwnerLifetime = connectedMedia.Manifest.OwnerLifetime && ownerLifetime;

                // Owner lifetime media keep the policy's lifetime expiry; other media replace it
                // with the expiry returned by the server below.
                DateTimeOffset expiration = OwnerLicensePolicy.LifetimeExpirationUtc;
                if (!manifestOwnerLifetime)
                {
                    WinPeStatus = "Autenticando usuário, máquina e licença antes da atualização...";
                    // Verifies the key stored in the media's manifest, not the locally stored key,
                    // although the check above already requires both to be equal.
                    var verification = await _apiClient.VerifyLicenseAsync(
                        connectedMedia.Manifest.LicenseKey, localFingerprint, _lifetimeCts.Token,
                        _accountStore.GetLegacyDeviceFingerprint());
                    if (!verification.IsSuccess || verification.Value?.Valid != true)
                    {
                        WinPeStatus = verification.Value?.Error ?? verification.ErrorMessage;
                        return;
                    }
                    // Re-registers the same media identity under the current machine name and
                    // local fingerprint, with the session token. The refresh counts only when the
                    // server reports the media as Active.
                    var refreshResult = await _apiClient.RegisterWinPeMediaAsync(
                        new WinPeMediaRegistrationRequest(
                            connectedMedia.Manifest.LicenseKey,
                            connectedMedia.Manifest.MediaUid,
                            connectedMedia.Manifest.InstanceId,
                            connectedMedia.Manifest.MediaHardwareHash,
                            Environment.MachineName,
                            connectedMedia.Manifest.LicenseExpiresAtUtc,
                            null,
                            false,
                            localFingerprint),
                        _lifetimeCts.Token,
                        session.Token);
                    if (!refreshResult.IsSuccess || refreshResult.Value?.Active != true)
                    {
                        WinPeStatus = refreshResult.ErrorMessage;
                        return;
                    }
                    // Uses the server's expiry when it sends one; otherwise it is now plus
                    // LicenseRefreshInterval.
                    expiration = refreshResult.Value.LicenseExpiresAt
                        ?? DateTimeOffset.UtcNow.Add(WinPeManifestService.LicenseRefreshInterval);
                }

                // Copies the record with `with`, so the media's UID, instance and hardware hash
                // stay the same. It updates the machine, refresh time, UTC expiry, theme and
                // language, and sets the media limit to zero and the manifest version to 6.
                WinPeManifest updatedManifest = connectedMedia.Manifest with
                {
                    SourceMachineName = Environment.MachineName,
                    LastLicenseRefreshUtc = DateTimeOffset.UtcNow,
                    LicenseExpiresAtUtc = expiration.ToUniversalTime(),
                    MaxMediaPerInstall = 0,
                    ManifestVersion = 6,
                    AppTheme = WinPeManifestService.NormalizeTheme(CurrentTheme),
                    AppLanguage = LocalizationService.NormalizeLanguage(SelectedLanguage),
                    OwnerLifetime = manifestOwnerLifetime
                };
                var progress = new Progress<string>(message => WinPeStatus = message);
                var percentageProgress = new Progress<int>(percent => WinPeProgressPercent = percent);
                // The service rewrites the media but leaves the existing images in place,
                // reporting through the same status and percent progress used by creation.
                ToolOperationResult result = await _winPeCreationService.UpdatePreservingImagesAsync(
                    selectedDisk!, updatedManifest, progress, percentageProgress, _lifetimeCts.Token,
                    session.Token);
                WinPeStatus = result.Message;
                if (result.Success)
                {
                    // Local manifest bookkeeping only happens after the write succeeds;
                    // ensureControlSlot is false for this update path.
                    _winPeManifestService.ApplyServerLicenseRefresh(
                        updatedManifest, expiration, [selectedDisk!], ensureControlSlot: false);
                    // Records the instance id as media created here, so the overview refreshed
                    // below can list it.
                    _winPeManifestService.RegisterCreatedMedia(updatedManifest.InstanceId);
                    WinPeProgressPercent = 100;
                    RefreshWinPeMediaOverview();
                    SpeechAnnouncementRequested?.Invoke("winpe-update-completed");
                }
            }
            finally
            {
                IsToolOperationRunning = false;
            }
        }

        /// <summary>
        /// Raises the change notification for the download button's visibility only when the
        /// availability actually flips, which avoids needless UI refreshes on repeated checks.
        /// </summary>
        private void UpdateWinPeAdkAvailability()
        {
            bool missing = !WinPeCreationService.AreAdkToolsAvailable();
            if (_isWinPeAdkMissing == missing) return;
            _isWinPeAdkMissing = missing;
            OnPropertyChanged(nameof(WinPeAdkDownloadVisibility));
        }

        /// <summary>
        /// Opens a download page in the default browser and reports the outcome in WinPeStatus. Any
        /// exception from the launch is caught and turned into a message that points to the
        /// documentation page instead.
        /// </summary>
        private void OpenWinPeRequirement(string url, string componentName)
        {
            try
            {
                // UseShellExecute is required for a URL to be handed to the shell and its default
                // browser instead of being run as a program.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                WinPeStatus = $"Download oficial do {componentName} aberto no navegador.";
            }
            catch
            {
                WinPeStatus = $"Não foi possível abrir o download do {componentName}. " +
                              "Consulte https://learn.microsoft.com/windows-hardware/get-started/adk-install.";
            }
        }

        /// <summary>
        /// Starts a boot test of the selected USB disk, using the same guard messages as WinPE
        /// creation, and shows the service's final message.
        /// </summary>
        private void StartQemuBootTest()
        {
            if (!CanUseSelectedQemuDisk())
            {
                QemuStatus = SelectedQemuDisk == null
                    ? "Selecione uma mídia USB não protegida."
                    : IsBlockedAsConfiguredTarget(SelectedQemuDisk)
                        ? GetToolProtectionMessage(SelectedQemuDisk)
                        : "Selecione um dispositivo USB.";
                return;
            }

            // Progress messages and the final result both write to QemuStatus; the call is
            // synchronous, so only the returned message is set directly.
            var qemuProgress = new Progress<string>(message => QemuStatus = message);
            ToolOperationResult result = _qemuBootTestService.StartBootTest(SelectedQemuDisk, qemuProgress);
            QemuStatus = result.Message;
        }

        /// <summary>
        /// Keeps the current SMART selection while a disk with the same StableIdentity is still
        /// listed; matching by identity survives the list being rebuilt with new objects.
        /// </summary>
        private void EnsureSmartToolSelection()
        {
            if (SelectedSmartDisk != null &&
                Disks.Any(disk => disk.StableIdentity == SelectedSmartDisk.StableIdentity))
            {
                return;
            }

            // If the selection is gone, it falls back in this order: the first disk with SMART
            // data, then the first online disk, then any disk. With an empty list the result is
            // null.
            SelectedSmartDisk = Disks.FirstOrDefault(disk => disk.HasSmartData) ??
                                Disks.FirstOrDefault(disk => !disk.IsOffline) ??
                                Disks.FirstOrDefault();
        }

        /// <summary>
        /// Rebuilds both SMART tables from SelectedSmartDisk. Missing values show as dashes, and
        /// raw metrics come from the disk's health classification when it has one.
        /// </summary>
        private void RefreshSmartToolRows()
        {
            // Both collections are cleared first, so a null selection leaves both tables empty.
            SmartDiskInfoRows.Clear();
            SmartAttributeRows.Clear();

            DiskInfo? disk = SelectedSmartDisk;
            if (disk == null)
            {
                return;
            }

            // Several info rows, such as firmware, transfer mode and drive letter, use a fixed
            // placeholder text rather than disk data.
            SmartDiskInfoRows.Add(new SmartInfoRowViewModel("Firmware", "Não informado"));
            SmartDiskInfoRows.Add(new SmartInfoRowViewModel("Número de série", EmptyAsDash(disk.SerialNumber)));
            SmartDiskInfoRows.Add(new SmartInfoRowViewModel("Interface", EmptyAsDash(disk.BusType)));
            SmartDiskInfoRows.Add(new SmartInfoRowViewModel("Modo de transferência", "Não informado"));
            SmartDiskInfoRows.Add(new SmartInfoRowViewModel("Letra da unidade", "Não informado"));
            SmartDiskInfoRows.Add(new SmartInfoRowViewModel("Padrão", EmptyAsDash(disk.PartitionStyle)));
            SmartDiskInfoRows.Add(new SmartInfoRowViewModel("Recursos", "S.M.A.R.T., Monitoramento, CloneMaster+"));
            SmartDiskInfoRows.Add(new SmartInfoRowViewModel("Setores", disk.SectorSummary));
            SmartDiskInfoRows.Add(new SmartInfoRowViewModel("Status operacional", EmptyAsDash(disk.OperationalStatus)));
            SmartDiskInfoRows.Add(new SmartInfoRowViewModel("Horas ligadas", FormatSmartNumber(disk.SmartPowerOnHours, "h")));

            // The null-conditional chain means a disk without a health classification gives null
            // raw metrics, and their rows fall back to dashes.
            var rawMetrics = disk.HealthClassification?.RawMetrics;
            // Uses the string overload. The warning byte is shown as two hex digits, for example 4
            // as 04, and is marked critical with the fixed red brush when above zero.
            AddSmartAttribute("01", "Critical Warning",
                rawMetrics?.CriticalWarning?.ToString("X2"),
                rawMetrics?.CriticalWarning > 0 ? "Crítico" : "OK",
                rawMetrics?.CriticalWarning > 0 ? "#e74c3c" : disk.PickerHealthBrush);
            // Temperature counts as OK only when the reading is above zero; the suffix adds the
            // unit to the raw column.
            AddSmartAttribute("02", "Composite Temperature",
                disk.SmartTemperatureCelsius,
                "°C",
                disk.SmartTemperatureCelsius > 0 ? "OK" : "N/A",
                disk.TemperatureBrush);
            AddSmartAttribute("03", "Available Spare",
                rawMetrics?.AvailableSparePercent,
                "%",
                rawMetrics?.AvailableSparePercent == null ? "N/A" : disk.SmartHealthLabel,
                disk.PickerHealthBrush);
            AddSmartAttribute("04", "Available Spare Threshold",
                rawMetrics?.AvailableSpareThresholdPercent,
                "%",
                rawMetrics?.AvailableSpareThresholdPercent == null ? "N/A" : "Referência",
                disk.PickerHealthBrush);
            AddSmartAttribute("05", "Percentage Used",
                disk.SmartWearPercent,
                "%",
                disk.SmartWearPercent == null ? "N/A" : disk.SmartHealthLabel,
                disk.PickerHealthBrush);
            AddSmartAttribute("06", "Vida útil restante",
                disk.SmartHealthPercent,
                "%",
                disk.SmartHealthLabel,
                disk.PickerHealthBrush);
            AddSmartAttribute("09", "Power On Hours",
                disk.SmartPowerOnHours,
                "h",
                disk.SmartPowerOnHours == null ? "N/A" : "OK",
                disk.PickerHealthBrush);

            // Error and sector counters use MetricStatus and MetricBrush: null becomes N/A, zero
            // becomes OK, and any positive count becomes Atenção.
            AddSmartAttribute("0A", "Read Errors Total", disk.SmartReadErrorsTotal, "",
                MetricStatus(disk.SmartReadErrorsTotal), MetricBrush(disk.SmartReadErrorsTotal));
            AddSmartAttribute("0B", "Read Errors Uncorrected", disk.SmartReadErrorsUncorrected, "",
                MetricStatus(disk.SmartReadErrorsUncorrected), MetricBrush(disk.SmartReadErrorsUncorrected));
            AddSmartAttribute("0C", "Write Errors Total", disk.SmartWriteErrorsTotal, "",
                MetricStatus(disk.SmartWriteErrorsTotal), MetricBrush(disk.SmartWriteErrorsTotal));
            AddSmartAttribute("0D", "Write Errors Uncorrected", disk.SmartWriteErrorsUncorrected, "",
                MetricStatus(disk.SmartWriteErrorsUncorrected), MetricBrush(disk.SmartWriteErrorsUncorrected));
            AddSmartAttribute("05", "Reallocated Sectors Count", disk.SmartReallocatedSectorCount, "",
                MetricStatus(disk.SmartReallocatedSectorCount), MetricBrush(disk.SmartReallocatedSectorCount));
            AddSmartAttribute("C5", "Current Pending Sector Count", disk.SmartCurrentPendingSectorCount, "",
                MetricStatus(disk.SmartCurrentPendingSectorCount), MetricBrush(disk.SmartCurrentPendingSectorCount));
            AddSmartAttribute("C6", "Offline Uncorrectable Sector Count", disk.SmartOfflineUncorrectableSectorCount, "",
                MetricStatus(disk.SmartOfflineUncorrectableSectorCount),
                MetricBrush(disk.SmartOfflineUncorrectableSectorCount));
            AddSmartAttribute("C7", "UltraDMA CRC Error Count", disk.SmartUdmaCrcErrorCount, "",
                MetricStatus(disk.SmartUdmaCrcErrorCount), MetricBrush(disk.SmartUdmaCrcErrorCount));

            if (SmartAttributeRows.Count == 0)
            {
                SmartAttributeRows.Add(new SmartAttributeRowViewModel(
                    "--", "SMART indisponível", "--", "--", "--", "Adaptador/driver não retornou atributos", "N/A", "#95a5a6"));
            }
        }

        /// <summary>
        /// Double overload: a null value gives a row of dashes with the neutral brush, no matter
        /// which brush was passed. The status text is still kept.
        /// </summary>
        private void AddSmartAttribute(string id, string name, double? value, string suffix, string status, string brush)
        {
            if (value == null)
            {
                SmartAttributeRows.Add(new SmartAttributeRowViewModel(id, name, "--", "--", "--", "--", status, "#95a5a6"));
                return;
            }

            // Rounds to whole numbers. With value 87.4, the current column shows 87% for a percent
            // suffix and 87 otherwise.
            string current = suffix == "%" ? $"{value:0}%" : $"{value:0}";
            // The raw column adds the unit after a space, for example 45 °C, or shows the bare
            // number when the suffix is empty.
            string raw = suffix.Length == 0 ? $"{value:0}" : $"{value:0} {suffix}";
            SmartAttributeRows.Add(new SmartAttributeRowViewModel(id, name, current, "--", "--", raw, status, brush));
        }

        /// <summary>
        /// Int values are widened to double and routed through the double overload, so they get the
        /// same whole-number formatting and null handling.
        /// </summary>
        private void AddSmartAttribute(string id, string name, int? value, string suffix, string status, string brush)
            => AddSmartAttribute(id, name, value.HasValue ? value.Value : default(double?), suffix, status, brush);

        /// <summary>
        /// Long overload for counters. It uses N0 grouping in the current culture, so 12345 shows
        /// as 12,345 under en-US, in both the current and raw columns.
        /// </summary>
        private void AddSmartAttribute(string id, string name, long? value, string suffix, string status, string brush)
        {
            if (value == null)
            {
                SmartAttributeRows.Add(new SmartAttributeRowViewModel(id, name, "--", "--", "--", "--", status, "#95a5a6"));
                return;
            }

            string raw = suffix.Length == 0 ? $"{value:N0}" : $"{value:N0} {suffix}";
            SmartAttributeRows.Add(new SmartAttributeRowViewModel(
                id, name, $"{value:N0}", "--", "--", raw, status, brush));
        }

        /// <summary>
        /// Raw-only overload. The current, worst and threshold columns stay as dashes, and a blank
        /// raw value also shows as a dash.
        /// </summary>
        private void AddSmartAttribute(string id, string name, string? rawValue, string status, string brush)
        {
            SmartAttributeRows.Add(new SmartAttributeRowViewModel(
                id, name, "--", "--", "--", string.IsNullOrWhiteSpace(rawValue) ? "--" : rawValue, status, brush));
        }

        /// <summary>
        /// Notifies the computed SMART dashboard properties, so bindings re-read them after the
        /// selected disk or its data changes.
        /// </summary>
        private void NotifySmartToolChanged()
        {
            OnPropertyChanged(nameof(SmartDashboardVisibility));
            OnPropertyChanged(nameof(SmartEmptyVisibility));
            OnPropertyChanged(nameof(SmartDiskTitle));
            OnPropertyChanged(nameof(SmartDiskSubtitle));
            OnPropertyChanged(nameof(SmartHealthDisplayLabel));
            OnPropertyChanged(nameof(SmartHealthPercentDisplay));
            OnPropertyChanged(nameof(SmartHealthBrush));
            OnPropertyChanged(nameof(SmartHealthBarValue));
            OnPropertyChanged(nameof(SmartTemperatureDisplay));
            OnPropertyChanged(nameof(SmartTemperatureBrush));
            OnPropertyChanged(nameof(SmartAssessmentText));
        }

        /// <summary>
        /// Maps a counter to a status label: null becomes N/A, zero becomes OK, and anything else
        /// becomes Atenção.
        /// </summary>
        private static string MetricStatus(long? value)
            => value == null ? "N/A" : value == 0 ? "OK" : "Atenção";

        /// <summary>
        /// Matches MetricStatus case by case. Null uses the same neutral brush that
        /// AddSmartAttribute uses for missing rows.
        /// </summary>
        private static string MetricBrush(long? value)
            => value == null ? "#95a5a6" : value == 0 ? "#2ecc71" : "#f39c12";

        /// <summary>
        /// Negative values are treated as missing. For example, 1234 with suffix h gives 1,234 h in
        /// en-US, and -1 gives a dash.
        /// </summary>
        private static string FormatSmartNumber(long? value, string suffix)
            => value == null || value < 0 ? "--" : $"{value:N0} {suffix}";

        /// <summary>
        /// Null, empty or whitespace-only text becomes a single dash.
        /// </summary>
        private static string EmptyAsDash(string? value)
            => string.IsNullOrWhiteSpace(value) ? "--" : value;

        /// <summary>
        /// Prepares and opens the disk picker for the mode passed as the command parameter. Each
        /// mode sets the labels, the candidate disks and the preselected disk, and any failure
        /// closes the picker and reports the error.
        /// </summary>
        private void OpenDiskPicker(object? parameter)
        {
            try
            {
            // A null parameter becomes an empty mode, which falls through to the default case.
            _diskPickerMode = parameter?.ToString() ?? "";
            DiskPickerDisks.Clear();

            IEnumerable<DiskInfo> candidates;
            // Cases differ mainly in their candidates. Clone source, scheduled backup source and
            // mirror source offer every disk; backup source and the default leave out protected
            // system disks; mirror target also leaves out the mirror source by Number.
            switch (_diskPickerMode)
            {
                case "CloneSource":
                    DiskPickerTitle = "Disco de origem";
                    DiskPickerSubtitle = "Escolha qual disco será usado como origem da clonagem.";
                    DiskPickerConfirmLabel = "Confirmar origem";
                    candidates = Disks;
                    DiskPickerSelectedDisk = SelectedSourceDisk;
                    break;
                case "CloneTarget":
                    DiskPickerTitle = "Disco de destino";
                    DiskPickerSubtitle = "Escolha o disco que receberá a cópia. O mesmo disco da origem não aparece aqui.";
                    DiskPickerConfirmLabel = "Confirmar destino";
                    candidates = GetSafeTargetCandidates();
                    DiskPickerSelectedDisk = SelectedTargetDisk;
                    break;
                case "BackupSource":
                    DiskPickerTitle = "Disco para backup";
                    DiskPickerSubtitle = "Escolha o disco que será salvo como imagem.";
                    DiskPickerConfirmLabel = "Confirmar disco";
                    candidates = Disks.Where(disk => !disk.IsProtectedSystemDisk);
                    DiskPickerSelectedDisk = SelectedSourceDisk;
                    break;
                case "ScheduledBackupSource":
                    DiskPickerTitle = "Origem do backup agendado";
                    DiskPickerSubtitle = "Escolha o disco que terá uma nova imagem em cada execução.";
                    DiskPickerConfirmLabel = "Usar como origem";
                    candidates = Disks;
                    DiskPickerSelectedDisk = SelectedAutomationSourceDisk;
                    break;
                case "MirrorSource":
                    DiskPickerTitle = "Origem do espelhamento";
                    DiskPickerSubtitle = "Escolha o disco principal que será replicado periodicamente.";
                    DiskPickerConfirmLabel = "Usar como origem";
                    candidates = Disks;
                    DiskPickerSelectedDisk = SelectedMirrorSourceDisk;
                    break;
                case "MirrorTarget":
                    DiskPickerTitle = "Disco de contingência";
                    DiskPickerSubtitle = "Este disco será totalmente sobrescrito em cada atualização da réplica.";
                    DiskPickerConfirmLabel = "Usar como contingência";
                    candidates = Disks.Where(disk =>
                        !disk.IsProtectedSystemDisk &&
                        disk.Number != SelectedMirrorSourceDisk?.Number);
                    DiskPickerSelectedDisk = SelectedMirrorTargetDisk;
                    break;
                case "ToolTarget":
                    DiskPickerTitle = "Dispositivo";
                    DiskPickerSubtitle = "Escolha o dispositivo que será usado nesta ferramenta.";
                    DiskPickerConfirmLabel = "Confirmar dispositivo";
                    candidates = WritableTargetDisks;
                    DiskPickerSelectedDisk = SelectedTargetDisk;
                    break;
                default:
                    DiskPickerTitle = "Discos";
                    DiskPickerSubtitle = "Escolha um disco disponível.";
                    DiskPickerConfirmLabel = "Confirmar";
                    candidates = Disks.Where(disk => !disk.IsProtectedSystemDisk);
                    DiskPickerSelectedDisk = null;
                    break;
            }

            // ToList takes a snapshot of the possibly lazy query before filling DiskPickerDisks,
            // so later changes to Disks do not affect this pass.
            foreach (DiskInfo disk in candidates.ToList())
            {
                DiskPickerDisks.Add(disk);
            }

            // Preselection is matched by disk Number. If the previous choice is not among the
            // candidates, the first candidate is chosen, or null when the list is empty.
            if (DiskPickerSelectedDisk == null ||
                DiskPickerDisks.All(disk => disk.Number != DiskPickerSelectedDisk.Number))
            {
                DiskPickerSelectedDisk = DiskPickerDisks.FirstOrDefault();
            }

            IsDiskPickerOpen = true;
            }
            catch (Exception ex)
            {
                // Any exception while preparing the picker is shown in the general status and the
                // picker stays closed.
                OperationStatus = $"Não foi possível abrir o seletor de disco: {ex.Message}";
                IsDiskPickerOpen = false;
            }
        }

}
