/*
 * Pushes the shipped nopCommerce shipments of one linked eBay order to eBay as shipping
 * fulfillments, oldest shipment first. Each shipment is mapped through the order's eBay items to
 * the line items and quantities still unshipped on eBay. It is sent with its tracking number when
 * it has one, then marked with two generic attributes so later calls skip it. The quantities sent
 * are added to QuantityShipped, which limits later shipments and decides whether the record ends
 * as Sent or Pending. The first failed shipment stops the loop, and the record goes through
 * FailTrackingAsync.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Ebay.Api;
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Caching;
using Nop.Core.Domain.Localization;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Data;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Orders;
using Nop.Core;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Marketplace.Ebay.Services;

public partial class EbayManager
{
    public async Task<(int Pushed, string Error)> TrackShipmentsAsync(EbayOrder record, EbayAccount account)
    {
        var trackedCount = 0;
        var order = await _orderService.GetOrderByIdAsync(record.OrderId);
        // A missing, deleted or cancelled order needs no tracking: the record is closed as
        // NotRequired and no shipment is looked at.
        if (order is null || order.Deleted || order.OrderStatus == OrderStatus.Cancelled)
        {
            record.TrackingStatus = EbayTrackingStatus.NotRequired;
            await _ebayOrderService.UpdateAsync(record);
            return (0, null);
        }

        var items = await _ebayOrderService.GetItemsAsync(record.Id);
        // Keyed by nopCommerce order item id, keeping the first eBay item per id; the values are
        // the same objects as in items, so the QuantityShipped updates below reach the final
        // status check.
        var itemMap = items.GroupBy(item => item.OrderItemId).ToDictionary(group => group.Key, group => group.First());
        // Only shipments with a shipped date are pushed, in ascending id order, so earlier
        // shipments claim the remaining eBay quantity first.
        var shipments = (await _shipmentService.GetShipmentsByOrderIdAsync(order.Id))
            .Where(shipment => shipment.ShippedDateUtc.HasValue)
            .OrderBy(shipment => shipment.Id)
            .ToList();

        string error = null;

        foreach (var shipment in shipments)
        {
            var sent = await _genericAttributeService.GetAttributeAsync<string>(shipment, EbayDefaults.ShipmentSentAttribute);
            // A shipment holding either mark, a sent timestamp or a fulfillment id, was handled by
            // an earlier call and is not sent again.
            if (!string.IsNullOrEmpty(sent) || !string.IsNullOrEmpty(await _genericAttributeService.GetAttributeAsync<string>(shipment, EbayDefaults.ShipmentFulfillmentIdAttribute)))
                continue;

            var trackedItems = new List<(EbayOrderItem Item, int Quantity)>();
            var shipmentItems = await _shipmentService.GetShipmentItemsByShipmentIdAsync(shipment.Id);

            foreach (var shipmentItem in shipmentItems)
            {
                if (!itemMap.TryGetValue(shipmentItem.OrderItemId, out var ebayItem) || string.IsNullOrEmpty(ebayItem.LineItemId))
                    continue;

                // Clamped to what is still unshipped on eBay: with quantity 3 and 2 shipped, a
                // shipment item of 2 sends 1; a fully shipped item gives 0 and is dropped.
                var quantity = Math.Min(shipmentItem.Quantity, ebayItem.Quantity - ebayItem.QuantityShipped);
                if (quantity > 0)
                    trackedItems.Add((ebayItem, quantity));
            }

            if (!trackedItems.Any())
            {
                // Marked as sent even though nothing goes to eBay, so it is not examined again,
                // and it is not counted in the returned number.
                await _genericAttributeService.SaveAttributeAsync(shipment, EbayDefaults.ShipmentSentAttribute, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));

                await _logService.LogAsync(account,
                    EbayLogType.Tracking,
                    EbayLogLevel.Warning,
                    $"Shipment {shipment.Id} for order {order.CustomOrderNumber} has no trackable eBay line items.",
                    orderId: order.Id, ebayOrderId: record.EbayOrderId);
                continue;
            }

            var carrier = ResolveCarrier(account, order);
            var trackingNumber = shipment.TrackingNumber?.Trim();

            if (string.IsNullOrEmpty(trackingNumber))
            {
                await _logService.LogAsync(account,
                    EbayLogType.Tracking,
                    EbayLogLevel.Warning,
                    $"Shipment {shipment.Id} for order {order.CustomOrderNumber} has no tracking number, sending fulfillment without tracking.",
                    orderId: order.Id, ebayOrderId: record.EbayOrderId);
            }

            // Carrier and tracking number travel together: without a tracking number both are null
            // and the fulfillment is still created.
            var details = new ShippingFulfillmentDetails
            {
                LineItems = trackedItems.Select(item => new LineItemReference
                {
                    LineItemId = item.Item.LineItemId,
                    Quantity = item.Quantity
                }).ToList(),
                ShippedDate = EbayHttpClient.FormatDate(shipment.ShippedDateUtc!.Value),
                ShippingCarrierCode = string.IsNullOrEmpty(trackingNumber) ? null : carrier,
                TrackingNumber = string.IsNullOrEmpty(trackingNumber) ? null : trackingNumber
            };

            var response = await _ebayHttpClient.CreateShippingFulfillmentAsync(account, record.EbayOrderId, details);
            ThrowIfRateLimited(response);

            string fulfillmentId = null;

            // The id is the last path segment of the Location header after trailing slashes are
            // trimmed; with no header it stays null and an empty value is stored.
            if (response.IsSuccess)
                fulfillmentId = response.Location?.TrimEnd('/').Split('/').LastOrDefault();
            else if (response.StatusCode == (int)HttpStatusCode.Conflict)
            {
                // A conflict is accepted as already pushed when an existing fulfillment lists any
                // of these line items with at least the total quantity ordered for it, e.g.
                // ordered 2 and listed with 2 matches, listed with 1 does not.
                var existing = await _ebayHttpClient.GetShippingFulfillmentsAsync(account, record.EbayOrderId);
                ThrowIfRateLimited(existing);

                var lineItemIds = trackedItems.Select(item => item.Item.LineItemId).ToHashSet(StringComparer.InvariantCultureIgnoreCase);
                var match = existing.Data?.Fulfillments?.FirstOrDefault(item => item.LineItems?.Any(line => lineItemIds.Contains(line.LineItemId) && line.Quantity >= itemMap.Values.Where(value => value.LineItemId == line.LineItemId).Sum(value => value.Quantity)) == true);

                if (match is null)
                {
                    error = $"Shipment {shipment.Id} failed, {response.Error}";

                    await _logService.LogAsync(account,
                        EbayLogType.Tracking,
                        EbayLogLevel.Error,
                        $"Shipment {shipment.Id} for order {order.CustomOrderNumber} is in conflict, {response.Error}",
                        response.FormatDetails() + Environment.NewLine + Environment.NewLine + existing.FormatDetails(),
                        order.Id, ebayOrderId: record.EbayOrderId);

                    // Ends the whole loop, so later shipments stay unmarked and are tried again by
                    // a later call.
                    break;
                }

                fulfillmentId = match.FulfillmentId ?? "";
            }
            else
            {
                error = $"Shipment {shipment.Id} failed, {response.Error}";

                await _logService.LogAsync(account,
                    EbayLogType.Tracking,
                    EbayLogLevel.Error,
                    $"Shipment {shipment.Id} for order {order.CustomOrderNumber} failed, {response.Error}",
                    response.FormatDetails(), order.Id, ebayOrderId: record.EbayOrderId);
                
                break;
            }

            await _genericAttributeService.SaveAttributeAsync(shipment, EbayDefaults.ShipmentFulfillmentIdAttribute, string.IsNullOrEmpty(fulfillmentId) ? "" : fulfillmentId);
            await _genericAttributeService.SaveAttributeAsync(shipment, EbayDefaults.ShipmentSentAttribute, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));

            foreach (var tracked in trackedItems)
            {
                // Saved per item before the next shipment is clamped against the new
                // QuantityShipped.
                tracked.Item.QuantityShipped += tracked.Quantity;
                await _ebayOrderService.UpdateItemAsync(tracked.Item);
            }

            ++trackedCount;

            await AddOrderNoteAsync(order.Id, $"Shipment {shipment.Id}, eBay tracking {(string.IsNullOrEmpty(trackingNumber) ? "no tracking number" : $"{carrier} {trackingNumber}")}.");
            await _logService.LogAsync(account,
                EbayLogType.Tracking,
                EbayLogLevel.Information,
                $"Shipment {shipment.Id} for order {order.CustomOrderNumber} pushed to eBay, tracking {carrier} {trackingNumber}, quantity {trackedItems.Sum(item => item.Quantity)}, fulfillment {fulfillmentId}.",
                response.FormatDetails(), order.Id, ebayOrderId: record.EbayOrderId);
        }

        // On error the record's status is left to FailTrackingAsync, and the count of shipments
        // already pushed is still returned.
        if (!string.IsNullOrEmpty(error))
        {
            await FailTrackingAsync(record, error);
            return (trackedCount, error);
        }
        
        // Sent only when the record has eBay items and every one is fully shipped; quantities 2
        // and 1 shipped as 2 and 0 give Pending, as does a record with no items.
        record.TrackingStatus = items.Any() && items.All(item => item.QuantityShipped >= item.Quantity)
            ? EbayTrackingStatus.Sent : EbayTrackingStatus.Pending;

        record.TrackingAttempts = 0;
        record.NextTrackingAttemptOnUtc = null;
        record.LastError = null;
        await _ebayOrderService.UpdateAsync(record);

        return (trackedCount, null);
    }
}
