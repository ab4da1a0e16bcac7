/*
 * Serves the admin listing page and the eBay actions for listings and single products as JSON
 * endpoints, each gated by the plugin-management permission. List builds the filter page, and the
 * grid posts back to ListingList, which pages listings through EbayListingService and maps each
 * row with its product and its account's marketplace. The bulk actions pass the selected row ids
 * to EbayManager and wrap the returned run result with RunResultAsync, so their replies share one
 * { success, message } shape. The product-panel actions take an account and product id instead of
 * row ids.
 */
using MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using MelveVo.Plugin.Marketplace.Ebay.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Services.Catalog;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Controllers;

/// <summary>
/// Represents the controller of the listing page and of the product panel actions
/// </summary>
public class EbayListingController : BaseAdminController
{
    #region Fields

    protected readonly ICategoryService _categoryService;
    protected readonly ILocalizationService _localizationService;
    protected readonly IProductService _productService;
    protected readonly EbayAccountService _accountService;
    protected readonly EbayListingService _listingService;
    protected readonly EbayManager _ebayManager;
    protected readonly EbayModelFactory _modelFactory;

    #endregion

    #region Ctor

    public EbayListingController(ICategoryService categoryService,
        ILocalizationService localizationService,
        IProductService productService,
        EbayAccountService accountService,
        EbayListingService listingService,
        EbayManager ebayManager,
        EbayModelFactory modelFactory)
    {
        _categoryService = categoryService;
        _localizationService = localizationService;
        _productService = productService;
        _accountService = accountService;
        _listingService = listingService;
        _ebayManager = ebayManager;
        _modelFactory = modelFactory;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Creates the response of a run
    /// </summary>
    protected async Task<IActionResult> RunResultAsync(EbayRunResult result, string resourceName)
    {
        // The factory derives both the text and the success flag from the run result and the
        // resource key, and this helper only wraps them in the anonymous JSON object.
        var (message, success) = await _modelFactory.FormatRunResultAsync(result, resourceName);

        return Json(new { success, message });
    }

    #endregion

    #region Methods

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> List(int accountId = 0)
    {
        // -1 matches no EbayListingStatus value, since the lowest is Pending = 0, so it can leave
        // the status filter unset; 0 would select Pending.
        var model = new ListingSearchModel { StatusId = -1 };
        model.SetGridPageSize();
        // The id returned by PrepareAccountsAsync is kept, not the raw argument, and no 'All'
        // entry is added before the accounts, unlike the log and order pages.
        model.AccountId = await _modelFactory.PrepareAccountsAsync(model.AvailableAccounts, accountId);

        await _modelFactory.PrepareEnumItemsAsync<EbayListingStatus>(model.AvailableStatuses);

        // The 'All' entry carries the value "0" and is placed before every real category.
        model.AvailableCategories.Add(new SelectListItem(await _localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Marketplace.Ebay.All"), "0"));
        // The whole category list is passed to the breadcrumb call so each path can be built from
        // categories already loaded.
        var categories = await _categoryService.GetAllCategoriesAsync(0, true);
        foreach (var category in categories)
            model.AvailableCategories.Add(new SelectListItem(await _categoryService.GetFormattedBreadCrumbAsync(category, categories), category.Id.ToString()));

        // The full path is given because the view lives in the plugin folder rather than under the
        // admin area's usual view locations.
        return View("~/Plugins/MelveVo.Plugin.Marketplace.Ebay/Areas/Admin/Views/Listing/List.cshtml", model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> ListingList(ListingSearchModel searchModel)
    {
        // The grid's Page is 1-based while the service takes a 0-based index, so grid page 1 is
        // sent as 0.
        var listings = await _listingService.SearchListingsAsync(searchModel.AccountId, searchModel.StatusId, searchModel.SearchText,
            searchModel.CategoryId, searchModel.Page - 1, searchModel.PageSize);
        // Accounts are loaded once per request and keyed by id, so each row finds its account
        // without another query; a listing whose account is not found gets null.
        var accounts = (await _accountService.GetAllAccountsAsync(true)).ToDictionary(account => account.Id);

        // PrepareToGridAsync takes the paged list for the totals and a delegate that builds the
        // rows; each row does its own product lookup.
        var model = await new ListingListModel().PrepareToGridAsync(searchModel, listings, () => listings.SelectAwait(async listing =>
        {
            var product = await _productService.GetProductByIdAsync(listing.ProductId);
            var account = accounts.GetValueOrDefault(listing.AccountId);

            // When the account was not found, GetMarketplace is handed null.
            return await _modelFactory.PrepareListingModelAsync(listing, product, EbayAccountService.GetMarketplace(account));
        }));

        return Json(model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> UploadNow(ICollection<int> selectedIds)
    {
        // A missing selection becomes an empty list, so the manager is always given a list; the
        // other bulk actions follow the same pattern.
        return await RunResultAsync(await _ebayManager.UploadListingsNowAsync(selectedIds?.ToList() ?? []), "Admin.MelveVo.Plugin.Marketplace.Ebay.Run.UploadListings");
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> RefreshNow(ICollection<int> selectedIds)
    {
        return await RunResultAsync(await _ebayManager.RefreshListingsNowAsync(selectedIds?.ToList() ?? []), "Admin.MelveVo.Plugin.Marketplace.Ebay.Run.RefreshListings");
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Withdraw(ICollection<int> selectedIds)
    {
        // Withdraw calls RemoveListingsAsync and Delete calls DeleteListingsFromListAsync; these
        // are separate manager calls with their own resource keys.
        return await RunResultAsync(await _ebayManager.RemoveListingsAsync(selectedIds?.ToList() ?? []), "Admin.MelveVo.Plugin.Marketplace.Ebay.Run.RemoveListings");
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Delete(ICollection<int> selectedIds)
    {
        return await RunResultAsync(await _ebayManager.DeleteListingsFromListAsync(selectedIds?.ToList() ?? []), "Admin.MelveVo.Plugin.Marketplace.Ebay.Run.DeleteListings");
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> SyncNow(ICollection<int> selectedIds)
    {
        return await RunResultAsync(await _ebayManager.SyncPriceQuantityNowAsync(selectedIds?.ToList() ?? []), "Admin.MelveVo.Plugin.Marketplace.Ebay.Run.SyncPriceQuantity");
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> LinkInventory(int accountId)
    {
        // All three counts are formatted into the message even when an error text comes back.
        var (newlyLinkedCount, linkedCount, missingCount, error) = await _ebayManager.RunInventoryLinkCoreAsync(accountId);
        var message = string.Format(await _localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Marketplace.Ebay.Listing.Link.Result"),
            newlyLinkedCount, linkedCount, missingCount);

        // Success depends only on the error being empty; when an error exists it follows the
        // counts after a space, so counts 2, 5 and 1 with error E give the formatted counts text,
        // then " E".
        return Json(new { success = string.IsNullOrEmpty(error), message = string.IsNullOrEmpty(error) ? message : $"{message} {error}" });
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> EnqueueProduct(int accountId, int productId)
    {
        // The single product goes to the bulk enqueue call as a one-element collection.
        var (queued, errors) = await _ebayManager.EnqueueProductsAsync(accountId, [productId]);
        var message = string.Format(await _localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Marketplace.Ebay.Product.Enqueued"), queued);

        // The count message comes first and each error follows on its own line; any error makes
        // success false, even when some products were queued.
        return Json(new { success = !errors.Any(), message = string.Join(Environment.NewLine, errors.Prepend(message)) });
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> UploadProductNow(int accountId, int productId)
    {
        // Uses the same resource key as UploadNow, so both report in the same wording.
        return await RunResultAsync(await _ebayManager.UploadProductNowAsync(accountId, productId), "Admin.MelveVo.Plugin.Marketplace.Ebay.Run.UploadListings");
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> SetCategory(int accountId, int productId, string categoryId)
    {
        // A blank id passes on to the manager, while a non-blank one must be all digits after
        // trimming: " 12345 " passes, and "12a" is rejected before any manager call.
        if (!string.IsNullOrWhiteSpace(categoryId) && !categoryId.Trim().All(char.IsDigit))
            return Json(new { success = false, message = await _localizationService.GetResourceAsync($"Plugins.{EbayDefaults.SystemName}.Admin.InvalidCategory") });

        // The untrimmed id is passed on; the returned count gives both the success flag (above
        // zero) and the number in the message.
        var count = await _ebayManager.SetCategoryAsync(accountId, productId, categoryId);

        return Json(new
        {
            success = count > 0,
            message = string.Format(await _localizationService.GetResourceAsync("Admin.MelveVo.Plugin.Marketplace.Ebay.Product.CategorySet"), count)
        });
    }

    #endregion
}
