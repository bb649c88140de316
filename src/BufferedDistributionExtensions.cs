/*
 * Wraps buffered distribution in a disposable scope, for use with a using block. Creating the
 * scope sends BeginBufferedDistribution for TMessage to the receiver. Disposing it sends the
 * matching EndBufferedDistribution, so Begin and End always come in pairs.
 */
namespace TaskLibrary.Channels
{
    public static class BufferedDistributionExtensions
    {
        public struct BufferedDistributionScope<TMessage> : System.IDisposable
        {
            private ISystemMessageReceiver _r;

            public BufferedDistributionScope(ISystemMessageReceiver r)
            {
                _r = r;
                r.ReceiveSystemMessage(BeginBufferedDistribution.GetInstance<TMessage>());
            }

            public void Dispose()
            {
                _r.ReceiveSystemMessage(EndBufferedDistribution.GetInstance<TMessage>());
            }
        }

        /// <summary>
        /// The receiver gets the Begin message right away, before this method returns.
        /// </summary>
        public static BufferedDistributionScope<TMessage> BeginBufferedDistributionScope<TMessage>(this ISystemMessageReceiver r)
            => new BufferedDistributionScope<TMessage>(r);
    }
}
