/*
 * Extension methods that send messages to receivers and connect senders to receivers. The
 * SendResponsiveAsync overloads take an IResponsiveMessage, cast it to the receiver's message type
 * and cast the response back to TResponse. Messages go either one at a time or wrapped in Holder
 * and OptionalHolder. The SetHandler overloads connect a sender to a receiver and return a
 * disposable that ends the connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OcCommon;
using SystemAsync;

namespace TaskLibrary.Channels
{
    public static class ReceiverExtensions
    {
        /// <summary>
        /// Joins two subscriptions into one disposable. Dispose releases the first one and then the
        /// second one.
        /// </summary>
        private struct Disposables : IDisposable
        {
            private IDisposable _first;
            private IDisposable _second;

            public Disposables(IDisposable first, IDisposable second)
            {
                _first = first;
                _second = second;
            }

            public void Dispose()
            {
                _first.Dispose();
                _second.Dispose();
            }
        }

        public static Task SendAsync<TMessage, TResponse>(
            this IMessageReceiver<TMessage, TResponse> receiver,
            TMessage message,
            CancellationToken ct = default(CancellationToken))
        {
            // The receiver's response is not passed back; the caller only waits for the receive to
            // finish.
            return receiver.Receive(message, ct);
        }

        public static async Task<TResponse> SendResponsiveAsync<
            TMessageBase,
            TResponseBase,
            TMessage,
            TResponse>(
            this IMessageReceiver<TMessageBase, TResponseBase> receiver,
            IResponsiveMessage<TMessage, TResponse> message,
            CancellationToken ct = default(CancellationToken))
            
            where TMessage : TMessageBase
            where TResponse : TResponseBase
        {
            // The explicit cast throws InvalidCastException when the receiver answers with a
            // TResponseBase that is not a TResponse.
            return (TResponse)await receiver.Receive((TMessage)message, ct);
        }

        public static async Task<Optional<TResponse>> SendResponsiveAsync<
            TMessageBase,
            TResponseBase,
            TMessage,
            TResponse>(
            this IMessageReceiver<Holder<TMessageBase>, OptionalHolder<TResponseBase>> receiver,
            IResponsiveMessage<TMessage, TResponse> message,
            CancellationToken ct = default(CancellationToken))
            
            where TMessage : TMessageBase
            where TResponse : class, TResponseBase
        {
            var ret = await receiver.Receive((TMessage)message, ct);
            // Downcast turns the optional base response into an Optional of TResponse.
            return ret.OptionalValue.Downcast<TResponseBase, TResponse>();
        }

        public static async Task<OptionalArray<TResponse>> SendResponsiveAsync<
            TMessageBase,
            TResponseBase,
            TMessage,
            TResponse>(
            this IMessageReceiver<Holder<TMessageBase>, OptionalHolder<TResponseBase>> receiver,
            IEnumerable<IResponsiveMessage<TMessage, TResponse>> messages,
            CancellationToken ct = default(CancellationToken))
            
            where TMessage : TMessageBase
            where TResponse : class, TResponseBase
        {
            // All the messages are put into one Holder array and sent in a single Receive call, so
            // the receiver handles them as one batch. Cast throws if an element is not a
            // TMessageBase.
            var ms = new Holder<TMessageBase>(messages.Cast<TMessageBase>().ToArray());
            var ret = await receiver.Receive(ms, ct);
            // Downcast turns the batch's optional array of base responses into one of TResponse.
            return ret.OptionalArray.Downcast<TResponseBase, TResponse>();
        }

        public static IDisposable SetHandler<TMessage, TResponse>(
            this ISender<TMessage, TResponse> sender,
            IReceiver<TMessage, TResponse> receiver)
        {
            // Both ordinary messages and system messages are forwarded, so Begin and End buffering
            // markers also reach the receiver.
            var d1 = sender.SetHandler((m, ct) => receiver.Receive(m, ct));
            var d2 = sender.SubscribeSystemMessage(receiver.ReceiveSystemMessage);
            // ContinueWith runs however Completed ends, whether it succeeds, faults or is
            // cancelled, and then disposes the receiver. The returned disposable does not remove
            // this continuation.
            sender.Completed.ContinueWith((_) => receiver.Dispose());
            return new Disposables(d1, d2);
        }

        public static IDisposable SetHandler<TMessage, TResponse>(
            this IMessageSender<TMessage, TResponse> sender,
            IMessageReceiver<TMessage, TResponse> receiver)
        {
            // Only ordinary messages are forwarded. There is no system-message forwarding and no
            // disposal of the receiver when the sender completes.
            return sender.SetHandler((m, ct) => receiver.Receive(m, ct));
        }
    }
}
