namespace Zenrevio.Infrastructure.Windows.Services;

/// <summary>
/// One Zenrevio per user: the first process creates the named mutex; a later one asks it, through a named
/// event, to show its window.
/// </summary>
public sealed class SingleInstanceGate : IDisposable
{
    private readonly Mutex mutex;
    private readonly string eventName;
    private EventWaitHandle? activation;
    private RegisteredWaitHandle? registration;

    public SingleInstanceGate(string name)
    {
        // Ownership is never taken: createdNew alone tells whether this process came first, and
        // keeping the handle open keeps the name in use.
        mutex = new Mutex(false, name, out var createdNew);
        IsPrimary = createdNew;
        eventName = name + ".Activate";
    }

    public bool IsPrimary { get; }

    /// <summary>Signals the primary instance; nothing happens when it does not listen.</summary>
    public void RequestActivation()
    {
        if (EventWaitHandle.TryOpenExisting(eventName, out var handle))
        {
            using (handle)
            {
                handle.Set();
            }
        }
    }

    /// <summary>Calls <paramref name="activate"/> on a pool thread each time another instance asks.</summary>
    public void Listen(Action activate)
    {
        // AutoReset lets each Set wake the callback once. The event exists only once the primary
        // listens, so earlier requests find nothing to open.
        activation ??= new EventWaitHandle(false, EventResetMode.AutoReset, eventName);
        // A second Listen replaces the earlier callback instead of adding another.
        registration?.Unregister(null);
        registration = ThreadPool.RegisterWaitForSingleObject(activation, (_, _) => activate(), null, Timeout.Infinite, executeOnlyOnce: false);
    }

    public void Dispose()
    {
        registration?.Unregister(null);
        activation?.Dispose();
        mutex.Dispose();
    }
}
