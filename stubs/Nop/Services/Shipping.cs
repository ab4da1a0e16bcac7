// Stand-in for nopCommerce (Nop.Services.Shipping): shipments of orders.
using Nop.Core;
using Nop.Core.Domain.Shipping;
using Nop.Data;

namespace Nop.Services.Shipping;

public interface IShipmentService
{
    Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId, bool? shipped = null);
    Task<IList<ShipmentItem>> GetShipmentItemsByShipmentIdAsync(int shipmentId);
    Task InsertShipmentAsync(Shipment shipment);
    Task UpdateShipmentAsync(Shipment shipment);
    Task InsertShipmentItemAsync(ShipmentItem shipmentItem);
}

public class ShipmentService(IRepository<Shipment> shipments, IRepository<ShipmentItem> items) : IShipmentService
{
    /// <summary>
    /// This stub takes no ready-for-pickup or vendor filter, which nopCommerce's
    /// GetShipmentsByOrderIdAsync also offers.
    /// </summary>
    public Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId, bool? shipped = null) =>
        shipments.Table.Where(s => s.OrderId == orderId && (!shipped.HasValue || s.ShippedDateUtc.HasValue == shipped))
            .OrderBy(s => s.CreatedOnUtc).ThenBy(s => s.Id).ToListResult();

    public Task<IList<ShipmentItem>> GetShipmentItemsByShipmentIdAsync(int shipmentId) =>
        items.Table.Where(i => i.ShipmentId == shipmentId).OrderBy(i => i.Id).ToListResult();

    public Task InsertShipmentAsync(Shipment shipment) => shipments.InsertAsync(shipment);
    public Task UpdateShipmentAsync(Shipment shipment) => shipments.UpdateAsync(shipment);
    public Task InsertShipmentItemAsync(ShipmentItem shipmentItem) => items.InsertAsync(shipmentItem);
}
