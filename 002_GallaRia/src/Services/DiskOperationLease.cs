/*
 * Serializes disk operations through one named mutex: Acquire waits up to the timeout and returns
 * a lease that owns it, and Dispose releases and closes it.
 */
using System;
using System.Threading;

namespace GallaRia.Services;

public sealed class DiskOperationLease : IDisposable
{
    private const string MutexName = @"Local\GallaRiaDiskOperation";
    private readonly Mutex _mutex;
    private bool _ownsMutex;

    private DiskOperationLease(Mutex mutex)
    {
        _mutex = mutex;
        _ownsMutex = true;
    }

    public static DiskOperationLease Acquire(TimeSpan timeout)
    {
        var mutex = new Mutex(initiallyOwned: false, MutexName);

        try
        {
            // On timeout the handle is closed before throwing; an abandoned mutex still grants
            // ownership, so that exception falls through to return a lease.
            if (!mutex.WaitOne(timeout))
            {
                mutex.Dispose();
                throw new InvalidOperationException("Já existe uma operação de disco em andamento. Aguarde a conclusão antes de iniciar outra.");
            }
        }
        catch (AbandonedMutexException)
        {
        }

        return new DiskOperationLease(mutex);
    }

    public void Dispose()
    {
        if (_ownsMutex)
        {
            try
            {
                // ReleaseMutex throws ApplicationException when the disposing thread does not own
                // the mutex; that case is ignored.
                _mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
            }

            _ownsMutex = false;
        }

        _mutex.Dispose();
    }
}
