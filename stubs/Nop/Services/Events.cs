// Stand-in for nopCommerce (Nop.Services.Events): event consumers.
namespace Nop.Services.Events;

/// <summary>Receives the events of type T published through IEventPublisher (the host registers every implementation in the plugin).</summary>
public interface IConsumer<T>
{
    Task HandleEventAsync(T eventMessage);
}
