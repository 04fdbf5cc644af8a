/*
 * Asynchronous contract to ensure a named entry maps a directory, optionally writable, and to
 * remove it by name.
 */
using Microsoft.Win32;

namespace GallaRia.Services;

internal interface IPxeShareManager
{
    Task EnsureAsync(string name, string directory, CancellationToken token, bool writable = false);
    Task RemoveAsync(string name, CancellationToken token);
}
