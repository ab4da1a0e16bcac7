/*
 * Carries one marketplace order's state to an admin panel as plain settable properties with no
 * behaviour of its own: identifiers and links, buyer, payment, fulfilment, import, tracking and
 * cancellation status, timestamps, and its line items as OrderPanelItemModel entries. Properties
 * marked with NopResourceDisplayName take their labels from the named resource keys, and the rest
 * have none.
 */
using System;
using System.Collections.Generic;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Models;

public record OrderPanelModel : BaseNopEntityModel
{
    /// <summary>
    /// Kept alongside the Id inherited from BaseNopEntityModel; nothing here ties the two together,
    /// so whoever fills the model sets each one.
    /// </summary>
    public int OrderId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Order.Account")]
    public string AccountName { get; set; }

    public string MarketplaceName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Order.EbayOrderId")]
    public string EbayOrderId { get; set; }

    public string SellerHubUrl { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Order.Buyer")]
    public string BuyerUsername { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Order.EbayStatus")]
    public string PaymentStatus { get; set; }

    public string FulfillmentStatus { get; set; }
    public string CancelState { get; set; }
    public bool FulfilledByEbay { get; set; }

    /// <summary>
    /// This numeric status sits next to the ImportStatus text, but the two are set independently,
    /// so the text can disagree with the id if only one is updated.
    /// </summary>
    public int ImportStatusId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Order.ImportStatus")]
    public string ImportStatus { get; set; }

    public int TrackingStatusId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Order.TrackingStatus")]
    public string TrackingStatus { get; set; }

    /// <summary>
    /// Nullable, so it can be left unset, and views must handle null.
    /// </summary>
    public DateTime? NextTrackingAttemptOn { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Order.CancellationStatus")]
    public string CancellationStatus { get; set; }

    public string CancelRequestId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Order.LastError")]
    public string LastError { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Order.CreationDate")]
    public DateTime? CreationDate { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Order.PiiDeletedOn")]
    public DateTime? PiiDeletedOn { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Order.Items")]
    public IList<OrderPanelItemModel> Items { get; set; } = new List<OrderPanelItemModel>();

    public bool CanSendTracking { get; set; }
    public int LogCount { get; set; }
}

public record OrderPanelItemModel : BaseNopModel
{
    public string LineItemId { get; set; }
    public string Sku { get; set; }
    public string ListingId { get; set; }
    public string ListingUrl { get; set; }
    public int Quantity { get; set; }
    public int QuantityShipped { get; set; }
    public string FulfillmentStatus { get; set; }
}
