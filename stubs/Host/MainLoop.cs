/*
 * Stand-in for the Windows UI thread: one thread that runs queued work in order. It is the MAUI
 * dispatcher of that thread and the thread's SynchronizationContext, so awaits in the app's
 * handlers come back to it, as they do on Windows.
 */
using System.Collections.Concurrent;

namespace Host;

public sealed class MainLoop : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;

    public MainLoop()
    {
        _thread = new Thread(() =>
        {
            SetSynchronizationContext(this);
            foreach (var action in _queue.GetConsumingEnumerable())
                action();
        }) { IsBackground = true, Name = "Main loop" };
        _thread.Start();
    }

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    public bool Dispatch(Action action)
    {
        _queue.Add(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => Dispatch(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => throw new NotSupportedException();

    public IDispatcher? GetForCurrentThread() => IsDispatchRequired ? null : this;

    public override void Post(SendOrPostCallback d, object? state) => Dispatch(() => d(state));

    // Runs func on the loop and waits for its result; exceptions come back to the caller.
    public T Invoke<T>(Func<T> func)
    {
        var done = new TaskCompletionSource<T>();
        Dispatch(() =>
        {
            try { done.SetResult(func()); }
            catch (Exception ex) { done.SetException(ex); }
        });
        return done.Task.GetAwaiter().GetResult();
    }
}
