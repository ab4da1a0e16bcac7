/*
 * Carries one seller account's settings between the admin edit form and the code that fills and
 * reads it. It is a record derived from the nopCommerce entity model base, which contributes the
 * Id. Most editable values come in pairs: a scalar property that binds the chosen value, and an
 * IList<SelectListItem> that supplies the drop-down options. The constructor leaves those option
 * lists empty, so they must be filled before the view renders. Labels come from locale resources
 * keyed by the NopResourceDisplayName strings, and editor templates are picked by the DataType and
 * UIHint attributes.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Models;

/// <summary>Admin-panel model for a single eBay account.</summary>
public record AccountModel : BaseNopEntityModel
{
    /// <summary>
    /// Creating every collection here means a freshly constructed model never exposes a null list,
    /// so a view can enumerate options or excluded ids without null checks. A caller with nothing
    /// to offer simply leaves a list empty.
    /// </summary>
    public AccountModel()
    {
        AvailableStores = new List<SelectListItem>();
        AvailableMarketplaces = new List<SelectListItem>();
        AvailableListingModes = new List<SelectListItem>();
        AvailableProductKeys = new List<SelectListItem>();
        AvailableConditions = new List<SelectListItem>();
        // Unlike the neighbouring option lists, this one holds selections, not options: the int
        // ids picked in a multi-select, matched against the Value strings of
        // AvailableSpecificationAttributes.
        ExcludedSpecificationAttributeIds = new List<int>();
        AvailableSpecificationAttributes = new List<SelectListItem>();
        AvailableFulfillmentPolicies = new List<SelectListItem>();
        AvailablePaymentPolicies = new List<SelectListItem>();
        AvailableReturnPolicies = new List<SelectListItem>();
        AvailableUnknownProductBehaviours = new List<SelectListItem>();
        AvailableCancellationReasons = new List<SelectListItem>();
    }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.Name")]
    public string Name { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.Active")]
    public bool Active { get; set; }

    /// <summary>
    /// StoreId is an int, but SelectListItem values are strings, so the binder converts the
    /// selected Value text into this int. Store options must therefore carry numeric values, for
    /// example Value "2" binding to StoreId 2.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.StoreId")]
    public int StoreId { get; set; }
    public IList<SelectListItem> AvailableStores { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.DisplayOrder")]
    public int DisplayOrder { get; set; }

    /// <summary>
    /// MarketplaceId is a string key rather than an int, so the options in AvailableMarketplaces
    /// carry the same text as their Value and bind without conversion.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.MarketplaceId")]
    public string MarketplaceId { get; set; }
    public IList<SelectListItem> AvailableMarketplaces { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.UseSandbox")]
    public bool UseSandbox { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.ClientId")]
    public string ClientId { get; set; }

    /// <summary>
    /// NoTrim turns off nopCommerce's string trimming on bind, so leading or trailing spaces typed
    /// into the secret reach the model unchanged. DataType.Password makes the default editor render
    /// a masked input.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.ClientSecret")]
    [NoTrim]
    [DataType(DataType.Password)]
    public string ClientSecret { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.RuName")]
    public string RuName { get; set; }

    /// <summary>
    /// Gets the same binding treatment as ClientSecret: it is not trimmed and is masked in the
    /// editor.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.RefreshToken")]
    [NoTrim]
    [DataType(DataType.Password)]
    public string RefreshToken { get; set; }

    /// <summary>
    /// These plain flags have no display name and report presence only. A form can use them to show
    /// that a secret or token is already stored without placing that value in the masked fields.
    /// </summary>
    public bool HasClientSecret { get; set; }
    public bool HasRefreshToken { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.ContentLanguage")]
    public string ContentLanguage { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.SignRequests")]
    public bool SignRequests { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.CallbackUrl")]
    public string CallbackUrl { get; set; }
    /// <summary>
    /// Derived companion of CallbackUrl with no label of its own; nothing in this type sets it, so
    /// whoever fills CallbackUrl has to set this flag alongside it.
    /// </summary>
    public bool CallbackUrlIsHttps { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.AccountDeletionEndpoint")]
    public string AccountDeletionEndpoint { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.AccountDeletionToken")]
    public string AccountDeletionToken { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.ConnectionState")]
    public string ConnectionState { get; set; }
    /// <summary>
    /// ConnectionStateCss pairs with ConnectionState as a style class for that text, and both are
    /// set by whoever builds the model. IsConnected carries a bool the view can branch on.
    /// </summary>
    public string ConnectionStateCss { get; set; }
    public bool IsConnected { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.EbayUser")]
    public string EbayUsername { get; set; }

    /// <summary>
    /// Has no display name, unlike EbayUsername, so it travels with the shown user name rather than
    /// being labelled on its own.
    /// </summary>
    public string EbayUserId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.RegistrationMarketplaceId")]
    public string RegistrationMarketplaceId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.SigningKey")]
    public string SigningKeyId { get; set; }

    /// <summary>
    /// Nullable, so a missing expiry is null rather than DateTime.MinValue, independent of whether
    /// SigningKeyId is set.
    /// </summary>
    public DateTime? SigningKeyExpiresOn { get; set; }

    /// <summary>
    /// The int id is chosen from AvailableListingModes. The ListingMode string near the end is a
    /// separate text field, so setting one does not update the other.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.ListingMode")]
    public int ListingModeId { get; set; }
    public IList<SelectListItem> AvailableListingModes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.ProductKey")]
    public int ProductKeyId { get; set; }
    public IList<SelectListItem> AvailableProductKeys { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.SkuPrefix")]
    public string SkuPrefix { get; set; }

    /// <summary>
    /// The id and DefaultCategoryName bind independently, so nothing in this model keeps the name
    /// in step with the id.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.DefaultCategoryId")]
    public string DefaultCategoryId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.DefaultCategoryName")]
    public string DefaultCategoryName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.Condition")]
    public string Condition { get; set; }
    public IList<SelectListItem> AvailableConditions { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.ExcludedSpecificationAttributes")]
    public IList<int> ExcludedSpecificationAttributeIds { get; set; }
    public IList<SelectListItem> AvailableSpecificationAttributes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.IncludeImages")]
    public bool IncludeImages { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.IncludeDescription")]
    public bool IncludeDescription { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.DescriptionTemplate")]
    public string DescriptionTemplate { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.FulfillmentPolicyId")]
    public string FulfillmentPolicyId { get; set; }
    public IList<SelectListItem> AvailableFulfillmentPolicies { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.PaymentPolicyId")]
    public string PaymentPolicyId { get; set; }
    public IList<SelectListItem> AvailablePaymentPolicies { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.ReturnPolicyId")]
    public string ReturnPolicyId { get; set; }
    public IList<SelectListItem> AvailableReturnPolicies { get; set; }

    /// <summary>
    /// With the DecimalNullable editor, an empty box binds to null, which stays distinct from an
    /// explicit 0 percent. AddVatToPrice is a separate switch and does not depend on this value
    /// being set.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.VatPercentage")]
    [UIHint("DecimalNullable")]
    public decimal? VatPercentage { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.AddVatToPrice")]
    public bool AddVatToPrice { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.MerchantLocationKey")]
    public string MerchantLocationKey { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.LocationAddressLine1")]
    public string LocationAddressLine1 { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.LocationCity")]
    public string LocationCity { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.LocationStateOrProvince")]
    public string LocationStateOrProvince { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.LocationPostalCode")]
    public string LocationPostalCode { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.LocationCountryCode")]
    public string LocationCountryCode { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.UploadPrices")]
    public bool UploadPrices { get; set; }

    /// <summary>
    /// Both markup values are non-nullable decimals, so a new model starts with 0 for each. This
    /// model does not define how the two are combined.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.PriceMarkupAmount")]
    public decimal PriceMarkupAmount { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.PriceMarkupPercent")]
    public decimal PriceMarkupPercent { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.UploadQuantities")]
    public bool UploadQuantities { get; set; }

    /// <summary>
    /// The three quantity settings are plain ints with no Range attribute, so this model places no
    /// bounds on them, and each starts at 0 on a new model.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.QuantityReserve")]
    public int QuantityReserve { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.MaxQuantity")]
    public int MaxQuantity { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.DefaultQuantity")]
    public int DefaultQuantity { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.ImportOrders")]
    public bool ImportOrders { get; set; }

    /// <summary>
    /// The DateTimeNullable editor lets the date be left empty, binding to null instead of
    /// DateTime.MinValue.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.ImportOrdersFrom")]
    [UIHint("DateTimeNullable")]
    public DateTime? ImportOrdersFrom { get; set; }

    /// <summary>
    /// Has no editor hint, unlike ImportOrdersFrom, and stays null until a sync time is supplied.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.LastOrdersSync")]
    public DateTime? LastOrdersSync { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.ImportEbayFulfilledOrders")]
    public bool ImportEbayFulfilledOrders { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.UseOneCustomerForAllOrders")]
    public bool UseOneCustomerForAllOrders { get; set; }

    /// <summary>
    /// A single address is held whatever UseOneCustomerForAllOrders says; the model does not tie
    /// the two fields together.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.VirtualCustomerEmail")]
    public string VirtualCustomerEmail { get; set; }

    /// <summary>
    /// Uses the same int-id-plus-options pairing as ListingModeId, with numeric option values from
    /// AvailableUnknownProductBehaviours.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.UnknownProductBehaviour")]
    public int UnknownProductBehaviourId { get; set; }
    public IList<SelectListItem> AvailableUnknownProductBehaviours { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.AcceptCancellationRequests")]
    public bool AcceptCancellationRequests { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.CancelOnEbay")]
    public bool CancelOnEbay { get; set; }

    /// <summary>
    /// A string key chosen from AvailableCancellationReasons, kept regardless of the two
    /// cancellation switches above.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.CancellationReason")]
    public string CancellationReason { get; set; }
    public IList<SelectListItem> AvailableCancellationReasons { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.UploadTracking")]
    public bool UploadTracking { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.DefaultCarrierCode")]
    public string DefaultCarrierCode { get; set; }

    /// <summary>
    /// A single free-text string paired with DefaultCarrierCode. This model defines no format for
    /// it and does not parse it.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Account.Fields.CarrierMapping")]
    public string CarrierMapping { get; set; }

    /// <summary>
    /// StoreName, MarketplaceName and ListingMode have no display-name attributes and carry
    /// readable text for values also held as ids above. Nothing here derives them from those ids.
    /// </summary>
    public string StoreName { get; set; }
    public string MarketplaceName { get; set; }
    public string ListingMode { get; set; }

    /// <summary>
    /// A preformatted string rather than numbers, so any counting or formatting happens before the
    /// model is filled.
    /// </summary>
    public string ListingCounts { get; set; }
}
