using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace GallaRia.Services
{
    /// <summary>
    /// Resultado padronizado de chamadas HTTP para o backend da licença.
    /// </summary>
    /// <typeparam name="T">Tipo esperado em caso de sucesso.</typeparam>
    /// <param name="IsSuccess">Indica se a operação HTTP foi concluída com sucesso.</param>
    /// <param name="Value">Payload desserializado retornado pela API.</param>
    /// <param name="ErrorMessage">Mensagem amigável para exibição ao usuário.</param>
    /// <param name="StatusCode">Código HTTP retornado pelo backend quando disponível.</param>
    public sealed record ApiResult<T>(bool IsSuccess, T? Value, string ErrorMessage, HttpStatusCode? StatusCode)
    {
        /// <summary>
        /// Indica se o backend rejeitou a credencial atual com HTTP 401.
        /// </summary>
        public bool IsUnauthorized => StatusCode == HttpStatusCode.Unauthorized;

        /// <summary>
        /// Cria um resultado de sucesso sem mensagem.
        /// </summary>
        /// <param name="value">Payload retornado pela API.</param>
        /// <param name="statusCode">Código HTTP recebido.</param>
        /// <returns>Instância imutável representando sucesso.</returns>
        public static ApiResult<T> Success(T? value, HttpStatusCode statusCode)
            => new(true, value, string.Empty, statusCode);

        /// <summary>
        /// Cria um resultado de falha com mensagem amigável para a camada de UI.
        /// </summary>
        /// <param name="errorMessage">Descrição amigável do problema.</param>
        /// <param name="statusCode">Código HTTP recebido, quando houver resposta do servidor.</param>
        /// <returns>Instância imutável representando falha.</returns>
        public static ApiResult<T> Failure(string errorMessage, HttpStatusCode? statusCode)
            => Failure(errorMessage, statusCode, default);

        /// <summary>
        /// Cria um resultado de falha preservando o payload retornado pela API, quando existir.
        /// </summary>
        /// <param name="errorMessage">Descrição amigável do problema.</param>
        /// <param name="statusCode">Código HTTP recebido, quando houver resposta do servidor.</param>
        /// <param name="value">Payload opcional retornado mesmo em erro lógico, como activations atuais.</param>
        /// <returns>Instância imutável representando falha.</returns>
        public static ApiResult<T> Failure(string errorMessage, HttpStatusCode? statusCode, T? value)
            => new(false, value, string.IsNullOrWhiteSpace(errorMessage) ? "Não foi possível concluir a solicitação." : errorMessage, statusCode);
    }

    /// <summary>
    /// Payload de cadastro do cliente.
    /// </summary>
    /// <param name="Email">E-mail a cadastrar.</param>
    /// <param name="Password">Senha informada pelo usuário.</param>
    /// <param name="FullName">Nome completo do cliente.</param>
    /// <param name="Document">Documento do cliente.</param>
    /// <param name="Whatsapp">Número de WhatsApp do cliente.</param>
    public sealed record RegisterRequest(
        string Email,
        string Password,
        [property: JsonPropertyName("full_name")] string FullName = "",
        string Document = "",
        string Whatsapp = "");

    /// <summary>
    /// Resposta do cadastro do cliente.
    /// O trial pode vir preenchido.
    /// </summary>
    /// <param name="Message">Mensagem curta retornada pela API.</param>
    /// <param name="UserId">Id do usuário criado no backend.</param>
    /// <param name="TrialLicenseKey">Chave de trial gerada automaticamente no cadastro, quando configurado.</param>
    /// <param name="TrialExpiresAt">Validade do trial gerado automaticamente.</param>
    /// <param name="TrialGranted">Indica se a API gerou/ativou o trial automaticamente.</param>
    public sealed record RegisterResponse(
        [property: JsonPropertyName("message")] string Message,
        [property: JsonPropertyName("user_id")] int UserId,
        [property: JsonPropertyName("trial_license_key")] string? TrialLicenseKey,
        [property: JsonPropertyName("trial_expires_at")] DateTimeOffset? TrialExpiresAt,
        [property: JsonPropertyName("trial_granted")] bool TrialGranted = false);

    /// <summary>
    /// Payload de autenticação por e-mail e senha.
    /// </summary>
    /// <param name="Email">E-mail cadastrado.</param>
    /// <param name="Password">Senha informada pelo usuário.</param>
    public sealed record LoginRequest(string Email, string Password);

    /// <summary>
    /// Payload com ID token emitido pelo Google Identity Services.
    /// </summary>
    /// <param name="IdToken">Token JWT emitido pelo Google para este cliente desktop.</param>
    public sealed record GoogleAuthRequest([property: JsonPropertyName("id_token")] string IdToken);

    /// <summary>
    /// Payload usado para trocar o código OAuth do fluxo de navegador por ID token validado pela API.
    /// </summary>
    /// <param name="Code">Código de autorização recebido no redirect local.</param>
    /// <param name="CodeVerifier">Verificador PKCE gerado pelo aplicativo.</param>
    /// <param name="RedirectUri">Redirect local pré-registrado para o aplicativo.</param>
    public sealed record GoogleDesktopCodeRequest(string Code, [property: JsonPropertyName("code_verifier")] string CodeVerifier, [property: JsonPropertyName("redirect_uri")] string RedirectUri);

    /// <summary>
    /// Resposta com ID token emitido pelo Google para autenticação no backend.
    /// </summary>
    /// <param name="IdToken">Token JWT emitido pelo Google.</param>
    public sealed record GoogleTokenExchangeResponse([property: JsonPropertyName("id_token")] string IdToken);

    /// <summary>
    /// Cliente HTTP do servidor de contas e licenças. O endereço base é a configuração
    /// <see cref="BaseAddressVariable"/> do ambiente; sem ela, o servidor público do produto.
    /// </summary>
    public sealed class ApiClient(HttpClient httpClient) : IDisposable
    {
        public const string BaseAddressVariable = "LORVIMEX_LICENSE_API_URL";
        private const string DefaultBaseAddress = "https://conta.servico.example/";
        private const string ConnectionFailureMessage = "Não foi possível conectar ao servidor.";

        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
        {
            Converters = { new FlexibleDateTimeOffsetConverter() }
        };

        public ApiClient() : this(new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
        {
        }

        public static Uri BaseAddress { get; } = ResolveBaseAddress(Environment.GetEnvironmentVariable(BaseAddressVariable));
        public static Uri CustomerProfileUri => new(BaseAddress, "profile.html");
        public static Uri CustomerRegistrationUri => new(BaseAddress, "profile.html?mode=signup");

        public Task<ApiResult<RegisterResponse>> RegisterAsync(string email, string password, string fullName, string document, string whatsapp, CancellationToken cancellationToken = default)
            => SendAsync<RegisterResponse>(HttpMethod.Post, "register.php", new RegisterRequest(email, password, fullName, document, whatsapp), null, cancellationToken);

        public Task<ApiResult<PublicConfigResponse>> GetPublicConfigAsync(CancellationToken cancellationToken = default)
            => SendAsync<PublicConfigResponse>(HttpMethod.Get, "public_config.php", null, null, cancellationToken);

        public Task<ApiResult<LoginResponse>> GoogleAuthAsync(string idToken, CancellationToken cancellationToken = default)
            => SendAsync<LoginResponse>(HttpMethod.Post, "google_auth.php", new GoogleAuthRequest(idToken), null, cancellationToken);

        public Task<ApiResult<GoogleTokenExchangeResponse>> ExchangeGoogleDesktopCodeAsync(GoogleAuthorizationCode code, CancellationToken cancellationToken = default)
            => SendAsync<GoogleTokenExchangeResponse>(HttpMethod.Post, "google_desktop_exchange.php", new GoogleDesktopCodeRequest(code.Code, code.CodeVerifier, code.RedirectUri), null, cancellationToken);

        public Task<ApiResult<MessageResponse>> ForgotPasswordAsync(string email, CancellationToken cancellationToken = default)
            => SendAsync<MessageResponse>(HttpMethod.Post, "forgot_password.php", new ForgotPasswordRequest(email), null, cancellationToken);

        public Task<ApiResult<MessageResponse>> ResetPasswordAsync(string email, string code, string newPassword, CancellationToken cancellationToken = default)
            => SendAsync<MessageResponse>(HttpMethod.Post, "reset_password.php", new ResetPasswordRequest(email, code, newPassword), null, cancellationToken);

        public Task<ApiResult<MeResponse>> GetMeAsync(string accessToken, CancellationToken cancellationToken = default)
            => SendAsync<MeResponse>(HttpMethod.Get, "me.php", null, accessToken, cancellationToken);

        public Task<ApiResult<LogoutResponse>> LogoutAsync(string accessToken, CancellationToken cancellationToken = default)
            => SendAsync<LogoutResponse>(HttpMethod.Post, "logout.php", null, accessToken, cancellationToken);

        public Task<ApiResult<LicenseVerifyResponse>> VerifyLicenseAsync(string licenseKey, string deviceFingerprint, CancellationToken cancellationToken = default, string legacyDeviceFingerprint = "")
            => SendAsync<LicenseVerifyResponse>(HttpMethod.Post, "verify.php", new LicenseVerifyRequest(licenseKey, deviceFingerprint, Environment.MachineName, legacyDeviceFingerprint), null, cancellationToken);

        public Task<ApiResult<WinPeMediaRegistrationResponse>> RegisterWinPeMediaAsync(WinPeMediaRegistrationRequest request, CancellationToken cancellationToken = default, string? accessToken = null)
            => SendAsync<WinPeMediaRegistrationResponse>(HttpMethod.Post, "winpe_media_register.php", request, accessToken, cancellationToken);

        public Task<ApiResult<MessageResponse>> UpdateNotificationAsync(string accessToken, string key, string action, CancellationToken cancellationToken = default)
            => SendAsync<MessageResponse>(HttpMethod.Post, "notification_update.php", new { key, action }, accessToken, cancellationToken);

        public void Dispose() => httpClient.Dispose();

        internal static Uri ResolveBaseAddress(string? configured)
        {
            var value = string.IsNullOrWhiteSpace(configured) ? DefaultBaseAddress : configured.Trim();
            if (!value.EndsWith('/'))
                value += "/";
            return Uri.TryCreate(value, UriKind.Absolute, out var uri)
                ? uri
                : throw new InvalidOperationException($"Endereço do servidor de licenças inválido em {BaseAddressVariable}: {configured}");
        }

        private async Task<ApiResult<T>> SendAsync<T>(HttpMethod method, string path, object? body, string? accessToken, CancellationToken cancellationToken)
        {
            using var request = new HttpRequestMessage(method, new Uri(BaseAddress, path));
            if (body is not null)
                request.Content = new StringContent(JsonSerializer.Serialize(body, body.GetType(), JsonOptions), Encoding.UTF8, "application/json");
            if (!string.IsNullOrWhiteSpace(accessToken))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            HttpStatusCode? statusCode = null;
            try
            {
                using var response = await httpClient.SendAsync(request, cancellationToken);
                statusCode = response.StatusCode;
                var text = await response.Content.ReadAsStringAsync(cancellationToken);
                if (response.IsSuccessStatusCode)
                    return ApiResult<T>.Success(string.IsNullOrWhiteSpace(text) ? default : JsonSerializer.Deserialize<T>(text, JsonOptions), response.StatusCode);

                return ApiResult<T>.Failure(ReadError(text, response.StatusCode), response.StatusCode, TryRead<T>(text));
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return ApiResult<T>.Failure(ConnectionFailureMessage, null);
            }
            catch (HttpRequestException)
            {
                return ApiResult<T>.Failure(ConnectionFailureMessage, null);
            }
            catch (JsonException)
            {
                return ApiResult<T>.Failure("O servidor retornou uma resposta inválida.", statusCode);
            }
        }

        private static string ReadError(string text, HttpStatusCode statusCode)
        {
            var error = TryRead<ApiErrorResponse>(text)?.Error;
            if (!string.IsNullOrWhiteSpace(error))
                return error;
            return statusCode == HttpStatusCode.Unauthorized
                ? "Sessão expirada. Entre novamente."
                : $"O servidor recusou a solicitação (HTTP {(int)statusCode}).";
        }

        private static T? TryRead<T>(string text)
        {
            try
            {
                return string.IsNullOrWhiteSpace(text) ? default : JsonSerializer.Deserialize<T>(text, JsonOptions);
            }
            catch (JsonException)
            {
                return default;
            }
        }
    }
}
