// Stand-in for the phone's UI thread: a SynchronizationContext and a MAUI dispatcher over one
// queue, run by whichever thread hands it work through Run.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace GetMeNotified.Host;

public sealed class UiThread : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    private readonly BlockingCollection<Action> _queue = new();
    private int _operations;
    private Thread? _thread;

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    /// <summary>
    /// Runs the action as the UI thread, then the queued work until every async void method that
    /// started on this context (the page's handlers) has finished.
    /// </summary>
    public void Run(Action action)
    {
        var previous = Current;
        _thread = Thread.CurrentThread;
        SetSynchronizationContext(this);

        try
        {
            action();

            while (Volatile.Read(ref _operations) > 0 || _queue.Count > 0)
            {
                if (_queue.TryTake(out var next, 50))
                {
                    next();
                }
            }
        }
        finally
        {
            SetSynchronizationContext(previous);
        }
    }

    public override void Post(SendOrPostCallback d, object? state) => _queue.Add(() => d(state));

    public override void OperationStarted() => Interlocked.Increment(ref _operations);

    public override void OperationCompleted() => Interlocked.Decrement(ref _operations);

    public override SynchronizationContext CreateCopy() => this;

    public bool Dispatch(Action action)
    {
        _queue.Add(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action) => throw new NotSupportedException();

    public IDispatcherTimer CreateTimer() => throw new NotSupportedException();

    public IDispatcher? GetForCurrentThread() => this;
}
