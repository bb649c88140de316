/*
 * Enumerates two invocation modes, sequential and parallel.
 */
namespace TaskLibrary.Channels {
    public enum InvocationMode {
        Sequential, Parallel
    }
}
