using System.Windows.Threading;

namespace MailSeek.Outlook;

/// <summary>Dedicated STA thread hosting a WPF Dispatcher so Outlook COM calls have a stable owner.</summary>
public sealed class StaThread : IDisposable
{
    private readonly Thread _thread;
    private Dispatcher? _dispatcher;
    private readonly ManualResetEventSlim _ready = new(false);

    /// <summary>Creates the STA thread with the given diagnostic <paramref name="name"/>.</summary>
    public StaThread(string name)
    {
        _thread = new Thread(() =>
        {
            _dispatcher = Dispatcher.CurrentDispatcher;
            _ready.Set();
            Dispatcher.Run();
        })
        {
            // A background thread does not keep the process alive if Dispose is never called.
            IsBackground = true,
            Name = name
        };
        // The apartment must be set before the thread starts.
        _thread.SetApartmentState(ApartmentState.STA);
    }

    /// <summary>Starts the thread and blocks until the dispatcher is ready.</summary>
    public void Start()
    {
        // After a completed Start, calling it again does nothing.
        if (_dispatcher != null) return;
        _thread.Start();
        // Wait until the thread has published _dispatcher, so the Invoke methods can use it as
        // soon as Start returns.
        _ready.Wait();
    }

    /// <summary>True when called from the STA thread.</summary>
    public bool IsCurrent => _dispatcher?.CheckAccess() ?? false;

    /// <summary>Run an action on the STA thread.</summary>
    public Task InvokeAsync(Action action)
    {
        var d = _dispatcher ?? throw new InvalidOperationException("STA thread not started");
        // On the STA thread itself, run inline so exceptions propagate directly instead of waiting
        // behind queued work.
        if (d.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }
        return d.InvokeAsync(action).Task;
    }

    /// <summary>Run a function on the STA thread and return its result.</summary>
    public Task<T> InvokeAsync<T>(Func<T> func)
    {
        var d = _dispatcher ?? throw new InvalidOperationException("STA thread not started");
        if (d.CheckAccess())
        {
            // If func throws here, the exception is raised synchronously rather than stored in the
            // task.
            return Task.FromResult(func());
        }
        return d.InvokeAsync(func).Task;
    }

    /// <summary>Run a function on the STA thread and block for its result.</summary>
    public T Invoke<T>(Func<T> func)
    {
        var d = _dispatcher ?? throw new InvalidOperationException("STA thread not started");
        return d.CheckAccess() ? func() : d.Invoke(func);
    }

    /// <summary>Shut down the dispatcher loop.</summary>
    public void Dispose()
    {
        try
        {
            _dispatcher?.InvokeShutdown();
        }
        catch
        {
            // ignore
        }
    }
}
