/*
 * Serves files from a root directory over TFTP on UDP port 69 at the configured IPv4 address.
 * RunAsync receives datagrams, drops anything that is not a read request, and hands each request
 * to its own background task. That task parses the request, confines the path to the root, records
 * the client in the registry, then sends the file from a fresh socket one block at a time. Each
 * packet waits for its matching acknowledgement. Requested options are answered with an option
 * acknowledgement before any data is sent.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.IO;
using Microsoft.Extensions.Logging;

namespace ValraVia;

/// <summary>
/// A null option means the client did not ask for it.
/// </summary>
public sealed record TftpReadRequest(
    string FileName,
    int? BlockSize,
    int? WindowSize,
    bool TransferSizeRequested);

public sealed class TftpServer(PxeServiceOptions options, PxeClientRegistry clients, ILogger logger) : IAsyncDisposable
{
    /// <summary>
    /// The listener is bound during construction, so a busy port makes construction fail; the
    /// receive loop and error replies share it.
    /// </summary>
    private readonly UdpClient _listener = Bind(IPAddress.Parse(options.ServerIpv4), 69);

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            UdpReceiveResult request;
            try { request = await _listener.ReceiveAsync(cancellationToken); }
            catch (OperationCanceledException) { break; }
            // Opcode 1 is a read request; other opcodes are ignored without any reply.
            if (request.Buffer.Length < 4 || BinaryPrimitives.ReadUInt16BigEndian(request.Buffer) != 1) continue;
            // The task is not awaited, so a slow transfer never stalls the loop;
            // ServeReadRequestAsync catches its own exceptions.
            _ = Task.Run(() => ServeReadRequestAsync(request, cancellationToken), CancellationToken.None);
        }
    }

    private async Task ServeReadRequestAsync(UdpReceiveResult request, CancellationToken cancellationToken)
    {
        try
        {
            var parsed = ParseReadRequest(request.Buffer);
            var relative = PxeServiceOptions.NormalizeRelativePath(parsed.FileName);
            // The root gets exactly one trailing separator, so a root of C:\tftp cannot
            // prefix-match C:\tftp2\x.
            var root = Path.GetFullPath(options.RootPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var path = Path.GetFullPath(Path.Combine(root, relative));
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
            {
                await SendErrorAsync(request.RemoteEndPoint, 1, "Arquivo não encontrado", cancellationToken);
                return;
            }
            // The client is recorded by IP only, with an empty first argument and a note naming
            // the file.
            clients.Seen(string.Empty, request.RemoteEndPoint.Address.ToString(), "TFTP: " + relative);
            await TransferAsync(request.RemoteEndPoint, path, parsed, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception ex) { logger.LogWarning(ex, "Falha TFTP para {Client}.", request.RemoteEndPoint); }
    }

    private static async Task TransferAsync(IPEndPoint client, string path, TftpReadRequest request, CancellationToken cancellationToken)
    {
        // Each transfer uses its own ephemeral port, so the client sends its acknowledgements
        // there rather than to port 69.
        using var transfer = new UdpClient(AddressFamily.InterNetwork);
        transfer.Client.ReceiveTimeout = 2500;
        // The default block size is 512; a request of 1468 is clamped to 1432, and the option
        // acknowledgement reports 1432.
        var blockSize = Math.Clamp(request.BlockSize ?? 512, 8, 1432);
        if (request.BlockSize is not null || request.TransferSizeRequested || request.WindowSize is not null)
        {
            var fields = new List<string>();
            if (request.BlockSize is not null) { fields.Add("blksize"); fields.Add(blockSize.ToString()); }
            if (request.TransferSizeRequested) { fields.Add("tsize"); fields.Add(new FileInfo(path).Length.ToString()); }
            // Blocks are sent one per acknowledgement, so the window size is always reported as 1,
            // whatever was asked.
            if (request.WindowSize is not null) { fields.Add("windowsize"); fields.Add("1"); }
            // The client acknowledges the option acknowledgement with block 0 before data starts.
            await SendWithAckAsync(transfer, client, BuildOptionAck(fields), 0, cancellationToken);
        }
        await using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var buffer = new byte[blockSize];
        ushort block = 1;
        while (true)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(0, blockSize), cancellationToken);
            var packet = new byte[4 + read];
            BinaryPrimitives.WriteUInt16BigEndian(packet, 3);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), block);
            buffer.AsSpan(0, read).CopyTo(packet.AsSpan(4));
            await SendWithAckAsync(transfer, client, packet, block, cancellationToken);
            // A short block ends the transfer, so a 1024-byte file at 512 sends blocks 1 and 2
            // full, then an empty block 3.
            if (read < blockSize) break;
            block++;
        }
    }

    private static async Task SendWithAckAsync(UdpClient socket, IPEndPoint client, byte[] packet, ushort expectedBlock, CancellationToken cancellationToken)
    {
        // There are five attempts, each waiting up to 3 seconds; a datagram that does not match
        // counts as a failed attempt and causes a resend.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            await socket.SendAsync(packet, client, cancellationToken);
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // A linked source separates the per-attempt timeout from outer cancellation; only
                // the timeout case is swallowed below.
                timeout.CancelAfter(TimeSpan.FromSeconds(3));
                var result = await socket.ReceiveAsync(timeout.Token);
                // Only the address is compared, not the port.
                if (result.RemoteEndPoint.Address.Equals(client.Address)
                    && result.Buffer.Length >= 4
                    && BinaryPrimitives.ReadUInt16BigEndian(result.Buffer) == 4
                    && BinaryPrimitives.ReadUInt16BigEndian(result.Buffer.AsSpan(2)) == expectedBlock)
                    return;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { }
        }
        // This is caught and logged by ServeReadRequestAsync.
        throw new IOException("Cliente TFTP não confirmou o bloco recebido.");
    }

    private async Task SendErrorAsync(IPEndPoint client, ushort code, string message, CancellationToken cancellationToken)
    {
        var bytes = Encoding.ASCII.GetBytes(message);
        // The extra byte is the NUL terminator, left zero by array initialisation.
        var packet = new byte[5 + bytes.Length];
        BinaryPrimitives.WriteUInt16BigEndian(packet, 5);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), code);
        bytes.CopyTo(packet.AsSpan(4));
        // Errors are sent from the port 69 listener, not from a transfer socket.
        await _listener.SendAsync(packet, client, cancellationToken);
    }

    internal static TftpReadRequest ParseReadRequest(byte[] packet)
    {
        if (packet.Length < 4 || BinaryPrimitives.ReadUInt16BigEndian(packet) != 1)
            throw new InvalidDataException("RRQ TFTP inválido.");
        // fields[0] is the filename and fields[1] the mode, which is never checked. Option
        // name/value pairs follow, and the trailing NUL yields an empty last element. For example,
        // "a\0octet\0" splits into ["a", "octet", ""], hence the minimum of 3.
        var fields = Encoding.ASCII.GetString(packet, 2, packet.Length - 2).Split('\0');
        if (fields.Length < 3 || string.IsNullOrWhiteSpace(fields[0]))
            throw new InvalidDataException("Nome TFTP ausente.");
        int? blockSize = null, windowSize = null;
        var tsize = false;
        // Unknown options are ignored, and a value that fails to parse leaves that option unset.
        for (var i = 2; i + 1 < fields.Length; i += 2)
        {
            if (fields[i].Equals("blksize", StringComparison.OrdinalIgnoreCase) && int.TryParse(fields[i + 1], out var value)) blockSize = value;
            else if (fields[i].Equals("windowsize", StringComparison.OrdinalIgnoreCase) && int.TryParse(fields[i + 1], out var window)) windowSize = window;
            else if (fields[i].Equals("tsize", StringComparison.OrdinalIgnoreCase)) tsize = true;
        }
        return new TftpReadRequest(fields[0], blockSize, windowSize, tsize);
    }

    /// <summary>
    /// Opcode 6 is followed by NUL-terminated name and value strings.
    /// </summary>
    private static byte[] BuildOptionAck(IEnumerable<string> fields) => [0, 6, .. Encoding.ASCII.GetBytes(string.Join('\0', fields) + "\0")];

    private static UdpClient Bind(IPAddress address, int port)
    {
        var socket = new UdpClient(AddressFamily.InterNetwork);
        socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        socket.Client.Bind(new IPEndPoint(address, port));
        return socket;
    }

    /// <summary>
    /// Only the listener is owned here; transfer sockets are disposed by their own using
    /// statements.
    /// </summary>
    public ValueTask DisposeAsync() { _listener.Dispose(); return ValueTask.CompletedTask; }
}
