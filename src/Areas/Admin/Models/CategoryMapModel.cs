/*
 * Carries one row of the category mapping grid for an account. The row pairs a store category with
 * an eBay category id and name, adds an inherited category id with its name and source, and a
 * required-aspects string. The NopResourceDisplayName attributes give the locale resource keys
 * used to label fields in the admin views.
 */
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Models
{
    /// <summary>
    /// Represents category map model
    /// </summary>
    public record CategoryMapModel : BaseNopModel
    {
        #region Properties

        public int AccountId { get; set; }

        public int CategoryId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.CategoryMap.Category")]
        public string CategoryName { get; set; }

        public string Name { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.CategoryMap.EbayCategory")]
        public string EbayCategoryId { get; set; }

        public string EbayCategoryName { get; set; }

        /// <summary>
        /// This id sits apart from EbayCategoryId, and its name and origin are kept in the two
        /// properties that follow it.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.CategoryMap.InheritedCategory")]
        public string InheritedCategoryId { get; set; }

        public string InheritedCategoryName { get; set; }

        public string InheritedFrom { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.CategoryMap.RequiredAspects")]
        public string RequiredAspects { get; set; }

        #endregion
    }
}
