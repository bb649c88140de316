/*
 * Contract for subscribing a synchronous SystemMessage callback, returning an IDisposable.
 */
using System;

namespace TaskLibrary.Channels {
    public interface ISystemMessageSender {
        IDisposable SubscribeSystemMessage(Action<SystemMessage> handler);
    }
}
