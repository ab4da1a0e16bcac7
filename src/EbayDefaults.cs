using Nop.Core.Caching;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelveVo.Plugin.Marketplace.Ebay;
/// <summary>
/// Represents plugin constants
/// </summary>
public class EbayDefaults
{
    #region Plugin

    /// <summary>
    /// Gets the plugin system name
    /// </summary>
    public static string SystemName => "MelveVo.EbayIntegration";

    /// <summary>
    /// Gets the resource path prefix
    /// </summary>
    public static string ResourcePrefix => "Admin.Plugins.Marketplace.Ebay";

    /// <summary>
    /// Gets the configuration route name
    /// </summary>
    public static string ConfigurationRouteName => "Plugin.Marketplace.Ebay.Configuration";

    /// <summary>
    /// Gets the OAuth callback route name
    /// </summary>
    public static string OAuthCallbackRouteName => "Plugin.Marketplace.Ebay.OAuthCallback";

    /// <summary>
    /// Gets the OAuth callback path
    /// </summary>
    public static string OAuthCallbackPath => $"{SystemName}/oauth/callback";

    /// <summary>
    /// Gets the OAuth callback path from the site root
    /// </summary>
    public static string CallbackPath => $"/{OAuthCallbackPath}";

    /// <summary>
    /// Gets the account deletion notification route name
    /// </summary>
    public static string AccountDeletionRouteName => "Plugin.Marketplace.Ebay.AccountDeletion";

    /// <summary>
    /// Gets the account deletion notification path
    /// </summary>
    public static string AccountDeletionPath => $"{SystemName}/notifications/account-deletion";

    /// <summary>
    /// Gets the account deletion notification topic
    /// </summary>
    public static string AccountDeletionTopic => "MARKETPLACE_ACCOUNT_DELETION";

    /// <summary>
    /// Gets the notification signature request header
    /// </summary>
    public static string NotificationSignatureHeader => "x-ebay-signature";

    /// <summary>
    /// Gets the maximum length of a received notification body
    /// </summary>
    public static int MaxNotificationBodyLength => 64 * 1024;

    /// <summary>
    /// Gets the maximum length of an advertised notification key identifier
    /// </summary>
    public static int MaxNotificationKeyIdLength => 200;

    /// <summary>
    /// Gets the schedule task definition of imports order
    /// </summary>
    public static (string Type, string Name, int Seconds) ImportOrdersTask =>
        ($"MelveVo.Plugin.Marketplace.Ebay.Tasks.{nameof(ImportOrdersTask)}", "eBay - import orders", 600);

    /// <summary>
    /// Gets the schedule task definition of sending tracking information
    /// </summary>
    public static (string Type, string Name, int Seconds) SendTrackingTask =>
        ($"MelveVo.Plugin.Marketplace.Ebay.Tasks.{nameof(SendTrackingTask)}", "eBay - send tracking", 600);

    /// <summary>
    /// Gets the schedule task definition of uploading listings
    /// </summary>
    public static (string Type, string Name, int Seconds) UploadListingsTask =>
        ($"MelveVo.Plugin.Marketplace.Ebay.Tasks.{nameof(UploadListingsTask)}", "eBay - upload listings", 1800);

    /// <summary>
    /// Gets the schedule task definition of synchronizing price and quantity
    /// </summary>
    public static (string Type, string Name, int Seconds) SyncPriceQuantityTask =>
        ($"MelveVo.Plugin.Marketplace.Ebay.Tasks.{nameof(SyncPriceQuantityTask)}", "eBay - sync price and quantity", 900);

    #endregion

    #region API

    /// <summary>
    /// Gets the payment method system name
    /// </summary>
    public static string PaymentMethodSystemName => SystemName;

    /// <summary>
    /// Gets the shipping rate computation method system name
    /// </summary>
    public static string ShippingRateComputationMethodSystemName => SystemName;

    /// <summary>
    /// Gets the user agent sent with the requests full of API calls
    /// </summary>
    public static string UserAgent =>
        string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} Plugin/{1} {2}", SystemName, 1.06m, "(+https://plugins.example)");

    /// <summary>
    /// Gets the API host associated with the environment
    /// </summary>
    /// <param name="sandbox">Indicates whether the Sandbox environment is used</param>
    public static string GetApiHost(bool sandbox)
    {
        return sandbox ? "https://api.sandbox.ebay.com" : "https://api.ebay.com";
    }

    /// <summary>
    /// Gets the APIZ host associated with the environment
    /// </summary>
    /// <param name="sandbox">Indicates whether the Sandbox environment is used</param>
    public static string GetApizHost(bool sandbox)
    {
        return sandbox ? "https://apiz.sandbox.ebay.com" : "https://apiz.ebay.com";
    }

    /// <summary>
    /// Gets the URL of the user authorization page
    /// </summary>
    /// <param name="sandbox">Indicates whether the Sandbox environment is used</param>
    public static string GetAuthorizeUrl(bool sandbox)
    {
        return sandbox ? "https://auth.sandbox.ebay.com/oauth2/authorize" : "https://auth.ebay.com/oauth2/authorize";
    }

    /// <summary>
    /// Gets the URL of the token endpoint for an environment
    /// </summary>
    /// <param name="sandbox">Indicates whether the Sandbox environment is used</param>
    public static string GetTokenUrl(bool sandbox)
    {
        return GetApiHost(sandbox) + "/identity/v1/oauth2/token";
    }

    /// <summary>
    /// Gets the list of scopes of User access tokens
    /// </summary>
    public static string Scopes => string.Join(" ",
        "https://api.ebay.com/oauth/api_scope",
        "https://api.ebay.com/oauth/api_scope/sell.inventory",
        "https://api.ebay.com/oauth/api_scope/sell.fulfillment",
        "https://api.ebay.com/oauth/api_scope/sell.account",
        "https://api.ebay.com/oauth/api_scope/sell.item.draft",
        "https://api.ebay.com/oauth/api_scope/commerce.identity.readonly");

    /// <summary>
    /// Gets the scope of Application tokens
    /// </summary>
    public static string ApplicationScope => "https://api.ebay.com/oauth/api_scope";

    /// <summary>
    /// Gets the request identifier response header
    /// </summary>
    public static string RequestIdHeader => "x-ebay-request-id";

    /// <summary>
    /// Gets the header of the selected marketplace
    /// </summary>
    public static string MarketplaceHeader => "X-EBAY-C-Marketplace-ID";

    /// <summary>
    /// Gets the request timeout, in seconds
    /// </summary>
    public static int RequestTimeoutSeconds => 60;

    /// <summary>
    /// Gets the maximum number of attempts for each request
    /// </summary>
    public static int MaxAttemptsPerRequest => 3;

    /// <summary>
    /// Gets the maximum length of the delay between attempts
    /// </summary>
    public static TimeSpan MaxRetryDelay => TimeSpan.FromSeconds(20);

    /// <summary>
    /// Gets the margin, in seconds, following which the access token is refreshed
    /// </summary>
    public static TimeSpan AccessTokenRenewalMargin => TimeSpan.FromSeconds(300);

    /// <summary>
    /// Gets the maximum length of the recorded message body
    /// </summary>
    public static int MaxLoggedBodyLength => 100000;

    /// <summary>
    /// Gets the path to the Identity endpoint
    /// </summary>
    public static string IdentityUserPath => "/commerce/identity/v1/user/";

    /// <summary>
    /// Gets the path to the Account endpoint
    /// </summary>
    public static string AccountPath => "/sell/account/v1";

    /// <summary>
    /// Gets the path to the category endpoint
    /// </summary>
    public static string TaxonomyPath => "/commerce/taxonomy/v1";

    /// <summary>
    /// Gets the path to the Inventory endpoint
    /// </summary>
    public static string InventoryPath => "/sell/inventory/v1/";

    /// <summary>
    /// Gets the path to the Fulfillment endpoint
    /// </summary>
    public static string FulfillmentPath => "/sell/fulfillment/v1";

    /// <summary>
    /// Gets the path to the post-order endpoint
    /// </summary>
    public static string PostOrderCancellationPath => $"/post-order/v2/cancellation";

    /// <summary>
    /// Gets the path of the signing key endpoint of the Key Management API (APIZ host)
    /// </summary>
    public static string SigningKeyPath => "/developer/key_management/v1/signing_key";

    /// <summary>
    /// Gets the path of the marketplace public key endpoint
    /// </summary>
    public static string NotificationPublicKeyPath => "/commerce/notification/v1/public_key";

    /// <summary>
    /// Gets the header of the request body digest
    /// </summary>
    public static string ApiContentDigestHeader => "Content-Digest";

    /// <summary>
    /// Gets the header of the signing key (JWE)
    /// </summary>
    public static string ApiSignatureKeyHeader => "x-ebay-signature-key";

    /// <summary>
    /// Gets the header of the signature parameters
    /// </summary>
    public static string ApiSignatureInputHeader => "Signature-Input";

    /// <summary>
    /// Gets the header of the request signature
    /// </summary>
    public static string ApiSignatureHeader => "Signature";

    /// <summary>
    /// Gets the program of policies
    /// </summary>
    public static string BusinessPolicyProgram => "SELLING_POLICY_MANAGEMENT";

    /// <summary>
    /// Gets the cache period of the category taxonomy, in minutes
    /// </summary>
    public static int TaxonomyCacheTime => 1440;

    /// <summary>
    /// Gets the cache period of the policy list, in minutes
    /// </summary>
    public static int PoliciesCacheTime => 10;

    /// <summary>
    /// Gets the cache key of the category taxonomy
    /// </summary>
    public static CacheKey CategoryTreeCacheKey => new($"{CacheKeyPrefix}.tree");

    /// <summary>
    /// Gets the cache key of suggestions by category
    /// </summary>
    public static CacheKey CategorySuggestionsCacheKey => new($"{CacheKeyPrefix}.suggestions");

    /// <summary>
    /// Gets the cache key of the aspects of a category
    /// </summary>
    public static CacheKey CategoryAspectsCacheKey => new($"{CacheKeyPrefix}.aspects");

    /// <summary>
    /// Gets the cache key of policies
    /// </summary>
    public static CacheKey PoliciesCacheKey => new($"{CacheKeyPrefix}.policies");

    /// <summary>
    /// Gets the cache key of the notification public key
    /// </summary>
    public static CacheKey NotificationPublicKeyCacheKey => new($"{CacheKeyPrefix}.notification-key");

    /// <summary>
    /// Gets the cache period of the notification public key, in minutes
    /// </summary>
    public static int NotificationPublicKeyCacheTime => 60;

    /// <summary>
    /// Gets the cache key prefix
    /// </summary>
    public static string CacheKeyPrefix => $"{SystemName}.api";

    /// <summary>
    /// Returns the marketplace by identifier
    /// </summary>
    /// <param name="marketplaceId">Marketplace identifier (for example, 'EBAY_FR')</param>
    public static EbayMarketplaceInfo GetMarketplace(string marketplaceId)
    {
        return Marketplaces.FirstOrDefault(marketplace => marketplace.Id
            .Equals(marketplaceId?.Trim(), StringComparison.InvariantCultureIgnoreCase));
    }

    /// <summary>
    /// Gets the list of supported marketplaces
    /// </summary>
    public static IReadOnlyList<EbayMarketplaceInfo> Marketplaces { get; } =
    [
        new EbayMarketplaceInfo("EBAY_US", "US", "en-US", "USD", "en", "0"),
        new EbayMarketplaceInfo("EBAY_AT", "AT", "de-AT", "EUR", "de", "30000120"),
        new EbayMarketplaceInfo("EBAY_AU", "AU", "en-AU", "AUD", "en", "15700000030"),
        new EbayMarketplaceInfo("EBAY_BE", "BE", "nl-BE", "EUR", "nl", "123"),
        new EbayMarketplaceInfo("EBAY_CA", "CA", "en-CA", "CAD", "en", "15700000031"),
        new EbayMarketplaceInfo("EBAY_CH", "CH", "de-CH", "CHF", "de", "279"),
        new EbayMarketplaceInfo("EBAY_DE", "DE", "de-DE", "EUR", "de", "84109"),
        new EbayMarketplaceInfo("EBAY_ES", "ES", "es-ES", "EUR", "es", "30400910"),
        new EbayMarketplaceInfo("EBAY_FR", "FR", "fr-FR", "EUR", "fr", "615"),
        new EbayMarketplaceInfo("EBAY_GB", "GB", "en-GB", "GBP", "en", "3"),
        new EbayMarketplaceInfo("EBAY_IE", "IE", "en-IE", "EUR", "en", "15700000029"),
        new EbayMarketplaceInfo("EBAY_IN", "IN", "en-IN", "INR", "en", "18620792036"),
        new EbayMarketplaceInfo("EBAY_IT", "IT", "it-IT", "EUR", "it", "101"),
        new EbayMarketplaceInfo("EBAY_MY", "MY", "en-MY", "MYR", "en", "15700000033"),
        new EbayMarketplaceInfo("EBAY_NL", "NL", "nl-NL", "EUR", "nl", "23"),
        new EbayMarketplaceInfo("EBAY_PH", "PH", "en-PH", "PHP", "en", "28874160037"),
        new EbayMarketplaceInfo("EBAY_PL", "PL", "pl-PL", "PLN", "pl", "71"),
        new EbayMarketplaceInfo("EBAY_SG", "SG", "en-SG", "SGD", "en", "15700000034")
    ];

    /// <summary>
    /// Gets the marketplaces whose sellers must sign their API requests
    /// </summary>
    public static string[] SignatureMarketplaces { get; } = new[]
    {
        "EBAY_CA", "EBAY_DE", "EBAY_ES", "EBAY_FR", "EBAY_GB", "EBAY_IT", "EBAY_MY", "EBAY_PH", "EBAY_PL", "EBAY_SG"
    };

    /// <summary>
    /// Gets the predefined item conditions
    /// </summary>
    public static string[] Conditions { get; } = new[]
    {
        "NEW", "LIKE_NEW", "NEW_WITH_DEFECTS", "NEW_OTHER", "NEW_WITH_BOX", "NEW_WITHOUT_BOX",
        "NEW_WITH_IMPERFECTIONS", "MANUFACTURER_REFURBISHED", "CERTIFIED_REFURBISHED",
        "EXCELLENT_REFURBISHED", "VERY_GOOD_REFURBISHED", "GOOD_REFURBISHED", "SELLER_REFURBISHED",
        "PRE_OWNED_EXCELLENT", "PRE_OWNED_FAIR"
    };

    /// <summary>
    /// Gets the values of the payment status considered pending import
    /// </summary>
    public static string[] NotImportedPaymentStatuses { get; } = new[] { "FAILED", "PENDING" };

    /// <summary>
    /// Gets the values of the payment status that allow import
    /// </summary>
    public static string[] ImportedPaymentStatuses { get; } = new[] { "PAID", "PAID_WITH_ACTION", "FULLY_REFUNDED" };

    /// <summary>
    /// Gets the frequently used CarrierCode values
    /// </summary>
    public static string[] CommonCarrierCodes { get; } = new[]
    {
        "UPS", "FEDEX", "USPS", "DHL", "TNT", "DPD", "LASERSHIP", "ONTRAC", "GLS", "ROYAL_MAIL", "YAMATO",
        "JP_POST", "CANADA_POST", "PUROLATOR", "HERMES_DE", "AUSTRALIA_POST", "POSTNL"
    };

    /// <summary>
    /// Gets the possible reasons for order cancellation
    /// </summary>
    public static string[] CancellationReasons { get; } = new[]
    {
        "OUT_OF_STOCK_OR_CANNOT_FULFILL", "ADDRESS_ISSUES", "PRODUCT_ISSUES_OTHER"
    };

    /// <summary>
    /// Gets the delays between attempts, according to the attempt number
    /// </summary>
    public static TimeSpan[] RetryDelays { get; } = new[]
    {
        TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(30),
        TimeSpan.FromHours(1), TimeSpan.FromHours(2), TimeSpan.FromHours(4),
        TimeSpan.FromHours(8), TimeSpan.FromHours(12), TimeSpan.FromHours(24)
    };

    /// <summary>
    /// Gets the characters that can serve as an end of line
    /// </summary>
    public static char[] LineSeparators { get; } = new[] { '\r', '\n' };

    #endregion

    #region Listings

    /// <summary>
    /// Gets the default item condition
    /// </summary>
    public static string DefaultCondition => "NEW";

    /// <summary>
    /// Gets the presentation format of the listing
    /// </summary>
    public static string ListingFormat => "FIXED_PRICE";

    /// <summary>
    /// Gets the duration of the listing
    /// </summary>
    public static string ListingDuration => "GTC";

    /// <summary>
    /// Gets the status of the offer upon publication
    /// </summary>
    public static string OfferStatusPublished => "PUBLISHED";

    /// <summary>
    /// Gets the status of the offer after withdrawal
    /// </summary>
    public static string OfferStatusUnpublished => "UNPUBLISHED";

    /// <summary>
    /// Gets the status of listings that can be updated
    /// </summary>
    public static string ActiveListingStatus => "active";

    /// <summary>
    /// Gets the status corresponding to ended listings
    /// </summary>
    public static string EndedListingStatus => "ended";

    /// <summary>
    /// Gets the status of ended eBay listings
    /// </summary>
    public static string EbayEndedListingStatus => "EBAY_ENDED";

    /// <summary>
    /// Gets the error message of an offer rejected due to a listing that has ended
    /// </summary>
    public static string EndedItemErrorText => "Listing has ended";

    /// <summary>
    /// Gets the number of ended listing withdrawals carried out before the offer is reset
    /// </summary>
    public static int MaxEndedOfferResets => 2;

    /// <summary>
    /// Gets the type of inventory location
    /// </summary>
    public static string LocationType => "WAREHOUSE";

    /// <summary>
    /// Gets the status of an enabled inventory location
    /// </summary>
    public static string LocationEnabledStatus => "ENABLED";

    /// <summary>
    /// Gets the format of the warehouse key (with the store identifier)
    /// </summary>
    public static string MerchantLocationKeyFormat => "Store_{0}";

    /// <summary>
    /// Gets the maximum title length
    /// </summary>
    public static int MaxTitleLength => 80;

    /// <summary>
    /// Maximum length of the item description field
    /// </summary>
    public static int MaxItemDescriptionLength => 4000;

    /// <summary>
    /// Maximum length of the listing description
    /// </summary>
    public static int MaxListingDescriptionLength => 500000;

    /// <summary>
    /// Gets the maximum number of images
    /// </summary>
    public static int MaxImages => 24;

    /// <summary>
    /// Gets the maximum number of values per aspect
    /// </summary>
    public static int MaxAspectValues => 30;

    /// <summary>
    /// Gets the maximum length of the SKU
    /// </summary>
    public static int MaxSkuLength => 50;

    /// <summary>
    /// Gets the page size when loading the inventory
    /// </summary>
    public static int InventoryItemsPageSize => 200;

    /// <summary>
    /// Gets the maximum number of inventory item pages scanned by one inventory link run
    /// </summary>
    public static int MaxLinkPagesPerClick => 25;

    /// <summary>
    /// Gets the number of products placed in the queue in a single pass
    /// </summary>
    public static int AutoEnqueuePerRun => 1000;

    /// <summary>
    /// Gets the number of eBay listings checked in a single pass
    /// </summary>
    public static int StatusRefreshPerRun => 200;

    /// <summary>
    /// Gets the minimum interval, in hours, between status checks of a listing
    /// </summary>
    public static TimeSpan StatusRefreshInterval => TimeSpan.FromHours(24);

    /// <summary>
    /// Gets the batch of products whose price and stock balance are sent to eBay in a single request
    /// </summary>
    public static int PriceQuantityPageSize => 25;

    /// <summary>
    /// Gets the maximum number of rows processed by one run started from the admin pages
    /// </summary>
    public static int MaxRowsPerAdminRequest => 50;

    /// <summary>
    /// Gets the prefix of the skipped SKU error message
    /// </summary>
    public static string SkippedSkuPrefix => "Skipped SKU:";

    /// <summary>
    /// Gets the tokens of the description template with product data
    /// </summary>
    public static IReadOnlyList<string> DescriptionTemplateTokens =>
    [
        "%Store.Name%", "%Store.Url%", "%Product.Id%", "%Product.Name%", "%Product.ShortDescription%",
        "%Product.FullDescription%", "%Product.Price%", "%Product.Images%", "%Product.Sku%", "%Product.Gtin%", "%Product.Mpn%",
        "%Product.Weight%", "%Product.Brand%"
    ];

    /// <summary>
    /// Gets an example of the description template
    /// </summary>
    public static string ExampleDescriptionTemplate => "<h1>%Product.Name%</h1><p>%Product.ShortDescription%</p>"
        + "<p>%Product.FullDescription%</p><br><p>Price: %Product.Price%</p><br>";

    #endregion

    #region Orders

    /// <summary>
    /// Gets the number of orders in a source list batch
    /// </summary>
    public static int OrdersPageSize => 200;

    /// <summary>
    /// Gets the maximum number of source list batches loaded in a single pass
    /// </summary>
    public static int MaxOrderPagesPerRun => 10;

    /// <summary>
    /// Gets the overlap of the query interval
    /// </summary>
    public static TimeSpan OrdersOverlap => TimeSpan.FromDays(2);

    /// <summary>
    /// Gets the maximum age of orders in the source list
    /// </summary>
    public static TimeSpan MaxOrdersAge => TimeSpan.FromDays(90);

    /// <summary>
    /// Gets the number of orders in a single status request
    /// </summary>
    public static int OrderIdsPerRequest => 50;

    /// <summary>
    /// Gets the maximum number of orders checked in a reconciliation pass
    /// </summary>
    public static int ReconciliationBatchSize => 100;

    /// <summary>
    /// Gets the minimum age of an order for it to be considered by reconciliation
    /// </summary>
    public static TimeSpan ReconciliationAge => TimeSpan.FromDays(7);

    /// <summary>
    /// Gets the cancellation state value when there is no cancellation
    /// </summary>
    public static string CancelStateNone => "NONE_REQUESTED";

    /// <summary>
    /// Gets the cancellation state value when the order is canceled
    /// </summary>
    public static string CancelStateCanceled => "CANCELED";

    /// <summary>
    /// Gets the FULFILLED value of the fulfillment status
    /// </summary>
    public static string FulfillmentStatusFulfilled => "FULFILLED";

    /// <summary>
    /// Gets the IN_PROGRESS value of the fulfillment status
    /// </summary>
    public static string FulfillmentStatusInProgress => "IN_PROGRESS";

    /// <summary>
    /// Gets the PaymentStatus value of a fully refunded order
    /// </summary>
    public static string PaymentStatusFullyRefunded => "FULLY_REFUNDED";

    /// <summary>
    /// Gets the PaymentStatus value of a partially refunded order
    /// </summary>
    public static string PaymentStatusPartiallyRefunded => "PARTIALLY_REFUNDED";

    /// <summary>
    /// Gets the eBay value of the fulfilled by fields
    /// </summary>
    public static string FulfilledByEbay => "EBAY";

    /// <summary>
    /// Gets the e-mail of a virtual buyer, if the e-mail was not shared
    /// </summary>
    public static string DefaultVirtualCustomerEmail => "ebay@store-buyers.example";

    /// <summary>
    /// Gets the domain of the unique e-mail of a purged buyer address
    /// </summary>
    public static string BuyerEmailDomain => "ebay.buyer";

    /// <summary>
    /// Gets the system name of the customer role
    /// </summary>
    public static string CustomerRoleSystemName => "eBay-Customers";

    /// <summary>
    /// Gets the name of the customer role
    /// </summary>
    public static string CustomerRoleName => "eBay Customers";

    /// <summary>
    /// Gets the SKU of the hidden virtual product
    /// </summary>
    public static string VirtualProductSku => "ebay-virtual";

    /// <summary>
    /// Gets the name of the hidden virtual product
    /// </summary>
    public static string VirtualProductName => "eBay product";

    /// <summary>
    /// Gets the name of the shipping rate computation method displayed during checkout
    /// </summary>
    public static string EbayFulfillmentShippingMethod => "Fulfilled by eBay";

    /// <summary>
    /// Gets the order note of an order fulfilled by eBay
    /// </summary>
    public static string OrderNoteGeneratedByEbayFulfillment => "The order is fulfilled by eBay.";

    /// <summary>
    /// Gets the order note of an order eligible for an eBay supported fulfillment
    /// </summary>
    public static string OrderNoteEbaySupportedFulfillment => "eBay supports the fulfillment of this order; the shipping label can be bought on eBay.";

    /// <summary>
    /// Gets the text replacing the removed personal data
    /// </summary>
    public static string PiiRemovedText => "eBay buyer";

    /// <summary>
    /// Gets the prefix of every order note the plugin adds
    /// </summary>
    public static string OrderNotePrefix => "[eBay] ";

    /// <summary>
    /// Gets the prefix of the buyer's message
    /// </summary>
    public static string BuyerNotePrefix => "Buyer";

    /// <summary>
    /// Gets the eBay error message about the buyer's account deletion
    /// </summary>
    public static string BuyerAccountDeletedError => "Buyer account is deleted";

    /// <summary>
    /// Gets the number of orders whose buyer data is cleaned up in a single pass
    /// </summary>
    public static int PiiCleanupBatchSize => 500;

    /// <summary>
    /// Gets a period before the expiration of the refresh token about which to record a warning
    /// </summary>
    public static TimeSpan RefreshTokenWarningPeriod => TimeSpan.FromDays(30);

    /// <summary>
    /// Gets the carrier code by default
    /// </summary>
    public static string DefaultCarrierCode => "OTHER";

    /// <summary>
    /// Gets the maximum number of order records processed by one tracking or cancellation pass
    /// </summary>
    public static int TrackingBatchSize => 100;

    /// <summary>
    /// Gets the reason for order cancellation by default
    /// </summary>
    public static string DefaultCancellationReason => "OUT_OF_STOCK_OR_CANNOT_FULFILL";

    /// <summary>
    /// Gets the status of a cancellation queued to be sent to eBay
    /// </summary>
    public static string CancellationPending => "PENDING";

    /// <summary>
    /// Gets the status of a buyer's cancellation request approved on eBay
    /// </summary>
    public static string CancellationApproved => "APPROVED";

    /// <summary>
    /// Gets the status of a cancellation sent to eBay
    /// </summary>
    public static string CancellationSent => "SENT";

    /// <summary>
    /// Gets the status of a cancellation that could not be sent to or approved on eBay
    /// </summary>
    public static string CancellationFailed => "FAILED";

    /// <summary>
    /// Gets the cancellation executor value among buyers
    /// </summary>
    public static string CancelInitiatorBuyer => "BUYER";

    /// <summary>
    /// Gets the query value of a triggered request
    /// </summary>
    public static string CancelRequestStateRequested => "REQUESTED";

    #endregion

    #region Security

    /// <summary>
    /// Gets the encryption scheme of the webhook signing key
    /// </summary>
    public static string SigningKeyCipher => "RSA";

    /// <summary>
    /// Gets the margin, in days, following which the key is renewed
    /// </summary>
    public static TimeSpan SigningKeyRenewalMargin => TimeSpan.FromDays(7);

    #endregion

    #region Runs

    /// <summary>
    /// Gets how long a manual run waits for a running synchronization of the same kind
    /// </summary>
    public static TimeSpan ManualRunWait => TimeSpan.FromSeconds(60);

    /// <summary>
    /// Gets the lifetime of the pending request to connect to eBay
    /// </summary>
    public static TimeSpan OAuthStateLifetime => TimeSpan.FromMinutes(15);

    #endregion

    #region Order attributes

    /// <summary>
    /// Gets the prefix of names of generic attributes
    /// </summary>
    public static string GenericAttributePrefix => "MelveVo.Plugin.Marketplace.Ebay.";

    /// <summary>
    /// Gets the name of the attribute with the shipping fulfillment identifier
    /// </summary>
    public static string ShipmentFulfillmentIdAttribute => $"{GenericAttributePrefix}ShipmentFulfillmentId";

    /// <summary>
    /// Gets the name of the attribute of a shipment sent to eBay
    /// </summary>
    public static string ShipmentSentAttribute => $"{GenericAttributePrefix}ShipmentSent";
    #endregion

    #region Texts

    /// <summary>
    /// Gets the separator between the name and the identifier of an option
    /// </summary>
    public static string OptionItemSeparator => " - ";

    /// <summary>
    /// Gets the text after the identifier of an option
    /// </summary>
    public static string OptionItemSuffix => string.Empty;

    /// <summary>
    /// Gets the format of a listing status count (status, count)
    /// </summary>
    public static string StatusCountFormat => "{0}: {1}";

    /// <summary>
    /// Gets the separator between listing status counts
    /// </summary>
    public static string StatusCountSeparator => ", ";

    /// <summary>
    /// Represents the messages of the connection and set-up log entries
    /// </summary>
    public static class Log
    {
        public static string ClientIdClientSecretRequired => "The account is not connected: set the Client ID and the Client Secret and connect it to eBay first.";
        public static string ConnectionAuthorizationDenied => "The eBay authorization was declined.";
        public static string ConnectionAuthorizationFailedPrefix => "The eBay authorization failed: ";
        public static string ConnectionAuthorized => "The eBay authorization is complete; the refresh token is valid until";
        public static string ConnectionDisconnected => "The account was disconnected from eBay.";
        public static string PoliciesFailedPrefix => "Loading the business policies failed: ";
        public static string PoliciesLoadedPrefix => "Business policies loaded for ";
        public static string PoliciesLoadedFulfillmentMiddle => "fulfillment, ";
        public static string PoliciesLoadedPaymentMiddle => "payment and ";
        public static string PoliciesLoadedSuffix => " return policies.";
        public static string OptInFailedPrefix => "Opting in to business policies failed: ";
        public static string OptInAlreadyRegistered => "The account is already opted in to business policies.";
        public static string OptInSuccess => "The account is opted in to business policies.";
        public static string MerchantLocationKeyRequired => "Set the merchant location key first.";
        public static string MerchantLocationRequired => "Set the country of the location and either its postal code or its city and state first.";
        public static string InventoryLocationPrefix => "Inventory location '";
        public static string InventoryLocationCreateFailedPrefix => "' could not be created: ";
        public static string InventoryLocationAlreadyExists => "' already exists.";
        public static string InventoryLocationCreatedSuffix => "' was created.";
    }

    #endregion

    #region Hints

    #region Configuration
    /// <summary>
    /// Gets the name of the attribute that stores the state of showing the general settings block
    /// </summary>
    public static string HideGeneralBlock => "MelveVo.EbayIntegration.Configuration-HideGeneralBlock";

    /// <summary>
    /// Gets the name of the attribute that stores the state of showing the task settings block
    /// </summary>
    public static string HideTasksBlock => "MelveVo.EbayIntegration.Configuration-HideTasksBlock";

    /// <summary>
    /// Gets the name of the attribute that stores the state of showing the license settings block
    /// </summary>
    public static string HideLicenseBlock => "MelveVo.EbayIntegration.Configuration-HideLicenseBlock";

    /// <summary>
    /// Gets the name of the attribute that stores the state of showing the listing search settings block
    /// </summary>
    public static string HideListingSearchBlock => "MelveVo.EbayIntegration.Configuration-HideListingSearchBlock";

    /// <summary>
    /// Gets the name of the attribute that stores the state of showing the order search settings block
    /// </summary>
    public static string HideOrderSearchBlock => "MelveVo.EbayIntegration.Configuration-HideOrderSearchBlock";

    /// <summary>
    /// Gets the name of the attribute that stores the state of showing the log search settings block
    /// </summary>
    public static string HideLogSearchBlock => "MelveVo.EbayIntegration.Configuration-HideLogSearchBlock";
    #endregion

    #region Product
    /// <summary>
    /// Gets the name of the attribute that stores the state of showing the product settings block
    /// </summary>
    public static string HideProductBlock => "MelveVo.EbayIntegration.Product-HideProductBlock";
    #endregion

    #region Category
    /// <summary>
    /// Gets the name of the attribute that stores the state of showing the category settings block
    /// </summary>
    public static string HideCategoryBlock => "MelveVo.EbayIntegration.Category-HideCategoryBlock";
    #endregion

    #region Order
    /// <summary>
    /// Gets the name of the attribute that stores the state of showing the order settings block
    /// </summary>
    public static string HideOrderBlock => "MelveVo.EbayIntegration.Order-HideOrderBlock";
    #endregion

    #endregion
}
