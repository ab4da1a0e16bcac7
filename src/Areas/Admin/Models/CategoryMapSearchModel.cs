/*
 * Holds the filter for the category map grid: an account chosen from a select list, a category
 * name to search for and a mapped-only flag. The paging fields come from BaseSearchModel.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Models
{
    /// <summary>
    /// Represents category map search model
    /// </summary>
    public record CategoryMapSearchModel : BaseSearchModel
    {
        #region Ctor

        public CategoryMapSearchModel()
        {
            // The list starts empty so that a view can enumerate it even when no accounts are
            // added.
            AvailableAccounts = new List<SelectListItem>();
        }

        #endregion

        #region Properties

        /// <summary>
        /// This is the value chosen from AvailableAccounts, and as an int it stays 0 when nothing
        /// is bound.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.CategoryMap.Search.Account")]
        public int AccountId { get; set; }

        public IList<SelectListItem> AvailableAccounts { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.CategoryMap.Search.CategoryName")]
        public string SearchCategoryName { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.CategoryMap.Search.MappedOnly")]
        public bool MappedOnly { get; set; }

        #endregion
    }
}
