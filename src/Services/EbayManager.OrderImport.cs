/*
 * Keeps local eBay order records and their store orders in step with orders fetched from eBay.
 * ImportOrderAsync sorts each fetched order into one path: it updates an already imported order
 * through UpdateImportedOrderAsync, refreshes a skipped record, skips the order, creates it
 * through ProcessEbayOrderAsync, or records a failure. Both methods change the shared record's
 * status fields in place and then save it. Every outcome is added to the shared EbayRunResult
 * counters. ImportOrderAsync returns true only when a failure was saved for an order that has no
 * store order, and the run loop then leaves the account's sync mark unchanged.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Marketplace.Ebay.Services
{
    /// <summary>
    /// Represents the service managing import and export functions with Ebay
    /// </summary>
    public partial class EbayManager
    {
        /// <summary>
        /// Copies eBay's payment, fulfillment and cancel state onto an imported record and its line
        /// items, then changes the store order to match. The store order is changed only when the
        /// combined status text differs from the stored one, so a repeated sync with no news adds
        /// no notes.
        /// </summary>
        protected virtual async Task UpdateImportedOrderAsync(EbayAccount account, Domain.EbayOrder record, Api.FulfillmentOrder ebayOrder)
        {
            // This must be computed before the fields below are overwritten, because the
            // comparison with newStatus decides whether anything beyond saving the record happens.
            var previousStatus = FormatEbayStatus(record.PaymentStatus, record.FulfillmentStatus, record.CancelState);
            // Kept separately so the refund notes are written only in the call that sees the
            // payment status change.
            var previousPaymentStatus = record.PaymentStatus;
            record.PaymentStatus = CommonHelper.EnsureMaximumLength(ebayOrder.OrderPaymentStatus, 30);
            record.FulfillmentStatus = CommonHelper.EnsureMaximumLength(ebayOrder.OrderFulfillmentStatus, 30);
            record.CancelState = CommonHelper.EnsureMaximumLength(ebayOrder.CancelStatus?.CancelState, 30);
            // When eBay's date can't be parsed, ParseDate yields null and the stored date is kept.
            record.LastModifiedDateUtc = ParseDate(ebayOrder.LastModifiedDate) ?? record.LastModifiedDateUtc;

            var newStatus = FormatEbayStatus(record.PaymentStatus, record.FulfillmentStatus, record.CancelState);
            var items = await _ebayOrderService.GetItemsAsync(record.Id);
            // A missing LineItems list counts as empty. Items are matched by LineItemId without
            // regard to case. A line item with no local row is ignored, and a row is saved only
            // when its fulfillment status actually differs.
            foreach (var lineItem in ebayOrder.LineItems ?? [])
            {
                var item = items.FirstOrDefault(item => string.Equals(item.LineItemId, lineItem.LineItemId, StringComparison.InvariantCultureIgnoreCase));
                if (item != null && !string.Equals(item.FulfillmentStatus, lineItem.LineItemFulfillmentStatus, StringComparison.InvariantCultureIgnoreCase))
                {
                    item.FulfillmentStatus = CommonHelper.EnsureMaximumLength(lineItem.LineItemFulfillmentStatus, 30);
                    await _ebayOrderService.UpdateItemAsync(item);
                }
            }

            var nopOrder = await _orderService.GetOrderByIdAsync(record.OrderId);
            // With no store order, a deleted one, or an unchanged status (compared without regard
            // to case), only the record is saved, and the status fields above are still stored.
            if (nopOrder == null || nopOrder.Deleted || string.Equals(previousStatus, newStatus, StringComparison.InvariantCultureIgnoreCase))
            {
                await _ebayOrderService.UpdateAsync(record);
                return;
            }
            await AddOrderNoteAsync(nopOrder.Id, $"Ebay Status changed from \"{previousStatus}\" to \"{newStatus}\"");

            var changed = false;
            // An eBay cancellation ends tracking for the order. If the store order is already
            // cancelled, nothing else happens and the record is saved at the end.
            if (string.Equals(record.CancelState, EbayDefaults.CancelStateCanceled, StringComparison.InvariantCultureIgnoreCase))
            {
                record.TrackingStatus = Domain.EbayTrackingStatus.NotRequired;
                if (nopOrder.OrderStatus != OrderStatus.Cancelled)
                {
                    // The record, now marked NotRequired, is saved before the cancellation is
                    // tried; it is saved again at the end of the method.
                    await _ebayOrderService.UpdateAsync(record);
                    // Only orders with nothing shipped are cancelled. PartiallyShipped, Shipped
                    // and Delivered fall to the default branch and get only a note and a warning.
                    switch (nopOrder.ShippingStatus)
                    {
                        case ShippingStatus.ShippingNotRequired:
                        case ShippingStatus.NotYetShipped:
                            // A failed cancellation is caught, noted and logged, so the method
                            // still reaches the final record save. changed stays false on this
                            // path, so the store order is not saved again by UpdateOrderAsync.
                            try
                            {
                                // In nopCommerce's order processing service, the second argument
                                // asks for the customer to be notified.
                                await _orderProcessingService.CancelOrderAsync(nopOrder, true);
                                await AddOrderNoteAsync(nopOrder.Id, "Order was cancelled by ebay");
                                await _logService.LogAsync(account, Domain.EbayLogType.OrderImport, Domain.EbayLogLevel.Information, $"Order \"{record.EbayOrderId}\" for Order Number \"{nopOrder.CustomOrderNumber}\" was cancelled by Ebay", orderId: nopOrder.Id, ebayOrderId: record.EbayOrderId);
                            }
                            catch (Exception exception)
                            {
                                await AddOrderNoteAsync(nopOrder.Id, $"Failed to cancel order by ebay - {exception.Message}");
                                await _logService.LogAsync(account, Domain.EbayLogType.OrderImport, Domain.EbayLogLevel.Warning, $"Failed to cancel order \"{record.EbayOrderId}\" for Order Number \"{nopOrder.CustomOrderNumber}\" - {exception.Message}", exception.ToString(), nopOrder.Id, ebayOrderId: record.EbayOrderId);
                            }
                            break;
                        default:
                            await AddOrderNoteAsync(nopOrder.Id, "Ebay order was cancelled, but nopCommerce order is not available it is partially shipped or shipped");
                            await _logService.LogAsync(account, Domain.EbayLogType.OrderImport, Domain.EbayLogLevel.Warning, $"Order \"{record.EbayOrderId}\" for Order Number \"{nopOrder.CustomOrderNumber}\"  was cancelled, but nopCommerce order is not available it is partially shipped or shipped", orderId: nopOrder.Id, ebayOrderId: record.EbayOrderId);
                            break;
                    }
                }
            }
            else if (nopOrder.OrderStatus != OrderStatus.Cancelled)
            {
                // An eBay-fulfilled order that is not yet Shipped or Delivered becomes Shipped and
                // Complete. Tracking counts as Sent when any item row has a shipped quantity; for
                // example, items shipped 0 and 2 give Sent, and all zeros give NotRequired.
                if (string.Equals(record.FulfillmentStatus, EbayDefaults.FulfillmentStatusFulfilled, StringComparison.InvariantCultureIgnoreCase))
                {
                    switch (nopOrder.ShippingStatus)
                    {
                        case ShippingStatus.Delivered:
                        case ShippingStatus.Shipped:
                            break;
                        default:
                            nopOrder.ShippingStatus = ShippingStatus.Shipped;
                            nopOrder.OrderStatus = OrderStatus.Complete;
                            changed = true;
                            await AddOrderNoteAsync(nopOrder.Id, "Order set as Shipped and Completed because it has been fulfilled by ebay");
                            record.TrackingStatus = items.Any(item => item.QuantityShipped > 0) ? Domain.EbayTrackingStatus.Sent : Domain.EbayTrackingStatus.NotRequired;
                            break;
                    }
                }
                else if (string.Equals(record.FulfillmentStatus, EbayDefaults.FulfillmentStatusInProgress, StringComparison.InvariantCultureIgnoreCase))
                {
                    // An in-progress fulfillment moves only NotYetShipped to PartiallyShipped; any
                    // other shipping status is left as it is.
                    switch (nopOrder.ShippingStatus)
                    {
                        case ShippingStatus.NotYetShipped:
                            nopOrder.ShippingStatus = ShippingStatus.PartiallyShipped;
                            changed = true;
                            break;
                    }
                }
                // Refunds only add notes, and a warning for a full refund. The store order's
                // payment status is not changed here.
                if (!string.Equals(previousPaymentStatus, record.PaymentStatus, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (string.Equals(record.PaymentStatus, EbayDefaults.PaymentStatusFullyRefunded, StringComparison.InvariantCultureIgnoreCase))
                    {
                        await AddOrderNoteAsync(nopOrder.Id, $"Ebay fully refunded the order");
                        await _logService.LogAsync(account, Domain.EbayLogType.OrderImport, Domain.EbayLogLevel.Warning, $"Ebay fully refunded the order \"{record.EbayOrderId}\" and order number \"{nopOrder.CustomOrderNumber}\"", orderId: nopOrder.Id, ebayOrderId: record.EbayOrderId);
                    }
                    else if (string.Equals(record.PaymentStatus, EbayDefaults.PaymentStatusPartiallyRefunded, StringComparison.InvariantCultureIgnoreCase))
                    {
                        await AddOrderNoteAsync(nopOrder.Id, $"Ebay partially refunded the order");
                    }
                }
            }
            // The record is always saved. The store order is saved and the change logged only when
            // a fulfillment branch set changed.
            await _ebayOrderService.UpdateAsync(record);
            if (!changed)
                return;

            await _orderService.UpdateOrderAsync(nopOrder);
            await _logService.LogAsync(account, Domain.EbayLogType.OrderImport, Domain.EbayLogLevel.Information, $"Ebay Status of Order {record.EbayOrderId} changed to {newStatus}, Order Number {nopOrder.CustomOrderNumber} changed to Order Status {nopOrder.OrderStatus}, Payment Status {nopOrder.PaymentStatus} and Shipping Status {nopOrder.ShippingStatus}", orderId: nopOrder.Id, ebayOrderId: record.EbayOrderId);
        }

        /// <summary>
        /// Handles one fetched order and adds its outcome to result. An order that gets past the
        /// first two checks is counted in Processed, and each path that ends without a rate-limit
        /// exception adds exactly one of Succeeded, Skipped or Failed.
        /// </summary>
        protected virtual async Task<bool> ImportOrderAsync(EbayAccount account, EbayMarketplaceInfo marketplace, Api.FulfillmentOrder ebayOrder, Domain.EbayOrder record, EbayRunResult result)
        {
            // An order without an id is ignored and not counted.
            if (string.IsNullOrWhiteSpace(ebayOrder.OrderId))
                return false;
            // A new order with a payment status that is not imported is dropped without being
            // counted. An existing record with that status goes on and is counted as skipped at
            // the check further down.
            if (record == null && EbayDefaults.NotImportedPaymentStatuses.Contains(ebayOrder.OrderPaymentStatus, StringComparer.InvariantCultureIgnoreCase))
                return false;

            result.Processed++;
            try
            {
                // Only a record marked Imported that also has a store order id takes the update
                // path. Cancellation by the buyer is handled after the status sync.
                if (record != null && record.ImportStatus == Domain.EbayOrderImportStatus.Imported && record.OrderId > 0)
                {
                    await UpdateImportedOrderAsync(account, record, ebayOrder);
                    await HandleBuyerCancellationAsync(ebayOrder, record, account);
                    result.Succeeded++;
                    return false;
                }
                // A skipped order stays skipped: its status fields are refreshed but it is not
                // evaluated for import again.
                if (record != null && record.ImportStatus == Domain.EbayOrderImportStatus.Skipped)
                {
                    record.PaymentStatus = CommonHelper.EnsureMaximumLength(ebayOrder.OrderPaymentStatus, 30);
                    record.FulfillmentStatus = CommonHelper.EnsureMaximumLength(ebayOrder.OrderFulfillmentStatus, 30);
                    record.CancelState = CommonHelper.EnsureMaximumLength(ebayOrder.CancelStatus?.CancelState, 30);
                    record.LastModifiedDateUtc = ParseDate(ebayOrder.LastModifiedDate) ?? record.LastModifiedDateUtc;
                    await _ebayOrderService.UpdateAsync(record);
                    result.Skipped++;
                    return false;
                }
                if (EbayDefaults.NotImportedPaymentStatuses.Contains(ebayOrder.OrderPaymentStatus, StringComparer.InvariantCultureIgnoreCase))
                {
                    result.Skipped++;
                    return false;
                }
                // An order that was cancelled before it was imported is stored as Skipped with no
                // store order, so later runs take the skipped path above.
                if (string.Equals(ebayOrder.CancelStatus?.CancelState, EbayDefaults.CancelStateCanceled, StringComparison.InvariantCultureIgnoreCase))
                {
                    await SaveOrderRecordAsync(account, record, ebayOrder, Domain.EbayOrderImportStatus.Skipped, 0, Domain.EbayTrackingStatus.NotRequired, "Skipped - Order already cancelled");
                    result.Skipped++;
                    return false;
                }
                // When the creation date can't be parsed, createDate is null. The lifted
                // comparison null < cutoff is false, so such an order is not skipped by the
                // cutoff.
                var createDate = ParseDate(ebayOrder.CreationDate);
                if (account.ImportOrdersFromUtc.HasValue && createDate < account.ImportOrdersFromUtc.Value)
                {
                    await SaveOrderRecordAsync(account, record, ebayOrder, Domain.EbayOrderImportStatus.Skipped, 0, Domain.EbayTrackingStatus.NotRequired, "Skipped - Order before import cut off date/time");
                    result.Skipped++;
                    return false;
                }
                if (IsFulfilledByEbay(ebayOrder) && !account.ImportEbayFulfilledOrders)
                {
                    await SaveOrderRecordAsync(account, record, ebayOrder, Domain.EbayOrderImportStatus.Skipped, 0, Domain.EbayTrackingStatus.NotRequired, "Skipped - Fulfilled by Ebay");
                    result.Skipped++;
                    return false;
                }
                // ProcessEbayOrderAsync can still mark the record Skipped; its LastError is logged
                // as a warning.
                record = await ProcessEbayOrderAsync(account, record, marketplace, ebayOrder);
                if (record.ImportStatus == Domain.EbayOrderImportStatus.Skipped)
                {
                    await _logService.LogAsync(account, Domain.EbayLogType.OrderImport, Domain.EbayLogLevel.Warning, $"Skipped Order {record.EbayOrderId} - {record.LastError}", ebayOrderId: record.EbayOrderId);
                    result.Skipped++;
                    return false;
                }
                await HandleBuyerCancellationAsync(ebayOrder, record, account);
                result.Succeeded++;
                return false;
            }
            catch (Exception exception) when (exception is not EbayRateLimitException)
            {
                // The exception filter lets EbayRateLimitException propagate to the caller
                // uncounted as failed, while every other exception lands here.
                result.Failed++;
                // The stored record is read again by eBay order id instead of relying on the
                // record variable.
                var existingRecord = await _ebayOrderService.GetByEbayOrderIdAsync(ebayOrder.OrderId);
                // When a store order already exists, only the error text is stored. The import
                // status and the order link stay as they are, and false keeps the run's sync mark
                // advancing.
                if ((existingRecord?.OrderId ?? 0) > 0)
                {
                    existingRecord.LastError = CommonHelper.EnsureMaximumLength("Failed to Update - " + exception.Message, 4000);
                    await _ebayOrderService.UpdateAsync(existingRecord);
                    await _logService.LogAsync(account, Domain.EbayLogType.OrderImport, Domain.EbayLogLevel.Error, $"Failed to import Order {ebayOrder.OrderId} - {exception.Message}", exception.ToString(), existingRecord.OrderId, ebayOrderId: ebayOrder.OrderId);
                    return false;
                }

                // Otherwise a Failed record with order id 0 is saved, inserted when no record
                // exists. Returning true makes the run loop keep the sync mark, so a later run
                // fetches this order again.
                await SaveOrderRecordAsync(account, existingRecord, ebayOrder, Domain.EbayOrderImportStatus.Failed, 0, Domain.EbayTrackingStatus.NotRequired, exception.Message);
                await _logService.LogAsync(account, Domain.EbayLogType.OrderImport, Domain.EbayLogLevel.Error, $"Failed to import Order {ebayOrder.OrderId} - {exception.Message}", exception.ToString(), ebayOrderId: ebayOrder.OrderId);
                return true;
            }
        }
    }
}
