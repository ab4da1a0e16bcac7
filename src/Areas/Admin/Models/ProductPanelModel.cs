/*
 * Carries a product's id, name, log count and linked accounts to an admin panel, and Accounts
 * starts empty rather than null.
 */
using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Models;

public record ProductPanelModel : BaseNopModel
{
    public int ProductId { get; set; }
    public string ProductName { get; set; }
    public int LogCount { get; set; }
    public IList<ProductPanelAccountModel> Accounts { get; set; } = new List<ProductPanelAccountModel>();
}
