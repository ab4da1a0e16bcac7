/*
 * A mutable holder for the entities of one publish run, with no logic of its own, so callers must
 * set each property before anything reads it.
 */
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Marketplace.Ebay.Services;

public class EbayListingContext {
    public EbayAccount           Account { get; set; }
    public EbayMarketplaceInfo   Marketplace { get; set; }
    public Store                 Store { get; set; }
    public EbayListing           Listing { get; set; }
    public Product               Product { get; set; }
    public ProductAttributeCombination Combination { get; set; }
    public string                CategoryId { get; set; }
    /// <summary>
    /// Starts at zero, and nothing in this class changes it.
    /// </summary>
    public int                   EndedOfferResets { get; set; }
}
