/*
 * Backs the plugin log page: List builds the filter page, LogList answers the grid's paged query,
 * and Details shows one entry. Both the grid and the detail view map entries through
 * PrepareLogModelAsync, which converts the UTC time to the user's time, resolves the account name
 * from a dictionary loaded once per request, and localizes the type and level. The grid replies
 * leave Details empty on every row, so the full details text appears only on the detail page.
 */
using MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using MelveVo.Plugin.Marketplace.Ebay.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Controllers;

/// <summary>
/// Represents the controller of the plugin log page
/// </summary>
public class EbayLogController : BaseAdminController
{
    #region Fields

    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly ILocalizationService _localizationService;
    protected readonly EbayAccountService _accountService;
    protected readonly EbayLogService _logService;
    protected readonly EbayModelFactory _modelFactory;

    #endregion

    #region Ctor

    public EbayLogController(IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        EbayAccountService accountService,
        EbayLogService logService,
        EbayModelFactory modelFactory)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _accountService = accountService;
        _logService = logService;
        _modelFactory = modelFactory;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Expects accounts keyed by account id; an entry with no account id, or whose account is not
    /// in the dictionary, gets a null name instead of failing, and the raw Name is shown rather
    /// than the display name used on the orders page.
    /// </summary>
    protected async Task<LogModel> PrepareLogModelAsync(EbayLog log, IDictionary<int, EbayAccount> accounts)
    {
        return new LogModel
        {
            Id = log.Id,
            CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(log.CreatedOnUtc, DateTimeKind.Utc),
            AccountId = log.AccountId,
            AccountName = log.AccountId.HasValue && accounts.TryGetValue(log.AccountId.Value, out var account) ? account.Name : null,
            LogType = await _localizationService.GetLocalizedEnumAsync(log.LogType),
            LogLevel = await _localizationService.GetLocalizedEnumAsync(log.LogLevel),
            LogLevelId = log.LogLevelId,
            Message = log.Message,
            Details = log.Details,
            OrderId = log.OrderId,
            ProductId = log.ProductId,
            Sku = log.Sku,
            EbayOrderId = log.EbayOrderId
        };
    }

    #endregion

    #region Methods

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> List(int accountId = 0, int? productId = null, int? orderId = null)
    {
        // -1 matches no log type or level, since both enums start at 0, so neither filter is
        // preset; product and order ids given in the query string prefilter the grid.
        var model = new LogSearchModel { LogTypeId = -1, LogLevelId = -1, ProductId = productId, OrderId = orderId };
        model.SetGridPageSize();

        // The 'All' entry with value 0 is added before the accounts, and the requested id is kept
        // as given, so 0 selects 'All'.
        model.AvailableAccounts.Add(new SelectListItem(await _localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Marketplace.Ebay.All"), "0"));
        await _modelFactory.PrepareAccountsAsync(model.AvailableAccounts, accountId);
        model.AccountId = accountId;

        await _modelFactory.PrepareEnumItemsAsync<EbayLogType>(model.AvailableLogTypes);
        await _modelFactory.PrepareEnumItemsAsync<EbayLogLevel>(model.AvailableLogLevels);

        return View("~/Plugins/MelveVo.Plugin.Marketplace.Ebay/Areas/Admin/Views/Log/List.cshtml", model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> LogList(LogSearchModel searchModel)
    {
        var timeZone = await _dateTimeHelper.GetCurrentTimeZoneAsync();
        // Form dates are in the user's time zone and are converted to UTC; the end bound gets one
        // extra day so the chosen last day is included, meaning a To date of day D covers entries
        // up to the start of day D+1. Page is shifted to a 0-based index.
        var logs = await _logService.SearchAsync(
            searchModel.CreatedFrom.HasValue ? _dateTimeHelper.ConvertToUtcTime(searchModel.CreatedFrom.Value, timeZone) : null,
            searchModel.CreatedTo.HasValue ? _dateTimeHelper.ConvertToUtcTime(searchModel.CreatedTo.Value, timeZone).AddDays(1) : null,
            searchModel.AccountId, searchModel.LogTypeId, searchModel.LogLevelId, searchModel.OrderId, searchModel.ProductId,
            searchModel.SearchText, searchModel.Page - 1, searchModel.PageSize);
        // Accounts are read once per request and shared by every row of this page.
        var accounts = (await _accountService.GetAllAccountsAsync(true)).ToDictionary(account => account.Id);

        // LogModel is copied with Details set to null, so the long details text is not sent with
        // the grid rows.
        var model = await new LogListModel().PrepareToGridAsync(searchModel, logs,
            () => logs.SelectAwait(async log => (await PrepareLogModelAsync(log, accounts)) with { Details = null }));

        return Json(model);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Details(int id)
    {
        var log = await _logService.GetByIdAsync(id);
        // An unknown id goes back to the list rather than rendering an empty view.
        if (log is null)
            return RedirectToAction("List");

        var accounts = (await _accountService.GetAllAccountsAsync(true)).ToDictionary(account => account.Id);

        return View("~/Plugins/MelveVo.Plugin.Marketplace.Ebay/Areas/Admin/Views/Log/Details.cshtml", await PrepareLogModelAsync(log, accounts));
    }

    #endregion
}
