/*
 * Contract for registering an asynchronous message handler, returning an IDisposable.
 */
using System;
using SystemAsync;

namespace TaskLibrary.Channels
{
    public interface IMessageSender<TMessage, TResponse> {
        IDisposable SetHandler(AsyncFunc<TMessage, TResponse> handler);
    }
}
