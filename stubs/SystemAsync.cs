// Stand-in for the outside library SystemAsync, which no registry serves: a small working
// replacement holding only the members that TaskLibrary.Channels calls.
namespace SystemAsync
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    public delegate Task AsyncAction<T>(T arg, CancellationToken ct);

    public delegate Task<TResult> AsyncFunc<T, TResult>(T arg, CancellationToken ct);

    /// <summary>
    /// Runs the action when disposed, once.
    /// </summary>
    public class ActionDisposable : IDisposable
    {
        Action _dispose;

        public ActionDisposable(Action dispose)
        {
            _dispose = dispose;
        }

        public void Dispose() => Interlocked.Exchange(ref _dispose, null)?.Invoke();
    }

    public static class SynchronizationContextExtensions
    {
        /// <summary>
        /// Runs func at once when the context is null or current; else posts it to the context and
        /// completes with its result or its fault.
        /// </summary>
        public static Task<T> PostIfNotCurrentAsync<T>(this SynchronizationContext context, Func<Task<T>> func)
        {
            if (context == null || context == SynchronizationContext.Current)
                return func();

            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            context.Post(async _ =>
            {
                try
                {
                    tcs.SetResult(await func());
                }
                catch (Exception e)
                {
                    tcs.SetException(e);
                }
            }, null);
            return tcs.Task;
        }
    }
}
