/*
 * Provides a channel that one party sends through and another handles: a single handler turns each
 * message into a response, system messages fan out to subscribers, and disposal completes a task.
 * Static helpers create channels, view them as sender or receiver, wrap a sender so its handler
 * runs through a SynchronizationContext, and record results from a hookable channel.
 */
namespace TaskLibrary.Channels
{
    using SystemAsync;
    using OcCommon;
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    public static class Channel
    {
        public static Channel<TMessage, TResponse> CreateSingle<TMessage, TResponse>() =>
            new Channel<TMessage, TResponse>();

        /// <summary>
        /// Wraps both types in Holder and OptionalHolder, the shapes that Distribute and the
        /// CancellableChannel extensions take.
        /// </summary>
        public static Channel<Holder<TMessage>, OptionalHolder<TResponse>> CreateParallel<TMessage, TResponse>() =>
            new Channel<Holder<TMessage>, OptionalHolder<TResponse>>();

        public static ISender<TMessage, TResponse> AsSender<TMessage, TResponse>(
            this Channel<TMessage, TResponse> c) => c;

        public static IReceiver<TMessage, TResponse> AsReceiver<TMessage, TResponse>(
            this Channel<TMessage, TResponse> c) => c;

        public static DispatcherChannel<TMessage, TResponse> ObserveOn<TMessage, TResponse>(
            this ISender<TMessage, TResponse> sender,
            SynchronizationContext context = null) => new DispatcherChannel<TMessage, TResponse>(sender, context);

        public static DistributiveChannel<TMessage, TResponse> Distribute<TMessage, TResponse>(
            this IMessageSender<Holder<TMessage>, OptionalHolder<TResponse>> sender) => new DistributiveChannel<TMessage, TResponse>(sender);

        /// <summary>
        /// Appends each result the hook reports to responses and returns the IDisposable that
        /// Subscribe gives back.
        /// </summary>
        public static IDisposable Record<TMessage, TResponse>(
            this HookableChannel<TMessage, TResponse> sender,
            IList<MessageResult<TMessage, TResponse>> responses) => sender.Subscribe((p, ct)
                =>
            {
                responses.Add(p);
                return Task.CompletedTask;
            });

        public static IDisposable Record<TMessage, TResponse>(
            this HookableChannel<TMessage, TResponse> sender,
            Action<MessageResult<TMessage, TResponse>> addResponse) => sender.Subscribe((p, ct)
                =>
            {
                addResponse(p);
                return Task.CompletedTask;
            });
    }

    public class Channel<TMessage, TResponse> :
        ISender<TMessage, TResponse>,
        IReceiver<TMessage, TResponse>,
        IDisposable
    {
        public int SequenceNumber { get; private set; }

        TaskCompletionSource<object> _completed = new TaskCompletionSource<object>();
        public Task Completed => _completed.Task;

        public async Task<TResponse> Receive(
            TMessage message, CancellationToken ct)
        {
            // The count rises before the handler runs, so a message whose handler throws is still
            // counted.
            ++SequenceNumber;
            var response = await Handle(message, ct);
            // AfterHandle runs only once Handle has finished without throwing.
            await AfterHandle(message, response, ct);
            return response;
        }

        private static readonly Task<TResponse> _default =
            Task.FromResult<TResponse>(default);
        /// <summary>
        /// With no handler, or a handler that returns a null task, the response is a completed task
        /// holding default(TResponse), such as null or 0.
        /// </summary>
        protected virtual Task<TResponse> Handle(
            TMessage message, CancellationToken ct) =>
            _mainHandler?.Invoke(message, ct) ?? _default;
        protected virtual Task AfterHandle(TMessage message, TResponse response, CancellationToken ct) => Task.CompletedTask;

        AsyncFunc<TMessage, TResponse> _mainHandler;
        public IDisposable SetHandler(AsyncFunc<TMessage, TResponse> handler)
        {
            // Only one handler is held; setting a new one replaces the previous handler.
            _mainHandler = handler;
            return Disposable.Create(() => _mainHandler = null);
        }

        Action<SystemMessage> _systemHandlers;

        public void ReceiveSystemMessage(SystemMessage message)
        {
            _systemHandlers?.Invoke(message);
        }

        public IDisposable SubscribeSystemMessage(Action<SystemMessage> handler)
        {
            // Handlers form a multicast delegate, which ReceiveSystemMessage invokes synchronously
            // in subscription order.
            _systemHandlers += handler;
            return Disposable.Create(() => _systemHandlers -= handler);
        }

        public virtual void Dispose()
        {
            // TrySetResult lets Dispose run more than once without throwing, and finishes
            // Completed for anyone awaiting it.
            _completed.TrySetResult(null);
            _mainHandler = null;
            _systemHandlers = null;
        }
    }

    public class DispatcherChannel<TMessage, TResponse> :
        IMessageSender<TMessage, TResponse>
    {
        IMessageSender<TMessage, TResponse> _inner;
        SynchronizationContext _context;

        public DispatcherChannel(
            IMessageSender<TMessage, TResponse> sender,
            SynchronizationContext context = null)
        {
            // A null context is replaced by SynchronizationContext.Current when this wrapper is
            // built, not when a message arrives.
            _context = context ?? SynchronizationContext.Current;
            _inner = sender;
        }

        public IDisposable SetHandler(AsyncFunc<TMessage, TResponse> handler) => _inner.SetHandler(
            async (message, ct) =>
            {
                // The handler is started through PostIfNotCurrentAsync on the captured context;
                // ConfigureAwait(false) keeps the rest of this lambda off that context.
                var response = await _context.PostIfNotCurrentAsync(() =>
                    handler(message, ct)).ConfigureAwait(false);
                await Task.Delay(1).ConfigureAwait(false);

                return response;
            });
    }
}
