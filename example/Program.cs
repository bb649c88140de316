/*
 * Builds a parallel channel that routes `Request` messages by `Address`, registers handlers at two
 * addresses, and prints typed answers for one message and for a batch. It then records the
 * messages sent through a `HookableChannel`. `Distribute` and `SetHandler` have to run before the
 * first send, so that messages have a handler to reach.
 */
namespace TaskLibrary.Channels.Example
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using OcCommon;

    /// <summary>
    /// `Address` is the key that `Distribute` routes on; `Number` is the input the handlers in
    /// `Main` work on.
    /// </summary>
    public abstract class Request : IDistributiveMessage
    {
        public int Address { get; set; }
        public int Number { get; set; }
    }

    public class Answer
    {
        public int Value { get; set; }
    }

    /// <summary>
    /// Asks the handler at Address to work on Number.
    /// </summary>
    public class Compute : Request, IResponsiveMessage<Compute, Answer>
    {
    }

    public static class Program
    {
        public static async Task Main()
        {
            // Address 1 squares the number, address 2 doubles it; address 3 has no handler.
            var channel = Channel.CreateParallel<Request, Answer>();
            // `GetChannel(n)` gives the sub-channel for messages whose `Address` is `n`.
            var distributive = channel.Distribute();
            distributive.GetChannel(1).SetHandler((m, ct) => Task.FromResult(new Answer { Value = m.Number * m.Number }));
            distributive.GetChannel(2).SetHandler((m, ct) => Task.FromResult(new Answer { Value = m.Number * 2 }));

            // Address 1 squares 7, so this prints 49; `single.Value.Value` unwraps the `Optional`
            // and then reads `Answer.Value`.
            Optional<Answer> single = await channel.SendResponsiveAsync(new Compute { Address = 1, Number = 7 });
            Console.WriteLine($"square of 7: {single.Value.Value}");

            var batch = new[]
            {
                new Compute { Address = 1, Number = 3 },
                new Compute { Address = 2, Number = 5 },
                new Compute { Address = 3, Number = 4 },
            };
            // Answers come back in batch order, so they print as 9, 10 and then an entry for
            // address 3, which has no handler. `HasValue` is checked because `Optional.Value`
            // throws `InvalidOperationException` when it is empty.
            OptionalArray<Answer> answers = await channel.SendResponsiveAsync(batch);
            for (int i = 0; i < answers.Length; i++)
                Console.WriteLine($"batch entry {i} to address {batch[i].Address}: " +
                    (answers[i].HasValue ? answers[i].Value.Value.ToString() : "no answer"));

            // Every message a HookableChannel handles is recorded with its sequence number and response.
            var hookable = new HookableChannel<string, int>();
            hookable.SetHandler((m, ct) => Task.FromResult(m.Length));
            var records = new List<MessageResult<string, int>>();
            // Each message sent inside the `using` block is recorded; the expected entries are
            // "hello" with 5 and "channels" with 8, numbered 1 and 2 as in `HooksAndRecording`.
            using (hookable.Record(records))
            {
                await hookable.SendAsync("hello");
                await hookable.SendAsync("channels");
            }
            foreach (var r in records)
                Console.WriteLine($"recorded #{r.SequenceNumber}: \"{r.Message}\" -> {r.Response}");
        }
    }
}
