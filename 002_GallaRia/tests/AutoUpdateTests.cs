/*
 * Serves three scripted replies from a local HttpListener and points AutoUpdateService at it
 * through the manifest URL environment variable. It then checks a newer release, the current
 * release and a server error, in that order. Notifications are observed through the static
 * AppNotificationCenter events. The finally block detaches those events and clears the variable,
 * because both are process-wide.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using GallaRia.Services;
using Xunit;

namespace GallaRia.Tests;

/// <summary>The update check against a release manifest served on 127.0.0.1 (the manifest URL is a setting).</summary>
public sealed class AutoUpdateTests
{
    [Fact]
    public async Task UpdateCheckReportsAvailableNoneAndFailure()
    {
        // Manifests are built from the assembly's own version, so the cases follow version bumps
        // without edits.
        var current = typeof(AutoUpdateService).Assembly.GetName().Version!;
        // ToString(3) keeps major.minor.build. The 64-character hash and the size only need to be
        // well formed for the check to parse them.
        string Manifest(Version version) =>
            $"{{\"version\":\"{version.ToString(3)}\",\"url\":\"https://updates.example/updates/GallaRiaPlus-{version.ToString(3)}.exe\",\"sha256\":\"{new string('a', 64)}\",\"size\":1024}}";
        // Binding to port 0 lets the OS choose a free port. The probe is stopped at once so
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        // One reply per request, in order: minor + 1 (newer), the same version, then a 500.
        var replies = new[]
        {
            (200, Manifest(new Version(current.Major, current.Minor + 1, 0))),
            (200, Manifest(current)),
            (500, "falha")
        };
        // The loop ends after the third request, so awaiting it later confirms that every reply
        // was actually requested.
        var serving = Task.Run(async () =>
        {
            foreach (var (status, body) in replies)
            {
                var context = await server.GetContextAsync();
                context.Response.StatusCode = status;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                context.Response.Close();
            }
        });
        var published = new List<AppNotificationMessage>();
        var dismissed = new List<string>();
        Action<AppNotificationMessage> onPublished = published.Add;
        Action<string> onDismissed = dismissed.Add;
        AppNotificationCenter.Published += onPublished;
        AppNotificationCenter.DismissedByPrefix += onDismissed;
        Environment.SetEnvironmentVariable(AutoUpdateService.ManifestUrlVariable, $"http://127.0.0.1:{port}/wix-release.json");
        try
        {
            // Automatic installation off: a newer release is announced, not installed.
            var settings = new GallaRia.Models.ApplicationSettings { AutoUpdateEnabled = false };
            // With automatic installation off and a non-manual check, the newer version is
            // announced through one notification keyed "update-available:", and no installer
            // starts.
            var available = await AutoUpdateService.CheckForUpdatesAsync(settings, isManual: false);
            Assert.Contains("está disponível", available.Message);
            Assert.False(available.InstallerStarted);
            var notice = Assert.Single(published);
            Assert.True(notice.IsUpdateAvailable);
            Assert.StartsWith("update-available:", notice.Key);

            // The same version yields the "latest version" message, and notifications whose key
            // starts with "update-" are dismissed by prefix.
            var none = await AutoUpdateService.CheckForUpdatesAsync(settings, isManual: true);
            Assert.StartsWith("Você já está usando a versão mais recente", none.Message);
            Assert.Equal(["update-"], dismissed);

            // The 500 reply gives the connection message and publishes nothing new, so published
            // still holds a single entry.
            var failed = await AutoUpdateService.CheckForUpdatesAsync(settings, isManual: true);
            Assert.Equal("Não foi possível consultar as atualizações. Verifique sua conexão.", failed.Message);
            Assert.False(failed.InstallerStarted);
            Assert.Single(published);
            await serving;
        }
        finally
        {
            Environment.SetEnvironmentVariable(AutoUpdateService.ManifestUrlVariable, null);
            AppNotificationCenter.Published -= onPublished;
            AppNotificationCenter.DismissedByPrefix -= onDismissed;
        }
    }
}
