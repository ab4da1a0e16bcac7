/*
 * Holds the names and English texts of the plugin's locale resources. The nested Fields class
 * gives compile-time constant names for the validation messages of the account form, and each of
 * those names has a matching entry in Texts. Texts builds the full name-to-text map, adding one
 * generated entry per value of eight enums, and EbayPlugin passes it to
 * AddOrUpdateLocaleResourceAsync on install. On uninstall the plugin deletes resources by name
 * prefix instead of by this map, so a name added here is removed again only if it starts with one
 * of the plugin's prefixes.
 */
using System.Text.RegularExpressions;
using MelveVo.Plugin.Marketplace.Ebay.Domain;

namespace MelveVo.Plugin.Marketplace.Ebay;

/// <summary>
/// Represents the names of the plugin's locale resources used in code
/// </summary>
public static class EbayResources
{
    /// <summary>
    /// Gets the validation messages of the account fields
    /// </summary>
    public static class Fields
    {
        /// <summary>
        /// Private, so callers use only the full names below. Because this prefix and each name are
        /// const, every concatenation is done at compile time, and the names can be used in
        /// attribute arguments and switch cases. The prefix starts with
        /// Admin.MelveVo.Plugin.Marketplace.Ebay., one of the prefixes EbayPlugin deletes on
        /// uninstall, so every message named here goes with the plugin.
        /// </summary>
        private const string Prefix = "Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.";

        /// <summary>
        /// Resolves to Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.Name.Required, whose
        /// installed text asks for the account name. The constant name drops the Required suffix,
        /// as do StoreId, ClientId, ClientSecret and DefaultCarrierCode below, so whether a name
        /// ends in Required or Invalid is only visible in its value.
        /// </summary>
        public const string Name = Prefix + "Name.Required";
        /// <summary>
        /// Ends in Invalid rather than Required; the installed text reads "Select a supported
        /// marketplace.", wording that fits an empty choice as well as an unsupported one.
        /// </summary>
        public const string MarketplaceId = Prefix + "MarketplaceId.Invalid";
        /// <summary>
        /// Its text asks to select a store. The message for a store id that matches no store is a
        /// separate resource, Admin.EbayConnector.Account.Fields.Store.NotFound, which has no
        /// constant here.
        /// </summary>
        public const string StoreId = Prefix + "StoreId.Required";
        /// <summary>
        /// Together with ClientSecret this names a credential of the eBay application;
        /// Admin.EbayConnector.Account.Connect.MissingCredentials holds a combined message for
        /// connecting that also names the RuName, which has no field message of its own here.
        /// </summary>
        public const string ClientId = Prefix + "ClientId.Required";
        /// <summary>
        /// Its text asks for the Client Secret of the eBay application.
        /// </summary>
        public const string ClientSecret = Prefix + "ClientSecret.Required";
        /// <summary>
        /// Its text asks for the language as ll-CC with a hyphen, for example de-DE, the same
        /// hyphenated form shown for EbayMarketplaceInfo.Locale; the underscore form comes from
        /// InventoryLocale instead.
        /// </summary>
        public const string ContentLanguage = Prefix + "ContentLanguage.Invalid";
        /// <summary>
        /// The installed text states a limit of 20 characters for the SKU prefix.
        /// </summary>
        public const string SkuPrefix = Prefix + "SkuPrefix.Invalid";
        /// <summary>
        /// The constant is named DefaultCategory while its value ends in DefaultCategoryId.Invalid,
        /// the key of the form field. Its text says the eBay category ID is a number, the same
        /// wording as Plugins.MelveVo.EbayIntegration.Admin.InvalidCategory used on the category
        /// map.
        /// </summary>
        public const string DefaultCategory = Prefix + "DefaultCategoryId.Invalid";
        /// <summary>
        /// Its text asks for a supported item condition, so one message serves both an empty and an
        /// unsupported choice.
        /// </summary>
        public const string Condition = Prefix + "Condition.Invalid";
        /// <summary>
        /// The installed text states a limit of 36 characters for the merchant location key.
        /// </summary>
        public const string MerchantLocationKey = Prefix + "MerchantLocationKey.Invalid";
        /// <summary>
        /// Its text asks for a two-letter country code such as DE, the same form
        /// EbayMarketplaceInfo keeps in CountryCode and passes to RegionInfo.
        /// </summary>
        public const string LocationCountryCode = Prefix + "LocationCountryCode.Invalid";
        /// <summary>
        /// Its text gives the range 0 to 100 %, both ends included by the wording.
        /// </summary>
        public const string VatPercentage = Prefix + "VatPercentage.Invalid";
        /// <summary>
        /// Its text names only negative amounts as invalid, so zero stays within what it describes.
        /// </summary>
        public const string PriceMarkupAmount = Prefix + "PriceMarkupAmount.Invalid";
        /// <summary>
        /// Its text gives the range -90 to 1000 %, so a markup down to -90 %, a reduction of the
        /// price, lies inside what the message describes, while -100 % lies outside it.
        /// </summary>
        public const string PriceMarkupPercent = Prefix + "PriceMarkupPercent.Invalid";
        /// <summary>
        /// Its text names only negative reserves as invalid, so a reserve of zero stays within what
        /// it describes.
        /// </summary>
        public const string QuantityReserve = Prefix + "QuantityReserve.Invalid";
        /// <summary>
        /// Its text rejects only negative values; the field label "Maximum quantity (0 for no
        /// limit)" gives zero its own meaning.
        /// </summary>
        public const string MaxQuantity = Prefix + "MaxQuantity.Invalid";
        /// <summary>
        /// Its text rejects only negative values; the field label names it the quantity of products
        /// without stock management.
        /// </summary>
        public const string DefaultQuantity = Prefix + "DefaultQuantity.Invalid";
        /// <summary>
        /// Its text asks for a valid e-mail address; the field label calls it the e-mail of the
        /// order customer.
        /// </summary>
        public const string VirtualCustomerEmail = Prefix + "VirtualCustomerEmail.Invalid";
        /// <summary>
        /// Its text asks for the reason sent with cancellations, which the CancellationReason field
        /// label names.
        /// </summary>
        public const string CancellationReason = Prefix + "CancellationReason.Invalid";
        /// <summary>
        /// Its text asks for the carrier code sent with tracking numbers. The CarrierMapping field
        /// label describes lines of the form "shipping method = carrier code", one per line, and
        /// this field holds the code named as the default.
        /// </summary>
        public const string DefaultCarrierCode = Prefix + "DefaultCarrierCode.Required";
    }

    /// <summary>
    /// Gets the texts of the plugin's locale resources, installed with the plugin
    /// </summary>
    public static Dictionary<string, string> Texts
    {
        // Builds a new dictionary on every read, so each caller gets its own copy, and changes to
        // it do not reach later reads. The cost is rebuilding every entry and rerunning the enum
        // loop on each access.
        get
        {
            // The entries use indexer initialisers, which call the setter, so a repeated key keeps
            // its last text instead of throwing. The keys fall into several prefix families, among
            // them Admin.EbayConnector., Admin.MelveVo.Plugin.Marketplace.Ebay.,
            // Admin.Nop.Plugin.MelveVo.EBAY., MelveVo.Plugin.Marketplace.Ebay. and
            // Plugins.MelveVo.EbayIntegration. Texts with numbered placeholders expect that many
            // arguments in order; for example Run.UploadListings takes four counts, processed,
            // sent, failed and skipped, so 10, 7, 2 and 1 read "Upload: 10 processed, 7 sent, 2
            // failed, 1 skipped."
            var texts = new Dictionary<string, string>
            {
                ["Admin.EbayConnector.Account.Added"] = "The eBay account has been added.",
                ["Admin.EbayConnector.Account.Connect.MissingCredentials"] = "Enter the Client ID, the Client Secret and the RuName of the eBay application before connecting.",
                ["Admin.EbayConnector.Account.Deleted"] = "The eBay account has been deleted.",
                ["Admin.EbayConnector.Account.Disconnected"] = "The account has been disconnected from eBay.",
                ["Admin.EbayConnector.Account.Fields.Store.NotFound"] = "The store was not found.",
                ["Admin.EbayConnector.Account.Location.Failure"] = "The inventory location could not be created: {0}",
                ["Admin.EbayConnector.Account.Location.Success"] = "The inventory location {0} is ready.",
                ["Admin.EbayConnector.Account.Marketplace.Select"] = "Select a marketplace",
                ["Admin.EbayConnector.Account.NotFound"] = "The eBay account was not found.",
                ["Admin.EbayConnector.Account.OptIn.Failure"] = "Opting in to business policies failed: {0}",
                ["Admin.EbayConnector.Account.OptIn.Success"] = "The account is opted in to business policies.",
                ["Admin.EbayConnector.Account.Policies.Failure"] = "The business policies could not be loaded: {0}",
                ["Admin.EbayConnector.Account.Policies.Select"] = "Select a policy",
                ["Admin.EbayConnector.Account.Policies.Success"] = "Loaded {0} fulfillment, {1} payment and {2} return policies.",
                ["Admin.EbayConnector.Account.SigningKey.Failure"] = "The signing key could not be created: {0}",
                ["Admin.EbayConnector.Account.SigningKey.Success"] = "The signing key {0} has been created.",
                ["Admin.EbayConnector.Account.Template.NoProduct"] = "Enter the ID of a product to preview the description with.",
                ["Admin.EbayConnector.Account.Template.ProductNotFound"] = "The product was not found.",
                ["Admin.EbayConnector.Account.Test.Failure"] = "The connection test failed: {0}",
                ["Admin.EbayConnector.Account.Test.Success"] = "Connected as {0} ({1}, registered on {2}); the authorization is valid until {3}.",
                ["Admin.EbayConnector.Account.Updated"] = "The eBay account has been updated.",
                ["Admin.EbayConnector.Account.Updated.ListingsReset"] = "{0} listing(s) will be sent to eBay again with the changed content.",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.AcceptCancellationRequests"] = "Accept buyer cancellation requests",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.AccountDeletionEndpoint"] = "Account deletion endpoint",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.AccountDeletionToken"] = "Account deletion verification token",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.Active"] = "Active",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.AddVatToPrice"] = "Add VAT to the price",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.CallbackUrl"] = "OAuth accept URL",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.CancelOnEbay"] = "Cancel on eBay when the order is cancelled",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.CancellationReason"] = "Cancellation reason",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.CarrierMapping"] = "Carrier mapping (shipping method = carrier code, one per line)",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.ClientId"] = "Client ID",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.ClientSecret"] = "Client Secret",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.Condition"] = "Item condition",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.ConnectionState"] = "Connection",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.ContentLanguage"] = "Content language",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.DefaultCarrierCode"] = "Default carrier code",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.DefaultCategoryId"] = "Default eBay category",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.DefaultCategoryName"] = "Default eBay category name",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.DefaultQuantity"] = "Quantity of products without stock management",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.DescriptionTemplate"] = "Description template",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.DisplayOrder"] = "Display order",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.EbayUser"] = "eBay user",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.ExcludedSpecificationAttributes"] = "Specification attributes not sent",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.FulfillmentPolicyId"] = "Fulfillment policy",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.ImportEbayFulfilledOrders"] = "Import orders fulfilled by eBay",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.ImportOrders"] = "Import orders",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.ImportOrdersFrom"] = "Import orders created from",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.IncludeDescription"] = "Send the full description",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.IncludeImages"] = "Send the images",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.LastOrdersSync"] = "Last order import",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.ListingMode"] = "Listing mode",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.LocationAddressLine1"] = "Location address",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.LocationCity"] = "Location city",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.LocationCountryCode"] = "Location country code",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.LocationPostalCode"] = "Location postal code",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.LocationStateOrProvince"] = "Location state or province",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.MarketplaceId"] = "Marketplace",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.MaxQuantity"] = "Maximum quantity (0 for no limit)",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.MerchantLocationKey"] = "Merchant location key",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.Name"] = "Name",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.PaymentPolicyId"] = "Payment policy",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.PriceMarkupAmount"] = "Price markup amount",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.PriceMarkupPercent"] = "Price markup (%)",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.ProductKey"] = "Product value used as SKU",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.QuantityReserve"] = "Quantity kept in reserve",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.RefreshToken"] = "Refresh token",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.RegistrationMarketplaceId"] = "Registration marketplace",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.ReturnPolicyId"] = "Return policy",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.RuName"] = "RuName (eBay redirect URL name)",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.SignRequests"] = "Sign requests",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.SigningKey"] = "Signing key",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.SkuPrefix"] = "SKU prefix",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.StoreId"] = "Store",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.UnknownProductBehaviour"] = "Order lines of unknown products",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.UploadPrices"] = "Send prices",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.UploadQuantities"] = "Send quantities",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.UploadTracking"] = "Send tracking numbers",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.UseOneCustomerForAllOrders"] = "Use one customer for all orders",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.UseSandbox"] = "Use the eBay Sandbox",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.VatPercentage"] = "VAT (%)",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.VirtualCustomerEmail"] = "E-mail of the order customer",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.Name.Required"] = "Enter the name of the account.",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.MarketplaceId.Invalid"] = "Select a supported marketplace.",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.StoreId.Required"] = "Select a store.",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.ClientId.Required"] = "Enter the Client ID of the eBay application.",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.ClientSecret.Required"] = "Enter the Client Secret of the eBay application.",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.ContentLanguage.Invalid"] = "Enter the content language as ll-CC, for example de-DE.",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.SkuPrefix.Invalid"] = "The SKU prefix can have at most 20 characters.",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.DefaultCategoryId.Invalid"] = "The eBay category ID is a number.",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.Condition.Invalid"] = "Select a supported item condition.",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.MerchantLocationKey.Invalid"] = "Enter a merchant location key of at most 36 characters.",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.LocationCountryCode.Invalid"] = "Enter the country as a two-letter code, for example DE.",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.VatPercentage.Invalid"] = "The VAT is between 0 and 100 %.",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.PriceMarkupAmount.Invalid"] = "The markup amount cannot be negative.",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.PriceMarkupPercent.Invalid"] = "The markup is between -90 and 1000 %.",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.QuantityReserve.Invalid"] = "The reserve cannot be negative.",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.MaxQuantity.Invalid"] = "The maximum quantity cannot be negative.",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.DefaultQuantity.Invalid"] = "The quantity cannot be negative.",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.VirtualCustomerEmail.Invalid"] = "Enter a valid e-mail address.",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.CancellationReason.Invalid"] = "Select the reason sent with cancellations.",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.DefaultCarrierCode.Required"] = "Enter the carrier code sent with tracking numbers.",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.CategoryMap.Category"] = "Category",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.CategoryMap.EbayCategory"] = "eBay category",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.CategoryMap.InheritedCategory"] = "Inherited eBay category",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.CategoryMap.RequiredAspects"] = "Required item specifics",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.CategoryMap.Search.Account"] = "Account",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.CategoryMap.Search.CategoryName"] = "Category name",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.CategoryMap.Search.MappedOnly"] = "Mapped categories only",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Fields.ListingsPerRun"] = "Listings uploaded per run",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Fields.LogMode"] = "Log mode",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Fields.LogRetentionDays"] = "Days log entries are kept (0 keeps them all)",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Fields.MaxAttempts"] = "Attempts before giving up",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Fields.PiiRetentionDays"] = "Days buyer data is kept (0 keeps it)",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Fields.PriceQuantityPerRun"] = "Prices and quantities sent per run",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Listing.CategoryId"] = "eBay category",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Listing.EbayStatus"] = "eBay status",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Listing.LastError"] = "Last error",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Listing.LastPrice"] = "Price",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Listing.LastQuantity"] = "Quantity",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Listing.ListingId"] = "Listing ID",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Listing.OfferId"] = "Offer ID",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Listing.Product"] = "Product",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Listing.Search.Account"] = "Account",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Listing.Search.Category"] = "Category",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Listing.Search.SearchText"] = "SKU, listing or product",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Listing.Search.Status"] = "Status",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Listing.Sku"] = "SKU",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Listing.Status"] = "Status",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Listing.Type"] = "Type",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Listing.UpdatedOn"] = "Updated on",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Log.Search.Account"] = "Account",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Log.Search.CreatedFrom"] = "Created from",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Log.Search.CreatedTo"] = "Created to",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Log.Search.LogLevel"] = "Level",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Log.Search.LogType"] = "Type",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Log.Search.OrderId"] = "Order ID",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Log.Search.ProductId"] = "Product ID",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Log.Search.SearchText"] = "Text",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Order.Account"] = "Account",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Order.Buyer"] = "Buyer",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Order.CancelState"] = "Cancel state",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Order.CancellationStatus"] = "Cancellation",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Order.CreationDate"] = "Created on eBay",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Order.EbayOrderId"] = "eBay order",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Order.EbayStatus"] = "eBay status",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Order.FulfillmentStatus"] = "Fulfillment status",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Order.ImportStatus"] = "Import",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Order.Items"] = "Items",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Order.LastError"] = "Last error",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Order.OrderId"] = "Order",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Order.PaymentStatus"] = "Payment status",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Order.PiiDeletedOn"] = "Buyer data deleted on",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Order.Search.Account"] = "Account",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Order.Search.CancellationRequested"] = "Cancellation requested only",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Order.Search.CreatedFrom"] = "Created from",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Order.Search.CreatedTo"] = "Created to",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Order.Search.EbayOrderId"] = "eBay order",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Order.Search.ImportStatus"] = "Import",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Order.Search.OrderId"] = "Order ID",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Order.Search.TrackingStatus"] = "Tracking",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Order.Store"] = "Store",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Order.TrackingStatus"] = "Tracking",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Settings.SerialNumber"] = "Serial number",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Settings.StoreUrl"] = "Licensed store URL",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Settings.showDebugInfo"] = "Write debug information",
                ["Admin.Nop.Plugin.MelveVo.EBAY.Inactive"] = "inactive",
                ["Admin.Nop.Plugin.MelveVo.EBAY.Product.ListingType.ParentListing"] = "Variation listing",
                ["Admin.Nop.Plugin.MelveVo.EBAY.Product.ListingType.ProductVariant"] = "Variation",
                ["Admin.Nop.Plugin.MelveVo.EBAY.Product.ListingType.SimpleProduct"] = "Product",
                ["Admin.Nop.Plugin.MelveVo.EBAY.RateLimited"] = "eBay refused further calls over its rate limit; the rest is sent with the next run.",
                ["Admin.Nop.Plugin.MelveVo.EBAY.Status.Connected"] = "Connected as {0}",
                ["Admin.Nop.Plugin.MelveVo.EBAY.Status.Expired"] = "The authorization expired on {0}; connect the account again.",
                ["Admin.Nop.Plugin.MelveVo.EBAY.Status.ExpiresOn"] = "Connected as {0} until {1}",
                ["Admin.Nop.Plugin.MelveVo.EBAY.Status.NotConnected"] = "Not connected",
                ["Admin.Nop.Plugin.MelveVo.EBAY.Synchronize.InProgress"] = "A run of the same kind is in progress; try again in a moment.",
                ["MelveVo.Plugin.Marketplace.Ebay.OAuth.BadResponse"] = "eBay did not complete the authorization: {0}",
                ["MelveVo.Plugin.Marketplace.Ebay.OAuth.Cancelled"] = "The eBay authorization was cancelled.",
                ["MelveVo.Plugin.Marketplace.Ebay.OAuth.Success"] = "The account is connected to eBay as {0}.",
                ["MelveVo.Plugin.Marketplace.Ebay.OAuth.TestFailed"] = "The connection test failed: {0}",
                ["MelveVo.Plugin.Marketplace.Ebay.OAuth.Unknown"] = "The eBay authorization does not belong to an account or has expired; start it again.",
                ["Plugins.MelveVo.EbayIntegration.Admin.Error400"] = "The account or the category was not found.",
                ["Plugins.MelveVo.EbayIntegration.Admin.InvalidCategory"] = "The eBay category ID is a number.",
                ["Plugins.MelveVo.EbayIntegration.Admin.NoCategories"] = "No eBay category matches the search.",
                ["Plugins.MelveVo.EbayIntegration.Admin.RequiredAspects"] = "The eBay category requires these item specifics: {0}",
                ["Plugins.MelveVo.EbayIntegration.Admin.SaveMapSuccess"] = "The category map has been saved.",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.All"] = "All",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Settings.Saved"] = "The settings have been saved.",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Fields.LogMode.0"] = "Errors and warnings",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Fields.LogMode.1"] = "All entries",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Run.ImportOrders"] = "Order import: {0} processed, {1} imported or updated, {2} failed, {3} skipped.",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Run.SendTracking"] = "Tracking: {0} processed, {1} sent, {2} failed, {3} skipped.",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Run.UploadListings"] = "Upload: {0} processed, {1} sent, {2} failed, {3} skipped.",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Run.SyncPriceQuantity"] = "Price and quantity: {0} processed, {1} sent, {2} failed, {3} skipped.",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Run.RefreshListings"] = "Status check: {0} processed, {1} checked, {2} failed, {3} skipped.",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Run.RemoveListings"] = "Withdraw: {0} processed, {1} withdrawn, {2} failed, {3} skipped.",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Run.DeleteListings"] = "Delete: {0} product(s) processed, {1} deleted, {2} failed, {3} skipped.",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Listing.Link.Result"] = "Inventory link: {0} eBay item(s) newly linked, {1} already linked, {2} without a matching product.",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Product.Enqueued"] = "{0} product(s) queued for listing.",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Product.CategorySet"] = "The eBay category was set on {0} listing row(s); queue the product first when there is none.",
                ["Admin.MelveVo.Plugin.Marketplace.Ebay.Order.RetryImport.Result"] = "{0} order(s) will be imported again by the next import run.",
            };

            //the names of the enum values, split into words
            foreach (var enumType in new[] { typeof(EbayListingStatus), typeof(EbayOrderImportStatus), typeof(EbayTrackingStatus),
                typeof(EbayLogType), typeof(EbayLogLevel), typeof(ListingMode), typeof(ProductKey), typeof(UnknownProductBehaviour) })
            {
                // Each name of each listed enum gets the key Enums.<full type name>.<value name>.
                // The regex inserts a space at every point between a lower-case and an upper-case
                // letter: PendingUpload becomes "Pending Upload", while a run of capitals such as
                // SKUCode stays as it is, and no space goes after a digit. Enum.GetNames gives one
                // name per declared member, so two members sharing a value get two entries. The
                // assignment overwrites any key of the same name set above. Uninstall removes
                // these keys through the Enums.MelveVo.Plugin.Marketplace.Ebay. prefix only if the
                // enum's namespace starts with MelveVo.Plugin.Marketplace.Ebay.
                foreach (var name in Enum.GetNames(enumType))
                    texts[$"Enums.{enumType.FullName}.{name}"] = Regex.Replace(name, "(?<=[a-z])(?=[A-Z])", " ");
            }

            // The caller receives the fixed texts and the generated enum texts in one map.
            return texts;
        }
    }
}
