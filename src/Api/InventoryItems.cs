/*
 * Newtonsoft.Json shapes for inventory data: an InventoryItem keyed by SKU with stock and product
 * details, an InventoryItemGroup that ties several SKUs into one variation set, and
 * InventoryItems, one page of items with paging fields. Keys map through JsonProperty attributes,
 * the types hold no logic, and absent keys stay null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Marketplace.Ebay.Api;

public class InventoryItem
{
    [JsonProperty("sku")] public string Sku { get; set; }
    [JsonProperty("locale")] public string Locale { get; set; }
    [JsonProperty("condition")] public string Condition { get; set; }
    [JsonProperty("availability")] public Availability Availability { get; set; }
    [JsonProperty("product")] public InventoryProduct Product { get; set; }
    [JsonProperty("groupIds")] public List<string> GroupIds { get; set; }
    [JsonProperty("inventoryItemGroupKeys")] public List<string> InventoryItemGroupKeys { get; set; }
}

public class Availability
{
    [JsonProperty("shipToLocationAvailability")] public ShipToLocationAvailability ShipToLocationAvailability { get; set; }
}

public class ShipToLocationAvailability
{
    /// <summary>
    /// The quantity is nullable, so a missing quantity stays apart from an explicit zero; since
    /// each level of the availability chain can also be null, reads need a null check at every
    /// step.
    /// </summary>
    [JsonProperty("quantity")] public int? Quantity { get; set; }
}

public class InventoryProduct
{
    [JsonProperty("title")] public string Title { get; set; }
    [JsonProperty("description")] public string Description { get; set; }
    /// <summary>
    /// Each aspect name maps to a list because one aspect can carry several values, for example a
    /// single key holding two colours.
    /// </summary>
    [JsonProperty("aspects")] public Dictionary<string, List<string>> Aspects { get; set; }
    [JsonProperty("brand")] public string Brand { get; set; }
    [JsonProperty("mpn")] public string Mpn { get; set; }
    [JsonProperty("ean")] public List<string> Ean { get; set; }
    [JsonProperty("upc")] public List<string> Upc { get; set; }
    [JsonProperty("isbn")] public List<string> Isbn { get; set; }
    [JsonProperty("epid")] public string Epid { get; set; }
    [JsonProperty("imageUrls")] public List<string> ImageUrls { get; set; }
}

public class InventoryItemGroup
{
    [JsonProperty("inventoryItemGroupKey")] public string InventoryItemGroupKey { get; set; }
    [JsonProperty("title")] public string Title { get; set; }
    [JsonProperty("description")] public string Description { get; set; }
    [JsonProperty("imageUrls")] public List<string> ImageUrls { get; set; }
    [JsonProperty("aspects")] public Dictionary<string, List<string>> Aspects { get; set; }
    /// <summary>
    /// The wire key spells SKUs in capitals while the property is VariantSkus, so the property can
    /// be renamed safely, but changing the attribute string breaks the mapping.
    /// </summary>
    [JsonProperty("variantSKUs")] public List<string> VariantSkus { get; set; }
    [JsonProperty("variesBy")] public VariesBy VariesBy { get; set; }
}

public class VariesBy
{
    [JsonProperty("specifications")] public List<Specification> Specifications { get; set; }
    [JsonProperty("aspectsImageVariesBy")] public List<string> AspectsImageVariesBy { get; set; }
}

public class Specification
{
    [JsonProperty("name")] public string Name { get; set; }
    [JsonProperty("values")] public List<string> Values { get; set; }
}

public class InventoryItems
{
    [JsonProperty("inventoryItems")] public List<InventoryItem> Items { get; set; }
    /// <summary>
    /// Total, Size and Limit are nullable so absent counts read as null rather than zero; Next is
    /// kept as a raw string, and fetching further pages is left to the caller.
    /// </summary>
    [JsonProperty("total")] public int? Total { get; set; }
    [JsonProperty("size")] public int? Size { get; set; }
    [JsonProperty("limit")] public int? Limit { get; set; }
    [JsonProperty("next")] public string Next { get; set; }
}
