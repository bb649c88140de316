/*
 * The end marker for buffered distribution of one message type. Each type gets one instance, which
 * the generic Cache<T> class builds once per T and hands out on every GetInstance<T>() call.
 */
using OcCommon;

namespace TaskLibrary.Channels
{
    public class EndBufferedDistribution : SystemMessage
    {
        public System.Type MessageType { get; }

        public EndBufferedDistribution(System.Type messageType)
        {
            MessageType = messageType;
        }

        public static EndBufferedDistribution GetInstance<T>()
            => Cache<T>.Instance;

        static class Cache<T>
        {
            public static readonly EndBufferedDistribution Instance
                = new EndBufferedDistribution(typeof(T));
        }
    }
}
