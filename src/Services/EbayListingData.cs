/*
 * A plain data holder with no logic, where callers can replace every property except Warnings.
 */
using System.Collections.Generic;
using MelveVo.Plugin.Marketplace.Ebay.Api;

namespace MelveVo.Plugin.Marketplace.Ebay.Services;

/// <summary>The resolved inventory item, offer and diagnostics for one listing.</summary>
public class EbayListingData {
    public InventoryItem     Item { get; set; }
    public Offer             Offer { get; set; }
    public string            Hash { get; set; }
    public decimal?          Price { get; set; }
    public string            PriceError { get; set; }
    public int               Quantity { get; set; }
    /// <summary>
    /// Get-only and created with the object, so it is never null and callers append to it.
    /// </summary>
    public IList<string>     Warnings { get; } = new List<string>();
}
