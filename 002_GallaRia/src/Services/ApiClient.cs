using System;
using System.Net;
using System.Text.Json.Serialization;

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
}
