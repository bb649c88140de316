/*
 * xUnit tests for the edge cases of channels. They cover answers when no handler is set, the order
 * and removal of sequential hooks, and replay once its list runs out. They also cover exact-type
 * matching in typed dispatch, default and replaced routes, and answers whose type differs from the
 * one the message expects. Each test builds its own channel.
 */
namespace TaskLibrary.Channels.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using OcCommon;
    using Xunit;

    public class ChannelRuleTests
    {
        [Fact]
        public async Task ChannelWithoutHandlerAnswersDefault()
        {
            var channel = Channel.CreateSingle<int, string>();
            // With no handler, the answer is the default of `string`, which is null; disposing the
            // registration brings that back.
            Assert.Null(await channel.Receive(1, CancellationToken.None));

            var registration = channel.SetHandler((m, ct) => Task.FromResult("answer"));
            Assert.Equal("answer", await channel.Receive(1, CancellationToken.None));
            registration.Dispose();
            Assert.Null(await channel.Receive(1, CancellationToken.None));

            var parallel = Channel.CreateParallel<Msg, Reply>();
            // A parallel channel that was never distributed gives an empty `Optional`. A batch of
            // one gives `Length` 0 rather than one empty entry.
            Assert.False((await parallel.SendResponsiveAsync(new Ping())).HasValue);
            Assert.Equal(0, (await parallel.SendResponsiveAsync(new[] { new Ping() })).Length);
        }

        [Fact]
        public async Task SequentialHooksRunInOrderUntilUnsubscribed()
        {
            // In `Sequential` mode each hook is awaited before the next one starts. Otherwise the
            // first hook's `Delay` would let "second" be logged before "first ends".
            var channel = new HookableChannel<int, int>(InvocationMode.Sequential);
            var log = new List<string>();
            channel.Subscribe(async (r, ct) =>
            {
                log.Add("first starts");
                await Task.Delay(1);
                log.Add("first ends");
            });
            var second = channel.Subscribe((r, ct) =>
            {
                log.Add("second");
                return Task.CompletedTask;
            });

            await channel.SendAsync(1);
            Assert.Equal(new[] { "first starts", "first ends", "second" }, log);

            // Disposing `Subscribe`'s result removes only that hook; the first hook still runs.
            second.Dispose();
            log.Clear();
            await channel.SendAsync(2);
            Assert.Equal(new[] { "first starts", "first ends" }, log);
        }

        [Fact]
        public async Task ReplayFallsThroughToTheHandlerPastTheEndOfItsList()
        {
            // The list holds one answer, so sequence 1 replays 7. Sequence 2 is past the end and
            // falls through to the handler: "abc".Length = 3.
            var channel = new ReplicableChannel<string, int>(new List<int> { 7 });
            channel.SetHandler((m, ct) => Task.FromResult(m.Length));

            Assert.Equal(7, await channel.Receive("abc", CancellationToken.None));
            Assert.Equal(3, await channel.Receive("abc", CancellationToken.None));
        }

        [Fact]
        public async Task TypedDispatchMatchesOnlyTheExactTypeOnce()
        {
            var pingCase = TypedAsyncFunc<Msg, Reply>.Case<Ping, Pong>((m, ct) => Task.FromResult(new Pong()));
            var func = TypedAsyncFunc<Msg, Reply>.Switch(pingCase);

            // A `Note` has no case, and a `SubPing` is not matched by the `Ping` case since
            // matching is on the exact type; both give null. A duplicate case makes `Switch`
            // throw.
            Assert.Null(await func(new Note(), CancellationToken.None));
            Assert.Null(await func(new SubPing(), CancellationToken.None));
            Assert.Throws<ArgumentException>(() => TypedAsyncFunc<Msg, Reply>.Switch(pingCase, pingCase));
        }

        [Fact]
        public async Task RoutingDefaultsAndReplacements()
        {
            var channel = Channel.CreateParallel<Msg, Reply>();
            var distributive = channel.Distribute();
            distributive.GetChannel(1).SetHandler((m, ct) => Task.FromResult<Reply>(new Pong { N = 1 }));
            // `GetChannel(null)` is the route for messages that carry no address, such as a
            // `Note`.
            distributive.GetChannel(null).SetHandler((m, ct) => Task.FromResult<Reply>(new Pong { N = 0 }));

            // Address 5 has no route. The answer is present but its value is null, unlike the
            // unrouted `Note`, which the null route answers with `N` 0.
            Assert.Null((await channel.Receive(new Ping { Address = 5 }, CancellationToken.None)).OptionalValue.Value);
            var batch = new Holder<Msg>(new Msg[] { new Ping { Address = 5 }, new Ping { Address = 1 }, new Note() });
            var answers = (await channel.Receive(batch, CancellationToken.None)).OptionalArray;
            Assert.Null(answers[0].Value);
            Assert.Equal(1, answers[1].Value.N);
            Assert.Equal(0, answers[2].Value.N);

            // Setting a handler again on address 1 replaces the earlier one, so the answer changes
            // from 1 to 2.
            distributive.GetChannel(1).SetHandler((m, ct) => Task.FromResult<Reply>(new Pong { N = 2 }));
            Assert.Equal(2, (await channel.Receive(new Ping { Address = 1 }, CancellationToken.None)).OptionalValue.Value.N);
        }

        [Fact]
        public async Task AnswerOfAnotherType()
        {
            var channel = Channel.CreateParallel<Msg, Reply>();
            // `Ping` expects a `Pong`, but this handler answers with a `Pang`. A routed responsive
            // send turns that into an empty `Optional`, while a plain channel throws
            // `InvalidCastException`.
            channel.Distribute().GetChannel(1).SetHandler((m, ct) => Task.FromResult<Reply>(new Pang()));
            Assert.False((await channel.SendResponsiveAsync(new Ping { Address = 1 })).HasValue);

            var plain = Channel.CreateSingle<Msg, Reply>();
            plain.SetHandler((m, ct) => Task.FromResult<Reply>(new Pang()));
            await Assert.ThrowsAsync<InvalidCastException>(() => plain.SendResponsiveAsync(new Ping()));
        }
    }
}
