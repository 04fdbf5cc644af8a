/*
 * Exercises the PXE services over loopback and through their static helpers. The cases cover a
 * full worker started from a config file, the catalog publisher against a recording share manager,
 * DHCP reply and lease selection, range parsing, and refusals by the health, HTTP and TFTP
 * servers. Each test instance builds a fresh temporary tree whose pxe root holds small boot files
 * with short text contents, plus one file placed just outside the root. Tests run one at a time
 * because several bind the same fixed ports and use the same config and status paths.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using GallaRia.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValraVia.Tests;

public sealed class PxeServiceTests : IDisposable
{
    /// <summary>
    /// The 64-character token is accepted by the worker, while the short token curto is refused, as
    /// the service test expects.
    /// </summary>
    private static readonly string Token = new('T', 64);
    private readonly string _temp = Directory.CreateTempSubdirectory("gallariapxe-").FullName;
    private string Root => Path.Combine(_temp, "pxe");

    public PxeServiceTests()
    {
        // ../secret.txt lands in the temp directory beside pxe, so any successful read of it would
        // mean a request escaped the root.
        foreach (var (file, text) in new[] { ("ipxe/x86_64-sb/ipxe-shim.efi", "shim"), ("ipxe/undionly.kpxe", "UNDI"),
                     ("ipxe/wimboot", "wimboot"), ("sources/boot.wim", "0123456789"), ("../secret.txt", "secret") })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Root, file))!);
            File.WriteAllText(Path.Combine(Root, file), text);
        }
    }

    public void Dispose() => Directory.Delete(_temp, true);

    [Fact]
    public void SelfTestPasses() => ProtocolSelfTest.Run();

    [Fact] // Linux delivers no broadcast to a socket bound to 127.0.0.1, so the last step waits in vain here.
    public async Task IntegrationSelfTestPassesUpToTheBroadcastDiscovery()
    {
        var run = ProtocolIntegrationSelfTest.RunAsync();
        if (OperatingSystem.IsWindows()) await run;
        else await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
    }

    [Fact]
    public async Task ServiceRunsFromItsConfigAndReportsInTheStatusFile()
    {
        Directory.CreateDirectory(PxeServiceOptions.DataDirectory);
        try
        {
            WriteConfig(Token);
            var worker = new PxeWorker(NullLogger<PxeWorker>.Instance, new PxeClientRegistry());
            await worker.StartAsync(default);
            // A short pause gives the worker's listeners time to bind before the first request.
            await Task.Delay(300);
            using var http = new HttpClient();
            Assert.Equal("{\"ready\":true}", await http.GetStringAsync("http://127.0.0.1:8087/health?token=" + Token));
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            // The iPXE request goes to port 4011, and the reply must point at the boot script on
            // HTTP port 8088.
            await udp.SendAsync(IpxeRequest(), new IPEndPoint(IPAddress.Loopback, 4011));
            var offer = await udp.ReceiveAsync(Timeout());
            Assert.Contains("http://127.0.0.1:8088/boot.ipxe", Encoding.ASCII.GetString(offer.Buffer));
            var running = Status();
            Assert.True(running.GetProperty("Running").GetBoolean());
            // The registry must hold exactly one client, identified by the MAC placed at offset 28
            // of the request.
            Assert.Equal("02:00:00:00:00:42", Assert.Single(running.GetProperty("Clients").EnumerateArray()).GetProperty("MacAddress").GetString());
            await worker.StopAsync(default);
            Assert.Equal("Servidor PXE parado", Status().GetProperty("Message").GetString());

            WriteConfig("curto");
            var refused = new PxeWorker(NullLogger<PxeWorker>.Instance, new PxeClientRegistry());
            // StartAsync returns normally, and awaiting ExecuteTask surfaces the
            // InvalidOperationException from the rejected token; the status file then reports not
            // running with the token message.
            await Assert.ThrowsAsync<InvalidOperationException>(async () => { await refused.StartAsync(default); await refused.ExecuteTask!; });
            Assert.False(Status().GetProperty("Running").GetBoolean());
            Assert.Equal("Token PXE inválido.", Status().GetProperty("Message").GetString());
        }
        finally
        {
            // Dispose removes only the temp directory, so the config and status files are deleted
            // here, even when an assertion fails.
            File.Delete(PxeServiceOptions.ConfigPath);
            File.Delete(PxeServiceOptions.StatusPath);
        }
    }

    [Fact]
    public async Task CatalogRefreshSharesListedImagesAndRemovesEmptiedShares()
    {
        var images = Directory.CreateDirectory(Path.Combine(_temp, "images")).FullName;
        File.WriteAllText(Path.Combine(images, "pc.brdx"), "image");
        File.WriteAllText(Path.Combine(images, "notes.txt"), "text");
        // Registers the images directory as a source for server-1. The recorded share calls read
        // +name directory writable, or -name for a removal.
        PxeCatalogFiles.WriteSource(_temp, [images], "server-1");
        var shares = new RecordingShares();
        var publisher = new PxeCatalogPublisher(_temp, "server-1", shares);
        var share = PxeCatalogFiles.ImageShareName(images);
        var catalogShare = $"+{PxeCatalogFiles.CatalogShare} {PxeCatalogFiles.CatalogRoot(_temp)} False";

        await publisher.RefreshAsync(default);
        // The first refresh shares the image directory and then the catalog directory, both
        // read-only; the catalog lists pc.brdx but not notes.txt.
        Assert.Equal([$"+{share} {images} False", catalogShare], shares.Calls);
        var catalog = JsonSerializer.Deserialize<PxeImageCatalog>(
            File.ReadAllText(Path.Combine(PxeCatalogFiles.CatalogRoot(_temp), PxeCatalogFiles.CatalogName)))!;
        Assert.Equal(("server-1", "pc.brdx", share), (catalog.ServerId, Assert.Single(catalog.Images).FileName, catalog.Images[0].ShareName));

        File.Delete(Path.Combine(images, "pc.brdx"));
        shares.Calls.Clear();
        await publisher.RefreshAsync(default);
        // Once the directory holds no image, a refresh ensures the catalog share first and then
        // removes the image share. A publisher for server-2 over the same data must throw
        // IOException.
        Assert.Equal([catalogShare, "-" + share], shares.Calls);
        await Assert.ThrowsAsync<IOException>(() => new PxeCatalogPublisher(_temp, "server-2", shares).RefreshAsync(default));
    }

    [Fact]
    public void InformIsAnsweredWithAnAck()
    {
        var inform = IpxeRequest();
        // Offset 242 is the value of option 53, the first option after the cookie. Setting it to 8
        // makes the request a DHCPINFORM, which must get option 53 value 5, an ACK.
        inform[242] = 8;
        var reply = ProxyDhcpServer.BuildReply(inform, ProxyDhcpServer.ParseRequest(inform), IPAddress.Loopback, "boot.ipxe");
        Assert.Equal(new byte[] { 53, 1, 5 }, reply[240..243]);
    }

    [Fact]
    public void EmbeddedDhcpNeverLeasesOneAddressToTwoClients()
    {
        var leases = new Dictionary<uint, (string Mac, DateTime Until)>();
        var first = ProxyDhcpServer.SelectLease("02:00:00:00:00:01", "10.0.0.1", "10.0.0.2", leases);
        var second = ProxyDhcpServer.SelectLease("02:00:00:00:00:03", "10.0.0.1", "10.0.0.2", leases);
        Assert.NotEqual(first, second);
        Assert.Equal(first, ProxyDhcpServer.SelectLease("02:00:00:00:00:01", "10.0.0.1", "10.0.0.2", leases));
        Assert.Throws<InvalidOperationException>(() => ProxyDhcpServer.SelectLease("02:00:00:00:00:02", "10.0.0.1", "10.0.0.2", leases));
    }

    [Fact]
    public void RangeParsingAcceptsOneSatisfiableRangeOnly()
    {
        Assert.True(PxeBootHttpServer.TryParseRange("bytes=4-", 10, out var start, out var end) && (start, end) == (4, 9));
        Assert.True(PxeBootHttpServer.TryParseRange("bytes=-3", 10, out start, out end) && (start, end) == (7, 9));
        Assert.True(PxeBootHttpServer.TryParseRange("bytes=8-50", 10, out start, out end) && (start, end) == (8, 9));
        // Each refused header covers one rule: start past the end, end before start, two ranges,
        // wrong unit, non-numeric start, and a zero suffix.
        foreach (var refused in new[] { "bytes=10-12", "bytes=5-2", "bytes=0-1,4-5", "items=0-1", "bytes=x-", "bytes=-0" })
            Assert.False(PxeBootHttpServer.TryParseRange(refused, 10, out _, out _), refused);
    }

    [Fact]
    public async Task ServersRefuseWrongTokenUnsatisfiableRangeAndPathsOutsideTheRoot()
    {
        var options = new PxeServiceOptions(true, Root, "127.0.0.1", Token);
        var registry = new PxeClientRegistry();
        using var stop = new CancellationTokenSource();
        await using var health = new PxeHealthServer(options, registry, NullLogger.Instance);
        await using var boot = new PxeBootHttpServer(options, registry, NullLogger.Instance);
        await using var tftp = new TftpServer(options, registry, NullLogger.Instance);
        var servers = Task.WhenAll(health.RunAsync(stop.Token), boot.RunAsync(stop.Token), tftp.RunAsync(stop.Token));
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };

        // A wrong token, a 32-character prefix of the right one and no token all get 403 with
        // ready false.
        foreach (var query in new[] { "?token=" + new string('X', 64), "?token=" + Token[..32], "" })
        {
            using var refused = await http.GetAsync("http://127.0.0.1:8087/health" + query);
            Assert.Equal((HttpStatusCode.Forbidden, "{\"ready\":false}"), (refused.StatusCode, await refused.Content.ReadAsStringAsync()));
        }
        using var range = new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1:8088/files/sources/boot.wim");
        // Bytes 20-30 lie past the end of the 10-byte boot.wim, so the server must answer 416.
        range.Headers.Range = new(20, 30);
        Assert.Equal(HttpStatusCode.RequestedRangeNotSatisfiable, (await http.SendAsync(range)).StatusCode);

        // A raw socket sends the escaped dots exactly as written; they resolve outside the root
        // and must get 404.
        using var raw = new TcpClient();
        await raw.ConnectAsync(IPAddress.Loopback, 8088);
        await raw.GetStream().WriteAsync("GET /files/%2E%2E/secret.txt HTTP/1.1\r\nHost: x\r\n\r\n"u8.ToArray());
        Assert.StartsWith("HTTP/1.1 404", await new StreamReader(raw.GetStream()).ReadToEndAsync());

        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // This is a TFTP read request (opcode 1) for ../secret.txt in octet mode. Byte 1 of the
        // reply is the opcode, and 5 means an error.
        await udp.SendAsync("\0\u0001../secret.txt\0octet\0"u8.ToArray(), new IPEndPoint(IPAddress.Loopback, 69));
        Assert.Equal(5, (await udp.ReceiveAsync(Timeout())).Buffer[1]);
        // Awaiting servers after cancelling makes the test fail if any loop ended with an
        // exception.
        stop.Cancel();
        await servers;
    }

    private void WriteConfig(string token) => File.WriteAllText(PxeServiceOptions.ConfigPath, JsonSerializer.Serialize(
        new PxeServiceOptions(true, Root, "127.0.0.1", token)));

    private static JsonElement Status() => JsonDocument.Parse(File.ReadAllText(PxeServiceOptions.StatusPath)).RootElement;

    /// <summary>
    /// Each call makes a new source that cancels after three seconds, so a missing reply fails the
    /// test instead of hanging.
    /// </summary>
    private static CancellationToken Timeout() => new CancellationTokenSource(TimeSpan.FromSeconds(3)).Token;

    private static byte[] IpxeRequest()
    {
        // Builds a minimal BOOTP request. It has op 1, hardware type 1 with 6-byte addresses, MAC
        // 02:00:00:00:00:42 at offset 28 and the magic cookie at 236. Then come option 53
        // (DHCPDISCOVER), option 93, vendor class PXEClient, user class iPXE and the end marker
        // 255.
        var packet = new byte[240];
        (packet[0], packet[1], packet[2]) = (1, 1, 6);
        new byte[] { 2, 0, 0, 0, 0, 0x42 }.CopyTo(packet, 28);
        new byte[] { 99, 130, 83, 99 }.CopyTo(packet, 236);
        return [.. packet, 53, 1, 1, 93, 2, 0, 7, 60, 9, .. "PXEClient"u8, 77, 4, .. "iPXE"u8, 255];
    }

    /// <summary>
    /// Records each share call as a string instead of changing the system, so tests can assert the
    /// order and the arguments.
    /// </summary>
    private sealed class RecordingShares : IPxeShareManager
    {
        public List<string> Calls { get; } = [];
        public Task EnsureAsync(string name, string directory, CancellationToken token, bool writable = false)
        { Calls.Add($"+{name} {directory} {writable}"); return Task.CompletedTask; }
        public Task RemoveAsync(string name, CancellationToken token) { Calls.Add("-" + name); return Task.CompletedTask; }
    }
}
