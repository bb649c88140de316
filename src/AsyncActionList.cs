/*
 * Keeps an array of async callbacks that are added and removed without locks and run either in
 * order or all at once. Add and Remove build a new array and swap it in by compare-and-swap, so
 * each invoke runs over a stable snapshot even while the list changes.
 */
namespace TaskLibrary.Channels
{
    using SystemAsync;
    using System;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    internal struct AsyncActionList<T>
    {
        public AsyncAction<T>[] _actions;

        public bool HasAny => _actions != null && _actions.Length > 0;

        public void Dispose() => _actions = null;

        public void Add(AsyncAction<T> action)
        {
            var actions = _actions;
            AsyncAction<T>[] source;
            do
            {
                source = actions;
                var target = source == null
                    ? new[] { action }
                    : source.Append(action).ToArray();
                // CompareExchange returns the array it found; if another thread swapped first, the
                // loop rebuilds from that newer array. Example: null becomes [a], then [a] becomes
                // [a, b].
                actions = Interlocked.CompareExchange(ref _actions, target, source);
            }
            while (actions != source);
        }

        public void Remove(AsyncAction<T> action)
        {
            var actions = _actions;
            AsyncAction<T>[] source;
            do
            {
                source = actions;
                // Every entry equal to action is dropped, so an action added twice is removed
                // entirely.
                var target = source.Where(x => x != action).ToArray();
                actions = Interlocked.CompareExchange(ref _actions, target, source);
            }
            while (actions != source);
        }


        public async Task InvokeSequentialAsync(T args, CancellationToken ct)
        {
            var actions = _actions;
            if (actions != null)
                if (actions.Length > 0)
                    foreach (var x in actions)
                        await x(args, ct);
        }

        public Task InvokeParallelAsync(T args, CancellationToken ct)
        {
            var actions = _actions;
            return actions != null && actions.Length > 0
                ? Task.WhenAll(actions.Select(x => x(args, ct)))
                : Task.CompletedTask;
        }
    }

    internal static class AsyncActionListExtensions
    {
        internal static Task InvokeAsync<T>(this AsyncActionList<T> list, InvocationMode mode, T args, CancellationToken ct) =>
            mode == InvocationMode.Sequential
            ? list.InvokeSequentialAsync(args, ct)
            : list.InvokeParallelAsync(args, ct);
    }
}
