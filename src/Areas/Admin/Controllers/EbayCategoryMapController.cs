/*
 * Admin endpoints that map store categories to eBay categories for each eBay account. List renders
 * the search page with the account picker. MapList builds grid rows by joining every store
 * category with its saved map and its inherited mapping, then filters, sorts, pages and adds
 * required aspects for the visible rows. Save checks and stores one mapping and reports that
 * category's required aspects. SearchCategories returns at most ten eBay suggestions for keywords,
 * and every action requires the plugin-management permission.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using MelveVo.Plugin.Marketplace.Ebay.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Catalog;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Controllers;

/// <summary>
/// Represents the eBay category mapping controller.
/// </summary>
public class EbayCategoryMapController : BaseAdminController
{
    #region Fields

    protected readonly ICategoryService _categoryService;
    protected readonly ILocalizationService _localizationService;
    protected readonly EbayAccountService _accountService;
    protected readonly EbayListingService _listingService;
    protected readonly EbayManager _ebayManager;
    protected readonly EbayModelFactory _modelFactory;

    #endregion

    #region Ctor

    /// <summary>
    /// Initializes a new instance of the <see cref="EbayCategoryMapController"/> class.
    /// </summary>
    public EbayCategoryMapController(ICategoryService categoryService,
        ILocalizationService localizationService,
        EbayAccountService accountService,
        EbayListingService listingService,
        EbayManager ebayManager,
        EbayModelFactory modelFactory)
    {
        _categoryService = categoryService;
        _localizationService = localizationService;
        _accountService = accountService;
        _listingService = listingService;
        _ebayManager = ebayManager;
        _modelFactory = modelFactory;
    }

    #endregion

    #region Methods

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> List(int accountId = 0)
    {
        var model = new CategoryMapSearchModel();
        model.SetGridPageSize();
        // The factory fills the account dropdown, and its return value becomes the selected
        // account id, so an id of 0 is resolved there rather than here.
        model.AccountId = await _modelFactory.PrepareAccountsAsync(model.AvailableAccounts, accountId);
        return View("~/Plugins/MelveVo.Plugin.Marketplace.Ebay/Areas/Admin/Views/EbayCategoryMap/List.cshtml", model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> MapList(CategoryMapSearchModel searchModel)
    {
        var account = await _accountService.GetAccountByIdAsync(searchModel.AccountId);
        // An unknown account id yields an empty grid instead of an error, so the page still
        // renders before any account is chosen.
        if (account is null)
            return Json(new CategoryMapListModel().PrepareToGrid(searchModel, new List<CategoryMapModel>().ToPagedList(searchModel), () => new List<CategoryMapModel>()));

        var categories = await _categoryService.GetAllCategoriesAsync(0, true);
        // Keyed by category id so the inherited-from id returned per row can be turned into a
        // category name without another query.
        var categoriesById = categories.ToDictionary(category => category.Id);
        var maps = await _listingService.GetCategoryMapsAsync(account.Id);
        var defaultText = await _localizationService.GetResourceAsync("Admin.Common.Unknown");

        var rows = new List<CategoryMapModel>();
        foreach (var category in categories)
        {
            // Maps are keyed by store category id; a category with no saved map gets null, and the
            // MappedOnly filter drops such rows.
            var map = maps.TryGetValue(category.Id, out var value) ? value : null;
            if (searchModel.MappedOnly && map is null)
                continue;

            // The breadcrumb is built from the full category list, so the name filter also matches
            // ancestors, e.g. searching "shoes" keeps "Clothing -> Shoes -> Boots".
            var breadcrumb = await _categoryService.GetFormattedBreadCrumbAsync(category, categories, separator: " -> ");
            if (!string.IsNullOrWhiteSpace(searchModel.SearchCategoryName) &&
                breadcrumb.IndexOf(searchModel.SearchCategoryName.Trim(), StringComparison.InvariantCultureIgnoreCase) < 0)
                continue;

            // The inherited mapping is looked up for every row, including rows that have their own
            // map, which costs one service call per category.
            var (inheritedCategoryId, inheritedCategoryName, inheritedFromId) = await _listingService.GetInheritedCategoryAsync(account, category.Id);

            // InheritedFrom falls back to the localized "Unknown" text when the inherited-from id
            // is 0 or is not among the loaded categories.
            rows.Add(new CategoryMapModel
            {
                AccountId = account.Id,
                CategoryId = category.Id,
                CategoryName = breadcrumb,
                Name = category.Name,
                EbayCategoryId = map?.EbayCategoryId,
                EbayCategoryName = map?.EbayCategoryName,
                InheritedCategoryId = inheritedCategoryId,
                InheritedCategoryName = inheritedCategoryName,
                InheritedFrom = inheritedFromId > 0 && categoriesById.TryGetValue(inheritedFromId, out var parent) ? parent.Name : defaultText
            });
        }

        // Sorting and paging run after all filters, so the page and the total count reflect only
        // the filtered rows.
        var page = rows.OrderBy(row => row.CategoryName, StringComparer.InvariantCultureIgnoreCase).ToList().ToPagedList(searchModel);
        // Required aspects come from eBay per row, so they are fetched only for mapped rows on the
        // current page, not for the whole result.
        foreach (var row in page.Where(row => !string.IsNullOrEmpty(row.EbayCategoryId)))
        {
            var aspects = await _ebayManager.GetRequiredAspectsAsync(account, row.EbayCategoryId!);
            row.RequiredAspects = string.Join(", ", aspects);
        }

        // The already paged list serves as both the paging source and the row data for the grid
        // response.
        return Json(new CategoryMapListModel().PrepareToGrid(searchModel, page, () => page));
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Save(int accountId, int categoryId, string? ebayCategoryId, string? ebayCategoryName)
    {
        var account = await _accountService.GetAccountByIdAsync(accountId);
        var category = await _categoryService.GetCategoryByIdAsync(categoryId);
        // Both the account and the store category must exist before anything is saved.
        if (account is null || category is null)
            return Json(new { success = false, message = await _localizationService.GetResourceAsync($"Plugins.{EbayDefaults.SystemName}.Admin.Error400") });

        // A blank eBay id passes this check, while a non-blank one must be all digits after
        // trimming, e.g. " 12345 " passes and "12a" fails.
        if (!string.IsNullOrWhiteSpace(ebayCategoryId) && !ebayCategoryId.Trim().All(char.IsDigit))
            return Json(new { success = false, message = await _localizationService.GetResourceAsync($"Plugins.{EbayDefaults.SystemName}.Admin.InvalidCategory") });

        await _listingService.SaveCategoryMapAsync(account.Id, category.Id, ebayCategoryId, ebayCategoryName);

        var message = await _localizationService.GetResourceAsync($"Plugins.{EbayDefaults.SystemName}.Admin.SaveMapSuccess");
        // Aspects are looked up only when an eBay id was given, and they are appended to the
        // success message on a new line.
        if (!string.IsNullOrWhiteSpace(ebayCategoryId))
        {
            var aspects = await _ebayManager.GetRequiredAspectsAsync(account, ebayCategoryId);
            if (aspects.Any())
                message += $"{Environment.NewLine}{string.Format(await _localizationService.GetResourceAsync($"Plugins.{EbayDefaults.SystemName}.Admin.RequiredAspects"), string.Join(", ", aspects))}";
        }

        return Json(new { success = true, message = message });
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> SearchCategories(int accountId, string keywords)
    {
        var account = await _accountService.GetAccountByIdAsync(accountId);
        if (account is null)
            return Json(new { success = false, message = await _localizationService.GetResourceAsync($"Plugins.{EbayDefaults.SystemName}.Admin.Error400") });

        var (categories, error) = await _ebayManager.SuggestCategoriesAsync(account, keywords);
        // A non-empty error from the suggestion call is returned as a failure before the category
        // list is examined.
        if (!string.IsNullOrEmpty(error))
            return Json(new { success = false, message = error });
        // No suggestions still counts as success, and the empty list is sent with an explanatory
        // message.
        if (!categories.Any())
            return Json(new { success = true, message = await _localizationService.GetResourceAsync($"Plugins.{EbayDefaults.SystemName}.Admin.NoCategories"), categories = categories });

        // Only the first ten suggestions are returned, and each name joins its path with " -> ",
        // the separator used for store breadcrumbs.
        return Json(new
        {
            success = true,
            categories = categories.Take(10).Select(category => new
            {
                id = category.Id,
                name = string.IsNullOrEmpty(category.Path) ? category.Name : $"{category.Path} -> {category.Name}",
                displayName = category.DisplayName
            })
        });
    }

    #endregion
}
