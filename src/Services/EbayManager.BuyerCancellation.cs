/*
 * Finds a buyer's pending eBay cancellation request on an imported order and either records it for
 * manual review or approves it through the eBay API. A cheap check on the order summary's cancel
 * state comes first, then the full order is fetched and the matching request is picked. Each
 * outcome is saved on the EbayOrder record, noted on the local order and logged. CancelRequestId
 * and CancellationStatus on the record act as a shared guard: once either is set, later sync
 * passes return early for that order.
 */
using System.Security.Cryptography;
using MelveVo.Plugin.Marketplace.Ebay.Api;
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Data.Mapping;
using Nop.Services.Affiliates;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Discounts;
using Nop.Services.Directory;
using Nop.Services.ExportImport;
using Nop.Services.Helpers;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Services.Vendors;

namespace MelveVo.Plugin.Marketplace.Ebay.Services
{
    public partial class EbayManager
    {
        private async Task HandleBuyerCancellationAsync(
            FulfillmentOrder ebayOrder,
            EbayOrder record,
            EbayAccount account)
        {
            var cancelState = ebayOrder.CancelStatus?.CancelState;

            // Only in-progress cancel states go on; an empty, "none" or already "canceled" state,
            // or a record not linked to a local order (OrderId <= 0), means there is nothing to
            // handle.
            if (string.IsNullOrEmpty(cancelState) || record.OrderId <= 0 ||
                string.Equals(cancelState, EbayDefaults.CancelStateNone, StringComparison.InvariantCultureIgnoreCase) ||
                string.Equals(cancelState, EbayDefaults.CancelStateCanceled, StringComparison.InvariantCultureIgnoreCase))
            {
                return;
            }

            // This guard keeps repeated sync runs from re-fetching the order or approving the same
            // request twice.
            if (!string.IsNullOrEmpty(record.CancelRequestId) || !string.IsNullOrEmpty(record.CancellationStatus))
                return;

            var orderResponse = await _ebayHttpClient.GetOrderAsync(account, record.EbayOrderId);
            // The response is checked for rate limiting before its success flag is read.
            ThrowIfRateLimited(orderResponse);

            if (!orderResponse.IsSuccess)
            {
                await _logService.LogAsync(account, EbayLogType.Cancellation, EbayLogLevel.Error, $"Failed to get order for cancellation detection: {record.EbayOrderId}. {orderResponse.Error}", orderResponse.FormatDetails(), record.OrderId, 0, ebayOrderId: record.EbayOrderId);
                return;
            }

            // Seller-initiated requests, requests no longer in the requested state, and requests
            // without an id are ignored; the first match wins.
            var buyerCancel = orderResponse.Data?.CancelStatus?.CancelRequests?
                .FirstOrDefault(item =>
                    string.Equals(item.CancelInitiator, EbayDefaults.CancelInitiatorBuyer, StringComparison.InvariantCultureIgnoreCase) &&
                    string.Equals(item.CancelRequestState, EbayDefaults.CancelRequestStateRequested, StringComparison.InvariantCultureIgnoreCase) &&
                    !string.IsNullOrEmpty(item.CancelRequestId));

            if (buyerCancel == null)
                return;

            // The id is set before branching so that the manual-review path and the failure path
            // both mark the record as handled.
            record.CancelRequestId = CommonHelper.EnsureMaximumLength(buyerCancel.CancelRequestId, 50);

            // With auto-approval off, only CancelRequestId is saved and CancellationStatus stays
            // empty; the check above still stops repeats because the id is now set.
            if (!account.AcceptCancellationRequests)
            {
                await _ebayOrderService.UpdateAsync(record);
                await AddOrderNoteAsync(record.OrderId, $"eBay cancellation request received. Reason: {buyerCancel.CancelReason}. Automatic approval is disabled for this account. Review it manually in eBay.");
                await _logService.LogAsync(account, EbayLogType.Cancellation, EbayLogLevel.Warning, $"Cancellation request received for order: {record.EbayOrderId}. Reason: {buyerCancel.CancelReason}. Auto approval is disabled", orderResponse.FormatDetails(), record.OrderId, 0, ebayOrderId: record.EbayOrderId);
                return;
            }

            var signingError = await _signer.EnsureSigningKeyAsync(account);
            // If EnsureSigningKeyAsync returns error text, the approval call is skipped and
            // approveResponse stays null.
            var approveResponse = !string.IsNullOrEmpty(signingError)
                ? null
                : await _ebayHttpClient.ApproveCancellationAsync(account, buyerCancel.CancelRequestId);

            ThrowIfRateLimited(approveResponse);

            // Both a skipped call (null response) and an unsuccessful response count as a failed
            // approval.
            if (approveResponse?.IsSuccess != true)
            {
                // The signing error takes precedence; otherwise the message comes from the
                // approval response.
                var approvalError = signingError ?? GetDeclinedSignatureError(approveResponse);

                // A failed status is stored, so later passes skip the order instead of retrying;
                // review is left to eBay.
                record.CancellationStatus = EbayDefaults.CancellationFailed;
                record.LastError = CommonHelper.EnsureMaximumLength($"Failed to approve eBay cancellation request: {approvalError}", 4000);
                await _ebayOrderService.UpdateAsync(record);
                await AddOrderNoteAsync(record.OrderId, $"eBay cancellation request was detected but automatic approval failed. Reason: {buyerCancel.CancelReason}. Error: {approvalError}. Please review it manually in eBay.");
                await _logService.LogAsync(account, EbayLogType.Cancellation, EbayLogLevel.Error, $"Failed to approve eBay cancellation request {buyerCancel.CancelRequestId} for order: {record.EbayOrderId}. {approvalError}", approveResponse?.FormatDetails(), record.OrderId, 0, ebayOrderId: record.EbayOrderId);
                return;
            }

            record.CancellationStatus = EbayDefaults.CancellationApproved;
            // The order is being cancelled, so no shipment tracking is expected for it.
            record.TrackingStatus = EbayTrackingStatus.NotRequired;
            await _ebayOrderService.UpdateAsync(record);
            await AddOrderNoteAsync(record.OrderId, $"eBay cancellation request received. Reason: {buyerCancel.CancelReason}. It was approved automatically.");
            await _logService.LogAsync(account, EbayLogType.Cancellation, EbayLogLevel.Information, $"eBay cancellation request {buyerCancel.CancelRequestId} approved for order: {record.EbayOrderId}. Reason: {buyerCancel.CancelReason}", approveResponse.FormatDetails(), record.OrderId, 0, ebayOrderId: record.EbayOrderId);
        }
    }
}
