/*
 * Covers what the PXE window writes for the service and what it reads back. The configuration is
 * reloaded with the service's own options loader, reached through an extern alias. Component
 * installs go through a fake HTTP handler that records every requested URL, and share changes go
 * to an in-memory fake. Other tests check the network rules that choose between proxy and embedded
 * DHCP, the catalog a publisher builds from an image folder, and reading clients from the status
 * file.
 */
extern alias ValraVia;

using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using GallaRia.Services;
using Xunit;

namespace GallaRia.Tests.Pxe;

/// <summary>What GallaRia's PXE window hands to the GallaRiaPxe service (003) and reads back from it.</summary>
public sealed class PxeTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("pxe-tests-").FullName;
    private readonly AppPaths paths;

    public PxeTests() => paths = new AppPaths(Path.Combine(root, "app"));

    public void Dispose() => Directory.Delete(root, recursive: true);

    /// <summary>
    /// Answers every request with 200 and a body built from its URL, and records each URL in order.
    /// </summary>
    private sealed class Downloads(Func<string, byte[]> content) : HttpMessageHandler
    {
        public List<string> Requested { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requested.Add(request.RequestUri!.ToString());
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(content(request.RequestUri.ToString())) });
        }
    }

    /// <summary>
    /// Keeps shares in memory by name: ensuring a name again overwrites its directory and
    /// writability.
    /// </summary>
    private sealed class FakeShares : IPxeShareManager
    {
        public Dictionary<string, (string Directory, bool Writable)> Active { get; } = [];
        public Task EnsureAsync(string name, string directory, CancellationToken token, bool writable = false)
        {
            Active[name] = (directory, writable);
            return Task.CompletedTask;
        }
        public Task RemoveAsync(string name, CancellationToken token)
        {
            Active.Remove(name);
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task PublishedConfigurationIsOneTheGallaRiaPxeLoaderAccepts()
    {
        var service = new PxeServerService(paths);
        // Each component's body is its own URL, so every downloaded file differs.
        var handler = new Downloads(url => System.Text.Encoding.UTF8.GetBytes(url));
        await service.InstallPxeComponentsAsync(CancellationToken.None, new HttpClient(handler));
        // An interface with no address and no DHCP server of its own, at index 7.
        var isolated = new PxeNetworkInterface("", "Ethernet", 7, false, false);
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        // Embedded DHCP is allowed; the token is 64 hex characters from 32 random bytes; there is
        // no writable backup directory.
        service.WriteConfiguration(PxeServerService.BuildConfiguration(isolated, true, service.RootPath, token, null));

        // Parsing with the service's own loader shows that the written file is in the format the
        // service accepts.
        var options = ValraVia::ValraVia.PxeServiceOptions.Load(service.ConfigPath);
        Assert.Equal((PxeServerService.ManagedAddress, true, true, 7),
            (options.ServerIpv4, options.EmbeddedDhcp, options.ManagedNetworkAlias, options.ManagedInterfaceIndex));
        // The first install requests each component exactly once.
        Assert.Equal(PxeServerService.PxeComponents.Length, handler.Requested.Count);
    }

    [Fact]
    public void ALanWithItsOwnDhcpGetsProxyDhcpAndAnIsolatedOneNeedsPermission()
    {
        var lan = new PxeNetworkInterface("192.0.2.20", "Ethernet", 3, true, true);
        // This LAN has an address and its own DHCP server, so the server uses that address, leaves
        // DHCP to the LAN and adds no managed alias.
        var proxy = PxeServerService.BuildConfiguration(lan, false, "root", new string('a', 64), @"D:\Imagens");
        Assert.Equal(("192.0.2.20", false, false, @"D:\Imagens"), (proxy.ServerIpv4, proxy.EmbeddedDhcp, proxy.ManagedNetworkAlias, proxy.WritableBackupDirectory));
        // With no DHCP server on the LAN and embedded DHCP not allowed, the configuration is
        // refused.
        Assert.Throws<InvalidOperationException>(() =>
            PxeServerService.BuildConfiguration(lan with { HasDhcpServer = false }, false, "root", new string('a', 64), null));
        // An interface that reports a DHCP server but has no address is refused, even with
        // embedded DHCP allowed.
        Assert.Throws<InvalidOperationException>(() =>
            PxeServerService.BuildConfiguration(lan with { Address = "" }, true, "root", new string('a', 64), null));
    }

    [Fact]
    public async Task LoadersComeFromTheVerifiedCacheAndAnAlteredCopyIsFetchedAgain()
    {
        var service = new PxeServerService(paths);
        // The first install fills the cache and the published root, with every file holding bytes
        // 1, 2, 3.
        await service.InstallPxeComponentsAsync(CancellationToken.None, new HttpClient(new Downloads(_ => [1, 2, 3])));
        var cached = Path.Combine(service.PxeDirectory, "ComponentCache", "ipxe", "undionly.kpxe");
        // Alters the cached copy and removes the published one, forcing the next install to
        // rebuild it.
        File.WriteAllBytes(cached, [6, 6, 6]);
        File.Delete(Path.Combine(service.RootPath, "ipxe", "undionly.kpxe"));

        var again = new Downloads(_ => [1, 2, 3]);
        // Only the altered loader is downloaded again. The others come from the cache without any
        // request.
        await service.InstallPxeComponentsAsync(CancellationToken.None, new HttpClient(again));

        Assert.Equal(["https://boot.ipxe.org/undionly.kpxe"], again.Requested);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(service.RootPath, "ipxe", "undionly.kpxe")));
    }

    [Fact]
    public async Task CatalogSourceOfThisInstallIsPublishedWhereTheServiceAndWinPeReadIt()
    {
        var images = Directory.CreateDirectory(Path.Combine(root, "Images")).FullName;
        File.WriteAllBytes(Path.Combine(images, "Server.brdx"), new byte[32]);
        // An empty image and a non-image file, which the catalog must leave out.
        File.WriteAllBytes(Path.Combine(images, "empty.brdx"), []);
        File.WriteAllText(Path.Combine(images, "notes.txt"), "x");
        var backups = Directory.CreateDirectory(Path.Combine(root, "Backups")).FullName;
        // The source lists the image folder, a UNC path and a folder that does not exist, plus a
        // server name and a backup folder.
        PxeCatalogFiles.WriteSource(paths.MachineDataRoot, [images, @"\\other\share", Path.Combine(root, "missing")], "server-a", backups);
        var service = new PxeServerService(paths);
        // The source file lives in the service's PXE directory.
        Assert.Equal(service.PxeDirectory, Path.GetDirectoryName(PxeCatalogFiles.SourcePath(paths.MachineDataRoot)));

        var shares = new FakeShares();
        await new PxeCatalogPublisher(paths.MachineDataRoot, "server-a", shares, backups).RefreshAsync(CancellationToken.None);
        var catalog = JsonSerializer.Deserialize<PxeImageCatalog>(File.ReadAllText(
            Path.Combine(PxeCatalogFiles.CatalogRoot(paths.MachineDataRoot), PxeCatalogFiles.CatalogName)))!;

        // Only the 32-byte image is listed: the empty file, the text file, the UNC path and the
        // missing folder add nothing.
        var image = Assert.Single(catalog.Images);
        Assert.Equal(("Server.brdx", 32L, PxeCatalogFiles.ImageShareName(images)), (image.FileName, image.Length, image.ShareName));
        Assert.Equal(PxeCatalogFiles.ImageShareName(backups), catalog.BackupShare);
        // The backup share is writable, the image share is read-only, and the catalog share points
        // at the catalog root.
        Assert.True(shares.Active[catalog.BackupShare!].Writable);
        Assert.False(shares.Active[image.ShareName].Writable);
        Assert.Equal(PxeCatalogFiles.CatalogRoot(paths.MachineDataRoot), shares.Active[PxeCatalogFiles.CatalogShare].Directory);

        // A publisher for another server name, with no backup folder, over the same source fails
        // with IOException.
        await Assert.ThrowsAsync<IOException>(() => new PxeCatalogPublisher(paths.MachineDataRoot, "server-b", new FakeShares()).RefreshAsync(CancellationToken.None));
    }

    [Fact]
    public void TheWindowReadsTheClientsFromTheServiceStatusFile()
    {
        var service = new PxeServerService(paths);
        Directory.CreateDirectory(service.PxeDirectory);
        // pxe-status.json as GallaRiaPxe's client registry writes it.
        File.WriteAllText(service.StatusPath, JsonSerializer.Serialize(new
        {
            Running = false,
            Message = "Servidor PXE parado",
            UpdatedAtUtc = DateTimeOffset.UtcNow,
            Clients = new[] { new { MacAddress = "00:11:22:33:44:55", IpAddress = "172.31.254.100", Stage = "WinPE conectado", LastSeenUtc = DateTimeOffset.UtcNow } }
        }));

        // Assess reads the status file written above.
        var assessment = service.Assess();

        var client = Assert.Single(assessment.Clients);
        Assert.Equal(("00:11:22:33:44:55", "WinPE conectado"), (client.MacAddress, client.Stage));
        // IsRunning comes from the file's Running value, not from a live process.
        Assert.False(assessment.IsRunning);
    }
}
