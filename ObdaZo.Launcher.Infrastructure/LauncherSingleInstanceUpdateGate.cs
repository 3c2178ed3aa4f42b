/*
 * Lets only one launcher instance apply an update by holding a named system mutex. Acquire polls
 * the mutex without blocking every 100 ms until it gets it, the timeout passes or the token is
 * cancelled, and disposes the mutex itself on any failure. On success it hands the owned mutex to
 * a lease, which releases it on the acquiring thread and then closes the handle.
 */
namespace ObdaZo.Launcher.Infrastructure;

internal sealed class LauncherSingleInstanceUpdateLease : IDisposable
{
    private readonly Mutex _mutex;
    /// <summary>
    /// Starts true because Acquire constructs a lease only after ownership is won; clearing it
    /// makes a second Release or Dispose a no-op.
    /// </summary>
    private bool _owned;
    private readonly int _ownerThreadId;

    internal LauncherSingleInstanceUpdateLease(Mutex mutex)
    {
        _mutex = mutex;
        _owned = true;
        _ownerThreadId = Environment.CurrentManagedThreadId;
    }

    public void Release()
    {
        if (!_owned) return;
        if (Environment.CurrentManagedThreadId != _ownerThreadId)
            throw new InvalidOperationException(
                "Single-instance mutex должен освобождаться тем же потоком.");
        _mutex.ReleaseMutex();
        _owned = false;
    }

    public void Dispose()
    {
        // The handle is closed even when Release throws on another thread.
        try { if (_owned) Release(); }
        finally { _mutex.Dispose(); }
    }
}

internal static class LauncherSingleInstanceUpdateGate
{
    public static LauncherSingleInstanceUpdateLease Acquire(
        string mutexName,
        TimeSpan timeout,
        CancellationToken ct)
    {
        var mutex = new Mutex(false, mutexName);
        var deadline = DateTime.UtcNow + timeout;
        try
        {
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                var owned = false;
                try
                {
                    owned = mutex.WaitOne(0);
                }
                catch (AbandonedMutexException)
                {
                    // WaitOne throws this when the previous owner exited without releasing, yet
                    // the calling thread still gains ownership, so it counts as acquired.
                    owned = true;
                }
                if (owned)
                    return new(mutex);
                // A zero timeout still makes one attempt before timing out.
                if (DateTime.UtcNow >= deadline)
                    throw new TimeoutException(
                        "Single-instance mutex Launcher не освободился. Обновление не применено.");
                Thread.Sleep(100);
            }
        }
        catch
        {
            mutex.Dispose();
            throw;
        }
    }
}
