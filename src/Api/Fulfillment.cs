/*
 * Newtonsoft.Json classes for an order search result and the order tree beneath it. An order links
 * a buyer, pricing and payment summaries, cancellation state, shipping instructions with the
 * ship-to contact, and line items that carry costs, promotions and taxes. Money uses the shared
 * Amount type, which holds a string value and a currency, and dates stay raw strings, so no
 * parsing happens during deserialization. Nullable value types keep absent keys distinguishable
 * from zero or false.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Marketplace.Ebay.Api;

/// <summary>
/// Total is deserialized independently of Orders, so it can differ from the number of orders in
/// this list.
/// </summary>
public class OrderSearchPagedCollection
{
    [JsonProperty("orders")] public List<FulfillmentOrder> Orders { get; set; }
    [JsonProperty("total")] public int? Total { get; set; }
}

public class FulfillmentOrder
{
    [JsonProperty("orderId")] public string OrderId { get; set; }
    /// <summary>
    /// Dates stay strings as received; callers parse them, and a malformed value is not caught at
    /// deserialization.
    /// </summary>
    [JsonProperty("creationDate")] public string CreationDate { get; set; }
    [JsonProperty("lastModifiedDate")] public string LastModifiedDate { get; set; }
    [JsonProperty("orderFulfillmentStatus")] public string OrderFulfillmentStatus { get; set; }
    [JsonProperty("orderPaymentStatus")] public string OrderPaymentStatus { get; set; }
    [JsonProperty("buyer")] public Buyer Buyer { get; set; }
    [JsonProperty("buyerCheckoutNotes")] public string BuyerCheckoutNotes { get; set; }
    /// <summary>
    /// Uses OrderPricingSummary, not the offer-side PricingSummary, which holds only a price.
    /// </summary>
    [JsonProperty("pricingSummary")] public OrderPricingSummary PricingSummary { get; set; }
    [JsonProperty("paymentSummary")] public PaymentSummary PaymentSummary { get; set; }
    [JsonProperty("cancelStatus")] public CancelStatus CancelStatus { get; set; }
    /// <summary>
    /// A list, so one order can carry several instructions; each one wraps its ship-to contact in a
    /// ShippingStep.
    /// </summary>
    [JsonProperty("fulfillmentStartInstructions")] public List<FulfillmentStartInstruction> FulfillmentStartInstructions { get; set; }
    [JsonProperty("lineItems")] public List<LineItem> LineItems { get; set; }
    [JsonProperty("salesRecordReference")] public string SalesRecordReference { get; set; }
    [JsonProperty("program")] public OrderProgram Program { get; set; }
    [JsonProperty("ebayCollectAndRemitTax")] public bool? EbayCollectAndRemitTax { get; set; }
}

public class Buyer
{
    [JsonProperty("username")] public string Username { get; set; }
    [JsonProperty("taxIdentifier")] public TaxIdentifier TaxIdentifier { get; set; }
    /// <summary>
    /// Reuses ExtendedContact, the same contact shape as the shipping step's shipTo.
    /// </summary>
    [JsonProperty("buyerRegistrationAddress")] public ExtendedContact BuyerRegistrationAddress { get; set; }
}

public class TaxIdentifier
{
    [JsonProperty("taxpayerId")] public string TaxpayerId { get; set; }
}

public class CancelStatus
{
    [JsonProperty("cancelState")] public string CancelState { get; set; }
    [JsonProperty("cancelRequests")] public List<CancelRequest> CancelRequests { get; set; }
}

public class CancelRequest
{
    [JsonProperty("cancelInitiator")] public string CancelInitiator { get; set; }
    [JsonProperty("cancelReason")] public string CancelReason { get; set; }
    [JsonProperty("cancelRequestId")] public string CancelRequestId { get; set; }
    [JsonProperty("cancelRequestState")] public string CancelRequestState { get; set; }
}

public class FulfillmentStartInstruction
{
    [JsonProperty("fulfillmentInstructionsType")] public string FulfillmentInstructionsType { get; set; }
    [JsonProperty("shippingStep")] public ShippingStep ShippingStep { get; set; }
    [JsonProperty("ebaySupportedFulfillment")] public bool? EbaySupportedFulfillment { get; set; }
}

public class ShippingStep
{
    [JsonProperty("shipTo")] public ExtendedContact ShipTo { get; set; }
    [JsonProperty("shippingServiceCode")] public string ShippingServiceCode { get; set; }
}

/// <summary>
/// Shared by buyer registration and ship-to addresses; name, company, phone, email and address each
/// stay null when absent.
/// </summary>
public class ExtendedContact
{
    [JsonProperty("fullName")] public string FullName { get; set; }
    [JsonProperty("companyName")] public string CompanyName { get; set; }
    [JsonProperty("contactAddress")] public ContactAddress ContactAddress { get; set; }
    [JsonProperty("primaryPhone")] public PhoneNumber PrimaryPhone { get; set; }
    [JsonProperty("email")] public string Email { get; set; }
}

public class ContactAddress
{
    [JsonProperty("addressLine1")] public string AddressLine1 { get; set; }
    [JsonProperty("addressLine2")] public string AddressLine2 { get; set; }
    [JsonProperty("city")] public string City { get; set; }
    [JsonProperty("stateOrProvince")] public string StateOrProvince { get; set; }
    [JsonProperty("postalCode")] public string PostalCode { get; set; }
    [JsonProperty("countryCode")] public string CountryCode { get; set; }
    [JsonProperty("county")] public string County { get; set; }
}

public class PhoneNumber
{
    /// <summary>
    /// The JSON key phoneNumber maps to Number because in C# a member cannot have the same name as
    /// its enclosing type.
    /// </summary>
    [JsonProperty("phoneNumber")] public string Number { get; set; }
}

public class LineItem
{
    /// <summary>
    /// Line item id, legacy item id and variation id are separate keys, all strings, so
    /// numeric-looking ids keep their exact text.
    /// </summary>
    [JsonProperty("lineItemId")] public string LineItemId { get; set; }
    [JsonProperty("legacyItemId")] public string LegacyItemId { get; set; }
    [JsonProperty("legacyVariationId")] public string LegacyVariationId { get; set; }
    [JsonProperty("sku")] public string Sku { get; set; }
    [JsonProperty("title")] public string Title { get; set; }
    [JsonProperty("quantity")] public int? Quantity { get; set; }
    [JsonProperty("lineItemCost")] public Amount LineItemCost { get; set; }
    /// <summary>
    /// The original and the discounted cost are kept as separate Amounts; nothing here computes one
    /// from the other.
    /// </summary>
    [JsonProperty("discountedLineItemCost")] public Amount DiscountedLineItemCost { get; set; }
    [JsonProperty("deliveryCost")] public DeliveryCost DeliveryCost { get; set; }
    [JsonProperty("appliedPromotions")] public List<AppliedPromotion> AppliedPromotions { get; set; }
    [JsonProperty("taxes")] public List<LineItemTax> Taxes { get; set; }
    /// <summary>
    /// Same LineItemTax shape as Taxes, but kept in its own list, so the two groups stay apart
    /// after deserialization.
    /// </summary>
    [JsonProperty("ebayCollectAndRemitTaxes")] public List<LineItemTax> EbayCollectAndRemitTaxes { get; set; }
    [JsonProperty("lineItemFulfillmentStatus")] public string LineItemFulfillmentStatus { get; set; }
    [JsonProperty("listingMarketplaceId")] public string ListingMarketplaceId { get; set; }
}

public class DeliveryCost
{
    [JsonProperty("shippingCost")] public Amount ShippingCost { get; set; }
}

public class AppliedPromotion
{
    [JsonProperty("description")] public string Description { get; set; }
    [JsonProperty("discountAmount")] public Amount DiscountAmount { get; set; }
}

public class LineItemTax
{
    [JsonProperty("amount")] public Amount Amount { get; set; }
}

/// <summary>
/// Generic name and value pair; no type in this file refers to it.
/// </summary>
public class NameValuePair
{
    [JsonProperty("name")] public string Name { get; set; }
    [JsonProperty("value")] public string Value { get; set; }
}
