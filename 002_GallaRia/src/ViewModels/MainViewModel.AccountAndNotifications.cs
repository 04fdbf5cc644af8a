/*
 * Handles the account, license and notification side of the main view model. It rechecks licenses
 * with the server, loads the account profile after sign-in, switches the authentication views,
 * keeps the notification list, installs updates from a notification and runs the file picker used
 * for restore images. Server calls go through _apiClient with _lifetimeCts.Token, and their
 * outcomes are written into bound properties such as OperationStatus, LicenseActivationError and
 * AuthenticationMessage. The session and saved keys live in _accountStore, and _activeLicenseKey
 * holds the key in use; logout and account switching clear it and stop the recheck timer. Changes
 * to AppNotifications that can arrive from other threads are sent through the application
 * dispatcher.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using GallaRia.Services;

namespace GallaRia.ViewModels
{
    public sealed partial class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Does nothing while a recheck is already running, when no key is held, or once shutdown
        /// has begun. The flag is cleared in finally so that a thrown call cannot block every later
        /// recheck.
        /// </summary>
        private async Task RecheckActiveLicenseAsync()
        {
            if (_isLicenseRecheckRunning
                || string.IsNullOrWhiteSpace(_activeLicenseKey)
                || _lifetimeCts.IsCancellationRequested)
                return;
            // A lifetime owner license is never checked against the server, so the periodic timer
            // is stopped instead of firing again.
            if (_accountStore.IsOwnerLifetimeLicense())
            {
                StopLicenseRecheckTimer();
                OperationStatus = "Licença vitalícia do proprietário ativa.";
                return;
            }

            _isLicenseRecheckRunning = true;
            try
            {
                // Under Windows PE the fingerprint is the source device fingerprint from the
                // runtime manifest. If the manifest or that field is null, it falls back to the
                // local fingerprint, as it does outside Windows PE.
                var sourceFingerprint = WinPeCreationService.IsRunningInWindowsPe()
                    ? WinPeManifestService.LoadRuntimeManifest()?.SourceDeviceFingerprint
                      ?? _accountStore.GetOrCreateDeviceFingerprint()
                    : _accountStore.GetOrCreateDeviceFingerprint();
                var result = await _apiClient.VerifyLicenseAsync(
                    _activeLicenseKey,
                    sourceFingerprint,
                    _lifetimeCts.Token,
                    _accountStore.GetLegacyDeviceFingerprint());

                // A license counts as revalidated only when the call succeeds and the body reports
                // Valid. A null ExpiresAt gives the message without a date.
                if (result.IsSuccess && result.Value?.Valid == true)
                {
                    OperationStatus = result.Value.ExpiresAt is null
                        ? "Licença revalidada."
                        : $"Licença revalidada até {result.Value.ExpiresAt:dd/MM/yyyy HH:mm}.";
                    return;
                }

                // The server's own error text is preferred. When it is empty or whitespace, the
                // transport-level ErrorMessage is passed on instead.
                var apiError = result.Value?.Error;
                HandleLicenseVerificationFailure(
                    string.IsNullOrWhiteSpace(apiError) ? result.ErrorMessage : apiError);
            }
            finally
            {
                _isLicenseRecheckRunning = false;
            }
        }

        /// <summary>
        /// Uses the held key first and the trimmed typed key second. If both are blank, it only
        /// asks the user to sign in and makes no server call.
        /// </summary>
        private async Task RefreshExpiredLicenseAsync()
        {
            if (IsLicenseChecking)
                return;

            var key = string.IsNullOrWhiteSpace(_activeLicenseKey)
                ? LicenseKeyInput.Trim()
                : _activeLicenseKey;
            if (string.IsNullOrWhiteSpace(key))
            {
                LicenseExpiredStatus = "Entre com sua conta para atualizar a licença.";
                return;
            }
            await VerifyAndUnlockLicenseAsync(key, false);
        }

        /// <summary>
        /// Opens the purchase page in the default browser, appending the held key URI-escaped as a
        /// query value when there is one. Any exception from launching the browser becomes a status
        /// message.
        /// </summary>
        private void OpenLicensePurchasePage()
        {
            var url = "https://account.example/purchase.html";
            if (!string.IsNullOrWhiteSpace(_activeLicenseKey))
                url += "?license_key=" + Uri.EscapeDataString(_activeLicenseKey);
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { OperationStatus = "Não foi possível abrir a página de renovação."; }
        }

        /// <summary>
        /// Both timer helpers check IsEnabled first, so repeated calls are harmless.
        /// </summary>
        private void StartLicenseRecheckTimer()
        {
            if (!_licenseRecheckTimer.IsEnabled)
                _licenseRecheckTimer.Start();
        }

        private void StopLicenseRecheckTimer()
        {
            if (_licenseRecheckTimer.IsEnabled)
                _licenseRecheckTimer.Stop();
        }

        /// <summary>
        /// Matches either the Portuguese or the English word for expired, ignoring case, anywhere
        /// in the message.
        /// </summary>
        private static bool IsExpiredLicenseMessage(string message)
        {
            return message.Contains("expirada", StringComparison.OrdinalIgnoreCase) ||
                   message.Contains("expired", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true only when the owner path is taken or an active license passes
        /// VerifyAndUnlockLicenseAsync. An unauthorized reply also clears the stored session, and
        /// any other failure leaves it in place.
        /// </summary>
        private async Task<bool> LoadAccountAndActivateAsync(string token)
        {
            var result = await _apiClient.GetMeAsync(token, _lifetimeCts.Token);
            if (result.IsUnauthorized)
            {
                _accountStore.ClearSession();
                IsAccountLoggedIn = false;
                LicenseActivationError = "Sessão expirada. Entre novamente.";
                return false;
            }
            if (!result.IsSuccess || result.Value is null)
            {
                LicenseActivationError = result.ErrorMessage;
                return false;
            }

            ApplyAccountProfile(result.Value);
            if (OwnerLicensePolicy.IsOwnerEmail(result.Value.User.Email))
            {
                ActivateOwnerLifetimeLicense(
                    result.Value.User.Email,
                    "Conta proprietária autenticada. Licença vitalícia ativa.");
                return true;
            }

            // Picks the active license that expires soonest, and a null expiry sorts last. For
            // example, a license ending in 10 days wins over one with no end date.
            var activeLicense = result.Value.Licenses
                .Where(license => license.Status.Equals("active", StringComparison.OrdinalIgnoreCase))
                .OrderBy(license => license.ExpiresAt ?? DateTimeOffset.MaxValue)
                .FirstOrDefault();

            // With no active license, the gate stays open. If an expired license exists, its key
            // becomes _activeLicenseKey so that RefreshExpiredLicenseAsync has a key to renew, and
            // the expired dialog is shown.
            if (activeLicense is null)
            {
                var expired = result.Value.Licenses.FirstOrDefault(license =>
                    license.Status.Equals("expired", StringComparison.OrdinalIgnoreCase));
                LicenseActivationError = expired is null
                    ? "Nenhuma licença ativa encontrada para esta conta."
                    : "Licença expirada.";
                IsLicenseGateOpen = true;
                if (expired is not null)
                {
                    _activeLicenseKey = expired.LicenseKey;
                    LicenseExpiredStatus = "Licença expirada.";
                    IsLicenseExpiredDialogOpen = true;
                }

                return false;
            }

            // The key is saved to the store only after verification unlocks it.
            var unlocked = await VerifyAndUnlockLicenseAsync(activeLicense.LicenseKey, false);
            if (unlocked)
            {
                _accountStore.SaveLicenseKey(activeLicense.LicenseKey);
                AuthenticationMessage = string.Empty;
                OperationStatus = "Tudo certo — sua conta foi conectada e a licença está pronta para uso.";
            }

            return unlocked;
        }

        /// <summary>
        /// Derives a key bound to this device's fingerprint, persists it with the email and closes
        /// every license gate and dialog. InvalidateRequerySuggested makes WPF commands re-evaluate
        /// CanExecute now that the license state has changed.
        /// </summary>
        private void ActivateOwnerLifetimeLicense(string email, string status)
        {
            var key = OwnerLicensePolicy.CreateDeviceBoundLicenseKey(
                _accountStore.GetOrCreateDeviceFingerprint());
            _accountStore.SaveOwnerLifetimeLicense(key, email);
            _activeLicenseKey = key;
            AccountEmail = "owner@mail.example";
            AccountDisplayName = "Rafael Souza";
            AccountLoginEmail = "owner@mail.example";
            IsAccountLoggedIn = true;
            IsLicenseExpiredDialogOpen = false;
            IsLicenseGateOpen = false;
            LicenseActivationError = string.Empty;
            AuthenticationMessage = string.Empty;
            AccountLicenseTimeRemaining = "Vitalícia";
            IsAccountLicenseWarning = false;
            StopLicenseRecheckTimer();
            OperationStatus = status;
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// The four visibility properties are computed from _authenticationView, so each one is
        /// raised after the field changes.
        /// </summary>
        private void ShowAuthenticationView(AuthenticationView view, bool clearMessages = true)
        {
            _authenticationView = view;
            if (clearMessages)
            {
                LicenseActivationError = string.Empty;
                AuthenticationMessage = string.Empty;
            }

            OnPropertyChanged(nameof(AuthenticationLoginVisibility));
            OnPropertyChanged(nameof(AuthenticationRegistrationVisibility));
            OnPropertyChanged(nameof(AuthenticationForgotPasswordVisibility));
            OnPropertyChanged(nameof(AuthenticationManualLicenseVisibility));
        }

        /// <summary>
        /// Copies the login email into the registration and recovery fields only while those fields
        /// are blank, so text the user already typed is kept.
        /// </summary>
        private void ShowAuthenticationPanel(AuthenticationView view)
        {
            if (!string.IsNullOrWhiteSpace(AccountLoginEmail) && string.IsNullOrWhiteSpace(RegistrationEmail))
                RegistrationEmail = AccountLoginEmail;
            if (!string.IsNullOrWhiteSpace(AccountLoginEmail) && string.IsNullOrWhiteSpace(RecoveryEmail))
                RecoveryEmail = AccountLoginEmail;
            IsAccountPanelOpen = false;
            IsLicenseGateOpen = true;
            ShowAuthenticationView(view);
        }

        /// <summary>
        /// IsRecoveryCodeSent follows the call's success, so a failed request hides the code entry
        /// again.
        /// </summary>
        private async Task RequestRecoveryCodeAsync()
        {
            if (string.IsNullOrWhiteSpace(RecoveryEmail))
            {
                AuthenticationMessage = "Informe o e-mail da conta.";
                return;
            }

            var result = await _apiClient.ForgotPasswordAsync(RecoveryEmail, _lifetimeCts.Token);
            IsRecoveryCodeSent = result.IsSuccess;
            AuthenticationMessage = result.IsSuccess ? result.Value?.Message ?? string.Empty : result.ErrorMessage;
        }

        /// <summary>
        /// On success it returns to the login view. The server message is set after
        /// ShowAuthenticationPanel because ShowAuthenticationView clears AuthenticationMessage.
        /// </summary>
        private async Task ResetPasswordAsync(string newPassword)
        {
            var result = await _apiClient.ResetPasswordAsync(RecoveryEmail, RecoveryCode, newPassword, _lifetimeCts.Token);
            if (!result.IsSuccess)
            {
                AuthenticationMessage = result.ErrorMessage;
                return;
            }

            IsRecoveryCodeSent = false;
            ShowAuthenticationPanel(AuthenticationView.Login);
            AuthenticationMessage = result.Value?.Message ?? string.Empty;
        }

        private void ShowWelcomeTrialModal()
        {
            IsWelcomeTrialModalOpen = true;
            AuthenticationMessage = string.Empty;
            LicenseActivationError = string.Empty;
            AccountLoginError = string.Empty;
            OperationStatus = "Parabéns — seus 7 dias grátis começaram agora.";
        }

        /// <summary>
        /// Closes the notification panel first so the two panels are never open together. Windows
        /// PE has no account session, so there it only opens the license gate.
        /// </summary>
        private async Task OpenAccountPanelAsync()
        {
            IsNotificationPanelOpen = false;

            // No inicializador WinPE não existe sessão de conta nem perfil.
            if (IsRunningInWindowsPe)
            {
                LicenseActivationError = string.Empty;
                IsLicenseGateOpen = true;
                return;
            }

            // Guards against overlapping profile loads, logouts and panel opens that share
            // IsAccountBusy.
            if (IsAccountBusy)
                return;

            IsAccountPanelOpen = true;
            IsAccountBusy = true;
            AccountLoginError = string.Empty;
            // The countdown is stopped here; ApplyAccountProfile restarts it only if the fresh
            // profile has an active license with an expiry.
            StopLicenseCountdown();

            try
            {
                var session = _accountStore.LoadSession();
                if (session is null)
                {
                    IsAccountPanelOpen = false;
                    IsLicenseGateOpen = true;
                    ShowAuthenticationView(AuthenticationView.Login);
                    return;
                }

                var result = await _apiClient.GetMeAsync(session.Token, _lifetimeCts.Token);
                if (result.IsUnauthorized)
                {
                    _accountStore.ClearSession();
                    IsAccountPanelOpen = false;
                    IsLicenseGateOpen = true;
                    ShowAuthenticationView(AuthenticationView.Login);
                    LicenseActivationError = "Sessão expirada. Entre novamente.";
                    return;
                }

                // On other failures the panel stays open and shows the error, and the stored
                // session is kept.
                if (!result.IsSuccess || result.Value is null)
                {
                    AccountLoginError = result.ErrorMessage;
                    return;
                }

                ApplyAccountProfile(result.Value);
            }
            finally
            {
                IsAccountBusy = false;
            }
        }

        /// <summary>
        /// Opening or closing notifications always closes the account panel first.
        /// </summary>
        private void ToggleNotificationPanel()
        {
            if (IsAccountPanelOpen)
                CloseAccountPanel();
            IsNotificationPanelOpen = !IsNotificationPanelOpen;
        }

        /// <summary>
        /// The server logout runs only if a session exists, and its result is not checked. The
        /// local session and key are cleared either way.
        /// </summary>
        private async Task LogoutAccountAsync()
        {
            if (IsAccountBusy)
                return;

            IsAccountBusy = true;
            try
            {
                var session = _accountStore.LoadSession();
                if (session is not null)
                    await _apiClient.LogoutAsync(session.Token, _lifetimeCts.Token);
                _accountStore.ClearSession();

                CloseAccountPanel();
                IsAccountLoggedIn = false;
                _activeLicenseKey = string.Empty;
                StopLicenseRecheckTimer();
                IsLicenseGateOpen = true;
                // The messages are set after ShowAuthenticationView, which would otherwise clear
                // them.
                ShowAuthenticationView(AuthenticationView.Login);
                AuthenticationMessage = "Sessão encerrada.";
                OperationStatus = "Sessão encerrada.";
            }
            finally
            {
                IsAccountBusy = false;
            }
        }

        /// <summary>
        /// Unlike logout, this makes no server call, and it also blanks the login email so the form
        /// starts empty.
        /// </summary>
        private void SwitchAccount()
        {
            _accountStore.ClearSession();
            CloseAccountPanel();
            IsAccountLoggedIn = false;
            _activeLicenseKey = string.Empty;
            StopLicenseRecheckTimer();
            IsLicenseExpiredDialogOpen = false;
            IsLicenseGateOpen = true;
            AccountLoginEmail = string.Empty;
            ShowAuthenticationView(AuthenticationView.Login);
            AuthenticationMessage = "Entre com outra conta para validar uma licença.";
            OperationStatus = "Aguardando login de outra conta.";
        }

        private void CloseAccountPanel()
        {
            IsAccountPanelOpen = false;
            AccountLoginError = string.Empty;
            StopLicenseCountdown();
        }

        /// <summary>
        /// Closes the license gate only under Windows PE and only when a key is already held;
        /// otherwise the gate stays up.
        /// </summary>
        private void CloseWinPeLicensePanel()
        {
            if (!IsRunningInWindowsPe || string.IsNullOrWhiteSpace(_activeLicenseKey))
                return;
            IsLicenseGateOpen = false;
            LicenseActivationError = string.Empty;
        }

        private void ShowAccountLogin(string? error = null)
        {
            IsAccountLoggedIn = false;
            AccountLoginError = error ?? string.Empty;
            AccountLicenseTimeRemaining = "Licença não carregada.";
            IsAccountLicenseWarning = false;
        }

        /// <summary>
        /// The display name falls back to the email when it is blank. Owner accounts skip license
        /// selection and show a lifetime remaining label.
        /// </summary>
        private void ApplyAccountProfile(MeResponse me)
        {
            AccountEmail = me.User.Email;
            AccountDisplayName = string.IsNullOrWhiteSpace(me.User.DisplayName)
                ? me.User.Email
                : me.User.DisplayName;
            IsAccountLoggedIn = true;
            AccountLoginError = string.Empty;

            if (OwnerLicensePolicy.IsOwnerEmail(me.User.Email))
            {
                AccountLicenseTimeRemaining = "Vitalícia";
                IsAccountLicenseWarning = false;
            }
            else
            {
                UpdateProfileLicense(me.Licenses);
            }

            RebuildAccountNotifications(me);
        }

        /// <summary>
        /// Keeps only items flagged IsLocal and regenerates every server-derived notification from
        /// the profile. Read and deleted flags come from NotificationStates, and a null map is
        /// treated as empty.
        /// </summary>
        private void RebuildAccountNotifications(MeResponse me)
        {
            var localItems = AppNotifications.Where(item => item.IsLocal).ToArray();
            AppNotifications.Clear();
            foreach (var item in localItems) AppNotifications.Add(item);
            var states = me.NotificationStates ?? new Dictionary<string, ApiNotificationState>();

            foreach (var license in me.Licenses)
            {
                // Licenses without an expiry never produce a notification.
                if (license.ExpiresAt is null) continue;
                // Rounds up to whole days: 2.1 days left gives 3, and 1.5 days past gives -1.
                // Licenses more than 30 days out are skipped unless their status is already
                // expired.
                var days = (int)Math.Ceiling((license.ExpiresAt.Value - DateTimeOffset.Now).TotalDays);
                if (days > 30 && !license.Status.Equals("expired", StringComparison.OrdinalIgnoreCase)) continue;
                var expired = days < 0 || license.Status.Equals("expired", StringComparison.OrdinalIgnoreCase);
                // The key embeds the kind, the license key and the expiry in Unix milliseconds, so
                // a new expiry yields a new key with fresh read and deleted state.
                var key = $"license-{(expired ? "expired" : "expiry")}:{license.LicenseKey}:{license.ExpiresAt.Value.ToUnixTimeMilliseconds()}";
                states.TryGetValue(key, out var priorState);
                // Items the user deleted on the server are not recreated, and the read flag is
                // carried over.
                if (priorState?.Deleted == true) continue;
                AppNotifications.Add(new AppNotificationItemViewModel(key,
                    expired ? "Licença expirada" : "Expiração próxima",
                    expired ? $"A licença {license.LicenseKey.Substring(Math.Max(0, license.LicenseKey.Length - 8))} precisa ser renovada." : $"Sua licença expira em {Math.Max(0, days)} dia{(days == 1 ? "" : "s")}.",
                    expired ? "danger" : "warning", priorState?.Read == true, false));
            }

            // Looks at no more than the first five upgrade requests and only at approved or
            // pending ones. The status is part of the key, so an approval appears as a new unread
            // item.
            foreach (var request in (me.UpgradeRequests ?? Array.Empty<ApiUpgradeRequest>()).Take(5))
            {
                if (request.Status is not ("approved" or "pending")) continue;
                var key = $"request:{request.Id}:{request.Status}";
                states.TryGetValue(key, out var priorState);
                if (priorState?.Deleted == true) continue;
                AppNotifications.Add(new AppNotificationItemViewModel(key,
                    request.Status == "approved" ? "Solicitação aprovada" : "Aprovação pendente",
                    request.Status == "approved" ? $"Seu pedido de {request.DurationMonths} mês{(request.DurationMonths == 1 ? "" : "es")} foi aprovado." : "Uma solicitação ainda está aguardando confirmação.",
                    request.Status == "approved" ? "success" : "warning", priorState?.Read == true, false));
            }
            NotifyNotificationStateChanged();
        }

        /// <summary>
        /// Replaces any item with the same key by a new unread one and may start a background
        /// account resync when VerificationRefreshHelper asks for it. The work runs inline on the
        /// UI thread, or when no Application exists, and otherwise through a blocking
        /// Dispatcher.Invoke.
        /// </summary>
        private void OnAppNotificationPublished(AppNotificationMessage message)
        {
            void Add()
            {
                if (VerificationRefreshHelper.ShouldRefreshAccountAfterDispatch(_accountStore.LoadSession() != null, message.IsError, message.Result))
                {
                    if (!_lifetimeCts.IsCancellationRequested)
                        _ = SynchronizeAccountSessionAfterNotificationAsync();
                }
                var existing = AppNotifications.FirstOrDefault(item => item.Key == message.Key);
                if (existing is not null) AppNotifications.Remove(existing);
                AppNotifications.Add(new AppNotificationItemViewModel(message.Key, message.Title, message.Message, message.Kind, false, message.IsUpdateAvailable) { IsError = message.IsError });
                NotifyNotificationStateChanged();
            }

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.CheckAccess()) Add();
            else dispatcher.Invoke(Add);
        }

        /// <summary>
        /// Removes every item whose key starts with the prefix, using an ordinal comparison. Badge
        /// properties are raised only when something was actually removed.
        /// </summary>
        private void OnAppNotificationsDismissedByPrefix(string keyPrefix)
        {
            void Dismiss()
            {
                var removed = AppNotifications
                    .Where(item => item.Key.StartsWith(keyPrefix, StringComparison.Ordinal))
                    .ToArray();
                foreach (var item in removed) AppNotifications.Remove(item);
                if (removed.Length > 0) NotifyNotificationStateChanged();
            }

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.CheckAccess()) Dismiss();
            else dispatcher.Invoke(Dismiss);
        }

        /// <summary>
        /// Items that are not local must first be acknowledged by the server. With no session, or
        /// on a failed call, the item stays in the list.
        /// </summary>
        private async Task UpdateAppNotificationAsync(AppNotificationItemViewModel? item, string action)
        {
            if (item is null) return;
            if (!item.IsLocal)
            {
                var session = _accountStore.LoadSession();
                if (session is null) return;
                var result = await _apiClient.UpdateNotificationAsync(session.Token, item.Key, action, _lifetimeCts.Token);
                if (!result.IsSuccess)
                {
                    OperationStatus = result.ErrorMessage;
                    return;
                }
            }
            AppNotifications.Remove(item);
            NotifyNotificationStateChanged();
        }

        /// <summary>
        /// Ignores non-update items and repeated clicks while a check is running. The Progress
        /// instance is created here, so its callbacks run on the captured UI context.
        /// </summary>
        private async Task UpdateFromNotificationAsync(AppNotificationItemViewModel? item)
        {
            if (item is null || !item.IsUpdateNotification || IsCheckingForUpdates) return;
            AppNotifications.Remove(item);
            NotifyNotificationStateChanged();
            IsCheckingForUpdates = true;
            IsNotificationPanelOpen = false;
            IsUpdateProgressVisible = true;
            OperationStatus = "Baixando a atualização...";
            UpdateCheckStatus = OperationStatus;
            var progress = new Progress<UpdateProgress>(ApplyUpdateProgress);
            var installerStarted = false;
            try
            {
                var result = await AutoUpdateService.InstallUpdateFromNotificationAsync(_lifetimeCts.Token, progress);
                installerStarted = result.InstallerStarted;
                OperationStatus = result.Message;
                UpdateCheckStatus = result.Message;
                if (installerStarted)
                    UpdateInstallerReady?.Invoke(this, EventArgs.Empty);
            }
            finally
            {
                IsCheckingForUpdates = false;
                // The progress overlay stays up once the installer has started; otherwise it is
                // hidden, including when the install throws.
                if (!installerStarted) IsUpdateProgressVisible = false;
            }
        }

        private void ApplyUpdateProgress(UpdateProgress progress)
        {
            UpdateProgressTitle = progress.Stage;
            UpdateProgressMessage = progress.Message;
            UpdateProgressPercent = progress.Percent;
            IsUpdateProgressIndeterminate = progress.IsIndeterminate;
            OperationStatus = progress.Message;
            UpdateCheckStatus = progress.Message;
        }

        /// <summary>
        /// Deferring only marks the item read and leaves it in the list so the update can be
        /// resumed later.
        /// </summary>
        private void DeferUpdateNotification(AppNotificationItemViewModel? item)
        {
            if (item is null || !item.IsUpdateNotification) return;
            item.IsRead = true;
            IsNotificationPanelOpen = false;
            OperationStatus = "Atualização adiada. Você pode retomá-la pelo sino ou em Configurações.";
            NotifyNotificationStateChanged();
        }

        /// <summary>
        /// Raises the three badge properties that are derived from the unread items.
        /// </summary>
        private void NotifyNotificationStateChanged()
        {
            OnPropertyChanged(nameof(UnreadNotificationCount));
            OnPropertyChanged(nameof(UnreadNotificationText));
            OnPropertyChanged(nameof(NotificationBadgeVisibility));
        }

        /// <summary>
        /// Clears the old expiry and stops the countdown before choosing, so a timer from an
        /// earlier profile cannot keep running. Active licenses are chosen as in
        /// LoadAccountAndActivateAsync, soonest expiry first.
        /// </summary>
        private void UpdateProfileLicense(IReadOnlyList<ApiLicense> licenses)
        {
            _profileLicenseExpiresAt = null;
            StopLicenseCountdown();

            var activeLicense = licenses
                .Where(license => license.Status.Equals("active", StringComparison.OrdinalIgnoreCase))
                .OrderBy(license => license.ExpiresAt ?? DateTimeOffset.MaxValue)
                .FirstOrDefault();

            if (activeLicense is null)
            {
                // When no license is active, the first expired or revoked license decides the
                // warning text.
                var inactiveLicense = licenses.FirstOrDefault(license =>
                    license.Status.Equals("expired", StringComparison.OrdinalIgnoreCase) ||
                    license.Status.Equals("revoked", StringComparison.OrdinalIgnoreCase));
                IsAccountLicenseWarning = true;
                AccountLicenseTimeRemaining = inactiveLicense is null
                    ? "Nenhuma licença ativa encontrada."
                    : inactiveLicense.Status.Equals("revoked", StringComparison.OrdinalIgnoreCase)
                        ? "Licença revogada."
                        : "Licença expirada.";
                return;
            }

            IsAccountLicenseWarning = false;
            _profileLicenseExpiresAt = activeLicense.ExpiresAt;
            if (_profileLicenseExpiresAt is null)
            {
                AccountLicenseTimeRemaining = "sem validade definida";
                return;
            }

            // Updates the label once right away, then lets the timer refresh it.
            UpdateLicenseCountdown();
            _licenseCountdownTimer.Start();
        }

        /// <summary>
        /// For example, 3 days, 5 hours and 40 minutes left shows "faltam 3 dias, 5 horas". Zero or
        /// less flips to the expired warning and stops the timer.
        /// </summary>
        private void UpdateLicenseCountdown()
        {
            if (_profileLicenseExpiresAt is null)
                return;

            var remaining = _profileLicenseExpiresAt.Value - DateTimeOffset.Now;
            if (remaining <= TimeSpan.Zero)
            {
                IsAccountLicenseWarning = true;
                AccountLicenseTimeRemaining = "Licença expirada.";
                StopLicenseCountdown();
                return;
            }

            IsAccountLicenseWarning = false;
            AccountLicenseTimeRemaining =
                $"faltam {Math.Max(0, remaining.Days)} dias, {Math.Max(0, remaining.Hours)} horas";
        }

        private void StopLicenseCountdown()
        {
            if (_licenseCountdownTimer.IsEnabled)
                _licenseCountdownTimer.Stop();
        }

        /// <summary>
        /// Launch failures are caught and reported in OperationStatus instead of thrown.
        /// </summary>
        private void EditAccountProfile()
        {
            try
            {
                Process.Start(new ProcessStartInfo(ApiClient.CustomerProfileUri.ToString()) { UseShellExecute = true });
                OperationStatus = "Abrindo seu perfil no navegador.";
            }
            catch
            {
                OperationStatus = "Não foi possível abrir o site do perfil.";
            }
        }

        private void OpenCustomerRegistrationPage()
        {
            try
            {
                Process.Start(new ProcessStartInfo(ApiClient.CustomerRegistrationUri.ToString()) { UseShellExecute = true });
                OperationStatus = "Abrindo o cadastro completo na Área do Cliente.";
            }
            catch
            {
                OperationStatus = "Não foi possível abrir a página de cadastro.";
            }
        }

        /// <summary>
        /// The start folder is the current archive's folder if that file exists, else the backup
        /// destination if that folder exists, else the default backup directory. Under Windows PE
        /// the in-app picker is used instead of the system dialog.
        /// </summary>
        private void BrowseRestoreArchive()
        {
            var initialDirectory = File.Exists(RestoreArchivePath)
                ? Path.GetDirectoryName(RestoreArchivePath)
                : Directory.Exists(BackupDestinationPath) ? BackupDestinationPath : _paths.BackupDirectory;

            if (IsRunningInWindowsPe)
            {
                OpenFilePicker(FilePickerMode.RestoreImage, FindWinPeRestoreImageDirectory(initialDirectory ?? _paths.BackupDirectory));
                return;
            }

            var dialog = new OpenFileDialog
            {
                Title = "Selecionar pacote ou imagem",
                Filter = "Imagens Lorvimex (*.brdx;*.brudimg;*.lorvimex)|*.brdx;*.brudimg;*.lorvimex|Todos os arquivos (*.*)|*.*",
                CheckFileExists = true,
                InitialDirectory = initialDirectory ?? _paths.BackupDirectory
            };

            // A chosen file is added to history before the refresh, so it appears in the list.
            if (dialog.ShowDialog() == true)
            {
                RestoreArchivePath = dialog.FileName;
                _historyStore.EnsureImageInHistory(RestoreArchivePath);
                RefreshHistory();
            }
        }

        /// <summary>
        /// Each open starts with empty back and forward history. Under Windows PE removable storage
        /// is rescanned in the background after the picker is shown.
        /// </summary>
        private void OpenFilePicker(FilePickerMode mode, string? startDirectory)
        {
            _filePickerMode = mode;
            OnPropertyChanged(nameof(FilePickerConfirmLabel));
            FilePickerTitle = mode == FilePickerMode.Folder ? "Escolher pasta" : "Escolher imagem";
            FilePickerSubtitle = mode == FilePickerMode.Folder
                ? "Navegue até a pasta que receberá backups e imagens."
                : "Selecione uma imagem Lorvimex para restaurar.";
            RefreshFilePickerLocations();
            _filePickerBackHistory.Clear();
            _filePickerForwardHistory.Clear();
            LoadFilePickerDirectory(startDirectory);
            IsFilePickerOpen = true;

            if (IsRunningInWindowsPe)
                _ = RefreshFilePickerStorageAsync(true);
        }

        /// <summary>
        /// Shutdown cancellation returns without reloading the list. Any other rescan error is
        /// logged, and the locations and current folder are still reloaded.
        /// </summary>
        private async Task RefreshFilePickerStorageAsync(bool rescanRemovableStorage = true)
        {
            if (IsRunningInWindowsPe && rescanRemovableStorage)
            {
                FilePickerStatus = "Procurando discos externos conectados...";
                try
                {
                    await new WindowsDiskOnlineService().RefreshRemovableStorageAsync(_lifetimeCts.Token);
                }
                catch (OperationCanceledException) when (_lifetimeCts.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    App.Log("Atualização de armazenamento do seletor WinPE: " + ex.Message);
                }
            }

            RefreshFilePickerLocations();
            LoadFilePickerDirectory(FilePickerCurrentDirectory);
        }

        /// <summary>
        /// Lists ready drives by name. Under Windows PE it adds the PXE backup folder unless a
        /// connected share already matches it, ignoring case and a trailing backslash, and then
        /// adds every connected share.
        /// </summary>
        private void RefreshFilePickerLocations()
        {
            FilePickerLocations.Clear();
            foreach (var drive in DriveInfo.GetDrives()
                .Where(drive => drive.IsReady)
                .OrderBy(drive => drive.Name))
            {
                FilePickerLocations.Add(new FilePickerLocationViewModel(drive));
            }

            if (IsRunningInWindowsPe)
            {
                var pxeBackup = WinPePxeShareService.FindBackupDirectory(_runtimeWinPeManifest, _pxeImageDirectory, null);
                if (pxeBackup is not null && !_connectedNetworkShares.Contains(pxeBackup.TrimEnd('\\'), StringComparer.OrdinalIgnoreCase))
                    FilePickerLocations.Add(new FilePickerLocationViewModel(pxeBackup));

                foreach (var share in _connectedNetworkShares)
                    FilePickerLocations.Add(new FilePickerLocationViewModel(share));
            }
        }
    }
}
