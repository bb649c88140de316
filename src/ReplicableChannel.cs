/*
 * A hookable channel that can replay responses from a list. The message whose SequenceNumber is n
 * gets _responses[n - 1] while the list has that entry. Otherwise the message goes to the normal
 * Handle.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SystemAsync;

namespace TaskLibrary.Channels
{
    public class ReplicableChannel<TMessage, TResponse> : HookableChannel<TMessage, TResponse>
    {
        List<TResponse> _responses;

        public ReplicableChannel(
            List<TResponse> responses,
            InvocationMode mode = InvocationMode.Parallel)
            : base(mode)
        {
            _responses = responses;
        }

        protected override Task<TResponse> Handle(TMessage message, CancellationToken ct)
        {
            // Example: SequenceNumber 3 gives index 2, which is served from the list only when
            // Count > 2. A null list makes the comparison false, so the message goes to
            // base.Handle.
            int index = this.SequenceNumber - 1;

            return (_responses?.Count > index)
                ? Task.FromResult(_responses[index])
                : base.Handle(message, ct);
        }
    }
}
