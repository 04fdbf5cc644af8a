/*
 * Answers PXE DHCP traffic on UDP 67 and 4011 of the configured IPv4 address, either as a full
 * DHCP server that assigns addresses from a range or as a proxy that only advertises the boot
 * file. Each listener loop parses a packet with ParseRequest, drops anything that is not PXE or
 * not DISCOVER, REQUEST or INFORM, picks an address with SelectLease (embedded DHCP on port 67
 * only), picks a boot file with SelectBootFile, builds the reply with BuildReply, sends it and
 * records the client. Only the port-67 loop uses the lease table.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ValraVia;

/// <summary>
/// Owns both sockets from construction; DisposeAsync closes them together.
/// </summary>
public sealed class ProxyDhcpServer : IAsyncDisposable
{
    private readonly PxeServiceOptions _options;
    private readonly PxeClientRegistry _clients;
    private readonly ILogger _logger;
    private readonly UdpClient _dhcp;
    private readonly UdpClient _proxy;
    /// <summary>
    /// Keyed by the IPv4 address as a big-endian number; holds the MAC and a UTC expiry. It lives
    /// in memory only, and entries are reused rather than removed.
    /// </summary>
    private readonly Dictionary<uint, (string Mac, DateTime Until)> _leases = new();

    public ProxyDhcpServer(PxeServiceOptions options, PxeClientRegistry clients, ILogger logger)
    {
        _options = options;
        _clients = clients;
        _logger = logger;
        var address = IPAddress.Parse(options.ServerIpv4);
        _dhcp = Bind(address, 67);
        try { _proxy = Bind(address, 4011); }
        catch { _dhcp.Dispose(); throw; }
        _dhcp.EnableBroadcast = true;
        _proxy.EnableBroadcast = true;
    }

    /// <summary>
    /// Completes when either loop ends, and Unwrap surfaces that loop's result or exception. The
    /// other loop runs until the token is cancelled.
    /// </summary>
    public Task RunAsync(CancellationToken cancellationToken) => Task.WhenAny(
        ListenAsync(_dhcp, proxyPort: false, cancellationToken),
        ListenAsync(_proxy, proxyPort: true, cancellationToken)).Unwrap();

    private async Task ListenAsync(UdpClient socket, bool proxyPort, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            UdpReceiveResult received;
            try { received = await socket.ReceiveAsync(cancellationToken); }
            catch (OperationCanceledException) { break; }
            try
            {
                var request = ParseRequest(received.Buffer);
                // Message types 1, 3 and 8 are DISCOVER, REQUEST and INFORM. Anything else, such
                // as RELEASE, gets no answer.
                if (!request.IsPxeClient || request.MessageType is not (1 or 3 or 8)) continue;
                var serverAddress = IPAddress.Parse(_options.ServerIpv4);
                // With EmbeddedDhcp on, port 67 gives a full answer with an address and no option
                // 43, while 4011 gives a proxy answer. With it off, both ports give proxy answers
                // with yiaddr 0.0.0.0.
                var useEmbeddedDhcp = _options.EmbeddedDhcp && !proxyPort;
                var lease = useEmbeddedDhcp
                    ? SelectLease(request.MacAddress, _options.LeaseStart, _options.LeaseEnd, _leases)
                    : null;
                var bootFile = SelectBootFile(request, serverAddress, _options);
                var proxyResponse = !_options.EmbeddedDhcp || proxyPort;
                var reply = BuildReply(received.Buffer, request, serverAddress, bootFile, lease, IPAddress.Parse(_options.SubnetMask), useEmbeddedDhcp, proxyResponse);
                // Port 4011 answers go back to the sender's endpoint unless it used 68. Otherwise
                // the reply is broadcast to port 68 because the client has no address yet.
                var destination = proxyPort && received.RemoteEndPoint.Port != 68
                    ? received.RemoteEndPoint
                    : new IPEndPoint(IPAddress.Broadcast, 68);
                await socket.SendAsync(reply, destination, cancellationToken);
                var mode = request.IsIpxeClient
                    ? "iPXE: iniciando WinPE por HTTP"
                    : useEmbeddedDhcp ? "DHCP Lorvimex: endereço reservado"
                    : $"ProxyDHCP: boot anunciado ({ArchitectureLabel(request.Architecture)}, UDP {received.RemoteEndPoint.Port}->{destination.Port})";
                // Records the leased address if any, else the requested address (option 50), else
                // the packet's source address.
                _clients.Seen(request.MacAddress, lease?.ToString() ?? request.RequestedAddress ?? received.RemoteEndPoint.Address.ToString(), mode);
            }
            catch (Exception exception) { _logger.LogDebug(exception, "Pacote DHCP/PXE ignorado."); }
        }
    }

    /// <summary>
    /// Codes are the DHCP client-architecture values carried in option 93.
    /// </summary>
    private static string ArchitectureLabel(ushort architecture) => architecture switch
    {
        7 => "UEFI x64",
        9 => "UEFI x64 BC",
        11 => "UEFI ARM64",
        0 => "BIOS",
        _ => $"arquitetura {architecture}"
    };

    /// <summary>
    /// iPXE clients are chained to the HTTP boot script. Others are chosen by architecture, and 0
    /// or any unknown code falls back to the BIOS file.
    /// </summary>
    internal static string SelectBootFile(PxeDhcpRequest request, IPAddress serverAddress, PxeServiceOptions options) => request switch
    {
        { IsIpxeClient: true } => $"http://{serverAddress}:{options.HttpPort}/boot.ipxe",
        { Architecture: 7 or 9 } => options.UefiX64BootFile,
        { Architecture: 11 } => options.UefiArm64BootFile,
        _ => options.BiosBootFile
    };

    /// <summary>
    /// Hashes the MAC text with 32-bit FNV-1a and takes it modulo the range size as the start slot.
    /// For example, .100 to .240 gives size 141, and a hash with remainder 5 starts at .105.
    /// Without a table that slot is returned directly. With a table it probes forward with
    /// wraparound: the first free slot or one already held by this MAC wins, else the first expired
    /// slot seen. If neither exists it throws.
    /// </summary>
    internal static IPAddress SelectLease(string macAddress, string firstAddress, string lastAddress, Dictionary<uint, (string Mac, DateTime Until)>? leases = null)
    {
        var first = ToUInt32(IPAddress.Parse(firstAddress));
        var last = ToUInt32(IPAddress.Parse(lastAddress));
        if (last < first) throw new InvalidOperationException("Faixa DHCP invertida.");
        var hash = 2166136261u;
        foreach (var b in Encoding.ASCII.GetBytes(macAddress)) hash = (hash ^ b) * 16777619u;
        var size = last - first + 1;
        if (leases is null) return FromUInt32(first + hash % size);
        uint? chosen = null;
        for (var probe = 0u; probe < size; probe++)
        {
            var candidate = first + (hash % size + probe) % size;
            // An absent key yields a default tuple whose Mac is null, which counts as free.
            var held = leases.GetValueOrDefault(candidate);
            if (held.Mac is null || held.Mac == macAddress) { chosen = candidate; break; }
            // An expired slot of another MAC is only a fallback, so a later free or own slot still
            // takes precedence.
            if (held.Until < DateTime.UtcNow) chosen ??= candidate;
        }
        if (chosen is null) throw new InvalidOperationException("Faixa DHCP esgotada.");
        // Each grant or renewal runs one hour, matching the lease time BuildReply sends in option
        // 51.
        leases[chosen.Value] = (macAddress, DateTime.UtcNow.AddSeconds(3600));
        return FromUInt32(chosen.Value);
    }

    /// <summary>
    /// Requires at least the 240-byte BOOTP header plus magic cookie and op 1 (request), else
    /// throws. The MAC comes from chaddr at offset 28, with the hardware-length byte clamped to
    /// 1..16.
    /// </summary>
    internal static PxeDhcpRequest ParseRequest(byte[] packet)
    {
        if (packet.Length < 240 || packet[0] != 1 || !packet.AsSpan(236, 4).SequenceEqual(new byte[] { 99, 130, 83, 99 }))
            throw new InvalidDataException("Pacote DHCP inválido.");
        var macLength = Math.Clamp((int)packet[2], 1, 16);
        var mac = string.Join(":", packet.AsSpan(28, macLength).ToArray().Select(value => value.ToString("X2")));
        byte messageType = 0; ushort architecture = 0; string? vendorClass = null; string? userClass = null; string? requested = null;
        var ipxeUserClass = false;
        var offset = 240;
        while (offset < packet.Length)
        {
            var code = packet[offset++];
            if (code == 255) break;
            if (code == 0) continue;
            if (offset >= packet.Length) break;
            var length = packet[offset++];
            // A truncated option ends parsing quietly and keeps what was read so far.
            if (offset + length > packet.Length) break;
            var value = packet.AsSpan(offset, length);
            if (code == 53 && length > 0) messageType = value[0];
            else if (code == 60) vendorClass = Encoding.ASCII.GetString(value);
            else if (code == 77) userClass = Encoding.ASCII.GetString(value).Trim('\0', '\u0004');
            else if (code == 93 && length >= 2) architecture = BinaryPrimitives.ReadUInt16BigEndian(value);
            else if (code == 50 && length == 4) requested = new IPAddress(value).ToString();
            else if (code == 175) ipxeUserClass = true;
            offset += length;
        }
        // Example: vendor class "PXEClient:Arch:00007" with no user class or option 175 is PXE but
        // not iPXE.
        var isPxe = vendorClass?.StartsWith("PXEClient", StringComparison.OrdinalIgnoreCase) == true || vendorClass?.Contains("iPXE", StringComparison.OrdinalIgnoreCase) == true || ipxeUserClass;
        var isIpxe = ipxeUserClass || userClass?.Contains("iPXE", StringComparison.OrdinalIgnoreCase) == true || vendorClass?.Contains("iPXE", StringComparison.OrdinalIgnoreCase) == true;
        return new PxeDhcpRequest(mac, messageType, architecture, isPxe, isIpxe, requested);
    }

    /// <summary>
    /// Copies the first 236 request bytes so the transaction id, flags, chaddr and relay address
    /// are echoed. It then sets op 2 (reply), yiaddr at 16 and siaddr at 20. The boot path goes
    /// into the 128-byte file field at 108, capped at 127 bytes so a NUL terminator remains.
    /// </summary>
    internal static byte[] BuildReply(byte[] request, PxeDhcpRequest parsed, IPAddress serverAddress, string bootFile, IPAddress? leaseAddress = null, IPAddress? subnetMask = null, bool fullDhcp = false, bool proxyResponse = false)
    {
        var reply = new byte[1024];
        request.AsSpan(0, Math.Min(236, request.Length)).CopyTo(reply);
        reply[0] = 2;
        (leaseAddress ?? IPAddress.Any).GetAddressBytes().CopyTo(reply, 16);
        serverAddress.GetAddressBytes().CopyTo(reply, 20);
        var boot = Encoding.ASCII.GetBytes(bootFile.Replace('\\', '/'));
        boot.AsSpan(0, Math.Min(127, boot.Length)).CopyTo(reply.AsSpan(108));
        new byte[] { 99, 130, 83, 99 }.CopyTo(reply, 236);
        var options = new List<byte>();
        // REQUEST and INFORM are answered with ACK (5), and DISCOVER with OFFER (2).
        AddOption(options, 53, [parsed.MessageType is 3 or 8 ? (byte)5 : (byte)2]);
        AddOption(options, 54, serverAddress.GetAddressBytes());
        if (fullDhcp)
        {
            // Without a mask it falls back to 255.255.255.0.
            AddOption(options, 1, (subnetMask ?? IPAddress.Parse("255.255.255.0")).GetAddressBytes());
            var lease = new byte[4]; BinaryPrimitives.WriteUInt32BigEndian(lease, 3600);
            AddOption(options, 51, lease);
        }
        AddOption(options, 60, Encoding.ASCII.GetBytes("PXEClient"));
        AddOption(options, 66, Encoding.ASCII.GetBytes(serverAddress.ToString()));
        AddOption(options, 67, boot);
        if (proxyResponse) AddOption(options, 43, BuildPxeVendorOptions(serverAddress));
        options.Add(255);
        options.CopyTo(reply, 240);
        // Trims the 1024-byte buffer to the header plus the options actually written.
        return reply.AsSpan(0, 240 + options.Count).ToArray();
    }

    /// <summary>
    /// PXE vendor suboptions: 6 is discovery control with value 0x08. 8 lists boot servers: a
    /// two-byte type 0, a count of 1 and one IPv4 address, so the length is 7. 10 is the menu
    /// prompt: a timeout byte 0 followed by the label. 255 closes the block.
    /// </summary>
    private static byte[] BuildPxeVendorOptions(IPAddress serverAddress)
    {
        var result = new List<byte>();
        result.AddRange([6, 1, 0x08]);
        result.AddRange([8, 7, 0, 0, 1]);
        result.AddRange(serverAddress.GetAddressBytes());
        var label = Encoding.ASCII.GetBytes("Lorvimex PXE");
        result.Add(10);
        result.Add((byte)(label.Length + 1));
        result.Add(0);
        result.AddRange(label);
        result.Add(255);
        return result.ToArray();
    }
    /// <summary>
    /// The length field is one byte, so longer values are cut to 255 bytes to keep length and data
    /// consistent.
    /// </summary>
    private static void AddOption(List<byte> options, byte code, byte[] value) { options.Add(code); options.Add((byte)Math.Min(255, value.Length)); options.AddRange(value.Take(255)); }
    /// <summary>
    /// Big-endian conversion makes numeric order follow address order, so range arithmetic in
    /// SelectLease works.
    /// </summary>
    private static uint ToUInt32(IPAddress address) => BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes());
    private static IPAddress FromUInt32(uint value) { var bytes = new byte[4]; BinaryPrimitives.WriteUInt32BigEndian(bytes, value); return new IPAddress(bytes); }
    /// <summary>
    /// Sets address reuse and broadcast before binding to the given address and port.
    /// </summary>
    private static UdpClient Bind(IPAddress address, int port) { var socket = new UdpClient(AddressFamily.InterNetwork); socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true); socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true); socket.Client.Bind(new IPEndPoint(address, port)); return socket; }
    public ValueTask DisposeAsync() { _dhcp.Dispose(); _proxy.Dispose(); return ValueTask.CompletedTask; }
}

public sealed record PxeDhcpRequest(string MacAddress, byte MessageType, ushort Architecture, bool IsPxeClient, bool IsIpxeClient, string? RequestedAddress);
