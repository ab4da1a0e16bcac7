/*
 * JSON shapes for shipping fulfilments. ShippingFulfillmentDetails is the body that records a
 * shipment, and ShippingFulfillmentPagedCollection with ShippingFulfillment is the list read back.
 * Both reference line items through LineItemReference.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Marketplace.Ebay.Api;

public class ShippingFulfillmentDetails
{
    [JsonProperty("shippedDate")] public string ShippedDate { get; set; }
    [JsonProperty("shippingCarrierCode")] public string ShippingCarrierCode { get; set; }
    [JsonProperty("trackingNumber")] public string TrackingNumber { get; set; }
    /// <summary>
    /// Starts as an empty list so line items can be added without a null check.
    /// </summary>
    [JsonProperty("lineItems")] public List<LineItemReference> LineItems { get; set; } = new();
}

public class LineItemReference
{
    [JsonProperty("lineItemId")] public string LineItemId { get; set; }
    [JsonProperty("quantity")] public int Quantity { get; set; }
}

public class ShippingFulfillmentPagedCollection
{
    [JsonProperty("fulfillments")] public List<ShippingFulfillment> Fulfillments { get; set; }
    [JsonProperty("total")] public int? Total { get; set; }
}

public class ShippingFulfillment
{
    [JsonProperty("fulfillmentId")] public string FulfillmentId { get; set; }
    [JsonProperty("shippedDate")] public string ShippedDate { get; set; }
    [JsonProperty("shippingCarrierCode")] public string ShippingCarrierCode { get; set; }
    /// <summary>
    /// The read side uses the key shipmentTrackingNumber, while the request uses trackingNumber, so
    /// the two classes cannot stand in for each other.
    /// </summary>
    [JsonProperty("shipmentTrackingNumber")] public string ShipmentTrackingNumber { get; set; }
    [JsonProperty("lineItems")] public List<LineItemReference> LineItems { get; set; }
}
