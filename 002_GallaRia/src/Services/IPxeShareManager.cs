/*
 * Contract for ensuring or removing a named directory share asynchronously; writable defaults to
 * false.
 */
namespace GallaRia.Services;

internal interface IPxeShareManager {
    Task EnsureAsync(string name, string directory, CancellationToken token, bool writable = false);
    Task RemoveAsync(string name, CancellationToken token);
}
