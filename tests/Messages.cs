namespace TaskLibrary.Channels.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Threading;

    public class Msg
    {
        public int N { get; set; }
    }

    /// <summary>
    /// A routed message whose answer is a Pong.
    /// </summary>
    public class Ping : Msg, IDistributiveMessage, IResponsiveMessage<Ping, Pong>
    {
        public int Address { get; set; }
    }

    public class SubPing : Ping
    {
    }

    /// <summary>
    /// Carries no address and expects no answer.
    /// </summary>
    public class Note : Msg
    {
    }

    public class Reply
    {
        public int N { get; set; }
    }

    public class Pong : Reply
    {
    }

    public class Pang : Reply
    {
    }

    /// <summary>
    /// Runs every posted callback on its own thread.
    /// </summary>
    public sealed class ThreadContext : SynchronizationContext, IDisposable
    {
        readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();

        public Thread Thread { get; }

        public ThreadContext()
        {
            Thread = new Thread(() =>
            {
                SetSynchronizationContext(this);
                foreach (var action in _queue.GetConsumingEnumerable())
                    action();
            });
            Thread.Start();
        }

        public override void Post(SendOrPostCallback d, object state) => _queue.Add(() => d(state));

        public void Dispose() => _queue.CompleteAdding();
    }
}
