/*
 * Renders an eBay settings panel on the admin category edit page, with one mapping entry for each
 * active eBay account. InvokeAsync returns empty content unless the widget zone, the category
 * model, the plugin permission, the stored category and at least one active account all check out.
 * For each account it combines the category's direct eBay mapping, any mapping inherited from
 * another category, and the required aspects for whichever eBay category applies. The current
 * customer's saved visibility flag reaches the view through ViewBag.
 */
using MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using MelveVo.Plugin.Marketplace.Ebay.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Models.Catalog;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Components;

/// <summary>
/// Hook admin category view component — renders eBay settings panel per marketplace account
/// </summary>
public class EbayCategoryPanelViewComponent : NopViewComponent
{
    #region Fields

    protected readonly ICategoryService _categoryService;
    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly ILocalizationService _localizationService;
    protected readonly IPermissionService _permissionService;
    protected readonly IWorkContext _workContext;
    protected readonly EbayAccountService _accountService;
    protected readonly EbayListingService _listingService;
    protected readonly EbayManager _ebayManager;


    #endregion

    #region Ctor

    public EbayCategoryPanelViewComponent(ICategoryService categoryService, IGenericAttributeService genericAttributeService,
        ILocalizationService localizationService, IPermissionService permissionService, IWorkContext workContext, EbayAccountService accountService,
        EbayListingService listingService, EbayManager ebayManager)
    {
        _categoryService = categoryService;
        _genericAttributeService = genericAttributeService;
        _localizationService = localizationService;
        _permissionService = permissionService;
        _workContext = workContext;
        _accountService = accountService;
        _listingService = listingService;
        _ebayManager = ebayManager;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Invoke view component
    /// </summary>
    /// <param name="widgetZone">Widget zone name</param>
    /// <param name="additionalData">Additional data</param>
    /// <returns>The task that represents the result of asynchronous operation which value is the view component result 
    /// that renders the eBay category mapping panel</returns>
    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object? additionalData)
    {
        // Empty output for any other zone, for data that is not a CategoryModel, or for a category
        // with Id 0, so the panel only appears when editing an existing category.
        if (!widgetZone.Equals(AdminWidgetZones.CategoryDetailsBlock) || additionalData is not CategoryModel categoryModel || categoryModel.Id == 0)
            return Content(string.Empty);

        // The panel is hidden from users who lack the manage-plugins permission rather than
        // showing an error.
        if (!await _permissionService.AuthorizeAsync(StandardPermission.Configuration.MANAGE_PLUGINS))
            return Content(string.Empty);

        var nopCategory = await _categoryService.GetCategoryByIdAsync(categoryModel.Id);

        //get eBay marketplace accounts
        var accounts = (await _accountService.GetAllAccountsAsync(false)).Where(account => account.Active).ToList();
        // The account list is fetched with false and then filtered to Active ones, so the panel is
        // skipped if no account is active or the category no longer exists.
        if (nopCategory == null || !accounts.Any())
            return Content(string.Empty);

        //generate the category panel model
        var model = new CategoryPanelModel
        {
            CategoryId = nopCategory.Id,
            CategoryName = nopCategory.Name
        };

        // Used as the InheritedFrom label when no source category for an inherited mapping is
        // found.
        var defaultText = await _localizationService.GetResourceAsync("Admin.Catalog.Products.List.SearchCategory.Tip");
        foreach (var account in accounts)
        {
            // The maps are keyed by store category id, so map stays null when this category has no
            // direct entry for the account.
            var maps = await _listingService.GetCategoryMapsAsync(account.Id);
            var map = maps.TryGetValue(nopCategory.Id, out EbayCategoryMap? value) ? value : null;

            var (inheritedId, inheritedName, inheritedFromId) = await _listingService.GetInheritedCategoryAsync(account, nopCategory.Id);

            // A non-positive inheritedFromId means no source category, leaving inheritedFrom null
            // and the label falling back to defaultText.
            var inheritedFrom = inheritedFromId > 0
                ? await _categoryService.GetCategoryByIdAsync(inheritedFromId)
                : null;

            // A direct mapping takes precedence: if the map exists but its EbayCategoryId is
            // empty, the required aspects are looked up for inheritedId instead.
            var categoryId = string.IsNullOrEmpty(map?.EbayCategoryId) ? inheritedId : map.EbayCategoryId;

            // Both the direct and the inherited values are sent so the view can show each one, and
            // the aspect names are joined into one comma-separated string.
            model.Accounts.Add(new CategoryMapModel
            {
                AccountId = account.Id,
                CategoryId = nopCategory.Id,
                CategoryName = nopCategory.Name,
                Name = nopCategory.Name,
                EbayCategoryId = map?.EbayCategoryId,
                EbayCategoryName = map?.EbayCategoryName,
                InheritedCategoryId = inheritedId,
                InheritedCategoryName = inheritedName,
                InheritedFrom = inheritedFrom?.Name ?? defaultText,
                RequiredAspects = string.Join(", ", await _ebayManager.GetRequiredAspectsAsync(account, categoryId))
            });

            // The names are keyed by account id, and only accounts that HasCredentials accepts are
            // marked as connected.
            model.AccountNames[account.Id] = EbayModelFactory.GetAccountDisplayName(account);
            if (EbayAccountService.HasCredentials(account))
                model.ConnectedAccountIds.Add(account.Id);
        }

        //hide block by default
        ViewBag.PanelVisible = await _genericAttributeService.GetAttributeAsync<bool>(await _workContext.GetCurrentCustomerAsync(), EbayDefaults.HideCategoryBlock);

        // The view is loaded by its full path inside the plugin folder.
        return View("~/Plugins/MelveVo.Plugin.Marketplace.Ebay/Areas/Admin/Views/Category/EbayCategoryPanel.cshtml", model);
    }

    #endregion
}
