/*
 * Builds an ActionDisposable around the given action for Channel's unsubscribe tokens.
 */
namespace TaskLibrary.Channels
{
    using SystemAsync;
    using System;

    internal class Disposable
    {
        public static ActionDisposable Create(Action dispose) => new ActionDisposable(dispose);
    }
}
