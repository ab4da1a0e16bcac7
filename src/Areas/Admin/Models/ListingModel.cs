using System;
using System.Collections.Generic;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Models;

#region ListingModel

/// <summary>
/// Represents an eBay listing model
/// </summary>
public record ListingModel : BaseNopEntityModel
{
    #region Properties

    /// <summary>
    /// Gets or sets the account identifier
    /// </summary>
    public int AccountId { get; set; }

    /// <summary>
    /// Gets or sets the product identifier
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Listing.Product")]
    public int ProductId { get; set; }

    /// <summary>
    /// Gets or sets the product name
    /// </summary>
    public string ProductName { get; set; }

    /// <summary>
    /// Gets or sets the combination identifier
    /// </summary>
    public int CombinationId { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether this is a parent listing
    /// </summary>
    public bool IsParent { get; set; }

    /// <summary>
    /// Gets or sets the listing type
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Listing.Type")]
    public string Type { get; set; }

    /// <summary>
    /// Gets or sets the SKU
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Listing.Sku")]
    public string Sku { get; set; }

    /// <summary>
    /// Gets or sets the eBay listing ID
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Listing.ListingId")]
    public string ListingId { get; set; }

    /// <summary>
    /// Gets or sets the listing URL
    /// </summary>
    public string ListingUrl { get; set; }

    /// <summary>
    /// Gets or sets the offer ID
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Listing.OfferId")]
    public string OfferId { get; set; }

    /// <summary>
    /// Gets or sets the eBay category ID
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Listing.CategoryId")]
    public string CategoryId { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the category has been overridden
    /// </summary>
    public bool CategoryOverride { get; set; }

    /// <summary>
    /// Gets or sets the status identifier
    /// </summary>
    public int StatusId { get; set; }

    /// <summary>
    /// Gets or sets the status
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Listing.Status")]
    public string Status { get; set; }

    /// <summary>
    /// Gets or sets the offer status
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Listing.EbayStatus")]
    public string OfferStatus { get; set; }

    /// <summary>
    /// Gets or sets the listing status
    /// </summary>
    public string ListingStatus { get; set; }

    /// <summary>
    /// Gets or sets the last price
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Listing.LastPrice")]
    public string LastPrice { get; set; }

    /// <summary>
    /// Gets or sets the last quantity
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Listing.LastQuantity")]
    public int? LastQuantity { get; set; }

    /// <summary>
    /// Gets or sets the last error
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Listing.LastError")]
    public string LastError { get; set; }

    /// <summary>
    /// Gets or sets the last issues
    /// </summary>
    public string LastIssues { get; set; }

    /// <summary>
    /// Gets or sets the number of attempts
    /// </summary>
    public int Attempts { get; set; }

    /// <summary>
    /// Gets or sets the next attempt timestamp
    /// </summary>
    public DateTime? NextAttemptOn { get; set; }

    /// <summary>
    /// Gets or sets the submitted on timestamp
    /// </summary>
    public DateTime? SubmittedOn { get; set; }

    /// <summary>
    /// Gets or sets the last status check timestamp
    /// </summary>
    public DateTime? LastStatusCheck { get; set; }

    /// <summary>
    /// Gets or sets the updated on timestamp
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Listing.UpdatedOn")]
    public DateTime UpdatedOn { get; set; }

    #endregion
}

#endregion

#region ListingSearchModel

/// <summary>
/// Represents a listing search model
/// </summary>
public record ListingSearchModel : BaseSearchModel
{
    #region Ctor

    public ListingSearchModel()
    {
        AvailableAccounts = new List<SelectListItem>();
        AvailableStatuses = new List<SelectListItem>();
        AvailableCategories = new List<SelectListItem>();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets or sets the account identifier
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Listing.Search.Account")]
    public int AccountId { get; set; }

    /// <summary>
    /// Gets or sets the available accounts
    /// </summary>
    public IList<SelectListItem> AvailableAccounts { get; set; }

    /// <summary>
    /// Gets or sets the status identifier
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Listing.Search.Status")]
    public int StatusId { get; set; }

    /// <summary>
    /// Gets or sets the available statuses
    /// </summary>
    public IList<SelectListItem> AvailableStatuses { get; set; }

    /// <summary>
    /// Gets or sets the search text
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Listing.Search.SearchText")]
    public string SearchText { get; set; }

    /// <summary>
    /// Gets or sets the category identifier
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Listing.Search.Category")]
    public int CategoryId { get; set; }

    /// <summary>
    /// Gets or sets the available categories
    /// </summary>
    public IList<SelectListItem> AvailableCategories { get; set; }

    #endregion
}

#endregion

#region ListingListModel

/// <summary>
/// Represents a listing list model
/// </summary>
public record ListingListModel : BasePagedListModel<ListingModel>
{
}

#endregion
