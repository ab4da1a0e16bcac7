/*
 * Newtonsoft.Json classes for offers with their listing policies, price and tax; a wrapper listing
 * several offers; responses carrying a created offer id or listing id; bulk price-and-quantity
 * requests with per-item responses; and inventory locations. Amount, the money type shared by the
 * order classes in this namespace, is defined here. Bulk requests nest first per SKU and then per
 * offer, and the bulk response reports a status, errors and warnings for each SKU and offer.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Marketplace.Ebay.Api;

public class Amount
{
    /// <summary>
    /// Value is a string rather than a decimal, so the amount keeps its exact text and callers do
    /// the conversion; an unparsable value is not caught here.
    /// </summary>
    [JsonProperty("value")] public string Value { get; set; }
    [JsonProperty("currency")] public string Currency { get; set; }
}

public class Offer
{
    [JsonProperty("offerId")] public string OfferId { get; set; }
    [JsonProperty("sku")] public string Sku { get; set; }
    [JsonProperty("marketplaceId")] public string MarketplaceId { get; set; }
    [JsonProperty("format")] public string Format { get; set; }
    [JsonProperty("listingDuration")] public string ListingDuration { get; set; }
    [JsonProperty("categoryId")] public string CategoryId { get; set; }
    [JsonProperty("merchantLocationKey")] public string MerchantLocationKey { get; set; }
    [JsonProperty("listingPolicies")] public ListingPolicies ListingPolicies { get; set; }
    [JsonProperty("pricingSummary")] public PricingSummary PricingSummary { get; set; }
    /// <summary>
    /// Nullable, so an offer without this key stays null and is distinguishable from a quantity of
    /// zero.
    /// </summary>
    [JsonProperty("availableQuantity")] public int? AvailableQuantity { get; set; }
    [JsonProperty("listingDescription")] public string ListingDescription { get; set; }
    [JsonProperty("includeCatalogProductDetails")] public bool? IncludeCatalogProductDetails { get; set; }
    [JsonProperty("tax")] public OfferTax Tax { get; set; }
    [JsonProperty("status")] public string Status { get; set; }
    [JsonProperty("listing")] public ListingDetails Listing { get; set; }
}

public class ListingPolicies
{
    [JsonProperty("fulfillmentPolicyId")] public string FulfillmentPolicyId { get; set; }
    [JsonProperty("paymentPolicyId")] public string PaymentPolicyId { get; set; }
    [JsonProperty("returnPolicyId")] public string ReturnPolicyId { get; set; }
}

public class PricingSummary
{
    [JsonProperty("price")] public Amount Price { get; set; }
}

public class OfferTax
{
    [JsonProperty("applyTax")] public bool? ApplyTax { get; set; }
    /// <summary>
    /// A decimal keeps a percentage such as 19.5 exact; null means the key was absent.
    /// </summary>
    [JsonProperty("vatPercentage")] public decimal? VatPercentage { get; set; }
}

public class ListingDetails
{
    [JsonProperty("listingId")] public string ListingId { get; set; }
    [JsonProperty("listingStatus")] public string ListingStatus { get; set; }
    [JsonProperty("listingOnHold")] public bool? ListingOnHold { get; set; }
}

/// <summary>
/// OfferList maps to the offers key because a property cannot share the name of its class, Offers.
/// </summary>
public class Offers
{
    [JsonProperty("offers")] public List<Offer> OfferList { get; set; }
    [JsonProperty("total")] public int? Total { get; set; }
}

public class OfferResponse : BaseResponse
{
    [JsonProperty("offerId")] public string OfferId { get; set; }
}

public class PublishResponse : BaseResponse
{
    [JsonProperty("listingId")] public string ListingId { get; set; }
}

public class InventoryItemGroupRequest
{
    [JsonProperty("inventoryItemGroupKey")] public string InventoryItemGroupKey { get; set; }
    [JsonProperty("marketplaceId")] public string MarketplaceId { get; set; }
}

public class BulkPriceQuantityRequest
{
    /// <summary>
    /// Each entry targets one SKU and can update its stock and several of its offers in the same
    /// request.
    /// </summary>
    [JsonProperty("requests")] public List<PriceQuantity> Requests { get; set; }
}

public class PriceQuantity
{
    [JsonProperty("sku")] public string Sku { get; set; }
    [JsonProperty("shipToLocationAvailability")] public ShipToLocationAvailability ShipToLocationAvailability { get; set; }
    [JsonProperty("offers")] public List<OfferPriceQuantity> Offers { get; set; }
}

public class OfferPriceQuantity
{
    [JsonProperty("offerId")] public string OfferId { get; set; }
    [JsonProperty("availableQuantity")] public int? AvailableQuantity { get; set; }
    [JsonProperty("price")] public Amount Price { get; set; }
}

public class BulkPriceQuantityResponse
{
    [JsonProperty("responses")] public List<PriceQuantityResponse> Responses { get; set; }
}

public class PriceQuantityResponse
{
    /// <summary>
    /// A non-nullable int, so a missing statusCode reads as 0 rather than null.
    /// </summary>
    [JsonProperty("statusCode")] public int StatusCode { get; set; }
    [JsonProperty("sku")] public string Sku { get; set; }
    [JsonProperty("offerId")] public string OfferId { get; set; }
    /// <summary>
    /// Errors and warnings are kept per SKU and offer entry, so each result is checked on its own.
    /// </summary>
    [JsonProperty("errors")] public List<EbayError> Errors { get; set; }
    [JsonProperty("warnings")] public List<EbayError> Warnings { get; set; }
}

/// <summary>
/// The location's name, type list and status sit beside the nested address, which is found under
/// location.address.
/// </summary>
public class InventoryLocationFull
{
    [JsonProperty("location")] public LocationDetails Location { get; set; }
    [JsonProperty("locationTypes")] public List<string> LocationTypes { get; set; }
    [JsonProperty("merchantLocationStatus")] public string MerchantLocationStatus { get; set; }
    [JsonProperty("name")] public string Name { get; set; }
}

public class LocationDetails
{
    [JsonProperty("address")] public LocationAddress Address { get; set; }
}

public class LocationAddress
{
    [JsonProperty("addressLine1")] public string AddressLine1 { get; set; }
    [JsonProperty("city")] public string City { get; set; }
    [JsonProperty("stateOrProvince")] public string StateOrProvince { get; set; }
    [JsonProperty("postalCode")] public string PostalCode { get; set; }
    [JsonProperty("country")] public string Country { get; set; }
}
