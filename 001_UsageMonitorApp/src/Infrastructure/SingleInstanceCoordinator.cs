namespace UsageMonitor.App.Infrastructure;

/// <summary>
/// Keeps one instance per user: the first holds a named mutex and waits on a named event, and a later launch
/// sets that event to bring the first one forward.
/// </summary>
public sealed class SingleInstanceCoordinator : IDisposable
{
    private readonly Mutex _mutex;
    private readonly EventWaitHandle _activation;
    private readonly RegisteredWaitHandle? _registration;

    public SingleInstanceCoordinator(Action activate, bool bringPrimaryForward)
    {
        string name = @"Local\SS-USAGE-" + Environment.UserDomainName + "-" + Environment.UserName;
        _mutex = new Mutex(initiallyOwned: true, name + "-instance", out bool createdNew);
        IsPrimary = createdNew;
        _activation = new EventWaitHandle(false, EventResetMode.AutoReset, name + "-activate");
        if (IsPrimary)
            _registration = ThreadPool.RegisterWaitForSingleObject(_activation, (_, _) => activate(), null, Timeout.Infinite, executeOnlyOnce: false);
        else if (bringPrimaryForward)
            _activation.Set();
    }

    public bool IsPrimary { get; }

    public void Dispose()
    {
        _registration?.Unregister(null);
        _activation.Dispose();
        if (IsPrimary) _mutex.ReleaseMutex();
        _mutex.Dispose();
    }
}
