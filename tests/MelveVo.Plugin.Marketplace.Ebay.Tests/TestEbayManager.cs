/*
 * Makes EbayManager's per-account work callable from tests. The tests build it with
 * ActivatorUtilities from the host's container, so it takes every dependency the base takes and
 * passes them on unchanged. Its public methods forward to base methods that do listing and order
 * work for one given account. Tests can therefore run that work directly, outside the scheduled
 * runs, which stop at the licence check. It holds no state of its own; each call works on the
 * account and listings the test passes in.
 */
using MelveVo.Plugin.Marketplace.Ebay;
using MelveVo.Plugin.Marketplace.Ebay.Api;
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using MelveVo.Plugin.Marketplace.Ebay.Logger;
using MelveVo.Plugin.Marketplace.Ebay.Services;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Tax;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Marketplace.Ebay.Tests;

/// <summary>
/// Test-only subclass of the manager, created from the host's container: it opens the per-account work that
/// runs behind the licence check
/// </summary>
public class TestEbayManager : EbayManager
{
    /// <summary>
    /// The parameters mirror the base constructor in the same order, and ActivatorUtilities
    /// resolves each one from the container. Any change to the base's parameters has to be made
    /// here too, or construction fails.
    /// </summary>
    public TestEbayManager(AddressSettings addressSettings,
        CurrencySettings currencySettings,
        CustomerSettings customerSettings,
        ZENDATRALogger zendatraLogger,
        IAddressService addressService,
        ICountryService countryService,
        ICurrencyService currencyService,
        ICustomerService customerService,
        ICustomNumberFormatter customNumberFormatter,
        Nop.Services.Security.IEncryptionService encryptionService,
        IEventPublisher eventPublisher,
        IGenericAttributeService genericAttributeService,
        ILanguageService languageService,
        ILogger logger,
        IOrderProcessingService orderProcessingService,
        IOrderService orderService,
        IProductAttributeFormatter productAttributeFormatter,
        IProductAttributeService productAttributeService,
        IProductService productService,
        IRepository<Product> productRepository,
        IRepository<ProductAttributeCombination> productAttributeCombinationRepository,
        ISettingService settingService,
        IShipmentService shipmentService,
        IStateProvinceService stateProvinceService,
        IStaticCacheManager staticCacheManager,
        IStoreMappingService storeMappingService,
        IStoreService storeService,
        IWebHelper webHelper,
        TaxSettings taxSettings,
        EbayAccountService accountService,
        EbayHttpClient ebayHttpClient,
        EbayListingBuilder listingBuilder,
        EbayListingService listingService,
        EbayLogService logService,
        EbayOrderService ebayOrderService,
        EbaySigner signer,
        TestDataPlugin vsn)
        : base(addressSettings, currencySettings, customerSettings, zendatraLogger, addressService, countryService, currencyService, customerService, customNumberFormatter, encryptionService, eventPublisher, genericAttributeService, languageService, logger, orderProcessingService, orderService, productAttributeFormatter, productAttributeService, productService, productRepository, productAttributeCombinationRepository, settingService, shipmentService, stateProvinceService, staticCacheManager, storeMappingService, storeService, webHelper, taxSettings, accountService, ebayHttpClient, listingBuilder, listingService, logService, ebayOrderService, signer, vsn)
    {
    }

    /// <summary>
    /// Forwards the caller's force flag and result unchanged, so the result's counters show what
    /// the upload did.
    /// </summary>
    public Task UploadRowsAsync(EbayAccount account, IList<EbayListing> listings, bool force, EbayRunResult result) =>
        UploadListingRowsAsync(account, listings, force, result);

    /// <summary>
    /// Unlike the other wrappers, this one supplies an argument itself: int.MaxValue, the largest
    /// int, passed between the listings and the force flag.
    /// </summary>
    public Task SyncPriceQuantityAsync(EbayAccount account, IList<EbayListing> listings, bool force, EbayRunResult result) =>
        SyncAccountPriceQuantityAsync(account, listings, int.MaxValue, force, result);

    /// <summary>
    /// Returns the text the base's withdrawal gives back for the one listing.
    /// </summary>
    public Task<string> WithdrawAsync(EbayAccount account, EbayListing listing) => WithdrawListingAsync(account, listing);

    /// <summary>
    /// OrderTests and OrderSearchTests import through this wrapper. The caller's EbayRunResult
    /// collects the counts, such as Succeeded.
    /// </summary>
    public Task ImportOrdersAsync(EbayAccount account, EbayRunResult result) => ImportAccountOrdersAsync(account, result);

    /// <summary>
    /// Tests rely on this to bring eBay's fulfillment state onto older imported host orders.
    /// </summary>
    public Task ReconcileAsync(EbayAccount account) => ReconcileOrdersAsync(account);

    /// <summary>
    /// Sends the account's cancellation requests; the test afterwards finds the record moved from
    /// pending to sent.
    /// </summary>
    public Task SendCancellationsOfAsync(EbayAccount account) => SendCancellationsAsync(account);

    /// <summary>
    /// Hands back the product and attribute combination the base matched for the SKU, as a tuple.
    /// </summary>
    public Task<(Product Product, ProductAttributeCombination Combination)> FindBySkuAsync(EbayAccount account, string sku) =>
        FindProductBySkuAsync(account, sku);

    /// <summary>
    /// Passes null for the two base arguments that sit between the error text and the permanent
    /// flag.
    /// </summary>
    public Task FailAsync(EbayAccount account, EbayListing listing, string error, bool permanent) =>
        FailListingAsync(account, listing, error, null, null, permanent);
}
