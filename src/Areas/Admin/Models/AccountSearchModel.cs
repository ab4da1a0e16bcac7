using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Models
{
    /// <summary>
    /// Represents account search model
    /// </summary>
    public record AccountSearchModel : BaseSearchModel
    {
    }
}
