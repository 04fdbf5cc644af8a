/*
 * Exercises ApiClient against a fake HttpMessageHandler, so no request reaches the network.
 * RunAllAsync runs each check in turn. Each check builds a client over a StubHandler whose factory
 * can inspect the outgoing request with Assert and then return a canned JSON reply built by Json.
 * A failed Assert throws InvalidOperationException, which stops the run and makes the method
 * return exit code 2. Together the checks fix the endpoint URLs, request body fields, bearer
 * authentication, and how the client turns error bodies, legacy empty arrays, offset-less dates
 * and timeouts into its result.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GallaRia.Services;

namespace GallaRia.Tests;

public static class ApiClientSelfTests
{
    /// <summary>
    /// Returns 0 when every check passes and 2 at the first failure. Checks run one after another,
    /// so those after a failing one never run or print.
    /// </summary>
    public static async Task<int> RunAllAsync(TextWriter output)
    {
        // Each label is printed verbatim before its check runs, so the labels double as the
        // console report.
        var tests = new (string Name, Func<Task> Action)[]
        {
            ("API usa HTTPS e interpreta registro trial", RegisterUsesHttpsAndParsesTrial),
            ("API expõe URLs públicas do perfil e cadastro", CustomerProfileUrlUsesHttps),
            ("API registra mídia WinPE na conta", WinPeMediaRegistrationContract),
            ("API interpreta conclusão obrigatória do Google", GoogleCompletionFlagsAreParsed),
            ("API troca código Google no servidor sem expor segredo", GoogleDesktopExchangeContract),
            ("API preserva erro JSON em resposta 403", ErrorBodyIsPreserved),
            ("API aceita notificações vazias no formato legado", EmptyNotificationArrayIsAccepted),
            ("API aceita data legada do MySQL", LegacyMySqlDateIsAccepted),
            ("API preserva erro de código de recuperação", ResetErrorBodyIsPreserved),
            ("API traduz timeout para falha de conexão", TimeoutIsFriendly)
        };

        try
        {
            foreach (var test in tests)
            {
                // The label is written without a newline so that "OK" or "FALHOU" finishes the
                // same line.
                await output.WriteAsync($"[TEST] {test.Name}... ");
                await test.Action();
                await output.WriteLineAsync("OK");
            }

            await output.WriteLineAsync("Todos os testes do cliente da API passaram.");
            await output.WriteLineAsync();
            return 0;
        }
        catch (Exception ex)
        {
            // Any exception ends the loop, whether it is an Assert message or something thrown by
            // ApiClient itself, and ToString adds the stack trace.
            await output.WriteLineAsync("FALHOU");
            await output.WriteLineAsync(ex.ToString());
            return 2;
        }
    }

    private static async Task RegisterUsesHttpsAndParsesTrial()
    {
        // These asserts run inside SendAsync. If the client turns that exception into an error
        // result, the success check after the call still fails the test.
        var handler = new StubHandler(request =>
        {
            Assert(request.RequestUri?.Scheme == Uri.UriSchemeHttps, "registro não usou HTTPS");
            Assert(request.RequestUri?.AbsoluteUri == "https://conta.servico.example/register.php", "URL de registro incorreta");
            // The reply uses 201 Created rather than 200, so the client must treat that status as
            // success too.
            return Json(HttpStatusCode.Created, "{\"message\":\"Conta criada.\",\"user_id\":7,\"trial_license_key\":\"TRIAL-1\",\"trial_expires_at\":\"2026-07-13T12:00:00Z\"}");
        });

        using var client = new ApiClient(new HttpClient(handler));
        var result = await client.RegisterAsync(
            "pessoa@example.com",
            "senha-nao-registrada",
            "Pessoa de Teste",
            "52998224725",
            "11999999999");

        // The client's own ErrorMessage becomes the failure text, so a failed call reports why it
        // failed.
        Assert(result.IsSuccess && result.Value is not null, result.ErrorMessage);
        var value = result.Value ?? throw new InvalidOperationException("registro sem corpo");
        Assert(value.TrialLicenseKey == "TRIAL-1", "chave trial não foi interpretada");
        // DateTimeOffset equality compares instants, and the expected value carries a Z offset.
        Assert(value.TrialExpiresAt == DateTimeOffset.Parse("2026-07-13T12:00:00Z"), "validade trial incorreta");
    }

    /// <summary>
    /// Only the static URIs are checked and no request is sent. The completed task lets the method
    /// fit the Func&lt;Task&gt; list.
    /// </summary>
    private static Task CustomerProfileUrlUsesHttps()
    {
        Assert(
            ApiClient.CustomerProfileUri.AbsoluteUri == "https://conta.servico.example/profile.html",
            "URL do perfil do cliente incorreta");
        Assert(
            ApiClient.CustomerRegistrationUri.AbsoluteUri == "https://conta.servico.example/profile.html?mode=signup",
            "URL do cadastro completo incorreta");
        return Task.CompletedTask;
    }

    private static async Task WinPeMediaRegistrationContract()
    {
        var handler = new StubHandler(request =>
        {
            Assert(request.RequestUri?.AbsoluteUri == "https://conta.servico.example/winpe_media_register.php", "URL de registro WinPE incorreta");
            // The factory is synchronous, so the body is read by blocking. Missing content becomes
            // an empty string, which makes the Contains checks fail instead of throwing.
            var body = request.Content?.ReadAsStringAsync().GetAwaiter().GetResult() ?? "";
            // The checks match compact "key":"value" text exactly. Added whitespace or a different
            // property naming would fail them.
            Assert(body.Contains("\"media_uid\":\"MEDIA-1\"", StringComparison.Ordinal), "UID da mídia não foi enviado");
            Assert(body.Contains("\"license_key\":\"KEY-1\"", StringComparison.Ordinal), "licença da mídia não foi enviada");
            Assert(body.Contains("\"source_device_fingerprint\":\"DEVICE-1\"", StringComparison.Ordinal), "máquina autorizadora da mídia não foi enviada");
            // The token passed as accessToken must arrive as a Bearer Authorization header.
            Assert(
                request.Headers.Authorization?.Scheme == "Bearer" &&
                request.Headers.Authorization.Parameter == "TOKEN-1",
                "registro WinPE não autenticou o usuário");
            return Json(HttpStatusCode.OK, "{\"message\":\"Mídia WinPE registrada.\",\"active\":true}");
        });

        using var client = new ApiClient(new HttpClient(handler));
        // Only the license key, media UID and the final fingerprint argument are checked in the
        // body. The other fields are sent but not asserted.
        var result = await client.RegisterWinPeMediaAsync(
            new WinPeMediaRegistrationRequest(
                "KEY-1",
                "MEDIA-1",
                "INSTANCE-1",
                "HASH-1",
                "PC-TESTE",
                DateTimeOffset.UtcNow.AddDays(7),
                null,
                false,
                "DEVICE-1"),
            accessToken: "TOKEN-1");
        // Of the reply, only the active flag is checked.
        Assert(result.IsSuccess && result.Value?.Active == true, result.ErrorMessage);
    }

    private static async Task GoogleCompletionFlagsAreParsed()
    {
        // ClientReturning ignores the request, so this check covers only how the reply is parsed.
        using var client = ClientReturning(HttpStatusCode.OK, "{\"message\":\"Complete o cadastro.\",\"token\":\"T\",\"expires_at\":\"2026-07-13T12:00:00Z\",\"requires_password_setup\":true,\"requires_profile_completion\":true}");
        var result = await client.GoogleAuthAsync("token-google");
        Assert(result.Value?.RequiresPasswordSetup == true, "criação de senha do Google não foi reconhecida");
        Assert(result.Value?.RequiresProfileCompletion == true, "complemento de cadastro não foi reconhecido");
    }

    private static async Task GoogleDesktopExchangeContract()
    {
        var handler = new StubHandler(request =>
        {
            Assert(request.RequestUri?.AbsoluteUri == "https://conta.servico.example/google_desktop_exchange.php", "troca OAuth não foi enviada ao servidor");
            var body = request.Content?.ReadAsStringAsync().GetAwaiter().GetResult() ?? "";
            Assert(body.Contains("\"code_verifier\":\"verifier-123\"", StringComparison.Ordinal), "verificador PKCE não foi enviado");
            // OrdinalIgnoreCase makes any casing of client_secret in the body fail the check.
            Assert(!body.Contains("client_secret", StringComparison.OrdinalIgnoreCase), "segredo OAuth não pode sair do servidor");
            return Json(HttpStatusCode.OK, "{\"id_token\":\"token-google\"}");
        });

        using var client = new ApiClient(new HttpClient(handler));
        var result = await client.ExchangeGoogleDesktopCodeAsync(
            new GoogleAuthorizationCode("code-123", "verifier-123", "http://127.0.0.1:49152/"));
        Assert(result.Value?.IdToken == "token-google", result.ErrorMessage);
    }

    private static async Task ErrorBodyIsPreserved()
    {
        // The client must surface the server's "error" string for a 403, not a generic status
        // message.
        using var client = ClientReturning(HttpStatusCode.Forbidden, "{\"valid\":false,\"error\":\"Limite de ativações atingido para esta licença.\"}");
        var result = await client.VerifyLicenseAsync("KEY", "device");
        Assert(result.IsSuccess == false, "resposta 403 foi tratada como sucesso");
        Assert(result.ErrorMessage == "Limite de ativações atingido para esta licença.", "corpo de erro 403 foi descartado");
    }

    private static async Task EmptyNotificationArrayIsAccepted()
    {
        using var client = ClientReturning(
            HttpStatusCode.OK,
            "{\"user\":{\"id\":7,\"email\":\"qa@example.com\",\"display_name\":\"QA\",\"google_linked\":false,\"is_admin\":false},\"licenses\":[],\"notification_states\":[],\"upgrade_requests\":[]}");
        var result = await client.GetMeAsync("TOKEN");
        Assert(result.IsSuccess && result.Value is not null, result.ErrorMessage);
        var me = result.Value ?? throw new InvalidOperationException("consulta da conta sem corpo");
        // The property pattern fails on null as well as on a non-empty collection, so the client
        // must yield an empty collection.
        Assert(me.NotificationStates is { Count: 0 }, "lista vazia legada de notificações não foi convertida em dicionário vazio");
    }

    private static async Task LegacyMySqlDateIsAccepted()
    {
        // expires_at has a space separator and no offset. The expected value uses TimeSpan.Zero,
        // so the client must read it as UTC, not local time.
        using var client = ClientReturning(HttpStatusCode.OK, "{\"valid\":true,\"plan\":\"PRO\",\"expires_at\":\"2026-07-26 14:41:41\"}");
        var result = await client.VerifyLicenseAsync("KEY", "device");
        Assert(result.IsSuccess && result.Value?.Valid == true, result.ErrorMessage);
        var value = result.Value ?? throw new InvalidOperationException("verificação sem corpo");
        Assert(
            value.ExpiresAt == new DateTimeOffset(2026, 7, 26, 14, 41, 41, TimeSpan.Zero),
            "data MySQL não foi interpretada como UTC");
    }

    private static async Task ResetErrorBodyIsPreserved()
    {
        using var client = ClientReturning(HttpStatusCode.BadRequest, "{\"error\":\"Código inválido ou expirado.\"}");
        // Only ErrorMessage is asserted; IsSuccess is left unchecked here.
        var result = await client.ResetPasswordAsync("pessoa@example.com", "000000", "nova-senha");
        Assert(result.ErrorMessage == "Código inválido ou expirado.", "erro de recuperação não chegou à interface");
    }

    private static async Task TimeoutIsFriendly()
    {
        // TaskCanceledException is what HttpClient raises when a request times out. The generic
        // return type lets this local function stand in as the response factory.
        static TResult ThrowTimeout<TResult>(HttpRequestMessage _)
        {
            throw new TaskCanceledException("timeout");
        }

        var handler = new StubHandler(ThrowTimeout<HttpResponseMessage>);

        using var client = new ApiClient(new HttpClient(handler));
        // The client must catch the cancellation and return the fixed connection-failure message
        // instead of letting it escape.
        var result = await client.ForgotPasswordAsync("pessoa@example.com");
        Assert(result.ErrorMessage == "Não foi possível conectar ao servidor.", "timeout não recebeu mensagem amigável");
    }

    /// <summary>
    /// Returns the same status and body for every request, without inspecting it.
    /// </summary>
    private static ApiClient ClientReturning(HttpStatusCode statusCode, string body) =>
        new(new HttpClient(new StubHandler(_ => Json(statusCode, body))));

    /// <summary>
    /// Sets the Content-Type to application/json with a UTF-8 charset.
    /// </summary>
    private static HttpResponseMessage Json(HttpStatusCode statusCode, string body) => new(statusCode)
    {
        Content = new StringContent(body, Encoding.UTF8, "application/json")
    };

    /// <summary>
    /// Throwing, rather than returning a flag, stops the check at the first false condition and
    /// carries the message to RunAllAsync.
    /// </summary>
    private static void Assert(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }

    /// <summary>
    /// The factory both inspects the request and produces the response. The handler makes no other
    /// decisions.
    /// </summary>
    private sealed class StubHandler : HttpMessageHandler
    {
        private readonly Func<HttpRequestMessage, HttpResponseMessage> _responseFactory;

        public StubHandler(Func<HttpRequestMessage, HttpResponseMessage> responseFactory)
        {
            _responseFactory = responseFactory;
        }

        /// <summary>
        /// The cancellation token is ignored, so the client's own timeout never fires here. An
        /// exception from the factory propagates straight out of the send.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            return Task.FromResult(_responseFactory(request));
        }
    }
}
