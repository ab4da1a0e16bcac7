// Stand-in for nopCommerce (Nop.Services.Orders): orders, order processing and order numbers.
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Catalog;

namespace Nop.Services.Orders;

public interface IOrderService
{
    Task<Order> GetOrderByIdAsync(int orderId);
    Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);
    Task InsertOrderAsync(Order order);
    Task UpdateOrderAsync(Order order);
    Task InsertOrderItemAsync(OrderItem orderItem);
    Task InsertOrderNoteAsync(OrderNote orderNote);
}

public interface IOrderProcessingService
{
    /// <summary>Cancels the order: status Cancelled, stock returned, a note, then OrderCancelledEvent.</summary>
    Task CancelOrderAsync(Order order, bool notifyCustomer);
}

public interface ICustomNumberFormatter
{
    string GenerateOrderCustomNumber(Order order);
}

public class OrderService(IRepository<Order> orders, IRepository<OrderItem> items, IRepository<OrderNote> notes) : IOrderService, ICustomNumberFormatter
{
    public Task<Order> GetOrderByIdAsync(int orderId) => orderId > 0 ? orders.GetByIdAsync(orderId) : Task.FromResult<Order>(null);

    public Task<IList<OrderItem>> GetOrderItemsAsync(int orderId) =>
        items.Table.Where(i => i.OrderId == orderId).OrderBy(i => i.Id).ToListResult();

    public Task InsertOrderAsync(Order order) => orders.InsertAsync(order);
    public Task UpdateOrderAsync(Order order) => orders.UpdateAsync(order);
    public Task InsertOrderItemAsync(OrderItem orderItem) => items.InsertAsync(orderItem);
    public Task InsertOrderNoteAsync(OrderNote orderNote) => notes.InsertAsync(orderNote);

    /// <summary>
    /// Always the plain Id here; nopCommerce applies the custom order number mask from its order
    /// settings when one is set.
    /// </summary>
    public string GenerateOrderCustomNumber(Order order) => order.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

public class OrderProcessingService(IOrderService orderService, IProductService productService, IEventPublisher eventPublisher) : IOrderProcessingService
{
    public async Task CancelOrderAsync(Order order, bool notifyCustomer)
    {
        if (order.OrderStatus == OrderStatus.Cancelled)
            throw new NopException("Cannot do cancel for order.");

        // notifyCustomer is ignored and nothing is sent; nopCommerce also records the status
        // change, returns reward points and cancels recurring payments when cancelling.
        order.OrderStatus = OrderStatus.Cancelled;
        await orderService.UpdateOrderAsync(order);
        await orderService.InsertOrderNoteAsync(new OrderNote { OrderId = order.Id, Note = "Order has been cancelled", CreatedOnUtc = DateTime.UtcNow });

        foreach (var item in await orderService.GetOrderItemsAsync(order.Id))
        {
            if (await productService.GetProductByIdAsync(item.ProductId) is { } product)
                await productService.AdjustInventoryAsync(product, item.Quantity, item.AttributesXml ?? string.Empty, $"Order #{order.Id} cancelled");
        }

        await eventPublisher.PublishAsync(new OrderCancelledEvent(order));
    }
}
