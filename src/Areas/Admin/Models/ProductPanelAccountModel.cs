/*
 * Describes one seller account's section in a product's marketplace panel: its connection flag,
 * category override and mapping, why the product is ineligible, and its listings there. Null
 * strings carry meaning (no override, unmapped, or eligible), so views should test for null rather
 * than for empty text.
 */
using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Models;

/// <summary>
/// One account section of the per-product eBay marketplace panel.
/// </summary>
public record ProductPanelAccountModel : BaseNopModel
{
    #region Properties

    public int AccountId { get; set; }
    public string AccountName { get; set; }
    public string MarketplaceName { get; set; }
    public bool IsConnected { get; set; }

    /// <summary>
    /// The eBay category set on the product for this account, or null.
    /// </summary>
    public string CategoryOverride { get; set; }

    /// <summary>
    /// The eBay category id this product posts under on the account, or null when unmapped.
    /// </summary>
    public string MappedCategoryId { get; set; }

    /// <summary>
    /// Display name for <see cref="MappedCategoryId"/>, or null when unmapped.
    /// </summary>
    public string MappedCategoryName { get; set; }

    /// <summary>
    /// Why the product cannot be listed on the account. Null = eligible.
    /// </summary>
    public string IneligibilityReason { get; set; }

    public IList<ListingModel> Listings { get; set; }

    #endregion

    #region Ctor

    public ProductPanelAccountModel()
    {
        // Starts empty so the panel can enumerate listings without a null check when the account
        // has none.
        Listings = new List<ListingModel>();
    }

    #endregion
}
