/*
 * Binds a receiver to a cancellation token so that later sends carry that token without passing it
 * each time. WithCancel makes the pairing, and the SendAsync and SendResponsiveAsync extensions
 * unpack it and forward the message and the stored token to the receiver.
 */
namespace TaskLibrary.Channels
{
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using OcCommon;

    /// <summary>
    /// Immutable pair of a receiver and the token that every send through it will use.
    /// </summary>
    public struct CancellableReceiver<TMessage, TResponse>
    {
        public IReceiver<Holder<TMessage>, OptionalHolder<TResponse>> Receiver { get; }
        public CancellationToken CancellationToken { get; }

        public CancellableReceiver(
            IReceiver<Holder<TMessage>, OptionalHolder<TResponse>> receiver,
            CancellationToken cancellationToken)
        {
            Receiver = receiver;
            CancellationToken = cancellationToken;
        }
    }

    public static class CancellableChannel
    {
        public static CancellableReceiver<TMessage, TResponse> WithCancel<TMessage, TResponse>(
            this IReceiver<Holder<TMessage>, OptionalHolder<TResponse>> receiver,
            CancellationToken ct) => new CancellableReceiver<TMessage, TResponse>(receiver, ct);

        /// <summary>
        /// The message upcasts to the base message type and converts implicitly to a Holder of that
        /// type.
        /// </summary>
        public static Task SendAsync<TMessageBase, TMessage, TResponse>(
            this CancellableReceiver<TMessageBase, TResponse> receiver, TMessage message)
            where TMessage : TMessageBase =>
            receiver.Receiver.SendAsync(message, receiver.CancellationToken);

        /// <summary>
        /// Casts the receiver to IMessageReceiver before sending, so a receiver that doesn't
        /// implement it throws InvalidCastException; the reply comes back as an Optional, with
        /// TResponse limited to reference types derived from the base response type.
        /// </summary>
        public static Task<Optional<TResponse>> SendResponsiveAsync<TMessageBase, TResponseBase, TMessage, TResponse>(
            this CancellableReceiver<TMessageBase, TResponseBase> receiver,
            IResponsiveMessage<TMessage, TResponse> message)
            where TMessage : TMessageBase
            where TResponse : class, TResponseBase =>
            ((IMessageReceiver<Holder<TMessageBase>, OptionalHolder<TResponseBase>>)receiver.Receiver).SendResponsiveAsync(message, receiver.CancellationToken);

        /// <summary>
        /// Sends a sequence of responsive messages with the stored token and gathers their replies
        /// into one OptionalArray; the same cast rule applies.
        /// </summary>
        public static Task<OptionalArray<TResponse>> SendResponsiveAsync<TMessageBase, TResponseBase, TMessage, TResponse>(
            this CancellableReceiver<TMessageBase, TResponseBase> receiver,
            IEnumerable<IResponsiveMessage<TMessage, TResponse>> messages)
            where TMessage : TMessageBase
            where TResponse : class, TResponseBase =>
            ((IMessageReceiver<Holder<TMessageBase>, OptionalHolder<TResponseBase>>)receiver.Receiver).SendResponsiveAsync(messages, receiver.CancellationToken);
    }
}
