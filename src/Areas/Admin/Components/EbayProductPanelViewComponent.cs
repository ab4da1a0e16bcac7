/*
 * Renders a per-account eBay panel on the admin product page. InvokeAsync returns empty content
 * unless the widget zone, product, permission and active-account checks all pass. For each active
 * account it then gathers listings, the category override, the effective category and connection
 * state. It explains why an unlisted product cannot be listed, and builds the listing models
 * through the model factory.
 */
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Ebay.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Components;

/// <summary>
/// eBay product details block view component
/// </summary>
public class EbayProductPanelViewComponent : NopViewComponent
{
    #region Fields

    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly IPermissionService _permissionService;
    protected readonly IProductService _productService;
    protected readonly IStoreMappingService _storeMappingService;
    protected readonly IWorkContext _workContext;
    protected readonly EbayAccountService _accountService;
    protected readonly EbayListingService _listingService;
    protected readonly EbayListingBuilder _listingBuilder;
    protected readonly EbayLogService _logService;
    protected readonly EbayModelFactory _modelFactory;

    #endregion

    #region Ctor

    public EbayProductPanelViewComponent(IGenericAttributeService genericAttributeService,
        IPermissionService permissionService,
        IProductService productService,
        IStoreMappingService storeMappingService,
        IWorkContext workContext,
        EbayAccountService accountService,
        EbayListingService listingService,
        EbayListingBuilder listingBuilder,
        EbayLogService logService,
        EbayModelFactory modelFactory)
    {
        _genericAttributeService = genericAttributeService;
        _permissionService = permissionService;
        _productService = productService;
        _storeMappingService = storeMappingService;
        _workContext = workContext;
        _accountService = accountService;
        _listingService = listingService;
        _listingBuilder = listingBuilder;
        _logService = logService;
        _modelFactory = modelFactory;
    }

    #endregion

    #region Methods

    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
    {
        // Only the product-details zone with a ProductModel whose Id is not 0 proceeds; any other
        // zone or payload renders an empty string, so the panel simply does not appear.
        if (!widgetZone.Equals(AdminWidgetZones.ProductDetailsBlock)
            || additionalData is not Nop.Web.Areas.Admin.Models.Catalog.ProductModel productModel
            || productModel.Id == 0)
            return Content(string.Empty);

        // Users without plugin-management permission get the same empty result as an unmatched
        // zone.
        if (!await _permissionService.AuthorizeAsync(StandardPermission.Configuration.MANAGE_PLUGINS))
            return Content(string.Empty);

        var product = await _productService.GetProductByIdAsync(productModel.Id);
        // Inactive accounts are filtered out in memory after loading; if none remain, the panel is
        // skipped entirely.
        var accounts = (await _accountService.GetAllAccountsAsync(false))
            .Where(account => account.Active)
            .ToList();

        if (product == null || !accounts.Any())
            return Content(string.Empty);

        var model = new ProductPanelModel
        {
            ProductId = product.Id,
            ProductName = product.Name,
            LogCount = await _logService.CountByProductAsync(product.Id)
        };

        foreach (var account in accounts)
        {
            var marketplace = EbayAccountService.GetMarketplace(account);
            var listings = await _listingService.GetListingsByProductAsync(product.Id, account.Id);
            // The first listing flagged CategoryOverride supplies the override shown; when none is
            // flagged, the override stays null.
            var overrideListing = listings.FirstOrDefault(listing => listing.CategoryOverride);
            var (mappedCategoryId, mappedCategoryName) = await _listingService.GetEffectiveCategoryAsync(account, product.Id);

            var accountModel = new ProductPanelAccountModel
            {
                AccountId = account.Id,
                AccountName = account.Name,
                MarketplaceName = marketplace?.DisplayName,
                IsConnected = EbayAccountService.HasCredentials(account),
                CategoryOverride = overrideListing?.CategoryId,
                MappedCategoryId = mappedCategoryId,
                MappedCategoryName = mappedCategoryName
            };

            // Reasons are computed only when this account has no listing for the product. The
            // checks run in order and only the first failure is kept: a deleted product without a
            // SKU reports just the simple-product message.
            if (!listings.Any())
            {
                if (product.Deleted || product.ProductType != Nop.Core.Domain.Catalog.ProductType.SimpleProduct)
                    accountModel.IneligibilityReason = "Only active simple products can be listed.";
                else if (!await _storeMappingService.AuthorizeAsync(product, account.StoreId))
                    accountModel.IneligibilityReason = "The product is not mapped to this account's store.";
                else if (string.IsNullOrEmpty(_listingBuilder.GetSku(account, product)))
                    accountModel.IneligibilityReason = "The product needs a SKU.";
                else if (string.IsNullOrEmpty(mappedCategoryId))
                    accountModel.IneligibilityReason = "Select an eBay category map or a listing category override.";
            }

            // Listings become view models one at a time, in the order the listing service returned
            // them.
            foreach (var listing in listings)
                accountModel.Listings.Add(await _modelFactory.PrepareListingModelAsync(listing, product, marketplace));

            model.Accounts.Add(accountModel);
        }

        // The hide flag is read per current customer, so each admin user keeps their own setting.
        ViewBag.HideProductBlock = await _genericAttributeService.GetAttributeAsync<bool>(await _workContext.GetCurrentCustomerAsync(), EbayDefaults.HideProductBlock);

        // The view is addressed by its full path, so moving the plugin folder or the view file
        // means changing this string.
        return View("~/Plugins/MelveVo.Plugin.Marketplace.Ebay/Areas/Admin/Views/Ebay/ProductPanel.cshtml", model);
    }

    #endregion
}
