/*
 * Holds the filters and dropdown options for searching eBay orders in the admin area, with paging
 * coming from the base search model. Each dropdown stores its chosen value as an integer id beside
 * its list of options, and the lists are filled outside this type.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;
using System.ComponentModel.DataAnnotations;

namespace MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Models;

/// <summary>
/// Represents eBay orders search model
/// </summary>
public record EbayOrderSearchModel : BaseSearchModel
{
    #region Ctor

    public EbayOrderSearchModel()
    {
        // The lists start empty rather than null, so a view can enumerate them before any options
        // are added.
        AvailableAccounts = new List<SelectListItem>();
        AvailableImportStatuses = new List<SelectListItem>();
        AvailableTrackingStatuses = new List<SelectListItem>();
    }

    #endregion

    #region Properties

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Order.Search.Account")]
    public int AccountId { get; set; }
    public IList<SelectListItem> AvailableAccounts { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Order.Search.ImportStatus")]
    public int ImportStatusId { get; set; }
    public IList<SelectListItem> AvailableImportStatuses { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Order.Search.TrackingStatus")]
    public int TrackingStatusId { get; set; }
    public IList<SelectListItem> AvailableTrackingStatuses { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Order.Search.EbayOrderId")]
    public string EbayOrderId { get; set; }

    /// <summary>
    /// The type is nullable, so a blank field binds as null instead of zero and the order id filter
    /// can stay unset.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Order.Search.OrderId")]
    [UIHint("Int32Nullable")]
    public int? OrderId { get; set; }

    /// <summary>
    /// Either end of the creation date range can be left null.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Order.Search.CreatedFrom")]
    [UIHint("DateNullable")]
    public DateTime? CreatedFrom { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Order.Search.CreatedTo")]
    [UIHint("DateNullable")]
    public DateTime? CreatedTo { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Order.Search.CancellationRequested")]
    public bool CancellationRequested { get; set; }

    #endregion
}
