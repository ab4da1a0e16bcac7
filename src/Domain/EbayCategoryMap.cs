using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Ebay.Domain;

/// <summary>
/// Represents the eBay category of a nopCommerce category for an account
/// </summary>
public class EbayCategoryMap : BaseEntity
{
    public int AccountId { get; set; }
    public int? StoreId { get; set; }
    public int CategoryId { get; set; }
    public string EbayCategoryId { get; set; }
    public string EbayCategoryName { get; set; }
}
