using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Models
{
    /// <summary>
    /// Represents category map list model
    /// </summary>
    public record CategoryMapListModel : BasePagedListModel<CategoryMapModel>
    {
    }
}
