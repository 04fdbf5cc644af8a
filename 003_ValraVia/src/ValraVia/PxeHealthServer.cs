/*
 * Answers readiness checks on fixed port 8087 of the configured address; each connection is served
 * on its own task and gets one response. Only the path /health, compared without its query and
 * ignoring case, is answered; anything else gets 404. Its token query value is compared with the
 * configured access token, giving 200 with ready true on a match and 403 with ready false
 * otherwise.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace ValraVia;

/// <summary>GET /health?token=… on port 8087: "ready":true only for the configured access token.</summary>
public sealed class PxeHealthServer(PxeServiceOptions options, PxeClientRegistry clients, ILogger logger) : IAsyncDisposable
{
    public const int Port = 8087;

    private readonly TcpListener _listener = PxeBootHttpServer.Listen(IPAddress.Parse(options.ServerIpv4), Port);

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            TcpClient connection;
            try { connection = await _listener.AcceptTcpClientAsync(cancellationToken); }
            catch (OperationCanceledException) { break; }
            // Each connection is detached, as in PxeBootHttpServer, so one slow client does not
            // hold up the accept loop.
            _ = Task.Run(() => ServeAsync(connection, cancellationToken), CancellationToken.None);
        }
    }

    private async Task ServeAsync(TcpClient connection, CancellationToken cancellationToken)
    {
        using var _ = connection;
        try
        {
            var stream = connection.GetStream();
            var (requestLine, _) = await PxeBootHttpServer.ReadRequestAsync(stream, cancellationToken);
            var target = requestLine.Split(' ') is [_, var path, ..] ? path : string.Empty;
            if (!target.Split('?')[0].Equals("/health", StringComparison.OrdinalIgnoreCase))
            {
                await PxeBootHttpServer.WriteResponseAsync(stream, "404 Not Found", "text/plain", "Não encontrado"u8.ToArray(), cancellationToken);
                return;
            }
            var token = ExtractToken(requestLine) ?? string.Empty;
            // FixedTimeEquals takes the same time wherever the bytes differ and returns false for
            // different lengths, so a 32-character prefix of a 64-character token is refused.
            var ready = CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(token), Encoding.UTF8.GetBytes(options.AccessToken));
            await PxeBootHttpServer.WriteResponseAsync(stream, ready ? "200 OK" : "403 Forbidden", "application/json",
                Encoding.UTF8.GetBytes(ready ? "{\"ready\":true}" : "{\"ready\":false}"), cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception ex) { logger.LogWarning(ex, "Falha no health PXE."); }
    }

    /// <summary>
    /// Returns the unescaped value of the first token= pair in the query, or null when there is
    /// none. The name match is case-sensitive, so TOKEN=… is ignored.
    /// </summary>
    public static string? ExtractToken(string requestLine)
    {
        var target = requestLine.Split(' ') is [_, var path, ..] ? path : string.Empty;
        var query = target.IndexOf('?') is var index and >= 0 ? target[(index + 1)..] : string.Empty;
        return query.Split('&')
            .Where(pair => pair.StartsWith("token=", StringComparison.Ordinal))
            .Select(pair => Uri.UnescapeDataString(pair["token=".Length..]))
            .FirstOrDefault();
    }

    public ValueTask DisposeAsync() { _listener.Stop(); _listener.Dispose(); return ValueTask.CompletedTask; }
}
