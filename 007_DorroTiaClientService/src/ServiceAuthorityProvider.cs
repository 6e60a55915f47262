namespace DorroTia.Client.Service;

/// <summary>
/// Service process execution authority.
/// </summary>
public interface IServiceAuthority : IDisposable;

/// <summary>
/// Service authority provider interface.
/// </summary>
public interface IServiceAuthorityProvider
{
    /// <summary>
    /// Attempts to acquire service authority.
    /// </summary>
    /// <returns>Authority instance on success; null on failure.</returns>
    IServiceAuthority? TryAcquire();
}

/// <summary>
/// Machine-wide service authority provider using Windows named mutexes.
/// </summary>
public sealed class MachineWideServiceAuthorityProvider : IServiceAuthorityProvider
{
    /// <summary>
    /// Named mutex used to determine Service authority.
    /// </summary>
    public const string MutexName = @"Global\DorroTia.Client.Service.Runtime";

    /// <summary>
    /// Attempts to acquire machine-wide authority.
    /// </summary>
    public IServiceAuthority? TryAcquire()
    {
        try
        {
            // The Global\ prefix makes the mutex visible across sessions. If it already existed,
            // another process holds authority, so only our handle is closed and null is returned.
            var mutex = new Mutex(initiallyOwned: true, MutexName, out var createdNew);

            if (!createdNew)
            {
                mutex.Dispose();
                return null;
            }

            return new MutexAuthority(mutex);
        }
        catch (UnauthorizedAccessException)
        {
            return null;
        }
        catch (WaitHandleCannotBeOpenedException)
        {
            return null;
        }
        catch (AbandonedMutexException)
        {
            return null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    private sealed class MutexAuthority(Mutex mutex) : IServiceAuthority
    {
        public void Dispose()
        {

            try
            {
                // ReleaseMutex throws ApplicationException when the calling thread does not own
                // the mutex, such as when disposing on another thread. The handle is closed either
                // way.
                mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
            }
            
            mutex.Dispose();
        }
    }
}
