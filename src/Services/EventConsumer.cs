using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Events;

namespace MelveVo.Plugin.Marketplace.Ebay.Services;

/// <summary>
/// Represents the plugin event consumer
/// </summary>
public class EventConsumer : IConsumer<ShipmentSentEvent>, IConsumer<OrderCancelledEvent>
{
    protected readonly EbayManager _ebayManager;

    public EventConsumer(EbayManager ebayManager)
    {
        _ebayManager = ebayManager;
    }

    /// <summary>
    /// Queues the tracking upload of a shipped shipment of an eBay order
    /// </summary>
    public async Task HandleEventAsync(ShipmentSentEvent eventMessage)
    {
        await _ebayManager.QueueShipmentAsync(eventMessage.Shipment);
    }

    /// <summary>
    /// Handles the cancellation of an eBay order in nopCommerce
    /// </summary>
    public async Task HandleEventAsync(OrderCancelledEvent eventMessage)
    {
        await _ebayManager.MarkCancelledInNopAsync(eventMessage.Order);
    }
}
