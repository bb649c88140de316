/*
 * Contract for asynchronously receiving a message, with cancellation, yielding a typed response.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TaskLibrary.Channels
{
    public interface IMessageReceiver<TMessage, TResponse> {
        Task<TResponse> Receive(TMessage message, CancellationToken ct);
    }
}
