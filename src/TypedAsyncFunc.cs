/*
 * Builds a dispatcher that routes asynchronous handlers by a message's runtime type. Case wraps a
 * typed handler so it takes and returns the base types, and Switch gathers these into a dictionary
 * and returns one routing function.
 */
using System;
using System.Linq;
using SystemAsync;

namespace TaskLibrary.Channels {
    public struct TypedAsyncFunc<TMessageBase, TResponseBase> {
        public Type Type {
            get;
        }
        public AsyncFunc<TMessageBase, TResponseBase> Func {
            get;
        }
        TypedAsyncFunc(Type type, AsyncFunc<TMessageBase, TResponseBase> func) {
            Type = type;
            Func = func;
        }

        /// <summary>
        /// Wraps a response-less action, so the wrapper awaits it and then yields
        /// default(TResponseBase).
        /// </summary>
        public static TypedAsyncFunc<TMessageBase, TResponseBase> Case<TMessage>(AsyncAction<TMessage> action) where TMessage : TMessageBase
            => new TypedAsyncFunc<TMessageBase, TResponseBase>(
                typeof(TMessage),
                async (arg, ct) => {
                    await action((TMessage)arg, ct);
                    return default(TResponseBase);
            });
        public static TypedAsyncFunc<TMessageBase, TResponseBase> Case<TMessage, TResponse>(AsyncFunc<TMessage, TResponse> action) where TMessage : TMessageBase, IResponsiveMessage<TMessage, TResponse> where TResponse : TResponseBase
            => new TypedAsyncFunc<TMessageBase, TResponseBase>(
                typeof(TMessage),
                async (arg, ct) => await action((TMessage)arg, ct));

        public static AsyncFunc<TMessageBase, TResponseBase> Switch(params TypedAsyncFunc<TMessageBase, TResponseBase>[] funcs) {
            // ToDictionary throws ArgumentException if two cases share a message type.
            var dic = funcs.ToDictionary(x => x.Type, x => x.Func);
            return async (message, ct) => {
                AsyncFunc<TMessageBase, TResponseBase> action;
                var t = message.GetType();
                // The lookup matches the exact runtime type only, so a subclass of a registered
                // type gets default(TResponseBase) with no handler called.
                return dic.TryGetValue(t, out action) ? await action(message, ct) : default(TResponseBase);
            };
        }
    }
}
