/*
 * Serves the admin pages and AJAX endpoints for configuring eBay marketplace accounts: a paged
 * grid, create and edit forms, delete, OAuth consent, and JSON actions for business policies,
 * inventory location, signing key, disconnect and description-template preview. A form request
 * builds an AccountModel from an EbayAccount through PrepareModelAsync, which fills the read-only
 * values and then the select lists. A posted form is first checked for an existing store. If it
 * fails, the same two helpers refill the model and the form is shown again. Otherwise
 * MapModelToAccountAsync copies the values onto the entity and reports whether the connection
 * changed, so the caller can clear the manager cache before the account is saved.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Services;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Shipping;
using MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Controllers;
using Nop.Services.Stores;
using MelveVo.Plugin.Marketplace.Ebay.Services;

namespace MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Controllers
{
    /// <summary>
    /// Every public action carries the plugin-management permission check, and each action that
    /// takes an account id loads the stored account first. The AJAX actions work on the saved
    /// values, not on unsaved form edits.
    /// </summary>
    public class EbayAccountController : BaseAdminController
    {
        #region Fields

        protected readonly IDateTimeHelper _dateTimeHelper;
        protected readonly ILocalizationService _localizationService;
        protected readonly INotificationService _notificationService;
        protected readonly IProductService _productService;
        protected readonly ISpecificationAttributeService _specificationAttributeService;
        protected readonly IStoreService _storeService;
        /// <summary>
        /// Used both as an injected instance for storage calls and through its static helpers
        /// (HasCredentials, HasApplicationKeys, ParseIds, FormatIds, GetMarketplace).
        /// </summary>
        protected readonly EbayAccountService _accountService;
        protected readonly EbayListingBuilder _listingBuilder;
        protected readonly EbayListingService _listingService;
        /// <summary>
        /// Handles every call that talks to eBay or its caches: policies, consent, connection test,
        /// opt-in, location, signing key and disconnect.
        /// </summary>
        protected readonly EbayManager _ebayManager;
        protected readonly EbayModelFactory _modelFactory;

        #endregion

        #region Ctor

        public EbayAccountController(IDateTimeHelper dateTimeHelper,
            ILocalizationService localizationService,
            INotificationService notificationService,
            IProductService productService,
            ISpecificationAttributeService specificationAttributeService,
            IStoreService storeService,
            EbayAccountService accountService,
            EbayListingBuilder listingBuilder,
            EbayListingService listingService,
            EbayManager ebayManager,
            EbayModelFactory modelFactory)
        {
            _dateTimeHelper = dateTimeHelper;
            _localizationService = localizationService;
            _notificationService = notificationService;
            _productService = productService;
            _specificationAttributeService = specificationAttributeService;
            _storeService = storeService;
            _accountService = accountService;
            _listingBuilder = listingBuilder;
            _listingService = listingService;
            _ebayManager = ebayManager;
            _modelFactory = modelFactory;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Prepares the select list of business policies; a selected policy that is not among the loaded ones is kept.
        /// </summary>
        protected async Task<IList<SelectListItem>> PreparePolicyItemsAsync(IList<EbayPolicyInfo> policies, string selectedId)
        {
            // The first entry has an empty value, so choosing it posts an empty id, which
            // MapModelToAccountAsync stores as null.
            var items = new List<SelectListItem>
            {
                new SelectListItem(await _localizationService.GetResourceAsync("Admin.EbayConnector.Account.Policies.Select"), string.Empty)
            };
            // A null list comes in when there is no saved account or nothing is cached, and then
            // only the placeholder (plus a kept selection) is produced.
            foreach (var policy in policies ?? new List<EbayPolicyInfo>())
                items.Add(new SelectListItem(policy.Name + EbayDefaults.OptionItemSeparator + policy.Id + EbayDefaults.OptionItemSuffix, policy.Id));

            // This keeps a stored choice from being lost on the next save when the cache is empty
            // or the policy no longer exists. For example, a saved id "123" with no cached
            // policies yields the placeholder plus an entry whose text and value are both "123".
            if (!string.IsNullOrWhiteSpace(selectedId) && !items.Any(item => item.Value == selectedId))
                items.Add(new SelectListItem(selectedId, selectedId));

            return items;
        }

        /// <summary>
        /// Prepares the policy list of the JSON response, in the camelCase shape the admin JavaScript reads
        /// (<c>[{ id: string, name: string }]</c>).
        /// </summary>
        protected static object PreparePolicyItems(IList<EbayPolicyInfo> policies)
        {
            // The option text is built exactly as in PreparePolicyItemsAsync, so options refreshed
            // by the script match those rendered on the server. The argument must not be null,
            // because Select throws on a null source. The only caller passes lists from a
            // successful policy load.
            return policies.Select(policy => new
            {
                id = policy.Id,
                name = policy.Name + EbayDefaults.OptionItemSeparator + policy.Id + EbayDefaults.OptionItemSuffix
            });
        }

        /// <summary>
        /// Prepares the select lists of the form, including the cached business policies of the given account.
        /// </summary>
        protected async Task PrepareListsAsync(AccountModel model, EbayAccount account)
        {
            // Stores get no placeholder entry, so the first store is preselected unless the model
            // names another one.
            foreach (var store in await _storeService.GetAllStoresAsync())
                model.AvailableStores.Add(new SelectListItem(store.Name, store.Id.ToString()));

            model.AvailableMarketplaces.Add(new SelectListItem(await _localizationService.GetResourceAsync("Admin.EbayConnector.Account.Marketplace.Select"), string.Empty));
            // Sorted by country name, but the visible text is the display name followed by the
            // marketplace id.
            foreach (var marketplace in EbayDefaults.Marketplaces.OrderBy(marketplace => marketplace.CountryName))
                model.AvailableMarketplaces.Add(new SelectListItem(marketplace.DisplayName + EbayDefaults.OptionItemSeparator + marketplace.Id, marketplace.Id));

            // The enum value is only the receiver for the extension method. With false, no item is
            // marked selected, so the bound ListingModeId picks the selection. The projection
            // turns the SelectList into the IList the model expects.
            model.AvailableListingModes = (await ListingMode.Manual.ToSelectListAsync(false)).Select(item => new SelectListItem(item.Text, item.Value)).ToList();
            model.AvailableProductKeys = (await ProductKey.Sku.ToSelectListAsync(false)).Select(item => new SelectListItem(item.Text, item.Value)).ToList();
            model.AvailableUnknownProductBehaviours = (await UnknownProductBehaviour.CreateUnpublishedProduct.ToSelectListAsync(false)).Select(item => new SelectListItem(item.Text, item.Value)).ToList();

            // Text and value are the same string, so the stored condition is the literal text the
            // administrator picked.
            model.AvailableConditions = EbayDefaults.Conditions.Select(condition => new SelectListItem(condition, condition)).ToList();
            // Marks each attribute already in ExcludedSpecificationAttributeIds as selected, so
            // that list must be filled before this method runs. PrepareModelAsync sets it in the
            // initializer for that reason.
            model.AvailableSpecificationAttributes = (await _specificationAttributeService.GetAllSpecificationAttributesAsync())
                .OrderBy(attribute => attribute.Name)
                .Select(attribute => new SelectListItem(attribute.Name, attribute.Id.ToString(), model.ExcludedSpecificationAttributeIds.Contains(attribute.Id)))
                .ToList();

            model.AvailableCancellationReasons = EbayDefaults.CancellationReasons.Select(reason => new SelectListItem(reason, reason)).ToList();

            // Without a saved account no policy cache is consulted, and each policy list falls
            // back to the placeholder plus any kept id.
            var policies = account == null ? null : await _ebayManager.GetCachedPoliciesAsync(account);
            // The selection comes from the model, not the account, so a redisplayed form keeps the
            // administrator's posted choice.
            model.AvailableFulfillmentPolicies = await PreparePolicyItemsAsync(policies?.FulfillmentPolicies, model.FulfillmentPolicyId);
            model.AvailablePaymentPolicies = await PreparePolicyItemsAsync(policies?.PaymentPolicies, model.PaymentPolicyId);
            model.AvailableReturnPolicies = await PreparePolicyItemsAsync(policies?.ReturnPolicies, model.ReturnPolicyId);
        }

        /// <summary>
        /// Prepares the values the administrator has to copy into the eBay developer portal: the marketplace
        /// account deletion endpoint and verification token, and the notification callback URL.
        /// </summary>
        protected async Task PrepareReadOnlyValuesAsync(AccountModel model, EbayAccount account)
        {
            // A saved account's store decides the URLs. For a new account, the store chosen in the
            // form is used.
            var callback = await _ebayManager.GetCallbackUrlAsync(account?.StoreId ?? model.StoreId);
            model.CallbackUrl = callback.Url;
            model.CallbackUrlIsHttps = callback.IsHttps;

            model.AccountDeletionEndpoint = await _ebayManager.GetAccountDeletionEndpointAsync(account?.StoreId ?? model.StoreId);
            // Takes no account or store argument, so the same token is shown for every account.
            model.AccountDeletionToken = await _ebayManager.GetAccountDeletionVerificationTokenAsync();

            if (account != null)
            {
                // Only flags are set here. The secret and refresh token values never go into the
                // model, so the form fields start empty and an empty post keeps the stored values.
                model.HasClientSecret = !string.IsNullOrEmpty(account.ClientSecret);
                model.HasRefreshToken = !string.IsNullOrEmpty(account.RefreshToken);
                // Connected means the account holds credentials as judged by HasCredentials. The
                // display text and CSS class come separately from the model factory.
                model.IsConnected = EbayAccountService.HasCredentials(account);

                var state = await _modelFactory.GetConnectionStateAsync(account);
                model.ConnectionState = state.StateText;
                model.ConnectionStateCss = state.StateCss;

                model.EbayUsername = account.EbayUsername;
                model.EbayUserId = account.EbayUserId;
                model.RegistrationMarketplaceId = account.RegistrationMarketplaceId;
                model.SigningKeyId = account.SigningKeyId;
                // Stored times are UTC and are shown in the current user's time zone. A missing
                // value stays null.
                model.SigningKeyExpiresOn = account.SigningKeyExpiresOnUtc.HasValue
                    ? await _dateTimeHelper.ConvertToUserTimeAsync(account.SigningKeyExpiresOnUtc.Value, DateTimeKind.Utc)
                    : null;

                model.LastOrdersSync = account.LastOrdersSyncUtc.HasValue
                    ? await _dateTimeHelper.ConvertToUserTimeAsync(account.LastOrdersSyncUtc.Value, DateTimeKind.Utc)
                    : null;
            }
        }

        /// <summary>
        /// Prepares the create and edit form for the given account.
        /// </summary>
        protected async Task<AccountModel> PrepareModelAsync(EbayAccount account, bool saved)
        {
            // ClientSecret and RefreshToken are left out on purpose. The inputs stay blank, and
            // MapModelToAccountAsync treats blank as "keep the stored value".
            var model = new AccountModel
            {
                Id = account.Id,
                Name = account.Name,
                Active = account.Active,
                StoreId = account.StoreId,
                DisplayOrder = account.DisplayOrder,
                MarketplaceId = account.MarketplaceId,
                UseSandbox = account.UseSandbox,
                ClientId = account.ClientId,
                RuName = account.RuName,
                ContentLanguage = account.ContentLanguage,
                SignRequests = account.SignRequests,
                ListingModeId = account.ListingModeId,
                ProductKeyId = account.ProductKeyId,
                SkuPrefix = account.SkuPrefix,
                DefaultCategoryId = account.DefaultCategoryId,
                DefaultCategoryName = account.DefaultCategoryName,
                Condition = account.Condition,
                ExcludedSpecificationAttributeIds = EbayAccountService.ParseIds(account.ExcludedSpecificationAttributeIds).ToList(),
                IncludeImages = account.IncludeImages,
                IncludeDescription = account.IncludeDescription,
                DescriptionTemplate = account.DescriptionTemplate,
                FulfillmentPolicyId = account.FulfillmentPolicyId,
                PaymentPolicyId = account.PaymentPolicyId,
                ReturnPolicyId = account.ReturnPolicyId,
                VatPercentage = account.VatPercentage,
                AddVatToPrice = account.AddVatToPrice,
                MerchantLocationKey = account.MerchantLocationKey,
                LocationAddressLine1 = account.LocationAddressLine1,
                LocationCity = account.LocationCity,
                LocationStateOrProvince = account.LocationStateOrProvince,
                LocationPostalCode = account.LocationPostalCode,
                LocationCountryCode = account.LocationCountryCode,
                UploadPrices = account.UploadPrices,
                PriceMarkupAmount = account.PriceMarkupAmount,
                PriceMarkupPercent = account.PriceMarkupPercent,
                UploadQuantities = account.UploadQuantities,
                QuantityReserve = account.QuantityReserve,
                MaxQuantity = account.MaxQuantity,
                DefaultQuantity = account.DefaultQuantity,
                ImportOrders = account.ImportOrders,
                ImportOrdersFrom = account.ImportOrdersFromUtc.HasValue
                    ? await _dateTimeHelper.ConvertToUserTimeAsync(account.ImportOrdersFromUtc.Value, DateTimeKind.Utc)
                    : null,
                ImportEbayFulfilledOrders = account.ImportEbayFulfilledOrders,
                UseOneCustomerForAllOrders = account.UseOneCustomerForAllOrders,
                VirtualCustomerEmail = account.VirtualCustomerEmail,
                UnknownProductBehaviourId = account.UnknownProductBehaviourId,
                AcceptCancellationRequests = account.AcceptCancellationRequests,
                CancelOnEbay = account.CancelOnEbay,
                CancellationReason = account.CancellationReason,
                UploadTracking = account.UploadTracking,
                DefaultCarrierCode = account.DefaultCarrierCode,
                CarrierMapping = account.CarrierMapping
            };

            // The create page passes a template account that is not saved. Passing null then skips
            // connection state and the policy cache, and the read-only URLs fall back to
            // model.StoreId.
            await PrepareReadOnlyValuesAsync(model, saved ? account : null);
            await PrepareListsAsync(model, saved ? account : null);

            return model;
        }

        /// <summary>
        /// Maps the values of the form to the given account. Returns true when the eBay connection changed, in
        /// which case the obtained access token is dropped.
        /// </summary>
        protected async Task<bool> MapModelToAccountAsync(AccountModel model, EbayAccount account)
        {
            // Resolves the posted id to a known marketplace. An unknown id is stored as the
            // trimmed raw text.
            var marketplace = EbayDefaults.GetMarketplace(model.MarketplaceId);
            // This must be computed before any assignment, because it compares the stored values
            // with the posted ones. The marketplace compares case-insensitively and the client id
            // exactly after trimming, so re-posting the same client id with a trailing space is
            // not a change. Typing any new secret or refresh token always counts as a change,
            // while RuName edits never do.
            var connectionChanged = !string.Equals(account.MarketplaceId, marketplace?.Id ?? model.MarketplaceId?.Trim(), StringComparison.InvariantCultureIgnoreCase)
                || account.UseSandbox != model.UseSandbox
                || !string.Equals(account.ClientId, model.ClientId?.Trim(), StringComparison.InvariantCulture)
                || !string.IsNullOrWhiteSpace(model.ClientSecret)
                || !string.IsNullOrWhiteSpace(model.RefreshToken);
            // Clearing happens before the new values are written, so no token issued under the old
            // marketplace, environment or keys survives into the saved account.
            if (connectionChanged)
                EbayHttpClient.ClearTokens(account);

            account.Name = model.Name?.Trim();
            account.Active = model.Active;
            account.StoreId = model.StoreId;
            account.DisplayOrder = model.DisplayOrder;
            account.MarketplaceId = marketplace?.Id ?? model.MarketplaceId?.Trim();
            account.UseSandbox = model.UseSandbox;
            account.ClientId = model.ClientId?.Trim();
            // A blank secret leaves the stored secret unchanged, and there is no way to clear it
            // from this form.
            if (!string.IsNullOrWhiteSpace(model.ClientSecret))
                account.ClientSecret = model.ClientSecret.Trim();
            account.RuName = model.RuName?.Trim();
            if (!string.IsNullOrWhiteSpace(model.RefreshToken))
            {
                account.RefreshToken = model.RefreshToken.Trim();
                // The new token's lifetime is unknown, so any stored expiry for the old token is
                // cleared.
                account.RefreshTokenExpiresOnUtc = null;
            }
            account.ContentLanguage = string.IsNullOrWhiteSpace(model.ContentLanguage) ? null : model.ContentLanguage.Trim();
            account.SignRequests = model.SignRequests;
            account.ListingModeId = model.ListingModeId;
            account.ProductKeyId = model.ProductKeyId;
            // Stored as an empty string rather than null when nothing is entered.
            account.SkuPrefix = model.SkuPrefix?.Trim() ?? string.Empty;
            account.DefaultCategoryId = string.IsNullOrWhiteSpace(model.DefaultCategoryId) ? null : model.DefaultCategoryId.Trim();
            // The category name is only kept together with a category id and is cut to at most 400
            // characters.
            account.DefaultCategoryName = string.IsNullOrWhiteSpace(account.DefaultCategoryId) ? null : CommonHelper.EnsureMaximumLength(model.DefaultCategoryName?.Trim(), 400);
            // A blank condition falls back to the default condition, so the account always has
            // one.
            account.Condition = string.IsNullOrWhiteSpace(model.Condition) ? EbayDefaults.DefaultCondition : model.Condition.Trim();
            // Turns the posted id list back into the stored text form that ParseIds reads.
            account.ExcludedSpecificationAttributeIds = EbayAccountService.FormatIds(model.ExcludedSpecificationAttributeIds);
            account.IncludeImages = model.IncludeImages;
            account.IncludeDescription = model.IncludeDescription;
            account.DescriptionTemplate = string.IsNullOrWhiteSpace(model.DescriptionTemplate) ? null : model.DescriptionTemplate.Trim();
            account.FulfillmentPolicyId = string.IsNullOrWhiteSpace(model.FulfillmentPolicyId) ? null : model.FulfillmentPolicyId.Trim();
            account.PaymentPolicyId = string.IsNullOrWhiteSpace(model.PaymentPolicyId) ? null : model.PaymentPolicyId.Trim();
            account.ReturnPolicyId = string.IsNullOrWhiteSpace(model.ReturnPolicyId) ? null : model.ReturnPolicyId.Trim();
            account.VatPercentage = model.VatPercentage;
            account.AddVatToPrice = model.AddVatToPrice;
            // A blank key is derived from the posted store id. Saving with a cleared key after
            // changing the store therefore yields a key for the new store.
            account.MerchantLocationKey = string.IsNullOrWhiteSpace(model.MerchantLocationKey) ? string.Format(EbayDefaults.MerchantLocationKeyFormat, model.StoreId) : model.MerchantLocationKey.Trim();
            account.LocationAddressLine1 = model.LocationAddressLine1?.Trim();
            account.LocationCity = model.LocationCity?.Trim();
            account.LocationStateOrProvince = model.LocationStateOrProvince?.Trim();
            account.LocationPostalCode = model.LocationPostalCode?.Trim();
            // Country codes are upper-cased, so "de" is stored as "DE".
            account.LocationCountryCode = model.LocationCountryCode?.Trim().ToUpperInvariant();
            account.UploadPrices = model.UploadPrices;
            account.PriceMarkupAmount = model.PriceMarkupAmount;
            account.PriceMarkupPercent = model.PriceMarkupPercent;
            account.UploadQuantities = model.UploadQuantities;
            account.QuantityReserve = model.QuantityReserve;
            account.MaxQuantity = model.MaxQuantity;
            account.DefaultQuantity = model.DefaultQuantity;
            account.ImportOrders = model.ImportOrders;
            // A posted date is read in the current user's time zone and stored as UTC. Clearing
            // the field keeps the stored start, and a start that was never set becomes now, so a
            // saved account always has a start date.
            account.ImportOrdersFromUtc = model.ImportOrdersFrom.HasValue
                ? _dateTimeHelper.ConvertToUtcTime(model.ImportOrdersFrom.Value, await _dateTimeHelper.GetCurrentTimeZoneAsync())
                : account.ImportOrdersFromUtc ?? DateTime.UtcNow;
            account.ImportEbayFulfilledOrders = model.ImportEbayFulfilledOrders;
            account.UseOneCustomerForAllOrders = model.UseOneCustomerForAllOrders;
            // Blank e-mail, cancellation reason and carrier code each fall back to their defaults,
            // so these fields are never stored empty.
            account.VirtualCustomerEmail = string.IsNullOrWhiteSpace(model.VirtualCustomerEmail) ? EbayDefaults.DefaultVirtualCustomerEmail : model.VirtualCustomerEmail.Trim();
            account.UnknownProductBehaviourId = model.UnknownProductBehaviourId;
            account.AcceptCancellationRequests = model.AcceptCancellationRequests;
            account.CancelOnEbay = model.CancelOnEbay;
            account.CancellationReason = string.IsNullOrWhiteSpace(model.CancellationReason) ? EbayDefaults.DefaultCancellationReason : model.CancellationReason.Trim();
            account.UploadTracking = model.UploadTracking;
            account.DefaultCarrierCode = string.IsNullOrWhiteSpace(model.DefaultCarrierCode) ? EbayDefaults.DefaultCarrierCode : model.DefaultCarrierCode.Trim();
            // Trimmed, with null stored as an empty string.
            account.CarrierMapping = model.CarrierMapping?.Trim() ?? string.Empty;

            return connectionChanged;
        }

        /// <summary>
        /// Tests the connection and reports the account identity or the reason for the failure.
        /// </summary>
        protected async Task TestConnectionAsync(EbayAccount account)
        {
            var result = await _ebayManager.TestConnectionAsync(account);
            // A non-empty error means failure. The error is the only message, and no warnings are
            // shown in that case.
            if (!string.IsNullOrEmpty(result.Error))
            {
                _notificationService.ErrorNotification(string.Format(await _localizationService.GetResourceAsync("Admin.EbayConnector.Account.Test.Failure"), result.Error));
                return;
            }

            // When eBay reports no refresh-token expiry, the message shows "-" instead of a date.
            var validUntil = result.RefreshTokenExpiresOnUtc.HasValue
                ? (await _dateTimeHelper.ConvertToUserTimeAsync(result.RefreshTokenExpiresOnUtc.Value, DateTimeKind.Utc)).ToShortDateString()
                : "-";
            _notificationService.SuccessNotification(string.Format(await _localizationService.GetResourceAsync("Admin.EbayConnector.Account.Test.Success"), result.Username, result.AccountType, result.RegistrationMarketplaceId, validUntil));

            // Warnings are added after the success message, one notification each.
            foreach (var warning in result.Warnings)
            {
                _notificationService.WarningNotification(warning);
            }
        }

        /// <summary>
        /// Creates the failure response for an action called with an unknown account.
        /// </summary>
        protected async Task<IActionResult> AccountNotFoundAsync()
        {
            // The JSON actions answer an unknown id with this payload rather than a redirect,
            // because their callers expect JSON.
            return Json(new
            {
                success = false,
                message = await _localizationService.GetResourceAsync("Admin.EbayConnector.Account.NotFound")
            });
        }

        #endregion

        #region Methods

        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public IActionResult List()
        {
            var model = new AccountSearchModel();
            // Applies the admin grid page size to the search model before the view renders the
            // grid.
            model.SetGridPageSize();

            return View("~/Plugins/MelveVo.Plugin.Marketplace.Ebay/Areas/Admin/Views/Account/List.cshtml", model);
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> AccountList(AccountSearchModel searchModel)
        {
            // All accounts are loaded and then paged in memory with the grid's paging values.
            var accounts = (await _accountService.GetAllAccountsAsync(true)).ToPagedList(searchModel);
            // A lookup from store id to name. A row whose store no longer exists gets a null store
            // name.
            var stores = (await _storeService.GetAllStoresAsync()).ToDictionary(store => store.Id, store => store.Name);
            // Status counts for all accounts are loaded once, and each row then filters out its
            // own entries.
            var counts = await _listingService.GetStatusCountsAsync();

            var model = await new AccountListModel().PrepareToGridAsync(searchModel, accounts, () =>
            {
                return accounts.SelectAwait(async account =>
                {
                    var marketplace = EbayAccountService.GetMarketplace(account);
                    var statuses = new List<string>();
                    // Each entry is an account, status and count, ordered by status and formatted
                    // with StatusCountFormat. An account without listings gets an empty
                    // ListingCounts string.
                    foreach (var (_, status, count) in counts.Where(item => item.AccountId == account.Id).OrderBy(item => item.Status))
                        statuses.Add(string.Format(EbayDefaults.StatusCountFormat, await _localizationService.GetLocalizedEnumAsync(status), count));

                    // The connection state is worked out separately for each row, in the same way
                    // as on the edit form.
                    var (state, stateCss) = await _modelFactory.GetConnectionStateAsync(account);

                    return new AccountModel
                    {
                        Id = account.Id,
                        Name = account.Name,
                        Active = account.Active,
                        StoreName = stores.GetValueOrDefault(account.StoreId),
                        MarketplaceId = account.MarketplaceId,
                        MarketplaceName = marketplace?.DisplayName ?? account.MarketplaceId,
                        UseSandbox = account.UseSandbox,
                        ConnectionState = state,
                        ConnectionStateCss = stateCss,
                        ListingMode = await _localizationService.GetLocalizedEnumAsync(account.ListingMode),
                        ListingCounts = string.Join(EbayDefaults.StatusCountSeparator, statuses),
                        ImportOrders = account.ImportOrders,
                        LastOrdersSync = account.LastOrdersSyncUtc.HasValue
                            ? await _dateTimeHelper.ConvertToUserTimeAsync(account.LastOrdersSyncUtc.Value, DateTimeKind.Utc)
                            : null,
                        DisplayOrder = account.DisplayOrder
                    };
                });
            });

            return Json(model);
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> Create()
        {
            // Uses the first store, or 0 when there are none. The post then fails the store check
            // unless a store with that id exists.
            var storeId = (await _storeService.GetAllStoresAsync()).FirstOrDefault()?.Id ?? 0;
            // The defaults are placed on an entity that is not saved, so the form shows them. The
            // false flag keeps account-specific lookups out.
            var model = await PrepareModelAsync(new EbayAccount
            {
                Active = true,
                StoreId = storeId,
                ListingMode = ListingMode.Manual,
                ProductKey = ProductKey.Sku,
                Condition = EbayDefaults.DefaultCondition,
                IncludeImages = true,
                IncludeDescription = true,
                MerchantLocationKey = string.Format(EbayDefaults.MerchantLocationKeyFormat, storeId),
                UploadPrices = true,
                UploadQuantities = true,
                ImportOrders = true,
                ImportOrdersFromUtc = DateTime.UtcNow,
                ImportEbayFulfilledOrders = false,
                UseOneCustomerForAllOrders = true,
                VirtualCustomerEmail = EbayDefaults.DefaultVirtualCustomerEmail,
                UnknownProductBehaviour = UnknownProductBehaviour.CreateUnpublishedProduct,
                AcceptCancellationRequests = true,
                CancelOnEbay = true,
                CancellationReason = EbayDefaults.DefaultCancellationReason,
                UploadTracking = true,
                DefaultCarrierCode = EbayDefaults.DefaultCarrierCode
            }, false);

            return View("~/Plugins/MelveVo.Plugin.Marketplace.Ebay/Areas/Admin/Views/Account/Create.cshtml", model);
        }

        [HttpPost, ParameterBasedOnFormName("save-continue", "continueEditing")]
        [FormValueRequired("save", "save-continue")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> Create(AccountModel model, bool continueEditing)
        {
            // A store that does not exist becomes a model error on StoreId, so the form is shown
            // again rather than saved.
            if (await _storeService.GetStoreByIdAsync(model.StoreId) == null)
                ModelState.AddModelError("StoreId", await _localizationService.GetResourceAsync("Admin.EbayConnector.Account.Fields.Store.NotFound"));

            if (!ModelState.IsValid)
            {
                // Read-only values and lists are rebuilt because they are not posted back. With no
                // account, only the placeholders and kept policy ids appear.
                await PrepareReadOnlyValuesAsync(model, null);
                await PrepareListsAsync(model, null);

                return View("~/Plugins/MelveVo.Plugin.Marketplace.Ebay/Areas/Admin/Views/Account/Create.cshtml", model);
            }

            // Creation and update times share one timestamp.
            var now = DateTime.UtcNow;
            var account = new EbayAccount
            {
                CreatedOnUtc = now,
                UpdatedOnUtc = now
            };

            // The connection-change result is not used, because a freshly built account has no
            // earlier connection values to compare against.
            await MapModelToAccountAsync(model, account);
            await _accountService.InsertAccountAsync(account);

            _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.EbayConnector.Account.Added"));

            // The id used for the redirect is the one assigned by the insert.
            return continueEditing
                ? RedirectToAction("Edit", new { id = account.Id })
                : RedirectToAction("List");
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> Edit(int id)
        {
            var account = await _accountService.GetAccountByIdAsync(id);
            // An unknown id goes back to the list without a message.
            if (account == null)
                return RedirectToAction("List");

            var model = await PrepareModelAsync(account, true);

            return View("~/Plugins/MelveVo.Plugin.Marketplace.Ebay/Areas/Admin/Views/Account/Edit.cshtml", model);
        }

        [HttpPost, ParameterBasedOnFormName("save-continue", "continueEditing")]
        [FormValueRequired("save", "save-continue", "save-test")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> Edit(AccountModel model, bool continueEditing, IFormCollection form)
        {
            var account = await _accountService.GetAccountByIdAsync(model.Id);
            if (account == null)
                return RedirectToAction("List");

            if (await _storeService.GetStoreByIdAsync(model.StoreId) == null)
                ModelState.AddModelError("StoreId", await _localizationService.GetResourceAsync("Admin.EbayConnector.Account.Fields.Store.NotFound"));

            // The stored account is passed here, so the redisplayed form still shows the
            // connection state and cached policies.
            if (!ModelState.IsValid)
            {
                await PrepareReadOnlyValuesAsync(model, account);
                await PrepareListsAsync(model, account);

                return View("~/Plugins/MelveVo.Plugin.Marketplace.Ebay/Areas/Admin/Views/Account/Edit.cshtml", model);
            }

            // A snapshot of the fields that shape the listing content, taken before mapping
            // overwrites them.
            var listingContent = (account.DescriptionTemplate, account.IncludeDescription, account.IncludeImages, account.ExcludedSpecificationAttributeIds);
            // The cache is only cleared when the connection changed, so plain setting edits keep
            // cached eBay data.
            if (await MapModelToAccountAsync(model, account))
                await _ebayManager.ClearCacheAsync();

            await _accountService.UpdateAccountAsync(account);

            _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.EbayConnector.Account.Updated"));

            // Tuple equality compares each field. Turning IncludeImages from true to false resets
            // submitted listings. Changing the template from "abc" to "abc " does not, because the
            // mapping trims it back to "abc".
            if (listingContent != (account.DescriptionTemplate, account.IncludeDescription, account.IncludeImages, account.ExcludedSpecificationAttributeIds))
            {
                var count = await _listingService.ResetSubmittedAsync(account.Id);
                // Only a non-zero count produces the extra notification.
                if (count > 0)
                    _notificationService.SuccessNotification(string.Format(await _localizationService.GetResourceAsync("Admin.EbayConnector.Account.Updated.ListingsReset"), count));
            }

            // The test button is accepted by FormValueRequired but does not set continueEditing.
            // The test runs after the save, so it uses the new values, and it always returns to
            // the edit page.
            if (form.ContainsKey("save-test"))
            {
                await TestConnectionAsync(account);
                return RedirectToAction("Edit", new { id = account.Id });
            }

            return continueEditing
                ? RedirectToAction("Edit", new { id = account.Id })
                : RedirectToAction("List");
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> Connect(AccountModel model)
        {
            var account = await _accountService.GetAccountByIdAsync(model.Id);
            if (account == null)
                return RedirectToAction("List");

            if (await _storeService.GetStoreByIdAsync(model.StoreId) == null)
                ModelState.AddModelError("StoreId", await _localizationService.GetResourceAsync("Admin.EbayConnector.Account.Fields.Store.NotFound"));

            if (!ModelState.IsValid)
            {
                await PrepareReadOnlyValuesAsync(model, account);
                await PrepareListsAsync(model, account);

                return View("~/Plugins/MelveVo.Plugin.Marketplace.Ebay/Areas/Admin/Views/Account/Edit.cshtml", model);
            }

            // The form is saved before consent, so the consent request uses the values that were
            // just posted.
            if (await MapModelToAccountAsync(model, account))
                await _ebayManager.ClearCacheAsync();

            await _accountService.UpdateAccountAsync(account);

            // Checked after saving, so typed values are kept even when the keys are incomplete and
            // the administrator is sent back to the form.
            if (!EbayAccountService.HasApplicationKeys(account))
            {
                _notificationService.ErrorNotification(await _localizationService.GetResourceAsync("Admin.EbayConnector.Account.Connect.MissingCredentials"));
                return RedirectToAction("Edit", new { id = account.Id });
            }

            // Redirects the browser to whatever URL StartConsentAsync returns for the saved
            // account.
            return Redirect(await _ebayManager.StartConsentAsync(account));
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> Delete(int id)
        {
            var account = await _accountService.GetAccountByIdAsync(id);
            if (account == null)
                return RedirectToAction("List");

            // The account is deleted through the account service, and the user then returns to the
            // list.
            await _accountService.DeleteAccountAsync(account);

            _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.EbayConnector.Account.Deleted"));

            return RedirectToAction("List");
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> LoadPolicies(int id)
        {
            var account = await _accountService.GetAccountByIdAsync(id);
            if (account == null)
                return await AccountNotFoundAsync();

            // Any non-empty error text is reported as a failure. Otherwise the three counts go
            // into the message in the order fulfillment, payment, return.
            var (policies, error) = await _ebayManager.GetPoliciesAsync(account, true);
            if (!string.IsNullOrEmpty(error))
                return Json(new { success = false, message = string.Format(await _localizationService.GetResourceAsync("Admin.EbayConnector.Account.Policies.Failure"), error) });

            return Json(new
            {
                success = true,
                message = string.Format(await _localizationService.GetResourceAsync("Admin.EbayConnector.Account.Policies.Success"), policies.FulfillmentPolicies.Count, policies.PaymentPolicies.Count, policies.ReturnPolicies.Count),
                fulfillmentPolicies = PreparePolicyItems(policies.FulfillmentPolicies),
                paymentPolicies = PreparePolicyItems(policies.PaymentPolicies),
                returnPolicies = PreparePolicyItems(policies.ReturnPolicies)
            });
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> OptIn(int id)
        {
            var account = await _accountService.GetAccountByIdAsync(id);
            if (account == null)
                return await AccountNotFoundAsync();

            var error = await _ebayManager.OptInToBusinessPoliciesAsync(account);
            // An empty or null error means success, the same convention as the other AJAX actions.
            var success = string.IsNullOrEmpty(error);

            return Json(new
            {
                success,
                message = success
                    ? await _localizationService.GetResourceAsync("Admin.EbayConnector.Account.OptIn.Success")
                    : string.Format(await _localizationService.GetResourceAsync("Admin.EbayConnector.Account.OptIn.Failure"), error)
            });
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> CreateLocation(int id)
        {
            var account = await _accountService.GetAccountByIdAsync(id);
            if (account == null)
                return await AccountNotFoundAsync();

            var error = await _ebayManager.CreateInventoryLocationAsync(account);
            var success = string.IsNullOrEmpty(error);

            return Json(new
            {
                success,
                message = success
                    ? string.Format(await _localizationService.GetResourceAsync("Admin.EbayConnector.Account.Location.Success"), account.MerchantLocationKey)
                    : string.Format(await _localizationService.GetResourceAsync("Admin.EbayConnector.Account.Location.Failure"), error)
            });
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> CreateSigningKey(int id)
        {
            var account = await _accountService.GetAccountByIdAsync(id);
            if (account == null)
                return await AccountNotFoundAsync();

            var error = await _ebayManager.CreateSigningKeyAsync(account);
            var success = string.IsNullOrEmpty(error);

            return Json(new
            {
                success,
                message = success
                    ? string.Format(await _localizationService.GetResourceAsync("Admin.EbayConnector.Account.SigningKey.Success"), account.SigningKeyId)
                    : string.Format(await _localizationService.GetResourceAsync("Admin.EbayConnector.Account.SigningKey.Failure"), error)
            });
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> Disconnect(int id)
        {
            var account = await _accountService.GetAccountByIdAsync(id);
            if (account == null)
                return await AccountNotFoundAsync();

            // Reports success unconditionally once DisconnectAsync completes without throwing.
            await _ebayManager.DisconnectAsync(account);

            return Json(new { success = true, message = await _localizationService.GetResourceAsync("Admin.EbayConnector.Account.Disconnected") });
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> PreviewTemplate(int id, int storeId, string marketplaceId, bool includeDescription, bool includeImages, string descriptionTemplate, string excludedSpecificationAttributeIds, int productId)
        {
            // With no product chosen, a saved account falls back to the product of its first
            // listing. An unsaved account (id 0) has no fallback.
            if (productId <= 0 && id > 0)
            {
                var listings = await _listingService.SearchListingsAsync(id, pageSize: 1);
                productId = listings.FirstOrDefault()?.ProductId ?? 0;
            }

            if (productId <= 0)
                return Json(new { success = false, message = await _localizationService.GetResourceAsync("Admin.EbayConnector.Account.Template.NoProduct") });

            var product = await _productService.GetProductByIdAsync(productId);
            // Deleted products are rejected as if they did not exist.
            if (product == null || product.Deleted)
                return Json(new { success = false, message = await _localizationService.GetResourceAsync("Admin.EbayConnector.Account.Template.ProductNotFound") });

            // The preview is built from posted form values on an account that is never saved.
            // Parsing and then formatting the ids normalizes the posted list into the stored form.
            var account = new EbayAccount
            {
                Id = id,
                StoreId = storeId,
                MarketplaceId = marketplaceId,
                Condition = EbayDefaults.DefaultCondition,
                IncludeDescription = includeDescription,
                IncludeImages = includeImages,
                DescriptionTemplate = descriptionTemplate,
                ExcludedSpecificationAttributeIds = EbayAccountService.FormatIds(EbayAccountService.ParseIds(excludedSpecificationAttributeIds))
            };

            var (description, missingFields) = await _listingBuilder.PrepareDescriptionPreviewAsync(new EbayListingContext
            {
                Account = account,
                Marketplace = EbayDefaults.GetMarketplace(marketplaceId) ?? EbayDefaults.Marketplaces.First(),
                Store = await _storeService.GetStoreByIdAsync(storeId),
                Listing = new EbayListing { AccountId = id, ProductId = product.Id, Sku = string.IsNullOrWhiteSpace(product.Sku) ? product.Id.ToString() : product.Sku },
                Product = product
            });

            // Fields the template asked for but the product lacks are returned as warnings next to
            // the HTML.
            return Json(new { success = true, html = description, productName = product.Name, warnings = missingFields });
        }

        #endregion
    }
}
