// Stand-in for nopCommerce (Nop.Core.Events): publishes events to every registered consumer.
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Services.Events;
using Nop.Services.Logging;

namespace Nop.Core.Events;

public interface IEventPublisher
{
    Task PublishAsync<TEvent>(TEvent @event);
}

public class EventPublisher(IServiceProvider serviceProvider) : IEventPublisher
{
    /// <summary>Hands the event to each IConsumer&lt;TEvent&gt;; a failing consumer is logged and the others still run.</summary>
    public async Task PublishAsync<TEvent>(TEvent @event)
    {
        foreach (var consumer in serviceProvider.GetServices<IConsumer<TEvent>>())
        {
            try
            {
                await consumer.HandleEventAsync(@event);
            }
            catch (Exception exception)
            {
                await serviceProvider.GetRequiredService<ILogger>().ErrorAsync($"Event consumer {consumer.GetType().FullName} failed: {exception.Message}", exception);
            }
        }
    }
}
