/*
 * Spreads messages from one inner sender to handlers chosen by address. A message that implements
 * IDistributiveMessage goes to the handler registered for its Address; any other message goes to
 * the handler registered with a null address. A Holder carries either one Value or an Array, and a
 * batch is answered as an OptionalHolder built from one response per element, in order. A message
 * with no matching handler gets default(TResponse). HolderExtensions reads Holders the same way:
 * the Array is used when it is non-null, and the Value when it is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OcCommon;
using SystemAsync;

namespace TaskLibrary.Channels
{
    public class DistributiveChannel<TMessage, TResponse> : IDisposable
    {
        /// <summary>
        /// A lightweight view that gives out a single address of the parent channel as its own
        /// sender.
        /// </summary>
        public struct DistributedChannel : IMessageSender<TMessage, TResponse>
        {
            private DistributiveChannel<TMessage, TResponse> _parent;
            private int? _address;

            public DistributedChannel(DistributiveChannel<TMessage, TResponse> parent, int? address)
            {
                _parent = parent;
                _address = address;
            }

            public IDisposable SetHandler(AsyncFunc<TMessage, TResponse> handler)
            {
                return _parent.SetHandler(_address, handler);
            }
        }

        /// <summary>
        /// Completed task used as the answer for batch elements that have no handler, so no new
        /// task is made for each of them.
        /// </summary>
        static readonly Task<TResponse> _defaultTask = Task.FromResult(default(TResponse));

        IMessageSender<Holder<TMessage>, OptionalHolder<TResponse>> _inner;
        IDisposable _subscription;
        Dictionary<int, AsyncFunc<TMessage, TResponse>> _handlers =
            new Dictionary<int, AsyncFunc<TMessage, TResponse>>();

        public DistributiveChannel(IMessageSender<Holder<TMessage>, OptionalHolder<TResponse>> sender)
        {
            _inner = sender;
            // The subscription is kept so Dispose can detach this channel from the inner sender.
            _subscription = sender.SetHandler(async (m, ct) =>
            {
                TMessage[] a = m.Array;

                if (a != null)
                {
                    var tasks = new Task<TResponse>[a.Length];

                    for (int i = 0; i < a.Length; i++)
                    {
                        var message = a[i] as IDistributiveMessage;
                        var h = GetHandler(message?.Address);
                        // Every handler in the batch is started before any of them is awaited, so
                        // they run concurrently.
                        tasks[i] = (h == null) ? _defaultTask : h.Invoke(a[i], ct);
                    }
                    
                    // WhenAll keeps the order of the tasks, so r[i] is the answer to a[i].
                    var r = await Task.WhenAll(tasks);
                    return new OptionalHolder<TResponse>(r);
                }
                else
                {
                    var s = m.Value;
                    var message = s as IDistributiveMessage;
                    var h = GetHandler(message?.Address);
                    return (h == null) ? default(TResponse) : await h.Invoke(s, ct);
                }
            });
        }

        AsyncFunc<TMessage, TResponse> GetHandler(int? address)
        {
            AsyncFunc<TMessage, TResponse> f;
            // A null address is stored under int.MinValue. A message whose Address is int.MinValue
            // therefore reaches the same handler as messages that have no address.
            return _handlers.TryGetValue(address ?? int.MinValue, out f) ? f : null;
        }

        public IDisposable SetHandler(int? address, AsyncFunc<TMessage, TResponse> handler)
        {
            int key = address ?? int.MinValue;
            // Registering an address again replaces the earlier handler.
            _handlers[key] = handler;
            return Disposable.Create(() => _handlers.Remove(key));
        }

        public void Dispose()
        {
            _subscription.Dispose();
            _handlers.Clear();
        }

        public DistributedChannel GetChannel(int? address)
        {
            return new DistributedChannel(this, address);
        }
    }

    public static class HolderExtensions
    {
        /// <summary>
        /// For a batch, returns the first element whose Address equals the given address, or
        /// default when none does. For a single message, returns Value without checking its
        /// address.
        /// </summary>
        public static T GetResponsiveMessage<T>(this Holder<T> h, int address)
        {
            var a = h.Array;

            return (a != null)
                ? a.FirstOrDefault((x) => (x as IDistributiveMessage)?.Address == address)
                : h.Value;
        }

        public static void Apply<T>(this Holder<T> h, Action<T> action)
        {
            T[] a = h.Array;

            if (a != null)
            {
                // OfType skips null elements, so the action never receives a null item from the
                // array.
                foreach (var x in a.OfType<T>()) action(x);
            }
            else
            {
                action(h.Value);
            }
        }
    }
}
