/*
 * Stores one eBay seller account and its store as a database entity: connection and OAuth
 * credentials, listing rules, and order-import rules. ListingMode, ProductKey and
 * UnknownProductBehaviour are typed views over the int columns ListingModeId, ProductKeyId and
 * UnknownProductBehaviourId, and only those columns hold the values. A new account has all three
 * columns at 0, which reads as Manual, Sku and CreateUnpublishedProduct.
 */
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Ebay.Domain;

/// <summary>
/// Represents an eBay seller account connected to a store
/// </summary>
public class EbayAccount : BaseEntity
{
    public string Name { get; set; }
    public bool Active { get; set; }
    public int StoreId { get; set; }
    public int DisplayOrder { get; set; }
    public string MarketplaceId { get; set; }
    public bool UseSandbox { get; set; }

    #region Connection

    public string ClientId { get; set; }
    public string ClientSecret { get; set; }
    public string RuName { get; set; }
    public string RefreshToken { get; set; }
    public DateTime? RefreshTokenExpiresOnUtc { get; set; }
    public string ContentLanguage { get; set; }
    public bool SignRequests { get; set; }
    public string SigningKeyId { get; set; }
    public string SigningKeyJwe { get; set; }
    public string SigningPrivateKey { get; set; }
    public DateTime? SigningKeyExpiresOnUtc { get; set; }
    public string OAuthState { get; set; }
    public DateTime? OAuthStateCreatedUtc { get; set; }
    public string EbayUserId { get; set; }
    public string EbayUsername { get; set; }
    public string RegistrationMarketplaceId { get; set; }

    #endregion

    #region Listings

    /// <summary>
    /// Read and written through ListingMode; the default 0 means Manual.
    /// </summary>
    public int ListingModeId { get; set; }
    /// <summary>
    /// Read and written through ProductKey; the default 0 means Sku.
    /// </summary>
    public int ProductKeyId { get; set; }
    public string SkuPrefix { get; set; }
    public string DefaultCategoryId { get; set; }
    public string DefaultCategoryName { get; set; }
    public string Condition { get; set; }
    public string ExcludedSpecificationAttributeIds { get; set; }
    public bool IncludeImages { get; set; }
    public bool IncludeDescription { get; set; }
    public string DescriptionTemplate { get; set; }
    public string FulfillmentPolicyId { get; set; }
    public string PaymentPolicyId { get; set; }
    public string ReturnPolicyId { get; set; }
    public decimal? VatPercentage { get; set; }
    public bool AddVatToPrice { get; set; }
    public string MerchantLocationKey { get; set; }
    public string LocationAddressLine1 { get; set; }
    public string LocationCity { get; set; }
    public string LocationStateOrProvince { get; set; }
    public string LocationPostalCode { get; set; }
    public string LocationCountryCode { get; set; }
    public bool UploadPrices { get; set; }
    public decimal PriceMarkupAmount { get; set; }
    public decimal PriceMarkupPercent { get; set; }
    public bool UploadQuantities { get; set; }
    public int QuantityReserve { get; set; }
    public int MaxQuantity { get; set; }
    public int DefaultQuantity { get; set; }

    #endregion

    #region Orders

    public bool ImportOrders { get; set; }
    public DateTime? ImportOrdersFromUtc { get; set; }
    public DateTime? LastOrdersSyncUtc { get; set; }
    public bool ImportEbayFulfilledOrders { get; set; }
    public bool UseOneCustomerForAllOrders { get; set; }
    public string VirtualCustomerEmail { get; set; }
    /// <summary>
    /// Read and written through UnknownProductBehaviour; the default 0 means
    /// CreateUnpublishedProduct.
    /// </summary>
    public int UnknownProductBehaviourId { get; set; }
    public bool AcceptCancellationRequests { get; set; }
    public bool CancelOnEbay { get; set; }
    public string CancellationReason { get; set; }
    public bool UploadTracking { get; set; }
    public string DefaultCarrierCode { get; set; }
    public string CarrierMapping { get; set; }

    #endregion

    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }

    /// <summary>
    /// The casts do not check their input, so any stored number reads back as an enum value, even
    /// one with no named member.
    /// </summary>
    public ListingMode ListingMode
    {
        get => (ListingMode)ListingModeId;
        set => ListingModeId = (int)value;
    }

    public ProductKey ProductKey
    {
        get => (ProductKey)ProductKeyId;
        set => ProductKeyId = (int)value;
    }

    public UnknownProductBehaviour UnknownProductBehaviour
    {
        get => (UnknownProductBehaviour)UnknownProductBehaviourId;
        set => UnknownProductBehaviourId = (int)value;
    }
}
