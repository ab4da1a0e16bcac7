/*
 * Describes the eBay block of a store category's edit page, pairing the category with a mapping entry per
 * account, a name lookup keyed by account id, and the ids of connected accounts.
 */
using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Models;

/// <summary>
/// The eBay block of a category's edit page, with the category's mappings per eBay account.
/// </summary>
public record CategoryPanelModel : BaseNopModel
{
    #region Properties

    public int CategoryId { get; set; }
    public string CategoryName { get; set; }

    /// <summary>
    /// One mapping entry per eBay account.
    /// </summary>
    public IList<CategoryMapModel> Accounts { get; set; }

    /// <summary>EBay accounts, id → display name.</summary>
    public IDictionary<int, string> AccountNames { get; set; }

    /// <summary>
    /// Ids of the connected eBay accounts.
    /// </summary>
    public IList<int> ConnectedAccountIds { get; set; }

    #endregion

    #region Ctor

    public CategoryPanelModel()
    {
        // All three collections start empty, so a category with no accounts renders without null
        // checks.
        Accounts = new List<CategoryMapModel>();
        AccountNames = new Dictionary<int, string>();
        ConnectedAccountIds = new List<int>();
    }

    #endregion
}
