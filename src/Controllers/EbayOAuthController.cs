/*
 * Handles the redirect that ends an OAuth consent flow for an eBay account and reports the outcome
 * as admin notifications. The account is found by the returned state value. An empty code is
 * treated as a cancelled consent, and any other code is passed to EbayManager to complete consent.
 * After that succeeds, the connection is tested. Every path ends with a redirect to the account
 * list or to that account's edit page.
 */
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Ebay.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Marketplace.Ebay.Controllers;

public class EbayOAuthController : BasePluginController
{
    protected readonly ILocalizationService _localizationService;
    protected readonly INotificationService _notificationService;
    protected readonly EbayManager _ebayManager;

    public EbayOAuthController(
        ILocalizationService localizationService,
        INotificationService notificationService,
        EbayManager ebayManager)
    {
        _localizationService = localizationService;
        _notificationService = notificationService;
        _ebayManager = ebayManager;
    }

    [HttpGet]
    public async Task<IActionResult> Callback(string code, string state, string expires_in)
    {
        // An unmatched state gives no account to return to, so the user is sent to the account
        // list instead of an edit page.
        var account = await _ebayManager.GetAccountByOAuthStateAsync(state);
        if (account == null)
        {
            _notificationService.ErrorNotification(await _localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.Ebay.OAuth.Unknown"));
            return Redirect(Url.Content("~/Admin/EbayAccount/List"));
        }

        var editUrl = Url.Content($"~/Admin/EbayAccount/Edit/{account.Id}");
        if (string.IsNullOrWhiteSpace(code))
        {
            // The manager is still called, with a null code, before the cancellation warning is
            // shown.
            await _ebayManager.CompleteConsentAsync(account, null);
            _notificationService.WarningNotification(await _localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.Ebay.OAuth.Cancelled"));
            return Redirect(editUrl);
        }

        // A non-empty returned string means failure and is shown in the error message; null or
        // empty means consent completed.
        var error = await _ebayManager.CompleteConsentAsync(account, code);
        if (!string.IsNullOrEmpty(error))
        {
            _notificationService.ErrorNotification(string.Format(await _localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.Ebay.OAuth.BadResponse"), error));
            return Redirect(editUrl);
        }

        var result = await _ebayManager.TestConnectionAsync(account);
        // Success is reported even when the test then fails, and an empty username shows as a
        // dash.
        _notificationService.SuccessNotification(string.Format(await _localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.Ebay.OAuth.Success"), string.IsNullOrEmpty(result.Username) ? "—" : result.Username));
        if (!string.IsNullOrEmpty(result.Error))
            _notificationService.ErrorNotification(string.Format(await _localizationService.GetResourceAsync("MelveVo.Plugin.Marketplace.Ebay.OAuth.TestFailed"), result.Error));
        foreach (var warning in result.Warnings)
            _notificationService.WarningNotification(warning);

        return Redirect(editUrl);
    }
}
