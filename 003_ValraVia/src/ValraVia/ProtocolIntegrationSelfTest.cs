/*
 * Checks the PXE boot servers end to end over loopback with real sockets. It seeds a temporary
 * boot tree and starts the TFTP, ProxyDHCP, health and HTTP servers with the same options,
 * registry and 15-second cancellation token. It then checks authenticated health, the iPXE script,
 * an HTTP byte range, a one-block TFTP read and a broadcast DHCP discover, in that order. Any
 * failure is held until the servers are cancelled and awaited and the tree is deleted, then
 * rethrown.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;

namespace ValraVia;

internal static class ProtocolIntegrationSelfTest
{
    public static async Task RunAsync()
    {
        // A new GUID folder name keeps repeated or parallel runs from sharing files.
        string root = Path.Combine(Path.GetTempPath(), "Lorvimex-PXE-Integration-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "ipxe"));
        Directory.CreateDirectory(Path.Combine(root, "Boot"));
        Directory.CreateDirectory(Path.Combine(root, "sources"));
        // The payload's length is reused to size-check the TFTP DATA reply.
        byte[] undionly = Encoding.ASCII.GetBytes("LORVIMEX-PXE-TFTP");
        await File.WriteAllBytesAsync(Path.Combine(root, "ipxe", "undionly.kpxe"), undionly);
        await File.WriteAllBytesAsync(Path.Combine(root, "ipxe", "wimboot"), [1, 2, 3, 4]);
        await File.WriteAllBytesAsync(Path.Combine(root, "Boot", "BCD"), [5, 6, 7, 8]);
        await File.WriteAllBytesAsync(Path.Combine(root, "Boot", "boot.sdi"), [9, 10, 11, 12]);
        // Six distinct bytes, so a range of 1 to 3 is told apart from the whole file or an
        // off-by-one slice.
        await File.WriteAllBytesAsync(Path.Combine(root, "sources", "boot.wim"), [13, 14, 15, 16, 17, 18]);

        // The same 64-character token goes into the options and the health query string.
        string token = new('A', 64);
        var options = new PxeServiceOptions(
            true,
            root,
            "127.0.0.1",
            token,
            @"ipxe\x86_64-sb\ipxe-shim.efi",
            @"ipxe\undionly.kpxe",
            @"ipxe\arm64-sb\ipxe-shim.efi",
            true,
            "172.31.254.100",
            "172.31.254.240",
            "255.255.255.0",
            8088,
            0,
            false,
            null);
        var registry = new PxeClientRegistry();
        var logger = NullLogger.Instance;

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        Task[] tasks = null!;
        Exception? failure = null;
        await using (var tftp = new TftpServer(options, registry, logger))
        await using (var proxy = new ProxyDhcpServer(options, registry, logger))
        await using (var healthServer = new PxeHealthServer(options, registry, logger))
        await using (var httpServer = new PxeBootHttpServer(options, registry, logger))
        {
            // Each server runs until the shared token is cancelled.
            tasks = [tftp.RunAsync(cts.Token), proxy.RunAsync(cts.Token), healthServer.RunAsync(cts.Token), httpServer.RunAsync(cts.Token)];
            try
            {
            // The short pause gives the listeners time to bind, because there is no readiness
            // signal.
            await Task.Delay(150, cts.Token);
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
            string health = await http.GetStringAsync($"http://127.0.0.1:8087/health?token={token}", cts.Token);
            Assert(health.Contains("\"ready\":true", StringComparison.Ordinal), "health autenticado");
            string script = await http.GetStringAsync("http://127.0.0.1:8088/boot.ipxe", cts.Token);
            Assert(script.Contains("kernel ${base}/ipxe/wimboot quiet gui", StringComparison.Ordinal)
                && script.Contains("initrd ${base}/sources/boot.wim boot.wim", StringComparison.Ordinal),
                "script de boot HTTP");

            using var rangedRequest = new HttpRequestMessage(
                HttpMethod.Get,
                "http://127.0.0.1:8088/files/sources/boot.wim");
            // HTTP ranges are inclusive, so bytes 1 to 3 of [13..18] are 14, 15, 16, and a 206
            // status is required.
            rangedRequest.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(1, 3);
            using var range = await http.SendAsync(rangedRequest, cts.Token);
            byte[] rangedBytes = await range.Content.ReadAsByteArrayAsync(cts.Token);
            Assert(range.StatusCode == HttpStatusCode.PartialContent
                && rangedBytes.SequenceEqual(new byte[] { 14, 15, 16 }),
                "HTTP Range da imagem WinPE");

            using var udp = new UdpClient(AddressFamily.InterNetwork);
            // TFTP read request: opcode 1 in big-endian, then the file name, a zero, the mode
            // "octet" and a zero.
            byte[] read = new byte[] { 0, 1 }
                .Concat(Encoding.ASCII.GetBytes("ipxe/undionly.kpxe\0octet\0"))
                .ToArray();
            await udp.SendAsync(read, new IPEndPoint(IPAddress.Loopback, 69), cts.Token);
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
            wait.CancelAfter(TimeSpan.FromSeconds(3));
            UdpReceiveResult data = await udp.ReceiveAsync(wait.Token);
            // The 17-byte file fits in one block under 512 bytes, so the reply is a 4-byte header
            // (opcode 3 DATA, block 1) plus 17 bytes, or 21 in total.
            Assert(data.Buffer.Length == undionly.Length + 4
                && BinaryPrimitives.ReadUInt16BigEndian(data.Buffer) == 3
                && BinaryPrimitives.ReadUInt16BigEndian(data.Buffer.AsSpan(2)) == 1
                && data.Buffer.AsSpan(4).SequenceEqual(undionly),
                "transferência TFTP real");
            // ACK (opcode 4) for block 1 goes to the reply's source endpoint, since TFTP may
            // answer from a port other than 69.
            byte[] ack = [0, 4, 0, 1];
            await udp.SendAsync(ack, data.RemoteEndPoint, cts.Token);

            using var discover = new UdpClient(AddressFamily.InterNetwork);
            discover.EnableBroadcast = true;
            discover.Client.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            // 236 bytes of BOOTP header plus the 4-byte magic cookie at offset 236. Op 1 is a
            // request, htype 1 is Ethernet, and hlen 6 is the MAC length.
            byte[] packet = new byte[240];
            packet[0] = 1;
            packet[1] = 1;
            packet[2] = 6;
            // The client hardware address starts at offset 28.
            new byte[] { 2, 0, 0, 0, 0, 99 }.CopyTo(packet, 28);
            new byte[] { 99, 130, 83, 99 }.CopyTo(packet, 236);
            // Options: 53 = DISCOVER, 93 = client architecture 7 (two bytes), 60 = vendor class
            // "PXEClient" (9 bytes), and 255 ends the list.
            packet = packet.Concat(new byte[] { 53, 1, 1, 93, 2, 0, 7, 60, 9 })
                .Concat(Encoding.ASCII.GetBytes("PXEClient"))
                .Append((byte)255)
                .ToArray();
            // Sent to the loopback broadcast address on port 4011, so the ProxyDHCP listener must
            // accept broadcasts.
            await discover.SendAsync(packet, new IPEndPoint(IPAddress.Parse("127.255.255.255"), 4011), cts.Token);
            using var proxyWait = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
            proxyWait.CancelAfter(TimeSpan.FromSeconds(3));
            UdpReceiveResult offer = await discover.ReceiveAsync(proxyWait.Token);
            // Op 2 marks a BOOTREPLY, and the x86_64 shim path must appear in it.
            Assert(offer.Buffer[0] == 2
                && Encoding.ASCII.GetString(offer.Buffer).Contains("ipxe/x86_64-sb/ipxe-shim.efi", StringComparison.Ordinal),
                "ProxyDHCP recebe descoberta por broadcast");
            }
            catch (Exception ex)
            {
                failure = ex;
            }

            // Cancelling ends the server loops, and the cancellation exceptions that follow are
            // expected.
            cts.Cancel();
            try { await Task.WhenAll(tasks); }
            catch (OperationCanceledException) { }
            try { Directory.Delete(root, true); }
            catch { }
            // ExceptionDispatchInfo rethrows the captured failure with its original stack trace.
            if (failure is not null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    /// <summary>
    /// Throws with the check's name so a failed run shows which step broke.
    /// </summary>
    private static void Assert(bool condition, string name)
    {
        if (!condition)
            throw new InvalidOperationException("Integração PXE falhou: " + name);
    }
}
