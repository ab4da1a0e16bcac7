/*
 * Carries the settings form data for the add-on's admin MVC view, as records built on
 * nopCommerce's BaseNopModel. Scalar settings carry NopResourceDisplayName keys, so their labels
 * come from localised resources. The main record also holds the log-mode options, the account
 * counts and a list of ScheduleTaskInfoModel entries, one describing each background task.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Models;

/// <summary>
/// Represents a plugin configuration model.
/// </summary>
public record ConfigurationModel : BaseNopModel
{
    /// <summary>
    /// Both lists start empty rather than null, so code that fills or enumerates them needs no null
    /// check, though a later assignment can still replace them.
    /// </summary>
    public ConfigurationModel()
    {
        AvailableLogModes = new List<SelectListItem>();
        ScheduleTasks = new List<ScheduleTaskInfoModel>();
    }

    #region Properties
    /// <summary>
    /// Gets or sets a value indicating whether 'Show debug information about requests and responses' is enabled
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Settings.showDebugInfo")]
    public bool showDebugInfo { get; set; }

    /// <summary>
    /// Gets or sets the serial number of the license.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Settings.SerialNumber")]
    public string SerialNumber { get; set; }

    /// <summary>
    /// Gets or sets the store URL.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Settings.StoreUrl")]
    public string StoreUrl { get; set; }

    /// <summary>
    /// Gets or sets the license status.
    /// </summary>
    public LicenseStatus LicenseStatus { get; set; }

    /// <summary>
    /// Gets or sets the date of the end of the test period.
    /// </summary>
    public string TrialPeriodEnd { get; set; }

    /// <summary>
    /// Log Mode
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Fields.LogMode")]
    public int LogModeId { get; set; }

    /// <summary>
    /// Option items for the log-mode drop-down, while LogModeId holds the chosen mode as an int.
    /// </summary>
    public IList<SelectListItem> AvailableLogModes { get; set; }

    /// <summary>
    /// Log retention (days)
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Fields.LogRetentionDays")]
    public int LogRetentionDays { get; set; }

    /// <summary>
    /// PII retention (days)
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Fields.PiiRetentionDays")]
    public int PiiRetentionDays { get; set; }

    /// <summary>
    /// Retry attempts per event
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Fields.MaxAttempts")]
    public int MaxAttempts { get; set; }

    /// <summary>
    /// Max new listings per run
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Fields.ListingsPerRun")]
    public int ListingsPerRun { get; set; }

    /// <summary>
    /// Max price/qty updates per run
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Fields.PriceQuantityPerRun")]
    public int PriceQuantityPerRun { get; set; }

    /// <summary>
    /// Unlike the settings above, these counts carry no display-name attribute, so their labels
    /// have to come from somewhere else.
    /// </summary>
    public int AccountCount { get; set; }

    public int ActiveAccountCount { get; set; }

    public IList<ScheduleTaskInfoModel> ScheduleTasks { get; set; }

    /// <summary>
    /// All three flags are false on a new model.
    /// </summary>
    public bool HideGeneralBlock { get; set; }

    public bool HideTasksBlock { get; set; }

    public bool HideLicenseBlock { get; set; }

    #endregion

}

/// <summary>
/// Status of one background task, as listed in ConfigurationModel.ScheduleTasks.
/// </summary>
public record ScheduleTaskInfoModel : BaseNopModel
{
    public string Name { get; set; }

    /// <summary>
    /// Exists and Enabled are kept apart, so a task can show as absent, present but disabled, or
    /// present and enabled.
    /// </summary>
    public bool Exists { get; set; }

    public bool Enabled { get; set; }

    public int IntervalMinutes { get; set; }

    /// <summary>
    /// Both times are nullable, so a task that has never started or never succeeded can have no
    /// time, and readers must handle null.
    /// </summary>
    public DateTime? LastStart { get; set; }

    public DateTime? LastSuccess { get; set; }

    /// <summary>
    /// Kept per task, so each entry's run button can be told apart from the others.
    /// </summary>
    public string RunButtonName { get; set; }
}
