/*
 * Keeps one entry per booting client and mirrors the list, together with the running flag and
 * message, into the JSON file at PxeServiceOptions.StatusPath. All work happens under one lock, so
 * the concurrent servers update the list and write the file one at a time.
 */
using System.Text.Json;

namespace ValraVia;

/// <summary>Clients seen by the PXE servers, written with the service state to pxe-status.json (read back by GallaRia's PXE window).</summary>
public sealed class PxeClientRegistry
{
    private sealed record Client(string MacAddress, string IpAddress, string Stage, DateTimeOffset LastSeenUtc);

    private readonly Lock _gate = new();
    private readonly List<Client> _clients = [];
    private bool _running;
    private string _message = string.Empty;

    public void Seen(string mac, string address, string activity)
    {
        lock (_gate)
        {
            // With a MAC the entry is matched by MAC, otherwise by IP. An HTTP hit from an address
            // already seen with a MAC keeps that stored MAC.
            var index = _clients.FindIndex(client => mac.Length > 0 ? client.MacAddress == mac : client.IpAddress == address);
            var known = index >= 0 && mac.Length == 0 ? _clients[index].MacAddress : mac;
            var client = new Client(known, address, activity, DateTimeOffset.UtcNow);
            if (index >= 0) _clients[index] = client; else _clients.Add(client);
            // Sightings rewrite the file only while running, so the status of a stopped service is
            // left as it was.
            if (_running) WriteStatus(_running, _message);
        }
    }

    public void WriteStatus(bool running, string message)
    {
        lock (_gate)
        {
            _running = running;
            _message = message;
            var path = PxeServiceOptions.StatusPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing a uniquely named temporary file and moving it over the target means readers
            // see either the old complete file or the new one.
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(new
            {
                Running = running,
                Message = message,
                UpdatedAtUtc = DateTimeOffset.UtcNow,
                Clients = _clients.ToArray()
            }));
            File.Move(temporary, path, true);
        }
    }
}
