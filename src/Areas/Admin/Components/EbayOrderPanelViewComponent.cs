/*
 * Renders an eBay panel on the admin order details page. It returns empty content unless the
 * widget zone, the model type and the plugin-management permission all match. It then loads the
 * stored record for the order, its account and marketplace, and builds an OrderPanelModel with
 * localized statuses, dates in the admin's time zone and one row per item. It also reads the
 * current admin's collapse preference for the block. A missing record yields empty output rather
 * than an error.
 */
using MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using MelveVo.Plugin.Marketplace.Ebay.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Common;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Components;

/// <summary>
/// Represents the view component of the eBay panel on the order details page
/// </summary>
public class EbayOrderPanelViewComponent : NopViewComponent
{
    #region Fields

    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly ILocalizationService _localizationService;
    protected readonly IPermissionService _permissionService;
    protected readonly IWorkContext _workContext;
    protected readonly EbayAccountService _accountService;
    protected readonly EbayLogService _logService;
    protected readonly EbayOrderService _ebayOrderService;

    #endregion

    #region Ctor

    public EbayOrderPanelViewComponent(IDateTimeHelper dateTimeHelper,
        IGenericAttributeService genericAttributeService,
        ILocalizationService localizationService,
        IPermissionService permissionService,
        IWorkContext workContext,
        EbayAccountService accountService,
        EbayLogService logService,
        EbayOrderService ebayOrderService)
    {
        _dateTimeHelper = dateTimeHelper;
        _genericAttributeService = genericAttributeService;
        _localizationService = localizationService;
        _permissionService = permissionService;
        _workContext = workContext;
        _accountService = accountService;
        _logService = logService;
        _ebayOrderService = ebayOrderService;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Called by the widget system with the zone name and that zone's model; every mismatch returns
    /// empty content, so nothing is drawn.
    /// </summary>
    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
    {
        // Order matters: the pattern binds orderModel only after the zone check passes, and the
        // permission call runs last, after the cheap checks succeed.
        if (!widgetZone.Equals(AdminWidgetZones.OrderDetailsBlock)
            || additionalData is not Nop.Web.Areas.Admin.Models.Orders.OrderModel orderModel
            || !await _permissionService.AuthorizeAsync(StandardPermission.Configuration.MANAGE_PLUGINS))
            return Content(string.Empty);

        // A store order with no matching record gets no panel.
        var record = await _ebayOrderService.GetByOrderIdAsync(orderModel.Id);
        if (record is null)
            return Content(string.Empty);

        // The account can be null; it is passed on to GetMarketplace, and every later use goes
        // through ?. or == true, so a null account leaves the name, marketplace and links null and
        // disables tracking.
        var account = await _accountService.GetAccountByIdAsync(record.AccountId);
        var marketplace = EbayAccountService.GetMarketplace(account);
        // Each date is converted from UTC to the admin's time zone only when it is set.
        // CanSendTracking requires the account's UploadTracking flag and a tracking status other
        // than NotRequired. LogCount requests a single row with pageSize 1 and keeps only
        // TotalCount.
        var model = new OrderPanelModel
        {
            Id = record.Id,
            OrderId = record.OrderId,
            AccountName = account?.Name,
            MarketplaceName = marketplace?.DisplayName,
            EbayOrderId = record.EbayOrderId,
            BuyerUsername = record.BuyerUsername,
            PaymentStatus = record.PaymentStatus,
            FulfillmentStatus = record.FulfillmentStatus,
            CancelState = record.CancelState,
            FulfilledByEbay = record.FulfilledByEbay,
            ImportStatusId = record.ImportStatusId,
            ImportStatus = await _localizationService.GetLocalizedEnumAsync(record.ImportStatus),
            TrackingStatusId = record.TrackingStatusId,
            TrackingStatus = await _localizationService.GetLocalizedEnumAsync(record.TrackingStatus),
            NextTrackingAttemptOn = record.NextTrackingAttemptOnUtc.HasValue ? await _dateTimeHelper.ConvertToUserTimeAsync(record.NextTrackingAttemptOnUtc.Value, DateTimeKind.Utc) : null,
            CancellationStatus = record.CancellationStatus,
            CancelRequestId = record.CancelRequestId,
            LastError = record.LastError,
            CreationDate = record.CreationDateUtc.HasValue ? await _dateTimeHelper.ConvertToUserTimeAsync(record.CreationDateUtc.Value, DateTimeKind.Utc) : null,
            PiiDeletedOn = record.PiiDeletedOnUtc.HasValue ? await _dateTimeHelper.ConvertToUserTimeAsync(record.PiiDeletedOnUtc.Value, DateTimeKind.Utc) : null,
            CanSendTracking = account?.UploadTracking == true && record.TrackingStatus != EbayTrackingStatus.NotRequired,
            LogCount = (await _logService.SearchAsync(orderId: record.OrderId, pageSize: 1)).TotalCount
        };

        // Each stored item becomes a row; a listing URL is built only when the listing id is
        // non-empty and a marketplace is known.
        foreach (var item in await _ebayOrderService.GetItemsAsync(record.Id))
        {
            model.Items.Add(new OrderPanelItemModel
            {
                LineItemId = item.LineItemId,
                Sku = item.Sku,
                ListingId = item.ListingId,
                ListingUrl = string.IsNullOrEmpty(item.ListingId) ? null : marketplace?.GetListingUrl(item.ListingId),
                Quantity = item.Quantity,
                QuantityShipped = item.QuantityShipped,
                FulfillmentStatus = item.FulfillmentStatus
            });
        }

        // Reads the current admin's saved collapse state for this block, which is false when never
        // saved; the view picks it up from ViewBag.
        ViewBag.HideOrderBlock = await _genericAttributeService.GetAttributeAsync<bool>(await _workContext.GetCurrentCustomerAsync(), EbayDefaults.HideOrderBlock);

        // The view path is absolute, so it resolves regardless of the area's view locations.
        return View("~/Plugins/MelveVo.Plugin.Marketplace.Ebay/Areas/Admin/Views/Order/OrderPanel.cshtml", model);
    }

    #endregion
}
