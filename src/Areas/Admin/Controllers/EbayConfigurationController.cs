/*
 * Serves the plugin's admin configuration page. The GET action gathers settings, account counts,
 * license status, log-mode options, schedule-task state and the admin's block-collapse preferences
 * into a ConfigurationModel. The POST action either runs one task on demand, when a button named
 * run-{type} was submitted, or saves the edited settings. GetTasks is the single list linking each
 * task definition to its manual run and its result resource, and both actions rely on it for the
 * button names. SavePreference stores per-admin collapse flags and returns a JSON success reply.
 */
using MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Ebay.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Controllers;

/// <summary>
/// Represents the controller of the plugin configuration page
/// </summary>
public class EbayConfigurationController : BaseAdminController
{
    #region Fields

    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly ILocalizationService _localizationService;
    protected readonly INotificationService _notificationService;
    protected readonly IScheduleTaskService _scheduleTaskService;
    protected readonly ISettingService _settingService;
    protected readonly IWorkContext _workContext;
    protected readonly EbayAccountService _accountService;
    protected readonly EbayManager _ebayManager;
    protected readonly EbayModelFactory _modelFactory;
    /// <summary>
    /// Only read for GetLicenseStatusAsync in the GET action.
    /// </summary>
    protected readonly TestDataPlugin _vsn;

    #endregion

    #region Ctor

    public EbayConfigurationController(IDateTimeHelper dateTimeHelper,
        IGenericAttributeService genericAttributeService,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IScheduleTaskService scheduleTaskService,
        ISettingService settingService,
        IWorkContext workContext,
        EbayAccountService accountService,
        EbayManager ebayManager,
        EbayModelFactory modelFactory,
        TestDataPlugin vsn)
    {
        _dateTimeHelper = dateTimeHelper;
        _genericAttributeService = genericAttributeService;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _scheduleTaskService = scheduleTaskService;
        _settingService = settingService;
        _workContext = workContext;
        _accountService = accountService;
        _ebayManager = ebayManager;
        _modelFactory = modelFactory;
        _vsn = vsn;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Gets the schedule tasks of the plugin with the run of each and the resource of its result
    /// </summary>
    protected IList<((string Type, string Name, int Seconds) Task, Func<Task<EbayRunResult>> RunAsync, string ResourceName)> GetTasks()
    {
        // Each tuple pairs the task definition (type, fallback name, fallback interval in seconds)
        // with a lambda that starts that run with waitForRun true, plus the resource key used to
        // word its result. The order here is the order in which the rows appear on the page.
        return
        [
            (EbayDefaults.ImportOrdersTask, () => _ebayManager.ImportOrdersAsync(waitForRun: true), "Admin.MelveVo.Plugin.Marketplace.Ebay.Run.ImportOrders"),
            (EbayDefaults.SendTrackingTask, () => _ebayManager.SendTrackingAsync(waitForRun: true), "Admin.MelveVo.Plugin.Marketplace.Ebay.Run.SendTracking"),
            (EbayDefaults.UploadListingsTask, () => _ebayManager.UploadListingsAsync(waitForRun: true), "Admin.MelveVo.Plugin.Marketplace.Ebay.Run.UploadListings"),
            (EbayDefaults.SyncPriceQuantityTask, () => _ebayManager.SyncPriceQuantityAsync(waitForRun: true), "Admin.MelveVo.Plugin.Marketplace.Ebay.Run.SyncPriceQuantity")
        ];
    }

    #endregion

    #region Methods

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Configure()
    {
        var settings = await _ebayManager.LoadSettingsAsync();
        var customer = await _workContext.GetCurrentCustomerAsync();
        var accounts = await _accountService.GetAllAccountsAsync(true);
        var model = new ConfigurationModel
        {
            showDebugInfo = settings.showDebugInfo,
            SerialNumber = settings.SerialNumber,
            StoreUrl = settings.StoreUrl,
            LicenseStatus = await _vsn.GetLicenseStatusAsync(),
            LogModeId = settings.LogModeId,
            LogRetentionDays = settings.LogRetentionDays,
            PiiRetentionDays = settings.PiiRetentionDays,
            MaxAttempts = settings.MaxAttempts,
            ListingsPerRun = settings.ListingsPerRun,
            PriceQuantityPerRun = settings.PriceQuantityPerRun,
            AccountCount = accounts.Count,
            ActiveAccountCount = accounts.Count(account => account.Active),
            HideGeneralBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, EbayDefaults.HideGeneralBlock),
            HideTasksBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, EbayDefaults.HideTasksBlock),
            HideLicenseBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, EbayDefaults.HideLicenseBlock)
        };

        // Log modes are hard-coded as ids 0 and 1, each labelled from a resource key ending in
        // that id; the option matching the current setting is preselected.
        for (var logModeId = 0; logModeId <= 1; logModeId++)
        {
            model.AvailableLogModes.Add(new SelectListItem(await _localizationService.GetResourceAsync($"Admin.MelveVo.Plugin.Marketplace.Ebay.Fields.LogMode.{logModeId}"),
                logModeId.ToString(), logModeId == settings.LogModeId));
        }

        // Only the task definition is needed here; the run lambda and the resource name are
        // discarded.
        foreach (var ((type, name, seconds), _, _) in GetTasks())
        {
            // A task missing from the scheduler still gets a row: Exists is false, and the name
            // and interval fall back to the tuple.
            var task = await _scheduleTaskService.GetTaskByTypeAsync(type);
            // Integer division drops partial minutes, so 3600 seconds shows as 60 and 90 seconds
            // as 1. The run button name must match the run-{type} key that the POST action looks
            // for.
            model.ScheduleTasks.Add(new ScheduleTaskInfoModel
            {
                Name = task?.Name ?? name,
                Exists = task is not null,
                Enabled = task?.Enabled == true,
                IntervalMinutes = (task?.Seconds ?? seconds) / 60,
                LastStart = task?.LastStartUtc is { } lastStart ? await _dateTimeHelper.ConvertToUserTimeAsync(lastStart, DateTimeKind.Utc) : null,
                LastSuccess = task?.LastSuccessUtc is { } lastSuccess ? await _dateTimeHelper.ConvertToUserTimeAsync(lastSuccess, DateTimeKind.Utc) : null,
                RunButtonName = $"run-{type}"
            });
        }

        return View("~/Plugins/MelveVo.Plugin.Marketplace.Ebay/Areas/Admin/Views/Configure.cshtml", model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Configure(ConfigurationModel model, IFormCollection form)
    {
        // Finds the first task whose run-{type} key is in the posted form. If there is none,
        // FirstOrDefault returns a default tuple whose RunAsync is null, which is what the next
        // check relies on.
        var run = GetTasks().FirstOrDefault(task => form.ContainsKey($"run-{task.Task.Type}"));
        if (run.RunAsync is not null)
        {
            // The run happens inside the request, and FormatRunResultAsync turns its result and
            // resource key into the message text and a success flag.
            var (message, success) = await _modelFactory.FormatRunResultAsync(await run.RunAsync(), run.ResourceName);
            if (success)
                _notificationService.SuccessNotification(message);
            else
                _notificationService.ErrorNotification(message);

            // Redirects without saving, so any edited fields posted along with the run button are
            // discarded.
            return RedirectToAction("Configure");
        }

        // Invalid input re-renders the page through the GET action, which builds a fresh model
        // from the stored settings.
        if (!ModelState.IsValid)
            return await Configure();

        // Settings are reloaded and only the editable fields are overwritten, so values not on the
        // form keep their stored state.
        var settings = await _ebayManager.LoadSettingsAsync();
        settings.showDebugInfo = model.showDebugInfo;
        // The serial number and store URL are trimmed; a null value stays null through ?.
        settings.SerialNumber = model.SerialNumber?.Trim();
        settings.StoreUrl = model.StoreUrl?.Trim();
        settings.LogModeId = model.LogModeId;
        settings.LogRetentionDays = model.LogRetentionDays;
        settings.PiiRetentionDays = model.PiiRetentionDays;
        settings.MaxAttempts = model.MaxAttempts;
        settings.ListingsPerRun = model.ListingsPerRun;
        settings.PriceQuantityPerRun = model.PriceQuantityPerRun;
        await _settingService.SaveSettingAsync(settings);

        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Marketplace.Ebay.Settings.Saved"));

        return RedirectToAction("Configure");
    }

    /// <summary>
    /// Saves whether the admin hides one of the plugin's blocks
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> SavePreference(string name, bool value)
    {
        // The attribute key is the posted name, stored against the current admin's customer
        // record, where the page's Hide flags are read back from.
        await _genericAttributeService.SaveAttributeAsync(await _workContext.GetCurrentCustomerAsync(), name, value);

        // The reply always carries success true; this action produces no false case.
        return Json(new { success = true });
    }

    #endregion
}
