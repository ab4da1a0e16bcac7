using System;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Models;

#region EbayOrderModel

/// <summary>
/// Represents an Ebay order model
/// </summary>
public record EbayOrderModel : BaseNopEntityModel
{
    #region Properties

    /// <summary>
    /// Gets or sets the account id
    /// </summary>
    public int AccountId { get; set; }

    /// <summary>
    /// Gets or sets the account name
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Order.Account")]
    public string AccountName { get; set; }

    /// <summary>
    /// Gets or sets the Ebay order id
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Order.EbayOrderId")]
    public string EbayOrderId { get; set; }

    /// <summary>
    /// Gets or sets the Seller Hub URL
    /// </summary>
    public string SellerHubUrl { get; set; }

    /// <summary>
    /// Gets or sets the order id
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Order.OrderId")]
    public int OrderId { get; set; }

    /// <summary>
    /// Gets or sets the custom order number
    /// </summary>
    public string CustomOrderNumber { get; set; }

    /// <summary>
    /// Gets or sets the store name
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Order.Store")]
    public string StoreName { get; set; }

    /// <summary>
    /// Gets or sets the buyer username
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Order.Buyer")]
    public string BuyerUsername { get; set; }

    /// <summary>
    /// Gets or sets the payment status
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Order.PaymentStatus")]
    public string PaymentStatus { get; set; }

    /// <summary>
    /// Gets or sets the fulfillment status
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Order.FulfillmentStatus")]
    public string FulfillmentStatus { get; set; }

    /// <summary>
    /// Gets or sets the cancel state
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Order.CancelState")]
    public string CancelState { get; set; }

    /// <summary>
    /// Gets or sets the cancellation status
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Order.CancellationStatus")]
    public string CancellationStatus { get; set; }

    /// <summary>
    /// Gets or sets the creation date
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Order.CreationDate")]
    public DateTime? CreationDate { get; set; }

    /// <summary>
    /// Gets or sets the import status id
    /// </summary>
    public int ImportStatusId { get; set; }

    /// <summary>
    /// Gets or sets the import status name
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Order.ImportStatus")]
    public string ImportStatus { get; set; }

    /// <summary>
    /// Gets or sets the tracking status id
    /// </summary>
    public int TrackingStatusId { get; set; }

    /// <summary>
    /// Gets or sets the tracking status name
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Order.TrackingStatus")]
    public string TrackingStatus { get; set; }

    /// <summary>
    /// Gets or sets the next tracking attempt on
    /// </summary>
    public DateTime? NextTrackingAttemptOn { get; set; }

    /// <summary>
    /// Gets or sets the last error
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Ebay.Order.LastError")]
    public string LastError { get; set; }

    /// <summary>
    /// Gets or sets the updated on date
    /// </summary>
    public DateTime UpdatedOn { get; set; }

    #endregion
}

#endregion
