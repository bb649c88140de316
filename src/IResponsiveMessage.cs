namespace TaskLibrary.Channels {
    /// <summary>
    /// Marks a message type with its one response type, as in class Ping : IResponsiveMessage&lt;Ping, Pong&gt;.
    /// </summary>
    public interface IResponsiveMessage<TMessage, TResponse> {
    }
}
