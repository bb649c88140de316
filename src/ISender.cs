/*
 * Combines system-message subscription and handler registration with a Task exposing completion.
 */
using System.Threading.Tasks;

namespace TaskLibrary.Channels {

    public interface ISender<TMessage, TResponse> : ISystemMessageSender, IMessageSender<TMessage, TResponse> {
        Task Completed { get; }
	}
}
