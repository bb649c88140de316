/*
 * Contract for accepting one SystemMessage synchronously, returning nothing.
 */
namespace TaskLibrary.Channels {
    public interface ISystemMessageReceiver {
        void ReceiveSystemMessage(SystemMessage message);
    }
}
