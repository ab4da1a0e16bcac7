// Stand-in for nopCommerce (Nop.Web.Areas.Admin.Models.Catalog): models of the admin product and category pages.
using Nop.Web.Framework.Models;

namespace Nop.Web.Areas.Admin.Models.Catalog;

public record ProductModel : BaseNopEntityModel
{
    public string Name { get; set; }
    public string Sku { get; set; }
    public decimal Price { get; set; }
    public int StockQuantity { get; set; }
    public bool Published { get; set; }
}

public record CategoryModel : BaseNopEntityModel
{
    public string Name { get; set; }
    public bool Published { get; set; }
}
