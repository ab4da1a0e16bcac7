/*
 * Turns one eBay fulfillment order into a nopCommerce order and saves the matching import record.
 * Every line item is first resolved to a product, and a single unmatched line saves the record as
 * Skipped before anything else is written. Otherwise the code picks or creates a customer and
 * converts eBay amounts into the primary store currency. It then inserts two addresses, the order
 * and its notes, the order items with linked eBay item rows, and adjusts inventory for orders not
 * fulfilled by eBay. Order events are published last, and their failures are logged without
 * undoing the import.
 */
using MelveVo.Plugin.Marketplace.Ebay.Api;
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Caching;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Seo;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Seo;
using Nop.Services.Shipping;
using Nop.Services.Shipping.Pickup;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Marketplace.Ebay.Services;

public partial class EbayManager
{
    /// <summary>
    /// Returns the import record as saved by SaveOrderRecordAsync, either Skipped or Imported. An
    /// order with no usable lines, or a missing primary currency or language, throws instead.
    /// </summary>
    public async Task<MelveVo.Plugin.Marketplace.Ebay.Domain.EbayOrder> ProcessEbayOrderAsync(
        MelveVo.Plugin.Marketplace.Ebay.Domain.EbayAccount account,
        MelveVo.Plugin.Marketplace.Ebay.Domain.EbayOrder record,
        EbayMarketplaceInfo marketplace,
        FulfillmentOrder ebayOrder)
    {
        var ebayOrderId = ebayOrder.OrderId.Trim();
        var isFulfilledByEbay = IsFulfilledByEbay(ebayOrder);
        var shippingInstruction = GetShippingInstruction(ebayOrder);
        var ebayShippingStep = shippingInstruction?.ShippingStep;
        // Lines with a null or zero quantity are dropped. If no lines remain, the method throws
        // without saving a record.
        var lineItems = (ebayOrder.LineItems ?? new List<LineItem>())
            .Where(item => (item.Quantity ?? 0) > 0)
            .ToList();
        if (!lineItems.Any())
            throw new NopException($"eBay order '{ebayOrder.OrderId}' has no valid line items.");
        var productLines = new List<(LineItem LineItem, Product Product, ProductAttributeCombination? Combination)>();
        var orderNotes = new List<string>();

        foreach (var lineItem in lineItems)
        {
            var (product, combination, productNotConfiguredMessage) =
                await FindOrderItemProductAsync(account, lineItem);

            // The first unmatched line ends the import. The record is saved as Skipped with order
            // id 0 and tracking NotRequired, before any customer, address or order is created.
            if (product == null)
            {
                return await SaveOrderRecordAsync(
                    account,
                    record,
                    ebayOrder,
                    EbayOrderImportStatus.Skipped,
                    0,
                    EbayTrackingStatus.NotRequired,
                    $"No imported nopCommerce product matches eBay SKU '{lineItem.Sku}' or listing ID '{lineItem.LegacyItemId}'. Import/link the product from eBay first.");
            }

            // A matched product that comes with a configuration message is still imported, and the
            // message becomes an order note.
            if (!string.IsNullOrEmpty(productNotConfiguredMessage))
                orderNotes.Add($"{lineItem.Title} - {productNotConfiguredMessage}");
            productLines.Add((lineItem, product, combination));
        }

        var virtualCustomerEmail = string.IsNullOrWhiteSpace(account.VirtualCustomerEmail)
            ? EbayDefaults.DefaultVirtualCustomerEmail
            : account.VirtualCustomerEmail.Trim();

        // Uses the ship-to email; otherwise builds one from the username. Only letters, digits,
        // '-', '.' and '_' are kept before BuyerEmailDomain is appended, so "a.b c!" becomes
        // "a.bc@" plus that domain.
        var buyerEmail = ebayShippingStep?.ShipTo?.Email?.Trim();
        if (string.IsNullOrEmpty(buyerEmail) && !string.IsNullOrWhiteSpace(ebayOrder.Buyer?.Username))
            buyerEmail = new string(ebayOrder.Buyer.Username.Trim()
                .Where(character => char.IsLetterOrDigit(character) || character is '-' or '.' or '_')
                .ToArray()) + "@" + EbayDefaults.BuyerEmailDomain;

        var orderEmail = account.UseOneCustomerForAllOrders || string.IsNullOrEmpty(buyerEmail)
            ? virtualCustomerEmail
            : buyerEmail;

        // If the buyer email belongs to an existing customer that IsEbayCustomerAsync does not
        // recognize, the order falls back to the virtual customer. The comparison with the virtual
        // email ignores case.
        if (!string.Equals(orderEmail, virtualCustomerEmail, StringComparison.InvariantCultureIgnoreCase)
            && await _customerService.GetCustomerByEmailAsync(orderEmail) is { } existingBuyer
            && !await IsEbayCustomerAsync(existingBuyer))
            orderEmail = virtualCustomerEmail;

        var customer = await GetOrCreateCustomerAsync(orderEmail, account.StoreId);
        var store = await _storeService.GetStoreByIdAsync(account.StoreId);
        // The primary currency must exist with a non-zero rate because its rate is the divisor
        // when currencyRate is computed.
        var primaryStoreCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        if (primaryStoreCurrency == null || primaryStoreCurrency.Rate == 0)
            throw new NopException("Configure a primary exchange rate currency before importing eBay orders.");

        var currencyCode = ebayOrder.PricingSummary?.Total?.Currency?.Trim();
        if (string.IsNullOrEmpty(currencyCode))
            currencyCode = marketplace.CurrencyCode;

        var orderCurrency = await _currencyService.GetCurrencyByCodeAsync(currencyCode);
        // currencyRate is the order currency's rate divided by the primary rate. An unknown
        // currency or a non-positive rate gives 1, so amounts are stored unchanged and a note says
        // so. Example: primary rate 1 and order rate 1.1 turn 110 into 110 / 1.1 = 100.
        var currencyRate = orderCurrency != null && orderCurrency.Rate > 0
            ? orderCurrency.Rate / primaryStoreCurrency.Rate
            : 1m;

        decimal ConvertCurrency(decimal amount) => amount / currencyRate;

        // Per-line sums that stand in for any field missing from the pricing summary.
        var itemDiscountedSubtotal = 0m;
        var itemDiscount = 0m;
        var itemTax = 0m;
        var itemShipping = 0m;

        foreach (var item in lineItems)
        {
            var lineItemCost = ParseAmount(item.LineItemCost);
            var discountedLineItemCost = item.DiscountedLineItemCost == null
                ? lineItemCost
                : ParseAmount(item.DiscountedLineItemCost);

            itemDiscountedSubtotal += discountedLineItemCost;
            // A line's discount never goes below zero, even if the discounted cost exceeds the
            // list cost.
            itemDiscount += Math.Max(0m, lineItemCost - discountedLineItemCost);
            itemTax += GetLineItemTax(item);
            itemShipping += ParseAmount(item.DeliveryCost?.ShippingCost);

            foreach (var promotion in item.AppliedPromotions ?? new List<AppliedPromotion>())
                orderNotes.Add(
                    $"eBay promotion: {promotion.Description} ({promotion.DiscountAmount?.Value} {promotion.DiscountAmount?.Currency})");
        }

        var pricingSummary = ebayOrder.PricingSummary;
        // Without PriceSubtotal, discounted cost plus discount rebuilds the undiscounted subtotal.
        var subtotal = pricingSummary?.PriceSubtotal == null
            ? itemDiscountedSubtotal + itemDiscount
            : ParseAmount(pricingSummary.PriceSubtotal);
        // Abs is applied so a discount reported as a negative amount is stored as positive.
        var discount = pricingSummary?.PriceDiscount == null
            ? itemDiscount
            : Math.Abs(ParseAmount(pricingSummary.PriceDiscount));
        // Shipping from the summary is DeliveryCost plus DeliveryDiscount.
        var shipping = pricingSummary?.DeliveryCost == null
            ? itemShipping
            : ParseAmount(pricingSummary.DeliveryCost) + ParseAmount(pricingSummary.DeliveryDiscount);
        var tax = pricingSummary?.Tax == null
            ? itemTax
            : ParseAmount(pricingSummary.Tax);
        var adjustment = ParseAmount(pricingSummary?.Fee) + ParseAmount(pricingSummary?.Adjustment);
        // Without a Total, the total is rebuilt from the parts without tax.
        var total = pricingSummary?.Total == null
            ? subtotal - discount + shipping + adjustment
            : ParseAmount(pricingSummary.Total);

        // True only when tax is positive, a Total was reported, and that Total equals the parts
        // plus tax within one cent. Example: subtotal 100, discount 0, shipping 5, adjustment 0
        // and tax 19 against a total of 124 give true. A total of 105 gives false.
        var taxIncluded = tax > 0m
            && pricingSummary?.Total != null
            && Math.Abs(total - (subtotal - discount + shipping + adjustment + tax)) < 0.01m;

        // Both subtotals use the per-line tax sum, not the summary tax.
        var subtotalInclTax = taxIncluded ? subtotal + itemTax : subtotal;
        var subtotalExclTax = taxIncluded ? subtotal : subtotal - itemTax;

        if (ebayOrder.EbayCollectAndRemitTax == true)
            orderNotes.Add($"eBay collected and remitted {tax:0.00} {currencyCode} tax for this order.");

        if (tax > 0m)
        {
            orderNotes.Add(taxIncluded
                ? $"eBay tax {tax:0.00} {currencyCode} was imported separately."
                : $"eBay tax {tax:0.00} {currencyCode} was not included in the pricing summary total.");
        }

        // Addresses are inserted before the order because the order stores their ids.
        var shippingAddress = await PrepareAddressAsync(ebayShippingStep?.ShipTo, customer.Email, marketplace);
        await _addressService.InsertAddressAsync(shippingAddress);

        // Billing uses the buyer's registration address when it has a first address line or a full
        // name, and the ship-to address otherwise.
        var registrationAddress = ebayOrder.Buyer?.BuyerRegistrationAddress;
        var hasRegistrationAddress = !string.IsNullOrWhiteSpace(registrationAddress?.ContactAddress?.AddressLine1)
            || !string.IsNullOrWhiteSpace(registrationAddress?.FullName);

        var billingAddress = await PrepareAddressAsync(
            hasRegistrationAddress ? registrationAddress : ebayShippingStep?.ShipTo,
            customer.Email,
            marketplace);
        await _addressService.InsertAddressAsync(billingAddress);

        // Language choice order: a store language with no culture whose SEO code matches the
        // locale prefix ("de" from "de-DE"), then an exact culture match, then the first store
        // language, then any language. If none is found, it throws.
        var languages = await _languageService.GetAllLanguagesAsync(false, account.StoreId);
        var marketplaceLanguage = marketplace.Locale.Split('-')[0];
        var language = languages.FirstOrDefault(item =>
            string.IsNullOrEmpty(item.LanguageCulture) && item.UniqueSeoCode == marketplaceLanguage) ??
                       languages.FirstOrDefault(item =>
                           string.Equals(item.LanguageCulture, marketplace.Locale,
                               StringComparison.InvariantCultureIgnoreCase)) ??
                       languages.FirstOrDefault() ??
                       (await _languageService.GetAllLanguagesAsync()).FirstOrDefault() ??
                       throw new NopException("No language is configured for the selected eBay store.");

        // eBay-fulfilled or FULFILLED orders become Complete and Shipped. IN_PROGRESS-style status
        // gives PartiallyShipped, and anything else gives NotYetShipped. Payment is Paid in every
        // case.
        var statuses = !isFulfilledByEbay && ebayOrder.OrderFulfillmentStatus != EbayDefaults.FulfillmentStatusFulfilled
            ? ebayOrder.OrderFulfillmentStatus == EbayDefaults.FulfillmentStatusInProgress
                ? (OrderStatus.Processing, PaymentStatus.Paid, ShippingStatus.PartiallyShipped)
                : (OrderStatus.Processing, PaymentStatus.Paid, ShippingStatus.NotYetShipped)
            : (OrderStatus.Complete, PaymentStatus.Paid, ShippingStatus.Shipped);

        // A missing creation date becomes the current time, and a missing payment date becomes the
        // creation date.
        var createdOnUtc = ParseDate(ebayOrder.CreationDate) ?? DateTime.UtcNow;
        var paidDateUtc = ParseDate(ebayOrder.PaymentSummary?.Payments?.FirstOrDefault()?.PaymentDate) ?? createdOnUtc;
        var shippingMethod = isFulfilledByEbay
            ? EbayDefaults.EbayFulfillmentShippingMethod
            : string.IsNullOrWhiteSpace(ebayShippingStep?.ShippingServiceCode)
                ? "Imported eBay shipment"
                : $"eBay {ebayShippingStep!.ShippingServiceCode!.Trim()}";

        // Every amount passes through ConvertCurrency. Discount and shipping use the same value
        // for the incl-tax and excl-tax fields.
        var order = new Nop.Core.Domain.Orders.Order
        {
            StoreId = account.StoreId,
            OrderGuid = Guid.NewGuid(),
            CustomerId = customer.Id,
            CustomerLanguageId = language.Id,
            CustomerTaxDisplayType = _taxSettings.TaxDisplayType,
            CustomerCurrencyCode = orderCurrency?.CurrencyCode ?? currencyCode,
            CustomerIp = "127.0.0.1",
            CurrencyRate = currencyRate,
            AffiliateId = 0,
            OrderSubtotalInclTax = ConvertCurrency(subtotalInclTax),
            OrderSubtotalExclTax = ConvertCurrency(subtotalExclTax),
            OrderSubTotalDiscountInclTax = ConvertCurrency(discount),
            OrderSubTotalDiscountExclTax = ConvertCurrency(discount),
            OrderShippingInclTax = ConvertCurrency(shipping),
            OrderShippingExclTax = ConvertCurrency(shipping),
            PaymentMethodAdditionalFeeInclTax = 0m,
            PaymentMethodAdditionalFeeExclTax = 0m,
            TaxRates = "",
            OrderTax = ConvertCurrency(tax),
            OrderTotal = ConvertCurrency(total),
            RefundedAmount = 0m,
            OrderDiscount = 0m,
            OrderStatus = statuses.Item1,
            AllowStoringCreditCardNumber = false,
            CardType = "",
            CardName = "",
            CardNumber = "",
            MaskedCreditCardNumber = "",
            CardCvv2 = "",
            CardExpirationMonth = "",
            CardExpirationYear = "",
            PaymentMethodSystemName = EbayDefaults.PaymentMethodSystemName,
            PaymentStatus = statuses.Item2,
            PaidDateUtc = paidDateUtc,
            CheckoutAttributeDescription = "",
            CheckoutAttributesXml = "",
            BillingAddressId = billingAddress.Id,
            ShippingAddressId = shippingAddress.Id,
            ShippingStatus = statuses.Item3,
            ShippingMethod = shippingMethod,
            PickupInStore = false,
            ShippingRateComputationMethodSystemName = EbayDefaults.ShippingRateComputationMethodSystemName,
            CustomValuesXml = null,
            VatNumber = CommonHelper.EnsureMaximumLength(ebayOrder.Buyer?.TaxIdentifier?.TaxpayerId, 100) ?? "",
            CreatedOnUtc = createdOnUtc,
            CustomOrderNumber = ""
        };

        // The order is inserted first so it has an Id before the custom number is generated, then
        // saved again with that number.
        await _orderService.InsertOrderAsync(order);
        order.CustomOrderNumber = _customNumberFormatter.GenerateOrderCustomNumber(order);
        await _orderService.UpdateOrderAsync(order);

        // Orders already shipped need no tracking upload; all others are marked Pending.
        var trackingStatus = statuses.Item3 == ShippingStatus.Shipped
            ? EbayTrackingStatus.NotRequired
            : EbayTrackingStatus.Pending;

        // The record is saved as Imported before the items, because each EbayOrderItem references
        // record.Id.
        record = await SaveOrderRecordAsync(
            account,
            record,
            ebayOrder,
            EbayOrderImportStatus.Imported,
            order.Id,
            trackingStatus);

        await AddOrderNoteAsync(order.Id,
            $"Imported eBay order {ebayOrderId} from marketplace '{marketplace.DisplayName}' ({marketplace.Id}). Buyer: {ebayOrder.Buyer?.Username}. eBay reference: {ebayOrder.SalesRecordReference}"
            + (isFulfilledByEbay ? $" {EbayDefaults.OrderNoteGeneratedByEbayFulfillment}" : "")
            + (orderCurrency == null ? $" eBay order currency '{currencyCode}' was not found; imported totals in the primary store currency." : ""));

        if (shippingInstruction?.EbaySupportedFulfillment == true)
            await AddOrderNoteAsync(order.Id, EbayDefaults.OrderNoteEbaySupportedFulfillment);

        if (!string.IsNullOrWhiteSpace(ebayOrder.BuyerCheckoutNotes))
            await AddOrderNoteAsync(order.Id, EbayDefaults.BuyerNotePrefix + ebayOrder.BuyerCheckoutNotes.Trim());

        // Refunded payment states only add a note; the order is still imported as paid.
        if (string.Equals(ebayOrder.OrderPaymentStatus, EbayDefaults.PaymentStatusFullyRefunded, StringComparison.InvariantCultureIgnoreCase)
            || string.Equals(ebayOrder.OrderPaymentStatus, EbayDefaults.PaymentStatusPartiallyRefunded, StringComparison.InvariantCultureIgnoreCase))
            await AddOrderNoteAsync(order.Id, $"eBay payment status is '{ebayOrder.OrderPaymentStatus}'. Review refund details in eBay and in nopCommerce if a refund is still required.");

        foreach (var note in orderNotes)
            await AddOrderNoteAsync(order.Id, note);

        foreach (var (item, product, combination) in productLines)
        {
            // The fallback of 1 is never reached because lines with a null quantity were filtered
            // out earlier.
            var quantity = item.Quantity ?? 1;

            var lineItemCost = ParseAmount(item.LineItemCost);
            var discountedLineItemCost = item.DiscountedLineItemCost == null
                ? lineItemCost
                : ParseAmount(item.DiscountedLineItemCost);

            var discountAmount = Math.Max(0m, lineItemCost - discountedLineItemCost);
        
            var lineItemTax = GetLineItemTax(item);
        
            var attributes = combination?.AttributesXml;

            var attributeDescription = string.IsNullOrEmpty(attributes)
                ? string.Empty
                : await _productAttributeFormatter.FormatAttributesAsync(product, attributes, customer, store, "<br />", true, true, true, true, true);

            // When taxIncluded is true, the line cost is treated as net and tax is added for the
            // gross price; otherwise the cost is gross and tax is subtracted. Example: cost 20,
            // tax 3.8, quantity 2. Included gives incl 11.9 and excl 10; not included gives incl
            // 10 and excl 8.1.
            var unitPriceInclTax = taxIncluded
                ? (lineItemCost + lineItemTax) / quantity
                : lineItemCost / quantity;
            
            var unitPriceExclTax = taxIncluded
                ? lineItemCost / quantity
                : (lineItemCost - lineItemTax) / quantity;

            var priceExclTax = taxIncluded
                ? discountedLineItemCost
                : discountedLineItemCost - lineItemTax;

            // This runs after priceExclTax is computed, so only PriceInclTax gets the added tax.
            if (taxIncluded)
                discountedLineItemCost += lineItemTax;

            var orderItem = new OrderItem
            {
                OrderItemGuid = Guid.NewGuid(),
                OrderId = order.Id,
                ProductId = product.Id,
                UnitPriceInclTax = ConvertCurrency(unitPriceInclTax),
                UnitPriceExclTax = ConvertCurrency(unitPriceExclTax),
                PriceInclTax = ConvertCurrency(discountedLineItemCost),
                PriceExclTax = ConvertCurrency(priceExclTax),
                OriginalProductCost = product.ProductCost,
                AttributeDescription = attributeDescription,
                AttributesXml = attributes,
                Quantity = quantity,
                DiscountAmountInclTax = ConvertCurrency(discountAmount),
                DiscountAmountExclTax = ConvertCurrency(discountAmount),
                DownloadCount = 0,
                IsDownloadActivated = false,
                LicenseDownloadId = 0,
                ItemWeight = product.Weight,
                RentalStartDateUtc = null,
                RentalEndDateUtc = null
            };
            await _orderService.InsertOrderItemAsync(orderItem);

            // Links the eBay line to the new order item and the import record. Text fields are cut
            // to their stored lengths.
            await _ebayOrderService.InsertItemAsync(new EbayOrderItem
            {
                EbayOrderId = record.Id,
                LineItemId = CommonHelper.EnsureMaximumLength(item.LineItemId?.Trim() ?? "", 50),
                OrderItemId = orderItem.Id,
                ListingId = CommonHelper.EnsureMaximumLength(item.LegacyItemId, 50),
                VariationId = CommonHelper.EnsureMaximumLength(item.LegacyVariationId, 50),
                Sku = CommonHelper.EnsureMaximumLength(item.Sku, EbayDefaults.MaxSkuLength),
                Quantity = quantity,
                QuantityShipped = 0,
                FulfillmentStatus = CommonHelper.EnsureMaximumLength(item.LineItemFulfillmentStatus, 30)
            });

            // Stock is reduced only for orders not fulfilled by eBay. The combination's attributes
            // select which combination's stock is adjusted.
            if (!isFulfilledByEbay)
                await _productService.AdjustInventoryAsync(
                    product,
                    -quantity,
                    attributes ?? string.Empty,
                    $"Imported eBay order {ebayOrderId}");
        }

        // Event failures are logged, not rethrown, because the order, items and record are already
        // saved.
        try
        {
            await _eventPublisher.PublishAsync(new OrderPlacedEvent(order));

            // Every status tuple above sets Paid, so OrderPaidEvent follows OrderPlacedEvent for
            // each imported order.
            if (order.PaymentStatus == PaymentStatus.Paid)
                await _eventPublisher.PublishAsync(new OrderPaidEvent(order));
        }
        catch (Exception exception)
        {
            await _logger.ErrorAsync($"{EbayDefaults.SystemName}: Order {order.Id} imported, but post-order events failed: {exception.Message}", exception);
        }

        await _logService.LogAsync(
            account,
            EbayLogType.OrderImport,
            EbayLogLevel.Information,
            $"Imported eBay order {ebayOrderId} as nopCommerce order {order.CustomOrderNumber}. Status: '{FormatEbayStatus(ebayOrder.OrderPaymentStatus, ebayOrder.OrderFulfillmentStatus, ebayOrder.CancelStatus?.CancelState)}'; lines: {productLines.Count}.",
            null,
            order.Id,
            0,
            ebayOrderId: ebayOrderId);

        return record;
    }
}
