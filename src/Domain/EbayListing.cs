/*
 * Stores the listing row for one product or attribute combination under one account, with eBay's
 * offer and listing ids, retry bookkeeping, and the last price and quantity sent. Status is a
 * typed view over StatusId, the column the admin listing grid filters on.
 */
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Ebay.Domain;

/// <summary>
/// Represents a product (or one attribute combination) listed on eBay for an account
/// </summary>
public class EbayListing : BaseEntity
{
    public int AccountId { get; set; }
    public int? StoreId { get; set; }
    public int ProductId { get; set; }
    public int CombinationId { get; set; }
    public bool IsParent { get; set; }
    public string Sku { get; set; }
    public string InventoryItemGroupKey { get; set; }
    /// <summary>
    /// The default 0 reads as Pending through Status, and the admin grid uses -1 for 'no status
    /// filter'.
    /// </summary>
    public int StatusId { get; set; }
    public string OfferId { get; set; }
    public string ListingId { get; set; }
    public string OfferStatus { get; set; }
    public string ListingStatus { get; set; }
    public string CategoryId { get; set; }
    public bool CategoryOverride { get; set; }
    public string DataHash { get; set; }
    public decimal? LastPrice { get; set; }
    public int? LastQuantity { get; set; }
    public string LastError { get; set; }
    public string LastIssues { get; set; }
    public int Attempts { get; set; }
    public DateTime? NextAttemptOnUtc { get; set; }
    public DateTime? SubmittedOnUtc { get; set; }
    public DateTime? LastStatusCheckUtc { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }

    public EbayListingStatus Status
    {
        get => (EbayListingStatus)StatusId;
        set => StatusId = (int)value;
    }
}
