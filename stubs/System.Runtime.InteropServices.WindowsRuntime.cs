// Stand-in for System.Runtime.InteropServices.WindowsRuntime and System.WindowsRuntimeSystemExtensions (the Windows Runtime interop helpers), for running the SDK off Windows.
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public struct EventRegistrationToken
    {
        internal long Value;
        internal EventRegistrationToken(long value) { Value = value; }
    }

    public sealed class EventRegistrationTokenTable<T> where T : class
    {
        private readonly global::System.Collections.Generic.Dictionary<long, T> handlers = new global::System.Collections.Generic.Dictionary<long, T>();
        private long next;
        private T invocationList;

        public T InvocationList
        {
            get { lock (handlers) { return invocationList; } }
            set { lock (handlers) { handlers.Clear(); invocationList = null; if (value != null) AddLocked(value); } }
        }

        public static EventRegistrationTokenTable<T> GetOrCreateEventRegistrationTokenTable(ref EventRegistrationTokenTable<T> refEventTable)
        {
            if (refEventTable == null)
                Interlocked.CompareExchange(ref refEventTable, new EventRegistrationTokenTable<T>(), null);
            return refEventTable;
        }

        public EventRegistrationToken AddEventHandler(T handler)
        {
            if (handler == null) return new EventRegistrationToken(0);
            lock (handlers) { return AddLocked(handler); }
        }

        private EventRegistrationToken AddLocked(T handler)
        {
            long id = ++next;
            handlers[id] = handler;
            Rebuild();
            return new EventRegistrationToken(id);
        }

        public void RemoveEventHandler(EventRegistrationToken token)
        {
            lock (handlers) { if (handlers.Remove(token.Value)) Rebuild(); }
        }

        public void RemoveEventHandler(T handler)
        {
            if (handler == null) return;
            lock (handlers)
            {
                foreach (var pair in handlers)
                {
                    if (Equals(pair.Value, handler)) { handlers.Remove(pair.Key); Rebuild(); return; }
                }
            }
        }

        private void Rebuild()
        {
            Delegate combined = null;
            var keys = new global::System.Collections.Generic.List<long>(handlers.Keys);
            keys.Sort();
            foreach (var key in keys) combined = Delegate.Combine(combined, (Delegate)(object)handlers[key]);
            invocationList = (T)(object)combined;
        }
    }

    /// <summary>
    /// Empty in this stub, whereas the public WindowsRuntimeMarshal offers static helpers such as
    /// AddEventHandler, RemoveEventHandler and GetActivationFactory.
    /// </summary>
    public static class WindowsRuntimeMarshal
    {
    }

    internal sealed class TaskAsyncInfo<TResult> : IAsyncOperation<TResult>, IAsyncAction
    {
        internal readonly Task Task;
        internal TaskAsyncInfo(Task task) { Task = task; }

        public AsyncStatus Status =>
            Task.IsCanceled ? AsyncStatus.Canceled :
            Task.IsFaulted ? AsyncStatus.Error :
            Task.IsCompleted ? AsyncStatus.Completed : AsyncStatus.Started;

        public Exception ErrorCode => Task.IsFaulted ? Task.Exception?.InnerException : null;

        public TResult GetResults()
        {
            if (Task is Task<TResult> typed) return typed.GetAwaiter().GetResult();
            Task.GetAwaiter().GetResult();
            return default(TResult);
        }

        void IAsyncAction.GetResults() { Task.GetAwaiter().GetResult(); }
    }
}

namespace System
{
    using System.Runtime.InteropServices.WindowsRuntime;

    public static class WindowsRuntimeSystemExtensions
    {
        public static IAsyncOperation<TResult> AsAsyncOperation<TResult>(this Task<TResult> source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            return new TaskAsyncInfo<TResult>(source);
        }

        public static IAsyncAction AsAsyncAction(this Task source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            return new TaskAsyncInfo<object>(source);
        }

        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (source is TaskAsyncInfo<TResult> info && info.Task is Task<TResult> typed) return typed;
            if (source is TaskAsyncInfo<TResult> other) return other.Task.ContinueWith(t => source.GetResults(), TaskScheduler.Default);
            // For an operation that AsAsyncOperation did not make, this stub blocks a pool thread
            // polling Status until it leaves Started, unlike the platform AsTask, which completes
            // its task from the operation's Completed handler.
            return Task.Run(() => { SpinWait.SpinUntil(() => source.Status != AsyncStatus.Started); return source.GetResults(); });
        }

        public static Task AsTask(this IAsyncAction source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (source is TaskAsyncInfo<object> info) return info.Task;
            // Same polling approach as the generic AsTask, in place of the Completed handler that
            // the platform version relies on.
            return Task.Run(() => { SpinWait.SpinUntil(() => source.Status != AsyncStatus.Started); source.GetResults(); });
        }

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source) => AsTask(source).GetAwaiter();

        public static TaskAwaiter GetAwaiter(this IAsyncAction source) => AsTask(source).GetAwaiter();
    }
}
