using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Models
{
    /// <summary>
    /// Represents account list model
    /// </summary>
    public record AccountListModel : BasePagedListModel<AccountModel>
    {
    }
}
