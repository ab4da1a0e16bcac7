using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Models;

/// <summary>
/// Represents eBay order list model
/// </summary>
public record EbayOrderListModel : BasePagedListModel<EbayOrderModel>
{
}
