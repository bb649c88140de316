/*
 * xUnit tests that drive channels through the normal paths: request and response, system messages,
 * piping one channel into another, hooks and recording, replay, typed dispatch, routing by
 * address, typed responsive sends, cancellation tokens and running a handler on a synchronization
 * context. Each test builds its own channel. Routed tests share `Route`, which must be called on a
 * parallel channel before any message is sent. Expected values follow from the handlers'
 * arithmetic.
 */
namespace TaskLibrary.Channels.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using OcCommon;
    using Xunit;

    public class ChannelJobTests
    {
        /// <summary>
        /// Address 1 answers `N + 1` and address 2 answers `N + 2`. The `DistributiveChannel` is
        /// returned so that a test can dispose the routing later.
        /// </summary>
        static DistributiveChannel<Msg, Reply> Route(Channel<Holder<Msg>, OptionalHolder<Reply>> channel)
        {
            var distributive = channel.Distribute();
            distributive.GetChannel(1).SetHandler((m, ct) => Task.FromResult<Reply>(new Pong { N = m.N + 1 }));
            distributive.GetChannel(2).SetHandler((m, ct) => Task.FromResult<Reply>(new Pong { N = m.N + 2 }));
            return distributive;
        }

        [Fact]
        public async Task RequestAndResponse()
        {
            var channel = Channel.CreateSingle<int, int>();
            channel.SetHandler((m, ct) => Task.FromResult(m * 2));

            // `Receive` runs the handler directly: 3 * 2 = 6.
            Assert.Equal(6, await channel.Receive(3, CancellationToken.None));
            await channel.SendAsync(4);
            // Both the `Receive` and the `SendAsync` count, so two messages give sequence number
            // 2.
            Assert.Equal(2, channel.SequenceNumber);

            Assert.False(channel.Completed.IsCompleted);
            // `Completed` stays pending until the channel is disposed.
            channel.Dispose();
            Assert.True(channel.Completed.IsCompleted);
        }

        [Fact]
        public void SystemMessagesAndBufferedDistributionScope()
        {
            var channel = Channel.CreateSingle<int, int>();
            var received = new List<SystemMessage>();
            channel.SubscribeSystemMessage(received.Add);

            // Opening the scope sends `BeginBufferedDistribution` with `MessageType` `string`, so
            // exactly one message is seen inside the block; disposing the scope adds the matching
            // end message.
            using (channel.BeginBufferedDistributionScope<string>())
                Assert.Equal(typeof(string), Assert.IsType<BeginBufferedDistribution>(Assert.Single(received)).MessageType);

            Assert.Equal(2, received.Count);
            Assert.Equal(typeof(string), Assert.IsType<EndBufferedDistribution>(received[1]).MessageType);
        }

        [Fact]
        public async Task Piping()
        {
            var sender = Channel.CreateSingle<int, int>();
            var receiver = Channel.CreateSingle<int, int>();
            receiver.SetHandler((m, ct) => Task.FromResult(m + 1));
            var systemMessages = new List<SystemMessage>();
            receiver.SubscribeSystemMessage(systemMessages.Add);

            // Passing a whole channel as the handler forwards both messages (1 + 1 = 2) and system
            // messages, so the begin message reaches the receiver's subscriber.
            sender.SetHandler(receiver);
            Assert.Equal(2, await sender.Receive(1, CancellationToken.None));
            sender.ReceiveSystemMessage(BeginBufferedDistribution.GetInstance<int>());
            Assert.Single(systemMessages);

            // The IMessageSender form forwards messages but not system messages.
            var plainSender = Channel.CreateSingle<int, int>();
            // The cast selects the `IMessageReceiver` overload; messages still reach the receiver
            // (2 + 1 = 3), but the system message count stays at one.
            plainSender.SetHandler((IMessageReceiver<int, int>)receiver);
            Assert.Equal(3, await plainSender.Receive(2, CancellationToken.None));
            plainSender.ReceiveSystemMessage(BeginBufferedDistribution.GetInstance<int>());
            Assert.Single(systemMessages);

            // Disposing the sender is expected to complete the piped receiver. `WaitAsync` with a
            // timeout makes the test fail after 10 seconds instead of hanging.
            sender.Dispose();
            await receiver.Completed.WaitAsync(TimeSpan.FromSeconds(10));
        }

        [Fact]
        public async Task HooksAndRecording()
        {
            var channel = new HookableChannel<int, int>();
            channel.SetHandler((m, ct) => Task.FromResult(m * 10));
            var hooked = new List<int>();
            // The hook gets each `MessageResult` after the handler has answered, so it sees
            // responses 10 and 20.
            channel.Subscribe((r, ct) =>
            {
                hooked.Add(r.Response);
                return Task.CompletedTask;
            });
            var list = new List<MessageResult<int, int>>();
            var viaAction = new List<MessageResult<int, int>>();
            // `Record` takes a list or an action; both should see the same results.
            channel.Record(list);
            channel.Record(viaAction.Add);

            await channel.SendAsync(1);
            await channel.SendAsync(2);

            Assert.Equal(new[] { 10, 20 }, hooked);
            // Tuples are (sequence number, message, response): message 1 is sequence 1 with
            // response 1 * 10.
            var expected = new[] { (1, 1, 10), (2, 2, 20) };
            Assert.Equal(expected, list.Select(r => (r.SequenceNumber, r.Message, r.Response)));
            Assert.Equal(expected, viaAction.Select(r => (r.SequenceNumber, r.Message, r.Response)));
        }

        [Fact]
        public async Task ReplayAnswersFromTheListBySequenceNumber()
        {
            // The replay answers come from the list by sequence number and ignore the message: the
            // first receive gets 7, the second gets 8.
            var channel = new ReplicableChannel<string, int>(new List<int> { 7, 8 });

            Assert.Equal(7, await channel.Receive("a", CancellationToken.None));
            Assert.Equal(8, await channel.Receive("a", CancellationToken.None));
        }

        [Fact]
        public async Task TypedDispatchPicksTheHandlerByMessageType()
        {
            var notes = new List<int>();
            // `Switch` makes one function that picks a case by the message's runtime type. The
            // `Note` case returns no answer, so the function yields null for it.
            var func = TypedAsyncFunc<Msg, Reply>.Switch(
                TypedAsyncFunc<Msg, Reply>.Case<Ping, Pong>((m, ct) => Task.FromResult(new Pong { N = m.N * 2 })),
                TypedAsyncFunc<Msg, Reply>.Case<Note>((m, ct) =>
                {
                    notes.Add(m.N);
                    return Task.CompletedTask;
                }));

            // A `Ping` with `N` 3 is doubled into a `Pong` with `N` 6.
            Assert.Equal(6, Assert.IsType<Pong>(await func(new Ping { N = 3 }, CancellationToken.None)).N);
            Assert.Null(await func(new Note { N = 4 }, CancellationToken.None));
            Assert.Equal(new[] { 4 }, notes);
        }

        [Fact]
        public async Task RoutingByAddress()
        {
            var channel = Channel.CreateParallel<Msg, Reply>();
            var distributive = Route(channel);

            // Address 2 adds 2, so `N` 1 becomes 3.
            var single = await channel.Receive(new Ping { Address = 2, N = 1 }, CancellationToken.None);
            Assert.Equal(3, single.OptionalValue.Value.N);

            // Batch answers keep input order: address 1 gives 1 + 1 = 2 and address 2 gives 1 + 2
            // = 3.
            var batch = new Holder<Msg>(new Msg[] { new Ping { Address = 1, N = 1 }, new Ping { Address = 2, N = 1 } });
            var answers = (await channel.Receive(batch, CancellationToken.None)).OptionalArray;
            Assert.Equal(new[] { 2, 3 }, Enumerable.Range(0, answers.Length).Select(i => answers[i].Value.N));

            // `GetResponsiveMessage(2)` is expected to return the batch entry whose `Address` is
            // 2, here the second one; `Apply` visits every entry in array order.
            Assert.Same(batch.Array[1], batch.GetResponsiveMessage(2));
            var applied = new List<Msg>();
            batch.Apply(applied.Add);
            Assert.Equal(batch.Array, applied);

            // Disposing takes the routing handler off the channel: no handler answers then.
            distributive.Dispose();
            Assert.False((await channel.Receive(new Ping { Address = 2, N = 1 }, CancellationToken.None)).OptionalValue.HasValue);
        }

        [Fact]
        public async Task ResponsiveSendsGiveTypedAnswers()
        {
            var channel = Channel.CreateParallel<Msg, Reply>();
            Route(channel);

            // Address 1 gives 2. In the batch, address 2 gives 1 + 2 = 3 and address 1 gives 5 + 1
            // = 6.
            Optional<Pong> one = await channel.SendResponsiveAsync(new Ping { Address = 1, N = 1 });
            Assert.Equal(2, one.Value.N);
            OptionalArray<Pong> many = await channel.SendResponsiveAsync(new[] { new Ping { Address = 2, N = 1 }, new Ping { Address = 1, N = 5 } });
            Assert.Equal(new[] { 3, 6 }, new[] { many[0].Value.N, many[1].Value.N });

            // Without `Distribute`, `SendResponsiveAsync` returns the `Pong` itself rather than an
            // `Optional`.
            var plain = Channel.CreateSingle<Msg, Reply>();
            plain.SetHandler((m, ct) => Task.FromResult<Reply>(new Pong { N = m.N }));
            Pong pong = await plain.SendResponsiveAsync(new Ping { N = 9 });
            Assert.Equal(9, pong.N);
        }

        [Fact]
        public async Task CancellableSendsPassTheToken()
        {
            var channel = Channel.CreateParallel<Msg, Reply>();
            var tokens = new List<CancellationToken>();
            channel.Distribute().GetChannel(1).SetHandler((m, ct) =>
            {
                tokens.Add(ct);
                return Task.FromResult<Reply>(new Pong { N = m.N });
            });
            using (var cts = new CancellationTokenSource())
            {
                // `WithCancel` binds the token, so each of the three sends below should hand that
                // same token to the handler, giving three list entries.
                var cancellable = channel.WithCancel(cts.Token);

                await cancellable.SendAsync(new Ping { Address = 1, N = 1 });
                Optional<Pong> one = await cancellable.SendResponsiveAsync(new Ping { Address = 1, N = 2 });
                OptionalArray<Pong> many = await cancellable.SendResponsiveAsync(new[] { new Ping { Address = 1, N = 3 } });

                Assert.Equal(2, one.Value.N);
                Assert.Equal(3, many[0].Value.N);
                Assert.Equal(new[] { cts.Token, cts.Token, cts.Token }, tokens);
            }
        }

        [Fact]
        public async Task ObserveOnRunsTheHandlerOnTheContextThread()
        {
            // `ThreadContext` runs posted callbacks on its own thread. Disposing it ends that
            // thread's loop, so the handler must have finished before the `using` block closes.
            using (var context = new ThreadContext())
            {
                var channel = Channel.CreateSingle<int, int>();
                Thread handlerThread = null;
                // The test thread's context is not this one, so `ObserveOn` has to post the
                // handler to the context thread rather than run it inline.
                channel.ObserveOn(context).SetHandler((m, ct) =>
                {
                    handlerThread = Thread.CurrentThread;
                    return Task.FromResult(m + 1);
                });

                Assert.Equal(2, await channel.Receive(1, CancellationToken.None));
                Assert.Same(context.Thread, handlerThread);
            }
        }
    }
}
