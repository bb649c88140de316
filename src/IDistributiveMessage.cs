/*
 * Declares a message contract that exposes an integer address.
 */
namespace TaskLibrary.Channels {
    public interface IDistributiveMessage {
        int Address { get; }
    }
}
