using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Ebay.Domain;

/// <summary>
/// Represents a line item of an imported eBay order
/// </summary>
public class EbayOrderItem : BaseEntity
{
    /// <summary>
    /// Gets or sets the identifier of the import record (EbayOrder.Id)
    /// </summary>
    public int EbayOrderId { get; set; }
    public int? StoreId { get; set; }
    public string LineItemId { get; set; }
    public int OrderItemId { get; set; }
    public string ListingId { get; set; }
    public string VariationId { get; set; }
    public string Sku { get; set; }
    public int Quantity { get; set; }
    public int QuantityShipped { get; set; }
    public string FulfillmentStatus { get; set; }
}
