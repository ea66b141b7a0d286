// Replaces the maker's message broker library QuaraNo.Common.MessageBroker: an in-process broker
// with one queue per message type, written from its callers here, not the real library.
using System.Collections.Concurrent;
using System.Threading.Channels;
using Microsoft.Extensions.Hosting;

namespace QuaraNo.Common.MessageBroker
{
    public interface IMessageBroker
    {
        void Publish<T>(T message);

        ChannelReader<T> Subscribe<T>();
    }

    public class InProcessMessageBroker : IMessageBroker
    {
        readonly ConcurrentDictionary<Type, object> queues = new();

        Channel<T> Queue<T>() => (Channel<T>)queues.GetOrAdd(typeof(T), _ => Channel.CreateUnbounded<T>());

        public void Publish<T>(T message) => Queue<T>().Writer.TryWrite(message);

        public ChannelReader<T> Subscribe<T>() => Queue<T>().Reader;
    }
}

namespace QuaraNo.Common.MessageBroker.Listener
{
    public abstract class MessageBrokerListenerBase<T> : BackgroundService
    {
        public readonly IMessageBroker MessageBroker;

        protected Action<T> onMessage;

        protected MessageBrokerListenerBase(IMessageBroker messageBroker)
        {
            MessageBroker = messageBroker;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            await foreach (var message in MessageBroker.Subscribe<T>().ReadAllAsync(stoppingToken))
            {
                try
                {
                    onMessage(message);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                }
            }
        }
    }
}
