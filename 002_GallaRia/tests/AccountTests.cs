/*
 * Exercises the account client over a fake HttpMessageHandler, which inspects each request and
 * returns scripted responses. The account store is exercised on a temporary folder per test class
 * instance. The licence test walks the gate MainViewModel relies on through a refusal, a
 * revocation and a gateway failure. The recovery test pins the exact JSON bodies. The store tests
 * cover the owner lifetime record, session persistence, logout and a corrupted session file.
 * Dispose removes the folder afterwards.
 */
using System.Net;
using System.Text;
using GallaRia.Services;
using Xunit;

namespace GallaRia.Tests;

/// <summary>The account client over a fake HttpMessageHandler, the account store on a temporary AppPaths.</summary>
public sealed class AccountTests : IDisposable
{
    /// <summary>
    /// The GUID in the folder name keeps runs apart; AppPaths is rooted here, so every store file
    /// lands under it.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), $"gallaria-account-{Guid.NewGuid():N}");

    public void Dispose()
    {
        // Tests that never write to the store leave no folder, hence the existence check before
        // the recursive delete.
        if (Directory.Exists(_root))
            Directory.Delete(_root, true);
    }

    [Fact]
    public async Task ApiClientKeepsTheRequestContractOfItsSelfTest()
    {
        var output = new StringWriter();
        // RunAllAsync writes its report to the writer, and that text becomes the assertion
        // message, so a nonzero exit code shows which check failed.
        var exitCode = await ApiClientSelfTests.RunAllAsync(output);
        Assert.True(exitCode == 0, output.ToString());
    }

    [Fact]
    public async Task RefusedOrExpiredLicenceLeavesTheGateClosed()
    {
        // One response is dequeued per call, so the three VerifyLicenseAsync calls below must stay
        // in this order: a 200 that says invalid, a 403 revocation, then a 502 with an HTML body.
        var answers = new Queue<HttpResponseMessage>([
            Json(HttpStatusCode.OK, "{\"valid\":false,\"plan\":\"PRO\",\"expires_at\":\"2020-01-01 00:00:00\",\"error\":\"Licença expirada.\"}"),
            Json(HttpStatusCode.Forbidden, "{\"valid\":false,\"error\":\"Licença revogada.\"}"),
            new HttpResponseMessage(HttpStatusCode.BadGateway) { Content = new StringContent("<html>proxy</html>") }]);
        string? body = null;
        using var client = new ApiClient(new HttpClient(new FakeHandler(request =>
        {
            Assert.Equal(ApiClient.BaseAddress + "verify.php", request.RequestUri!.AbsoluteUri);
            // The captured body lets the first call's JSON fields be checked after it returns.
            body = request.Content!.ReadAsStringAsync().Result;
            return answers.Dequeue();
        })));

        // MainViewModel unlocks only on IsSuccess && Value.Valid == true and shows Value.Error ?? ErrorMessage.
        var expired = await client.VerifyLicenseAsync("KEY-1", "hw2:DEVICE", default, "LEGACY");
        Assert.Contains("\"legacy_device_fingerprint\":\"LEGACY\"", body);
        Assert.Contains("\"device_name\":", body);
        // A 200 reply can still carry valid:false, so success alone must not open the gate; the
        // server's text surfaces in Value.Error.
        Assert.False(expired.IsSuccess && expired.Value?.Valid == true);
        Assert.Equal("Licença expirada.", expired.Value?.Error);

        var revoked = await client.VerifyLicenseAsync("KEY-1", "hw2:DEVICE");
        Assert.False(revoked.IsSuccess);
        // For the 403 the text may arrive through the parsed body or through ErrorMessage, and the
        // fallback mirrors how the view picks it.
        Assert.Equal("Licença revogada.", revoked.Value?.Error ?? revoked.ErrorMessage);

        var serverDown = await client.VerifyLicenseAsync("KEY-1", "hw2:DEVICE");
        Assert.False(serverDown.IsSuccess);
        // The HTML body is not parsed, so Value is null and only the status code reaches
        // ErrorMessage.
        Assert.Null(serverDown.Value);
        Assert.Contains("502", serverDown.ErrorMessage);
    }

    [Fact]
    public async Task PasswordRecoverySendsTheCodeThenTheNewPassword()
    {
        var sent = new List<string>();
        using var client = new ApiClient(new HttpClient(new FakeHandler(request =>
        {
            // Each entry is the final URI segment followed by the raw body, so the assertion below
            // fixes both the endpoint and the field names in their order.
            sent.Add(request.RequestUri!.Segments[^1] + request.Content!.ReadAsStringAsync().Result);
            return Json(HttpStatusCode.OK, "{\"message\":\"Código enviado.\"}");
        })));

        // The view shows Value.Message after each step.
        Assert.Equal("Código enviado.", (await client.ForgotPasswordAsync("pessoa@example.com")).Value?.Message);
        Assert.True((await client.ResetPasswordAsync("pessoa@example.com", "123456", "nova-senha")).IsSuccess);
        Assert.Equal(["forgot_password.php{\"email\":\"pessoa@example.com\"}",
            "reset_password.php{\"email\":\"pessoa@example.com\",\"code\":\"123456\",\"new_password\":\"nova-senha\"}"], sent);
    }

    [Fact]
    public void OnlyTheOwnerAccountKeepsALifetimeLicence()
    {
        var store = new AccountLocalStore(new AppPaths(_root));
        Assert.Null(store.LoadLicenseKey());

        store.SaveLicenseKey("CLIENTE-1");
        // A stored key alone does not count as lifetime.
        Assert.False(store.IsOwnerLifetimeLicense());

        // A lifetime record written for any other account does not stop the periodic recheck.
        store.SaveOwnerLifetimeLicense("CLIENTE-1", "cliente@example.com");
        Assert.False(store.IsOwnerLifetimeLicense());

        // Saving the owner record also replaces the stored key, as the fresh store reading
        // "OWNER-1" shows.
        store.SaveOwnerLifetimeLicense("OWNER-1", OwnerLicensePolicy.OwnerEmail);
        Assert.True(store.IsOwnerLifetimeLicense());
        Assert.Equal("OWNER-1", new AccountLocalStore(new AppPaths(_root)).LoadLicenseKey());
    }

    [Fact]
    public async Task StoredSessionIsReadBackAndClearedOnLogout()
    {
        var paths = new AppPaths(_root);
        var expiresAt = new DateTimeOffset(2030, 1, 2, 3, 4, 5, TimeSpan.Zero);
        // Writing through one store instance and reading through another proves the session
        // reaches disk rather than staying in memory.
        new AccountLocalStore(paths).SaveSession(new AccountSession("TOKEN-9", expiresAt));
        new AccountLocalStore(paths).SaveLicenseKey("KEY-9");

        var store = new AccountLocalStore(paths);
        var session = store.LoadSession();
        Assert.Equal(new AccountSession("TOKEN-9", expiresAt), session);

        HttpRequestMessage? sent = null;
        using var client = new ApiClient(new HttpClient(new FakeHandler(request =>
        {
            sent = request;
            return Json(HttpStatusCode.OK, "{\"message\":\"Sessão encerrada.\"}");
        })));
        var logout = await client.LogoutAsync(session!.Token);
        // ClearSession removes only the session; the licence key asserted below survives it.
        store.ClearSession();

        Assert.True(logout.IsSuccess);
        Assert.Equal(HttpMethod.Post, sent!.Method);
        Assert.Equal("Bearer TOKEN-9", sent.Headers.Authorization?.ToString());
        Assert.Null(new AccountLocalStore(paths).LoadSession());
        Assert.Equal("KEY-9", store.LoadLicenseKey());
        // Without hardware signals (this machine) the device id is created once and kept beside the session.
        Assert.Equal(store.GetOrCreateDeviceFingerprint(), new AccountLocalStore(paths).GetOrCreateDeviceFingerprint());
        store.ClearSession();

        // A session file that is not valid JSON reads back as no session instead of throwing.
        File.WriteAllText(paths.SessionFile, "{corrompido");
        Assert.Null(store.LoadSession());
    }

    internal static HttpResponseMessage Json(HttpStatusCode status, string body) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    internal sealed class FakeHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// The answer runs synchronously and is wrapped in a completed task; the cancellation token
        /// is not observed.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(answer(request));
    }
}
