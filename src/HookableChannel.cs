/*
 * A channel that runs subscribed post-handlers after each message is handled. Each post-handler
 * receives a MessageResult holding the channel's SequenceNumber, the message and the response. The
 * handlers are invoked in the InvocationMode given at construction, which is Parallel by default.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SystemAsync;

namespace TaskLibrary.Channels
{
    public class HookableChannel<TMessage, TResponse> : Channel<TMessage, TResponse>
    {
        public HookableChannel(InvocationMode mode = InvocationMode.Parallel)
        {
            InvocationMode = mode;
        }

        AsyncActionList<MessageResult<TMessage, TResponse>> _postHandlers;

        public InvocationMode InvocationMode { get; }

        /// <summary>
        /// When no handlers are subscribed, this returns a completed task and does not build a
        /// MessageResult.
        /// </summary>
        protected override Task AfterHandle(TMessage message, TResponse response, CancellationToken ct)
        {
            var handlers = _postHandlers;

            return (handlers.HasAny)
                ? handlers.InvokeAsync(
                    this.InvocationMode,
                    new MessageResult<TMessage, TResponse>(SequenceNumber, message, response),
                    ct)
                : Task.CompletedTask;
        }

        /// <summary>
        /// Disposing the returned object removes this handler from the list.
        /// </summary>
        public IDisposable Subscribe(AsyncAction<MessageResult<TMessage, TResponse>> handler)
        {
            _postHandlers.Add(handler);
            return Disposable.Create(() => _postHandlers.Remove(handler));
        }

        public override void Dispose()
        {
            // The base channel is disposed first, then the post-handler list.
            base.Dispose();
            _postHandlers.Dispose();
        }
    }

    public struct MessageResult<TMessage, TResponse>
    {
        public int SequenceNumber;
        public TMessage Message;
        public TResponse Response;

        public MessageResult(int sequenceNumber, TMessage message, TResponse response)
        {
            SequenceNumber = sequenceNumber;
            Message = message;
            Response = response;
        }
    }
}
