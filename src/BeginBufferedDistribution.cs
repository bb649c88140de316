/*
 * Message types that mark the start of buffered distribution for one message type, with one shared
 * instance per type. The generic Cache<T> class builds its instance once per T, so
 * GetInstance<T>() gives the same object on every call.
 */
using OcCommon;

namespace TaskLibrary.Channels
{
    public class BeginBufferedDistribution : SystemMessage
    {
        public System.Type MessageType { get; }

        public BeginBufferedDistribution(System.Type messageType)
        {
            MessageType = messageType;
        }

        public static BeginBufferedDistribution GetInstance<T>()
            => Cache<T>.Instance;

        static class Cache<T>
        {
            public static readonly BeginBufferedDistribution Instance
                = new BeginBufferedDistribution(typeof(T));
        }
    }
}
