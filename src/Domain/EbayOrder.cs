/*
 * Records the import of one eBay order for an account: the linked order, the buyer, the eBay
 * status strings as received, and the import and tracking states the orders page filters on.
 * ImportStatus and TrackingStatus are typed views over their Id columns, and both default to 0,
 * which means Imported and NotRequired.
 */
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Ebay.Domain;

/// <summary>
/// Represents the import record of an eBay order
/// </summary>
public class EbayOrder : BaseEntity
{
    public int AccountId { get; set; }
    public int StoreId { get; set; }
    public string EbayOrderId { get; set; }
    public int OrderId { get; set; }
    public string BuyerUsername { get; set; }
    public string PaymentStatus { get; set; }
    public string FulfillmentStatus { get; set; }
    public string CancelState { get; set; }
    public bool FulfilledByEbay { get; set; }
    /// <summary>
    /// Nullable; the orders grid shows no creation date when it is missing.
    /// </summary>
    public DateTime? CreationDateUtc { get; set; }
    public DateTime? LastModifiedDateUtc { get; set; }
    public int ImportStatusId { get; set; }
    public int TrackingStatusId { get; set; }
    public int TrackingAttempts { get; set; }
    public DateTime? NextTrackingAttemptOnUtc { get; set; }
    public string CancellationStatus { get; set; }
    public string CancelRequestId { get; set; }
    public string LastError { get; set; }
    public DateTime? PiiDeletedOnUtc { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }

    public EbayOrderImportStatus ImportStatus
    {
        get => (EbayOrderImportStatus)ImportStatusId;
        set => ImportStatusId = (int)value;
    }

    public EbayTrackingStatus TrackingStatus
    {
        get => (EbayTrackingStatus)TrackingStatusId;
        set => TrackingStatusId = (int)value;
    }
}
