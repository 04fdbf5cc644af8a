using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace GallaRia.Services;

/// <summary>Código OAuth recebido no redirect local, com o verificador PKCE que o servidor precisa para trocá-lo.</summary>
public sealed record GoogleAuthorizationCode(string Code, string CodeVerifier, string RedirectUri);

/// <summary>
/// Login Google do aplicativo desktop: abre o navegador, espera o redirect em 127.0.0.1 e devolve o código.
/// A troca do código por ID token fica no servidor (<see cref="ApiClient.ExchangeGoogleDesktopCodeAsync"/>).
/// </summary>
public sealed class GoogleDesktopAuthService
{
    private const string AuthorizationEndpoint = "https://accounts.google.com/o/oauth2/v2/auth";
    private static readonly TimeSpan BrowserTimeout = TimeSpan.FromMinutes(5);

    public async Task<GoogleAuthorizationCode> AuthorizeAsync(string clientId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(clientId))
            throw new InvalidOperationException("O login com Google não está configurado no servidor.");

        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        var state = Base64Url(RandomNumberGenerator.GetBytes(16));
        var redirectUri = $"http://127.0.0.1:{GetFreeLoopbackPort()}/";

        using var listener = new HttpListener();
        listener.Prefixes.Add(redirectUri);
        listener.Start();

        var authorizationUrl = AuthorizationEndpoint
            + "?client_id=" + Uri.EscapeDataString(clientId)
            + "&redirect_uri=" + Uri.EscapeDataString(redirectUri)
            + "&response_type=code&scope=" + Uri.EscapeDataString("openid email profile")
            + "&code_challenge=" + challenge + "&code_challenge_method=S256"
            + "&state=" + state + "&prompt=select_account";
        Process.Start(new ProcessStartInfo(authorizationUrl) { UseShellExecute = true });

        HttpListenerContext context;
        try
        {
            context = await listener.GetContextAsync().WaitAsync(BrowserTimeout, cancellationToken);
        }
        catch (TimeoutException)
        {
            throw new InvalidOperationException("O login com Google não foi concluído no navegador a tempo.");
        }

        var query = context.Request.QueryString;
        var code = query["code"];
        var accepted = string.Equals(query["state"], state, StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(code);
        var page = Encoding.UTF8.GetBytes(accepted
            ? "<html><body><h3>Login concluído. Você já pode voltar ao CloneMaster+.</h3></body></html>"
            : "<html><body><h3>O login com Google não foi concluído. Volte ao CloneMaster+ e tente novamente.</h3></body></html>");
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.ContentLength64 = page.Length;
        await context.Response.OutputStream.WriteAsync(page, cancellationToken);
        context.Response.Close();

        if (!accepted)
            throw new InvalidOperationException(query["error"] is { Length: > 0 } error
                ? $"O Google recusou o login: {error}."
                : "A resposta do Google não corresponde a este login.");
        return new GoogleAuthorizationCode(code!, verifier, redirectUri);
    }

    private static int GetFreeLoopbackPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        try { return ((IPEndPoint)probe.LocalEndpoint).Port; }
        finally { probe.Stop(); }
    }

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
