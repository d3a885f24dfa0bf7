// Part of the headless host, which plays the phone's part: the UI thread with its dispatcher.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace SolreTor.Host;

/// <summary>One thread that runs queued work in order, as a phone's main thread does.</summary>
public sealed class UiThread : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    readonly BlockingCollection<Action> queue = new();
    readonly Thread thread;

    public static UiThread Current { get; } = new();

    UiThread()
    {
        thread = new Thread(Loop) { IsBackground = true, Name = "UI" };
        thread.Start();
    }

    void Loop()
    {
        SetSynchronizationContext(this);
        foreach (var work in queue.GetConsumingEnumerable())
        {
            // An exception thrown by queued work is written to standard error and the loop goes
            // on, where on a phone an unhandled exception on the main thread ends the app.
            try { work(); }
            catch (Exception ex) { Console.Error.WriteLine("Unhandled on the UI thread: " + ex); }
        }
    }

    public override void Post(SendOrPostCallback d, object state) => queue.Add(() => d(state));

    public override void Send(SendOrPostCallback d, object state)
    {
        if (Thread.CurrentThread == thread) d(state); else RunAsync(() => d(state)).Wait();
    }

    public Task RunAsync(Action action) => RunAsync(() => { action(); return Task.CompletedTask; });

    public Task<T> RunAsync<T>(Func<T> func) => RunAsync(() => Task.FromResult(func()));

    public Task RunAsync(Func<Task> func) => RunAsync(async () => { await func(); return true; });

    public Task<T> RunAsync<T>(Func<Task<T>> func)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        queue.Add(async () =>
        {
            try { done.SetResult(await func()); }
            catch (Exception ex) { done.SetException(ex); }
        });
        return done.Task;
    }

    public bool IsDispatchRequired => Thread.CurrentThread != thread;

    public bool Dispatch(Action action) { queue.Add(action); return true; }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        _ = Task.Delay(delay).ContinueWith(_ => queue.Add(action));
        return true;
    }

    public IDispatcherTimer CreateTimer() => new Timer(this);

    public IDispatcher GetForCurrentThread() => this;

    sealed class Timer(UiThread ui) : IDispatcherTimer
    {
        System.Threading.Timer timer;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => timer != null;
        public event EventHandler Tick;

        public void Start()
        {
            Stop();
            timer = new System.Threading.Timer(_ => ui.Dispatch(() =>
            {
                if (!IsRunning) return;
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
        }
    }
}
