/*
 * Base type for channel control messages, such as the buffering markers.
 */
namespace TaskLibrary.Channels
{
    public abstract class SystemMessage
    {        
    }
}
