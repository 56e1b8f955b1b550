// Stand-in for Android's main looper: one UI thread that runs posted work in order, with its own
// SynchronizationContext so that async continuations come back to it.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace DeviceHost
{
    public sealed class MainLoop : SynchronizationContext
    {
        public static MainLoop Current { get; private set; }

        readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        public Thread Thread { get; private set; }

        /// <summary>Raised on the loop thread each time the queue runs empty.</summary>
        public event Action Idle;

        /// <summary>Exceptions that escaped posted work (async void handlers among them).</summary>
        public event Action<Exception> Unhandled;

        public bool IsRunning => Thread != null && !_queue.IsAddingCompleted;

        /// <summary>Work posted and not yet run.</summary>
        public int Pending => _queue.Count;

        public void Post(Action action)
        {
            if (!_queue.IsAddingCompleted)
            {
                try { _queue.Add(action); } catch (InvalidOperationException) { }
            }
        }

        public override void Post(SendOrPostCallback d, object state) => Post(() => d(state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread == Thread) { d(state); return; }
            InvokeAsync(() => { d(state); return Task.CompletedTask; }).GetAwaiter().GetResult();
        }

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Runs the loop on the calling thread until Quit.</summary>
        public void Run(Action start = null)
        {
            Current = this;
            Thread = Thread.CurrentThread;
            SetSynchronizationContext(this);
            if (start != null) Post(start);
            while (!_queue.IsCompleted)
            {
                Action next;
                try
                {
                    if (!_queue.TryTake(out next, 0))
                    {
                        Idle?.Invoke();
                        if (!_queue.TryTake(out next, Timeout.Infinite)) break;
                    }
                }
                catch (InvalidOperationException) { break; }
                try { next(); }
                catch (Exception e)
                {
                    if (Unhandled == null) Console.Error.WriteLine("unhandled: " + e);
                    else Unhandled(e);
                }
            }
        }

        /// <summary>Starts the loop on a thread of its own (for tests).</summary>
        public static MainLoop StartThread()
        {
            var loop = new MainLoop();
            var started = new ManualResetEventSlim();
            var thread = new Thread(() => loop.Run(started.Set)) { IsBackground = true, Name = "main" };
            thread.Start();
            started.Wait();
            return loop;
        }

        public void Quit() => _queue.CompleteAdding();

        public Task InvokeAsync(Func<Task> func) => InvokeAsync(async () => { await func(); return true; });

        public Task<T> InvokeAsync<T>(Func<Task<T>> func)
        {
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(async () =>
            {
                try { tcs.SetResult(await func()); }
                catch (Exception e) { tcs.SetException(e); }
            });
            return tcs.Task;
        }

        public Task<T> Invoke<T>(Func<T> func) => InvokeAsync(() => Task.FromResult(func()));
    }
}
