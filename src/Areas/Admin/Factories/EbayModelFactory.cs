using MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using MelveVo.Plugin.Marketplace.Ebay.Services;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Domain.Catalog;
using Nop.Services.Helpers;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Factories;

/// <summary>
/// Prepares eBay marketplace models for the admin UI
/// </summary>
public class EbayModelFactory
{
    #region Fields

    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly ILocalizationService _localizationService;
    protected readonly EbayAccountService _accountService;

    #endregion

    #region Ctor

    public EbayModelFactory(IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        EbayAccountService accountService)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _accountService = accountService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Gets the display name of an account, including the marketplace it pushes to if known
    /// </summary>
    /// <param name="account">EBAY account</param>
    /// <returns>Display name</returns>
    public static string GetAccountDisplayName(EbayAccount account)
    {
        var marketplace = EbayAccountService.GetMarketplace(account);
        return marketplace == null ? account.Name : $"{account.Name} ({marketplace.DisplayName})";
    }

    /// <summary>
    /// Prepares all accounts for a drop-down list, inactive accounts labelled as such
    /// </summary>
    /// <param name="items">Items of the drop-down list</param>
    /// <param name="accountId">Identifier of the preselected account</param>
    /// <returns>Identifier of the preselected account</returns>
    public virtual async Task<int> PrepareAccountsAsync(IList<SelectListItem> items, int accountId)
    {
        var accounts = await _accountService.GetAllAccountsAsync(true);
        if (!accounts.Any(account => account.Id == accountId))
            accountId = accounts.FirstOrDefault(account => account.Active)?.Id ?? accounts.FirstOrDefault()?.Id ?? 0;

        var inactive = await _localizationService.GetResourceAsync("Admin.Nop.Plugin.MelveVo.EBAY.Inactive");
        foreach (var account in accounts)
        {
            var displayName = GetAccountDisplayName(account);
            if (!account.Active)
                displayName = $"{displayName} - {inactive}";

            items.Add(new SelectListItem(displayName, account.Id.ToString(), account.Id == accountId));
        }

        return accountId;
    }

    /// <summary>
    /// Prepares the values of an enum for a drop-down list, after an "All" item valued -1
    /// </summary>
    /// <param name="items">Items of the drop-down list</param>
    public virtual async Task PrepareEnumItemsAsync<TEnum>(IList<SelectListItem> items) where TEnum : struct, Enum
    {
        items.Add(new SelectListItem(await _localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Marketplace.Ebay.All"), "-1"));
        foreach (var value in Enum.GetValues<TEnum>())
            items.Add(new SelectListItem(await _localizationService.GetLocalizedEnumAsync(value), Convert.ToInt32(value).ToString()));
    }

    /// <summary>
    /// Gets the connection state of an account as a display text and a CSS class
    /// </summary>
    /// <param name="account">EBAY account</param>
    /// <returns>Pair of display text and CSS class</returns>
    public virtual async Task<(string StateText, string StateCss)> GetConnectionStateAsync(EbayAccount account)
    {
        if (!EbayAccountService.HasCredentials(account))
            return (await _localizationService.GetResourceAsync("Admin.Nop.Plugin.MelveVo.EBAY.Status.NotConnected"), "error");

        var username = string.IsNullOrEmpty(account.EbayUsername) ? "?" : account.EbayUsername;

        if (!account.RefreshTokenExpiresOnUtc.HasValue)
            return (string.Format(await _localizationService.GetResourceAsync("Admin.Nop.Plugin.MelveVo.EBAY.Status.Connected"), username), "connected");

        var expiresOn = await _dateTimeHelper.ConvertToUserTimeAsync(account.RefreshTokenExpiresOnUtc.Value, DateTimeKind.Utc);
        if (account.RefreshTokenExpiresOnUtc.Value <= DateTime.UtcNow)
            return (string.Format(await _localizationService.GetResourceAsync("Admin.Nop.Plugin.MelveVo.EBAY.Status.Expired"), expiresOn.ToShortDateString()), "error");

        var stateCss = account.RefreshTokenExpiresOnUtc.Value < DateTime.UtcNow.Add(EbayDefaults.RefreshTokenWarningPeriod) ? "error" : "connected";
        return (string.Format(await _localizationService.GetResourceAsync("Admin.Nop.Plugin.MelveVo.EBAY.Status.ExpiresOn"), username, expiresOn.ToShortDateString()), stateCss);
    }

    /// <summary>
    /// Prepares a listing model from an existing listing
    /// </summary>
    /// <param name="listing">EBAY listing</param>
    /// <param name="product">Product</param>
    /// <param name="marketplace">EBAY marketplace the listing belongs to, if known</param>
    /// <returns>EBAY listing model</returns>
    public virtual async Task<ListingModel> PrepareListingModelAsync(EbayListing listing, Product product, EbayMarketplaceInfo marketplace)
    {
        var type = listing.IsParent ? "ParentListing" : (listing.CombinationId > 0 ? "ProductVariant" : "SimpleProduct");
        return new ListingModel
        {
            Id = listing.Id,
            AccountId = listing.AccountId,
            ProductId = listing.ProductId,
            ProductName = product?.Name ?? $"Product (ID {listing.ProductId})",
            CombinationId = listing.CombinationId,
            IsParent = listing.IsParent,
            Type = await _localizationService.GetResourceAsync($"Admin.Nop.Plugin.MelveVo.EBAY.Product.ListingType.{type}"),
            Sku = listing.Sku,
            ListingId = listing.ListingId,
            ListingUrl = string.IsNullOrEmpty(listing.ListingId) || marketplace == null ? null : marketplace.GetListingUrl(listing.ListingId),
            OfferId = listing.OfferId,
            CategoryId = listing.CategoryId,
            CategoryOverride = listing.CategoryOverride,
            StatusId = listing.StatusId,
            Status = await _localizationService.GetLocalizedEnumAsync(listing.Status),
            OfferStatus = listing.OfferStatus,
            ListingStatus = listing.ListingStatus,
            LastPrice = listing.LastPrice.HasValue ? $"{listing.LastPrice.Value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)} {marketplace?.CurrencyCode}".Trim() : null,
            LastQuantity = listing.LastQuantity,
            LastError = listing.LastError,
            LastIssues = listing.LastIssues,
            Attempts = listing.Attempts,
            NextAttemptOn = listing.NextAttemptOnUtc.HasValue && listing.Status == EbayListingStatus.Error
                ? await _dateTimeHelper.ConvertToUserTimeAsync(listing.NextAttemptOnUtc.Value, DateTimeKind.Utc)
                : null,
            SubmittedOn = listing.SubmittedOnUtc.HasValue ? await _dateTimeHelper.ConvertToUserTimeAsync(listing.SubmittedOnUtc.Value, DateTimeKind.Utc) : null,
            LastStatusCheck = listing.LastStatusCheckUtc.HasValue ? await _dateTimeHelper.ConvertToUserTimeAsync(listing.LastStatusCheckUtc.Value, DateTimeKind.Utc) : null,
            UpdatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(listing.UpdatedOnUtc, DateTimeKind.Utc)
        };
    }

    /// <summary>
    /// Formats the result of a run as text for a popup window
    /// </summary>
    /// <param name="result">Run result</param>
    /// <param name="resourceName">Name of the locale resource with the summary</param>
    /// <returns>Pair of message and whether the run succeeded completely</returns>
    public virtual async Task<(string message, bool success)> FormatRunResultAsync(EbayRunResult result, string resourceName)
    {
        if (result.IsBusy)
            return (await _localizationService.GetResourceAsync("Admin.Nop.Plugin.MelveVo.EBAY.Synchronize.InProgress"), false);

        var message = string.Format(await _localizationService.GetResourceAsync(resourceName), result.Processed, result.Succeeded, result.Failed, result.Skipped);
        if (result.Errors.Any())
            message += Environment.NewLine + string.Join(Environment.NewLine, result.Errors);
        if (result.RateLimited)
            message += $"{Environment.NewLine}{await _localizationService.GetResourceAsync("Admin.Nop.Plugin.MelveVo.EBAY.RateLimited")}";

        return (message, result.Failed == 0 && !result.Errors.Any() && !result.RateLimited);
    }

    #endregion
}
