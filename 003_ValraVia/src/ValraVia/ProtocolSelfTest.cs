/*
 * Runs a startup self-check of the protocol helpers on hand-built packets and strings: a TFTP read
 * request, a PXE DHCP discover, full and proxy DHCP replies, lease selection, HTTP Range parsing,
 * the iPXE boot script and health-token extraction. Each check goes through Assert, so the first
 * failure throws InvalidOperationException naming that case and skips the rest.
 */
using System.Buffers.Binary;
using System.Net;
using System.Text;
using System.Net.Sockets;

namespace ValraVia;

internal static class ProtocolSelfTest
{
    public static void Run()
    {
        // The leading 0,1 is the TFTP read-request opcode, followed by NUL-terminated filename,
        // mode and option/value pairs.
        var rrq = new byte[] { 0, 1 }.Concat(Encoding.ASCII.GetBytes("EFI/Boot/bootx64.efi\0octet\0blksize\01400\0tsize\00\0")).ToArray();
        var read = TftpServer.ParseReadRequest(rrq);
        Assert(read.FileName == "EFI/Boot/bootx64.efi" && read.BlockSize == 1400 && read.TransferSizeRequested, "RRQ TFTP");

        // A minimal BOOTP header: op 1 (request), hardware type 1 (Ethernet) and hardware address
        // length 6, so ParseRequest reads six MAC bytes from offset 28.
        var dhcp = new byte[300]; dhcp[0] = 1; dhcp[1] = 1; dhcp[2] = 6;
        new byte[] { 0xAA, 0xBB, 0xCC, 0xDD, 0xEE, 0xFF }.CopyTo(dhcp, 28);
        new byte[] { 99, 130, 83, 99 }.CopyTo(dhcp, 236);
        // Options after the magic cookie at 240: type 53 = 1 (DISCOVER), vendor class 60 and
        // client architecture 93 = 7 (UEFI x64), closed by the 255 end marker.
        var offset = 240; Add(dhcp, ref offset, 53, [1]); Add(dhcp, ref offset, 60, Encoding.ASCII.GetBytes("PXEClient:Arch:00007")); Add(dhcp, ref offset, 93, [00, 07]); dhcp[offset++] = 255;
        var request = ProxyDhcpServer.ParseRequest(dhcp[..offset]);
        Assert(request.IsPxeClient && !request.IsIpxeClient && request.Architecture == 7 && request.MacAddress == "AA:BB:CC:DD:EE:FF", "DHCP PXE");
        var dhcpReply = ProxyDhcpServer.BuildReply(dhcp, request, IPAddress.Parse("172.31.254.1"), @"ipxe\x86_64-sb\ipxe-shim.efi", IPAddress.Parse("172.31.254.200"), IPAddress.Parse("255.255.255.0"), fullDhcp: true);
        // Checks the offered address in yiaddr (offset 16) and that backslashes in the boot path
        // were turned into forward slashes.
        Assert(dhcpReply[0] == 2 && new IPAddress(dhcpReply.AsSpan(16, 4)).ToString() == "172.31.254.200" && Encoding.ASCII.GetString(dhcpReply).Contains("ipxe/x86_64-sb/ipxe-shim.efi"), "resposta DHCP PXE completa");
        var proxyReply = ProxyDhcpServer.BuildReply(dhcp, request, IPAddress.Parse("192.168.0.159"), @"ipxe\x86_64-sb\ipxe-shim.efi", proxyResponse: true);
        // Only a proxy response carries option 43, the PXE vendor suboptions.
        Assert(ContainsDhcpOption(proxyReply, 43), "oferta ProxyDHCP anuncia opções PXE na porta 67");

        // Called without a lease table, SelectLease is a pure function of the MAC, so two calls
        // must match.
        var lease = ProxyDhcpServer.SelectLease(request.MacAddress, "172.31.254.100", "172.31.254.240");
        var repeated = ProxyDhcpServer.SelectLease(request.MacAddress, "172.31.254.100", "172.31.254.240");
        Assert(lease.Equals(repeated), "lease DHCP estável");

        Assert(PxeBootHttpServer.TryParseRange("bytes=10-19", 100, out var start, out var end) && start == 10 && end == 19, "HTTP Range");
        var options = new PxeServiceOptions(true, @"C:\LorvimexLab\PXE", "172.31.254.1", new string('A', 64), @"ipxe\x86_64-sb\ipxe-shim.efi", @"ipxe\undionly.kpxe", @"ipxe\arm64-sb\ipxe-shim.efi", true, "172.31.254.100", "172.31.254.240", "255.255.255.0", 8088, 0, false, null);
        var script = PxeBootHttpServer.BuildBootScript(options);
        Assert(script.Contains("http://172.31.254.1:8088/files", StringComparison.Ordinal) && script.Contains("kernel ${base}/ipxe/wimboot quiet gui", StringComparison.Ordinal) && script.Contains("initrd ${base}/sources/boot.wim boot.wim", StringComparison.Ordinal), "script iPXE/wimboot por HTTP");
        Assert(PxeHealthServer.ExtractToken("GET /health?token=abc123 HTTP/1.1") == "abc123", "token health");
    }
    /// <summary>
    /// Walks options the same way ParseRequest does: 0 is padding, 255 ends the list, otherwise a
    /// code, a length byte and that many value bytes.
    /// </summary>
    private static bool ContainsDhcpOption(byte[] packet, byte searchedCode)
    {
        var offset = 240; while (offset < packet.Length)
        {
            var code = packet[offset++]; if (code == 255) return false; if (code == 0) continue; if (offset >= packet.Length) return false;
            var length = packet[offset++]; if (code == searchedCode) return true; offset += length;
        }
        return false;
    }
    /// <summary>
    /// Writes one option as code, length, value and advances the offset past it.
    /// </summary>
    private static void Add(byte[] packet, ref int offset, byte code, byte[] value) { packet[offset++] = code; packet[offset++] = (byte)value.Length; value.CopyTo(packet, offset); offset += value.Length; }
    private static void Assert(bool condition, string name) { if (!condition) throw new InvalidOperationException("Selftest falhou: " + name); }
}
