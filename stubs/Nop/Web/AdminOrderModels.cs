// Stand-in for nopCommerce (Nop.Web.Areas.Admin.Models.Orders): model of the admin order page.
using Nop.Web.Framework.Models;

namespace Nop.Web.Areas.Admin.Models.Orders;

public record OrderModel : BaseNopEntityModel
{
    public string CustomOrderNumber { get; set; }
    public string OrderStatus { get; set; }
    public int OrderStatusId { get; set; }
    public string PaymentStatus { get; set; }
    public string ShippingStatus { get; set; }
    public int ShippingStatusId { get; set; }
    public decimal OrderTotal { get; set; }
    public string CustomerEmail { get; set; }
    public DateTime CreatedOn { get; set; }
}
