using System;

namespace TaskLibrary.Channels {
    /// <summary>
    /// The receiving side of a channel: messages, system messages, and disposal once the sender
    /// completes.
    /// </summary>
    public interface IReceiver<TMessage, TResponse> : IMessageReceiver<TMessage, TResponse>, ISystemMessageReceiver, IDisposable {
    }
}
