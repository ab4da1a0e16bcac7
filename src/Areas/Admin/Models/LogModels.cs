using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using FluentValidation;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Models;

#region LogSearchModel

/// <summary>
/// Represents log search model
/// </summary>
public record LogSearchModel : BaseSearchModel
{
    #region Ctor

    public LogSearchModel()
    {
        AvailableAccounts = new List<SelectListItem>();
        AvailableLogTypes = new List<SelectListItem>();
        AvailableLogLevels = new List<SelectListItem>();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets or sets filter start date/time in the user's time zone
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Log.Search.CreatedFrom")]
    [UIHint("DateNullable")]
    public DateTime? CreatedFrom { get; set; }

    /// <summary>
    /// Gets or sets filter end date/time in the user's time zone
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Log.Search.CreatedTo")]
    [UIHint("DateNullable")]
    public DateTime? CreatedTo { get; set; }

    /// <summary>
    /// Gets or sets the search account id
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Log.Search.Account")]
    public int AccountId { get; set; }

    /// <summary>
    /// Gets or sets available accounts
    /// </summary>
    public IList<SelectListItem> AvailableAccounts { get; set; }

    /// <summary>
    /// Gets or sets the search log type id
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Log.Search.LogType")]
    public int LogTypeId { get; set; }

    /// <summary>
    /// Gets or sets available log types
    /// </summary>
    public IList<SelectListItem> AvailableLogTypes { get; set; }

    /// <summary>
    /// Gets or sets the search log level id
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Log.Search.LogLevel")]
    public int LogLevelId { get; set; }

    /// <summary>
    /// Gets or sets available log levels
    /// </summary>
    public IList<SelectListItem> AvailableLogLevels { get; set; }

    /// <summary>
    /// Gets or sets the search order id
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Log.Search.OrderId")]
    [UIHint("Int32Nullable")]
    public int? OrderId { get; set; }

    /// <summary>
    /// Gets or sets the search product id
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Log.Search.ProductId")]
    [UIHint("Int32Nullable")]
    public int? ProductId { get; set; }

    /// <summary>
    /// Gets or sets the search text
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Log.Search.SearchText")]
    public string SearchText { get; set; }

    #endregion
}

#endregion

#region LogListModel

/// <summary>
/// Represents a log list model
/// </summary>
public record LogListModel : BasePagedListModel<LogModel>
{
}
#endregion

#region LogModel

public record LogModel : BaseNopEntityModel
{
    public DateTime CreatedOn { get; set; }

    public int? AccountId { get; set; }

    public string AccountName { get; set; }

    public string LogType { get; set; }

    public string LogLevel { get; set; }

    public int LogLevelId { get; set; }

    public string Message { get; set; }

    public string Details { get; set; }

    public int OrderId { get; set; }

    public int ProductId { get; set; }

    public string Sku { get; set; }

    public string EbayOrderId { get; set; }
}

#endregion
