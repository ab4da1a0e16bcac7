// Stand-in for nopCommerce (Nop.Core.Domain.Common): addresses, generic attributes, soft deletion.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Common;

/// <summary>Entity whose repository deletion only sets Deleted.</summary>
public interface ISoftDeletedEntity
{
    bool Deleted { get; set; }
}

public class Address : BaseEntity
{
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Email { get; set; }
    public string Company { get; set; }
    public int? CountryId { get; set; }
    public int? StateProvinceId { get; set; }
    public string County { get; set; }
    public string City { get; set; }
    public string Address1 { get; set; }
    public string Address2 { get; set; }
    public string ZipPostalCode { get; set; }
    public string PhoneNumber { get; set; }
    public string FaxNumber { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

public class GenericAttribute : BaseEntity
{
    public int EntityId { get; set; }
    public string KeyGroup { get; set; }
    public string Key { get; set; }
    public string Value { get; set; }
    public int StoreId { get; set; }
}

public class AddressSettings : ISettings
{
    /// <summary>
    /// True by default here; nopCommerce's AddressSettings has no initializer, so a new instance
    /// there has false.
    /// </summary>
    public bool StreetAddress2Enabled { get; set; } = true;
}
