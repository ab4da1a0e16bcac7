/*
 * Connects the plugin to nopCommerce's install cycle, admin configuration route and admin widget
 * zones. InstallAsync saves default settings, adds the plugin to the active widgets, creates any
 * of the four schedule tasks not yet present and loads the texts of EbayResources.Texts.
 * UninstallAsync undoes each of those steps, deleting tasks by type and texts by name prefix
 * rather than by the exact keys installed. The widget members work as a pair: GetWidgetZonesAsync
 * lists three admin zones and GetWidgetViewComponent maps each of them to a panel component.
 */
using MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Components;
using Microsoft.AspNetCore.Routing;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Services.Cms;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Marketplace.Ebay;

/// <summary>
/// Represents the eBay marketplace plugin
/// </summary>
public class EbayPlugin : BasePlugin, IWidgetPlugin
{
    #region Fields

    /// <summary>
    /// Injected services kept for the install, uninstall, configuration-link and widget methods
    /// below; WidgetSettings is changed in place and then saved back.
    /// </summary>
    protected readonly ILocalizationService _localizationService;
    protected readonly IScheduleTaskService _scheduleTaskService;
    protected readonly ISettingService _settingService;
    protected readonly LinkGenerator _linkGenerator;
    protected readonly WidgetSettings _widgetSettings;

    #endregion

    #region Ctor

    public EbayPlugin(ILocalizationService localizationService,
        IScheduleTaskService scheduleTaskService,
        ISettingService settingService,
        LinkGenerator linkGenerator,
        WidgetSettings widgetSettings)
    {
        _localizationService = localizationService;
        _scheduleTaskService = scheduleTaskService;
        _settingService = settingService;
        _linkGenerator = linkGenerator;
        _widgetSettings = widgetSettings;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Gets the prefixes of the plugin's locale resources
    /// </summary>
    protected static string[] ResourcePrefixes =>
    [
        "Admin.EbayConnector.", "Admin.MelveVo.Plugin.Marketplace.Ebay.", "Admin.Nop.Plugin.MelveVo.EBAY.",
        "MelveVo.Plugin.Marketplace.Ebay.", $"Plugins.{EbayDefaults.SystemName}.", "Enums.MelveVo.Plugin.Marketplace.Ebay."
    ];

    /// <summary>
    /// Gets the schedule tasks of the plugin
    /// </summary>
    protected static (string Type, string Name, int Seconds)[] ScheduleTasks =>
    [
        EbayDefaults.ImportOrdersTask, EbayDefaults.SendTrackingTask, EbayDefaults.UploadListingsTask, EbayDefaults.SyncPriceQuantityTask
    ];

    #endregion

    #region Methods

    /// <summary>
    /// Gets a configuration page URL
    /// </summary>
    public override string GetConfigurationPageUrl()
    {
        // Builds the path from the named route alone; LinkGenerator returns null when no route of
        // that name is registered.
        return _linkGenerator.GetPathByRouteValues(EbayDefaults.ConfigurationRouteName, values: null);
    }

    /// <summary>
    /// Gets widget zones where this widget should be rendered
    /// </summary>
    public Task<IList<string>> GetWidgetZonesAsync()
    {
        // A new list is built on each call; these three zones are the only ones
        // GetWidgetViewComponent maps to a component.
        return Task.FromResult<IList<string>>(new List<string>
        {
            AdminWidgetZones.ProductDetailsBlock,
            AdminWidgetZones.CategoryDetailsBlock,
            AdminWidgetZones.OrderDetailsBlock
        });
    }

    /// <summary>
    /// Gets a type of a view component for displaying widget
    /// </summary>
    /// <param name="widgetZone">Name of the widget zone</param>
    public Type GetWidgetViewComponent(string widgetZone)
    {
        // Plain string equality, so a zone name differing only in case does not match.
        if (widgetZone == AdminWidgetZones.ProductDetailsBlock)
            return typeof(EbayProductPanelViewComponent);

        if (widgetZone == AdminWidgetZones.CategoryDetailsBlock)
            return typeof(EbayCategoryPanelViewComponent);

        if (widgetZone == AdminWidgetZones.OrderDetailsBlock)
            return typeof(EbayOrderPanelViewComponent);

        // Any zone outside the three listed gets no component.
        return null;
    }

    /// <summary>
    /// Gets a value indicating whether to hide this plugin on the widget list page in the admin area
    /// </summary>
    public bool HideInWidgetList => false;

    /// <summary>
    /// Install the plugin
    /// </summary>
    public override async Task InstallAsync()
    {
        // A new settings object is saved, so a reinstall resets every stored value to these
        // defaults; fields not set here, such as SerialNumber, StoreUrl and showDebugInfo, are
        // saved as null or false. LogModeId 1 matches the installed text "All entries".
        await _settingService.SaveSettingAsync(new EbayMarketplaceSettings
        {
            LogModeId = 1,
            MaxAttempts = 5,
            ListingsPerRun = 100,
            PriceQuantityPerRun = 500,
            LogRetentionDays = 30,
            PiiRetentionDays = 90
        });

        // The check keeps the system name from being added twice, and settings are saved only when
        // the list changed.
        if (!_widgetSettings.ActiveWidgetSystemNames.Contains(EbayDefaults.SystemName))
        {
            _widgetSettings.ActiveWidgetSystemNames.Add(EbayDefaults.SystemName);
            await _settingService.SaveSettingAsync(_widgetSettings);
        }

        // A task is looked up by type, so reinstalling leaves an existing task as it is, including
        // its name and interval.
        foreach (var (type, name, seconds) in ScheduleTasks)
        {
            if (await _scheduleTaskService.GetTaskByTypeAsync(type) is not null)
                continue;

            // StopOnError is false, so an error in one run does not stop the task.
            await _scheduleTaskService.InsertTaskAsync(new ScheduleTask
            {
                Name = name,
                Seconds = seconds,
                Type = type,
                Enabled = true,
                LastEnabledUtc = DateTime.UtcNow,
                StopOnError = false
            });
        }

        // Texts already present are overwritten with the installed wording.
        await _localizationService.AddOrUpdateLocaleResourceAsync(EbayResources.Texts);

        await base.InstallAsync();
    }

    /// <summary>
    /// Uninstall the plugin
    /// </summary>
    public override async Task UninstallAsync()
    {
        // Removes the stored values of every EbayMarketplaceSettings property.
        await _settingService.DeleteSettingAsync<EbayMarketplaceSettings>();

        // Remove returns true only when the name was in the list, so nothing is saved when the
        // widget was not active.
        if (_widgetSettings.ActiveWidgetSystemNames.Remove(EbayDefaults.SystemName))
            await _settingService.SaveSettingAsync(_widgetSettings);

        // Only the task type is used to find each task; a task that is already gone is skipped.
        foreach (var (type, _, _) in ScheduleTasks)
        {
            if (await _scheduleTaskService.GetTaskByTypeAsync(type) is { } task)
                await _scheduleTaskService.DeleteTaskAsync(task);
        }

        // Resources are deleted by name prefix, so a key from Texts that starts with none of these
        // prefixes is left behind.
        foreach (var prefix in ResourcePrefixes)
            await _localizationService.DeleteLocaleResourcesAsync(prefix);

        await base.UninstallAsync();
    }

    #endregion
}
