/*
 * Backs the eBay orders page: List builds the filters, OrderList pages the import records and maps
 * each to a grid row, and two bulk actions retry imports or send tracking for the selected
 * records. OrderList normalizes the filters before calling EbayOrderService, turning an account id
 * of 0 and negative status ids into null. Each row resolves its account, store and order and
 * converts its UTC times to the user's time. Account and store names come from dictionaries loaded
 * once per request, while each order is fetched separately.
 */
using MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using MelveVo.Plugin.Marketplace.Ebay.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Controllers;

/// <summary>
/// Represents the controller of the eBay orders page
/// </summary>
public class EbayOrderController : BaseAdminController
{
    #region Fields

    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly ILocalizationService _localizationService;
    protected readonly IOrderService _orderService;
    protected readonly IStoreService _storeService;
    protected readonly EbayAccountService _accountService;
    protected readonly EbayManager _ebayManager;
    protected readonly EbayModelFactory _modelFactory;
    protected readonly EbayOrderService _ebayOrderService;

    #endregion

    #region Ctor

    public EbayOrderController(IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        IOrderService orderService,
        IStoreService storeService,
        EbayAccountService accountService,
        EbayManager ebayManager,
        EbayModelFactory modelFactory,
        EbayOrderService ebayOrderService)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _orderService = orderService;
        _storeService = storeService;
        _accountService = accountService;
        _ebayManager = ebayManager;
        _modelFactory = modelFactory;
        _ebayOrderService = ebayOrderService;
    }

    #endregion

    #region Methods

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> List(int accountId = 0)
    {
        // -1 is outside both status enums, whose lowest values (Imported and NotRequired) are 0,
        // so OrderList turns it into null and the filter stays unset.
        var model = new EbayOrderSearchModel { ImportStatusId = -1, TrackingStatusId = -1 };
        model.SetGridPageSize();
        model.AvailableAccounts.Add(new SelectListItem(await _localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Marketplace.Ebay.All"), "0"));
        // The value PrepareAccountsAsync returns is ignored; the requested id is kept, so 0
        // selects the 'All' entry.
        await _modelFactory.PrepareAccountsAsync(model.AvailableAccounts, accountId);
        model.AccountId = accountId;
        await _modelFactory.PrepareEnumItemsAsync<EbayOrderImportStatus>(model.AvailableImportStatuses);
        await _modelFactory.PrepareEnumItemsAsync<EbayTrackingStatus>(model.AvailableTrackingStatuses);

        return View("~/Plugins/MelveVo.Plugin.Marketplace.Ebay/Areas/Admin/Views/Order/List.cshtml", model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> OrderList(EbayOrderSearchModel searchModel)
    {
        var timeZone = await _dateTimeHelper.GetCurrentTimeZoneAsync();
        // Account 0 (the 'All' entry) and status -1 become null, meaning no filter, while status 0
        // remains a real filter. The end date gets one extra day so the chosen last day is
        // included, and Page is shifted to a 0-based index.
        var records = await _ebayOrderService.SearchAsync(searchModel.AccountId > 0 ? searchModel.AccountId : null,
            searchModel.ImportStatusId >= 0 ? searchModel.ImportStatusId : null,
            searchModel.TrackingStatusId >= 0 ? searchModel.TrackingStatusId : null,
            searchModel.EbayOrderId, searchModel.OrderId,
            searchModel.CreatedFrom.HasValue ? _dateTimeHelper.ConvertToUtcTime(searchModel.CreatedFrom.Value, timeZone) : null,
            searchModel.CreatedTo.HasValue ? _dateTimeHelper.ConvertToUtcTime(searchModel.CreatedTo.Value, timeZone).AddDays(1) : null,
            searchModel.CancellationRequested, searchModel.Page - 1, searchModel.PageSize);
        var accounts = (await _accountService.GetAllAccountsAsync(true)).ToDictionary(account => account.Id);
        // Only store names are kept, keyed by id; a record whose store is not found gets a null
        // name.
        var stores = (await _storeService.GetAllStoresAsync()).ToDictionary(store => store.Id, store => store.Name);

        // Each row runs its own order query; when no order is found, the null-conditional leaves
        // CustomOrderNumber null instead of failing. The account name uses GetAccountDisplayName,
        // and the nullable times stay null when absent.
        var model = await new EbayOrderListModel().PrepareToGridAsync(searchModel, records, () => records.SelectAwait(async record => new EbayOrderModel
        {
            Id = record.Id,
            AccountId = record.AccountId,
            AccountName = accounts.TryGetValue(record.AccountId, out var account) ? EbayModelFactory.GetAccountDisplayName(account) : null,
            EbayOrderId = record.EbayOrderId,
            OrderId = record.OrderId,
            CustomOrderNumber = (await _orderService.GetOrderByIdAsync(record.OrderId))?.CustomOrderNumber,
            StoreName = stores.GetValueOrDefault(record.StoreId),
            BuyerUsername = record.BuyerUsername,
            PaymentStatus = record.PaymentStatus,
            FulfillmentStatus = record.FulfillmentStatus,
            CancelState = record.CancelState,
            CancellationStatus = record.CancellationStatus,
            CreationDate = record.CreationDateUtc.HasValue ? await _dateTimeHelper.ConvertToUserTimeAsync(record.CreationDateUtc.Value, DateTimeKind.Utc) : null,
            ImportStatusId = record.ImportStatusId,
            ImportStatus = await _localizationService.GetLocalizedEnumAsync(record.ImportStatus),
            TrackingStatusId = record.TrackingStatusId,
            TrackingStatus = await _localizationService.GetLocalizedEnumAsync(record.TrackingStatus),
            NextTrackingAttemptOn = record.NextTrackingAttemptOnUtc.HasValue ? await _dateTimeHelper.ConvertToUserTimeAsync(record.NextTrackingAttemptOnUtc.Value, DateTimeKind.Utc) : null,
            LastError = record.LastError,
            UpdatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(record.UpdatedOnUtc, DateTimeKind.Utc)
        }));

        return Json(model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> RetryImport(ICollection<int> selectedIds)
    {
        // A missing selection becomes an empty list; success means the returned count is above
        // zero, and the count is formatted into the message.
        var count = await _ebayManager.RetryImportAsync(selectedIds?.ToList() ?? []);

        return Json(new
        {
            success = count > 0,
            message = string.Format(await _localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Marketplace.Ebay.Order.RetryImport.Result"), count)
        });
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> SendTrackingNow(ICollection<int> selectedIds)
    {
        // Formats the run result the same way the listing controller's RunResultAsync does, inline
        // here because this controller has no such helper.
        var (message, success) = await _modelFactory.FormatRunResultAsync(await _ebayManager.SendTrackingNowAsync(selectedIds?.ToList() ?? []),
            "Admin.MelveVo.Plugin.Marketplace.Ebay.Run.SendTracking");

        return Json(new { success, message });
    }

    #endregion
}
