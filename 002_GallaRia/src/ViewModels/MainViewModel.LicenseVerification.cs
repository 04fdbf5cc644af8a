/*
 * Decides, at startup and on user action, whether the program is unlocked by a license, and leaves
 * IsLicenseGateOpen true whenever no license is confirmed. On a normal Windows start it tries a
 * saved account session first and then a stored key, which it checks against the license server
 * with this machine's fingerprints. Under Windows PE it instead checks the manifest carried by the
 * boot media against the connected disks. IsLicenseChecking wraps each check so the content stays
 * blocked until the check ends. Manual key entry and Google login lead to the same unlock path,
 * and a server notification re-reads the account profile.
 */
using System.Windows.Input;
using GallaRia.Services;

namespace GallaRia.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Verificação de licença da abertura. O conteúdo fica bloqueado (IsLicenseChecking) até ela terminar; sem
    /// licença válida o portão de licença permanece aberto.
    /// </summary>
    private async Task VerifyStartupLicenseAsync()
    {
        // Windows PE skips the session and stored-key paths entirely, so the media manifest is the
        // only license source there.
        if (IsRunningInWindowsPe)
        {
            await VerifyWinPeRuntimeLicenseAsync();
            return;
        }

        // Set before the try so the finally clears it on every outcome, including cancellation.
        IsLicenseChecking = true;
        try
        {
            var session = _accountStore.LoadSession();
            // A missing or expired session goes to the else branch. A session that is still valid
            // but fails to activate skips the stored-key attempt and falls through to the gate
            // below.
            if (session is not null && session.ExpiresAt > DateTimeOffset.UtcNow)
            {
                if (await LoadAccountAndActivateAsync(session.Token))
                {
                    return;
                }
            }
            else
            {
                var storedKey = _accountStore.LoadLicenseKey();
                // The stored key is rechecked without saving it again (false). It is skipped when
                // the store reports an owner lifetime license, and a blank key goes straight to
                // login.
                if (!string.IsNullOrWhiteSpace(storedKey) && !_accountStore.IsOwnerLifetimeLicense()
                    && await VerifyAndUnlockLicenseAsync(storedKey, false))
                {
                    return;
                }

                ShowAccountLogin();
            }

            // Reached whenever no path returned early. With an account logged in the
            // manual-license view is shown, otherwise the login view; clearMessages false keeps
            // any error set during the attempts above.
            IsLicenseGateOpen = true;
            ShowAuthenticationView(IsAccountLoggedIn ? AuthenticationView.ManualLicense : AuthenticationView.Login, clearMessages: false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Any non-cancellation failure opens the gate with the reason, so the program stays
            // blocked rather than unlocked.
            LicenseActivationError = "Não foi possível verificar a licença: " + exception.Message;
            IsLicenseGateOpen = true;
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            IsLicenseChecking = false;
        }
    }

    /// <summary>No WinPE a licença é a da mídia: manifesto atual, prazo offline válido e a mídia física (ou a VM do teste QEMU) conectada.</summary>
    private async Task VerifyWinPeRuntimeLicenseAsync()
    {
        IsLicenseChecking = true;
        try
        {
            var manifest = _runtimeWinPeManifest;
            if (manifest is null)
            {
                DenyWinPeRuntimeLicense(SupportErrorCodes.Format(SupportErrorCodes.WinPeRuntimeManifest,
                    "Manifesto da mídia não encontrado. Recrie a mídia na máquina licenciada."));
                return;
            }

            // The disk inventory must be ready before authorization, because the manifest is
            // matched against the disks connected at this moment.
            await WaitForInitialDiskSnapshotAsync();
            var connectedDisks = Disks.ToArray();
            // Only affects the wording of the success status; authorization itself is decided on
            // the next line.
            var qemuBootValidated = WinPeManifestService.IsQemuBootTestEnvironment();
            if (!WinPeManifestService.IsRuntimeMediaAuthorized(manifest, connectedDisks))
            {
                // When authorization fails, license freshness picks the reason: a fresh license
                // means the disk does not match, a stale one means the offline period has ended.
                DenyWinPeRuntimeLicense(WinPeManifestService.IsLicenseFresh(manifest)
                    ? SupportErrorCodes.Format(SupportErrorCodes.WinPeRuntimeMedia, "Esta mídia não corresponde ao dispositivo autorizado na criação.")
                    : SupportErrorCodes.Format(SupportErrorCodes.WinPeRuntimeLicense, "A licença offline desta mídia expirou."));
                return;
            }

            // Key and expiry come from the manifest alone; no server is contacted in this path.
            _activeLicenseKey = manifest.LicenseKey;
            _winPeLicenseExpiresAt = manifest.LicenseExpiresAtUtc;
            LicenseActivationError = string.Empty;
            IsLicenseGateOpen = false;
            OperationStatus = (qemuBootValidated ? "WinPE validado no teste de boot QEMU até " : "WinPE validado offline para esta mídia até ")
                + $"{manifest.LicenseExpiresAtUtc?.ToLocalTime():dd/MM/yyyy HH:mm}.";
            _licenseCountdownTimer.Start();
        }
        catch (Exception exception)
        {
            // Unlike the startup path, this catch has no filter, so cancellation also denies the
            // license.
            DenyWinPeRuntimeLicense(SupportErrorCodes.Format(SupportErrorCodes.WinPeRuntimeLicense, "Não foi possível verificar a licença: " + exception.Message));
        }
        finally
        {
            IsLicenseChecking = false;
            // Runs after both success and denial so the UI reflects whichever state was just set.
            NotifyWinPeLicenseStateChanged();
        }
    }

    /// <summary>
    /// Clears the key and expiry together and shows the same message as both error and status.
    /// </summary>
    private void DenyWinPeRuntimeLicense(string message)
    {
        _activeLicenseKey = string.Empty;
        _winPeLicenseExpiresAt = null;
        LicenseActivationError = message;
        IsLicenseGateOpen = true;
        OperationStatus = message;
    }

    /// <summary>Confere a chave no servidor de licenças com a identidade desta máquina e só então libera o programa.</summary>
    private async Task<bool> VerifyAndUnlockLicenseAsync(string licenseKey, bool persistLicenseKey)
    {
        IsLicenseChecking = true;
        LicenseActivationError = string.Empty;
        try
        {
            // Sends both the current fingerprint (created on first use) and the legacy one.
            // Exceptions are not caught here; they reach the caller after the finally resets
            // IsLicenseChecking.
            var result = await _apiClient.VerifyLicenseAsync(
                licenseKey,
                _accountStore.GetOrCreateDeviceFingerprint(),
                _lifetimeCts.Token,
                _accountStore.GetLegacyDeviceFingerprint());
            // A failed request, or a reply whose Valid is false or null, counts as refusal. The
            // server's own Error text is preferred over the transport ErrorMessage.
            if (!result.IsSuccess || result.Value?.Valid != true)
            {
                var apiError = result.Value?.Error;
                HandleLicenseVerificationFailure(string.IsNullOrWhiteSpace(apiError) ? result.ErrorMessage : apiError);
                return false;
            }

            _activeLicenseKey = licenseKey;
            // Only manual activation passes true; the startup path passes false because the key is
            // already the stored one.
            if (persistLicenseKey)
            {
                _accountStore.SaveLicenseKey(licenseKey);
            }

            LicenseActivationError = string.Empty;
            IsLicenseExpiredDialogOpen = false;
            IsLicenseGateOpen = false;
            // The periodic recheck starts only after a successful check; the failure handler stops
            // it.
            StartLicenseRecheckTimer();
            OperationStatus = result.Value.ExpiresAt is null
                ? "Licença validada."
                : $"Licença validada até {result.Value.ExpiresAt.Value.ToLocalTime():dd/MM/yyyy HH:mm}.";
            // Asks WPF to re-evaluate CanExecute on commands now that the gate has changed.
            CommandManager.InvalidateRequerySuggested();
            return true;
        }
        finally
        {
            IsLicenseChecking = false;
        }
    }

    /// <summary>Licença recusada: o portão volta a bloquear o programa e, se expirou, o aviso de renovação aparece.</summary>
    private void HandleLicenseVerificationFailure(string message)
    {
        // Stopping the recheck first keeps a refused license from being rechecked on the timer
        // while the gate is open.
        StopLicenseRecheckTimer();
        LicenseActivationError = message;
        IsLicenseGateOpen = true;
        // The renewal dialog opens only when the text is recognised as an expiry; other refusals
        // are shown inline only.
        if (IsExpiredLicenseMessage(message))
        {
            LicenseExpiredStatus = message;
            IsLicenseExpiredDialogOpen = true;
        }

        OperationStatus = message;
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>Ativação manual pela chave digitada no portão de licença.</summary>
    private async Task ActivateLicenseAsync()
    {
        // In Windows PE the key comes only from the media manifest, so typed keys are refused
        // outright.
        if (IsRunningInWindowsPe)
        {
            LicenseActivationError = "O WinPE usa somente a licença emitida para a mídia. Atualize-a na máquina onde a mídia foi criada.";
            return;
        }

        var key = LicenseKeyInput.Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            LicenseActivationError = "Informe a chave da licença.";
            return;
        }

        // IsAccountBusy is shared with Google login, so only one account operation runs at a time;
        // a second click is ignored silently.
        if (IsAccountBusy)
        {
            return;
        }

        IsAccountBusy = true;
        try
        {
            if (await VerifyAndUnlockLicenseAsync(key, true))
            {
                // The input is cleared only on success, which leaves a rejected key in the box for
                // correction.
                LicenseKeyInput = string.Empty;
                AuthenticationMessage = string.Empty;
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            LicenseActivationError = "Não foi possível ativar a licença: " + exception.Message;
        }
        finally
        {
            IsAccountBusy = false;
        }
    }

    /// <summary>Login com Google pelo navegador (PKCE); o servidor troca o código e abre a sessão da conta.</summary>
    private async Task BeginGoogleLoginAsync()
    {
        if (IsRunningInWindowsPe || IsAccountBusy)
        {
            return;
        }

        IsAccountBusy = true;
        AccountLoginError = string.Empty;
        LicenseActivationError = string.Empty;
        AuthenticationMessage = "Conclua o login do Google no navegador.";
        try
        {
            // The public config supplies the desktop client id; a successful reply without an id
            // is reported as login being unavailable.
            var config = await _apiClient.GetPublicConfigAsync(_lifetimeCts.Token);
            if (!config.IsSuccess || string.IsNullOrWhiteSpace(config.Value?.GoogleDesktopClientId))
            {
                LicenseActivationError = config.IsSuccess ? "O login com Google não está disponível no momento." : config.ErrorMessage;
                return;
            }

            // Three steps in order: the browser authorization yields a code, the server exchanges
            // it for an IdToken, and GoogleAuthAsync turns that token into an account session.
            var code = await _googleAuthService.AuthorizeAsync(config.Value.GoogleDesktopClientId, _lifetimeCts.Token);
            var exchange = await _apiClient.ExchangeGoogleDesktopCodeAsync(code, _lifetimeCts.Token);
            if (!exchange.IsSuccess || exchange.Value is null)
            {
                LicenseActivationError = exchange.ErrorMessage;
                return;
            }

            var login = await _apiClient.GoogleAuthAsync(exchange.Value.IdToken, _lifetimeCts.Token);
            if (!login.IsSuccess || login.Value is null)
            {
                LicenseActivationError = login.ErrorMessage;
                return;
            }

            // The session is saved before activation, so a later startup can reuse it even if
            // activation below fails.
            _accountStore.SaveSession(new AccountSession(login.Value.Token, login.Value.ExpiresAt));
            AuthenticationMessage = string.Empty;
            // The welcome trial modal appears only for a new user whose activation succeeded.
            if (await LoadAccountAndActivateAsync(login.Value.Token) && login.Value.IsNewUser)
            {
                ShowWelcomeTrialModal();
            }
        }
        catch (OperationCanceledException) when (_lifetimeCts.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            AuthenticationMessage = string.Empty;
            LicenseActivationError = "Não foi possível entrar com o Google: " + exception.Message;
        }
        finally
        {
            IsAccountBusy = false;
        }
    }

    /// <summary>Uma notificação mudou a conta no servidor (licença, pedido): relê o perfil da sessão atual.</summary>
    private async Task SynchronizeAccountSessionAfterNotificationAsync()
    {
        try
        {
            var session = _accountStore.LoadSession();
            if (session is null)
            {
                return;
            }

            var result = await _apiClient.GetMeAsync(session.Token, _lifetimeCts.Token);
            // An unauthorized reply discards the stored session and returns to login; other
            // failures leave the profile untouched.
            if (result.IsUnauthorized)
            {
                _accountStore.ClearSession();
                ShowAccountLogin("Sessão expirada. Entre novamente.");
                return;
            }

            if (result.IsSuccess && result.Value is not null)
            {
                ApplyAccountProfile(result.Value);
            }
        }
        catch (OperationCanceledException) when (_lifetimeCts.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Failures here are only logged, with no change to the UI.
            App.Log("Sincronização da conta após notificação falhou: " + exception.Message);
        }
    }
}
