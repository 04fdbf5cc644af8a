/*
 * Serves HTTP/1.1 to clients booting over the network. RunAsync accepts TCP connections on the
 * configured address and HttpPort and hands each one to ServeAsync on its own task. ServeAsync
 * reads one request, answers /boot.ipxe with a generated iPXE script or streams a file under
 * /files/ from RootPath, then closes the connection. A file is sent whole or as one byte range
 * chosen by TryParseRange. Every response carries Connection: close, and each served request is
 * reported to the shared PxeClientRegistry by remote IP. ReadRequestAsync, WriteResponseAsync and
 * Listen are internal so PxeHealthServer can reuse them.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ValraVia;

/// <summary>HTTP boot on HttpPort: /boot.ipxe (wimboot script) and /files/… from the PXE root, with byte ranges.</summary>
public sealed class PxeBootHttpServer(PxeServiceOptions options, PxeClientRegistry clients, ILogger logger) : IAsyncDisposable
{
    /// <summary>
    /// The listener starts in the field initializer, so constructing the server binds the port at
    /// once, and a port already in use makes construction throw.
    /// </summary>
    private readonly TcpListener _listener = Listen(IPAddress.Parse(options.ServerIpv4), options.HttpPort);

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            TcpClient connection;
            try { connection = await _listener.AcceptTcpClientAsync(cancellationToken); }
            catch (OperationCanceledException) { break; }
            // Each connection runs detached so a long download does not block accepting the next
            // client; CancellationToken.None lets the task start even after cancellation, leaving
            // ServeAsync to observe the token itself.
            _ = Task.Run(() => ServeAsync(connection, cancellationToken), CancellationToken.None);
        }
    }

    public static string BuildBootScript(PxeServiceOptions options) => $$"""
        #!ipxe
        set base http://{{options.ServerIpv4}}:{{options.HttpPort}}/files
        kernel ${base}/ipxe/wimboot quiet gui
        initrd ${base}/Boot/BCD BCD
        initrd ${base}/Boot/boot.sdi boot.sdi
        initrd ${base}/sources/boot.wim boot.wim
        boot

        """;

    private async Task ServeAsync(TcpClient connection, CancellationToken cancellationToken)
    {
        using var _ = connection;
        try
        {
            var stream = connection.GetStream();
            var (requestLine, headers) = await ReadRequestAsync(stream, cancellationToken);
            var address = ((IPEndPoint)connection.Client.RemoteEndPoint!).Address.ToString();
            var parts = requestLine.Split(' ');
            // The query is dropped and the path unescaped before any check, so /files/%2E%2E/x is
            // judged as /files/../x; a request line with no target gives an empty target, since
            // Split always yields at least parts[0].
            var target = parts.Length > 1 ? Uri.UnescapeDataString(parts[1].Split('?')[0]) : string.Empty;
            if (parts[0] != "GET")
            {
                await WriteResponseAsync(stream, "405 Method Not Allowed", "text/plain", [], cancellationToken);
                return;
            }
            if (target == "/boot.ipxe")
            {
                clients.Seen(string.Empty, address, "iPXE: script de boot WinPE");
                await WriteResponseAsync(stream, "200 OK", "text/plain", Encoding.ASCII.GetBytes(BuildBootScript(options)), cancellationToken);
                return;
            }
            // Ending root with exactly one separator keeps the prefix test below exact: root
            // /srv/pxe/ does not match /srv/pxe2/file.
            var root = Path.GetFullPath(options.RootPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var relative = target.StartsWith("/files/", StringComparison.Ordinal) ? PxeServiceOptions.NormalizeRelativePath(target["/files/".Length..]) : null;
            var path = relative is null ? null : Path.GetFullPath(Path.Combine(root, relative));
            // A target outside /files/, a path that resolves outside root and a missing file all
            // get the same 404.
            if (path is null || !path.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
            {
                await WriteResponseAsync(stream, "404 Not Found", "text/plain", "Arquivo não encontrado"u8.ToArray(), cancellationToken);
                return;
            }
            await using var file = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // For an empty file end is -1, so a plain GET sends Content-Length 0 and the copy loop
            // never runs.
            long start = 0, end = file.Length - 1;
            var ranged = headers.TryGetValue("Range", out var range);
            // A Range header that TryParseRange rejects, including a list of several ranges, gets
            // 416 with the file length instead of the whole file.
            if (ranged && !TryParseRange(range!, file.Length, out start, out end))
            {
                await WriteHeadAsync(stream, "416 Range Not Satisfiable", $"Content-Range: bytes */{file.Length}\r\nContent-Length: 0\r\n", cancellationToken);
                return;
            }
            // Only files that are about to be sent are recorded, and with an empty MAC because
            // HTTP carries none.
            clients.Seen(string.Empty, address, "HTTP: " + relative);
            await WriteHeadAsync(stream, ranged ? "206 Partial Content" : "200 OK",
                "Content-Type: application/octet-stream\r\nAccept-Ranges: bytes\r\n"
                + (ranged ? $"Content-Range: bytes {start}-{end}/{file.Length}\r\n" : string.Empty)
                + $"Content-Length: {end - start + 1}\r\n", cancellationToken);
            file.Position = start;
            var buffer = new byte[81920];
            // Copies exactly end - start + 1 bytes in chunks of at most 81920; a zero read stops
            // early if the file ends sooner.
            for (var remaining = end - start + 1; remaining > 0;)
            {
                var read = await file.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining)), cancellationToken);
                if (read == 0) break;
                await stream.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                remaining -= read;
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception ex) { logger.LogWarning(ex, "Falha HTTP PXE."); }
    }

    /// <summary>One range "bytes=a-b", "bytes=a-" or "bytes=-n" of a file of the given length.</summary>
    public static bool TryParseRange(string header, long length, out long start, out long end)
    {
        start = end = 0;
        if (!header.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase) || header.Contains(',')) return false;
        var bounds = header["bytes=".Length..].Trim().Split('-');
        if (bounds.Length != 2) return false;
        if (bounds[0].Length == 0)
        {
            // Suffix form means the last n bytes, clamped to the whole file. With length 10,
            // bytes=-3 gives 7-9 and bytes=-50 gives 0-9. An empty file or an n of 0 is
            // unsatisfiable.
            if (!long.TryParse(bounds[1], out var suffix) || suffix <= 0 || length == 0) return false;
            (start, end) = (Math.Max(0, length - suffix), length - 1);
            return true;
        }
        // A start at or past the end is unsatisfiable, so bytes=10-12 on a 10-byte file fails.
        if (!long.TryParse(bounds[0], out start) || start < 0 || start >= length) return false;
        end = length - 1;
        // An open end (bytes=4-) keeps end at the last byte. An explicit end before start fails,
        // and an end past the file is clamped, so bytes=8-50 on 10 bytes gives 8-9.
        if (bounds[1].Length > 0 && (!long.TryParse(bounds[1], out end) || end < start)) return false;
        end = Math.Min(end, length - 1);
        return true;
    }

    internal static TcpListener Listen(IPAddress address, int port)
    {
        var listener = new TcpListener(address, port);
        listener.Start();
        return listener;
    }

    internal static async Task<(string RequestLine, Dictionary<string, string> Headers)> ReadRequestAsync(Stream stream, CancellationToken cancellationToken)
    {
        // leaveOpen keeps the network stream usable for the response after the reader is disposed.
        using var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, leaveOpen: true);
        var requestLine = await reader.ReadLineAsync(cancellationToken) ?? string.Empty;
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Reading stops at the blank line or at end of stream. Lines with no name before a colon
        // are skipped, and a repeated header keeps its last value.
        while (await reader.ReadLineAsync(cancellationToken) is { Length: > 0 } line)
        {
            var colon = line.IndexOf(':');
            if (colon > 0) headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }
        return (requestLine, headers);
    }

    internal static async Task WriteResponseAsync(Stream stream, string status, string contentType, byte[] body, CancellationToken cancellationToken)
    {
        await WriteHeadAsync(stream, status, $"Content-Type: {contentType}\r\nContent-Length: {body.Length}\r\n", cancellationToken);
        await stream.WriteAsync(body, cancellationToken);
    }

    /// <summary>
    /// Each header line passed in must already end with CRLF. The blank line appended here ends the
    /// head, and Connection: close matches ServeAsync closing the socket after one response.
    /// </summary>
    private static async Task WriteHeadAsync(Stream stream, string status, string headers, CancellationToken cancellationToken) =>
        await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\n{headers}Connection: close\r\n\r\n"), cancellationToken);

    public ValueTask DisposeAsync() { _listener.Stop(); _listener.Dispose(); return ValueTask.CompletedTask; }
}
