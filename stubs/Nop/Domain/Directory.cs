// Stand-in for nopCommerce (Nop.Core.Domain.Directory): currencies, countries, states.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Directory;

/// <summary>
/// Unlike nopCommerce's Currency, this stub has no LimitedToStores, display locale, rounding or
/// custom formatting members.
/// </summary>
public class Currency : BaseEntity
{
    public string Name { get; set; }
    public string CurrencyCode { get; set; }
    public decimal Rate { get; set; }
    public bool Published { get; set; }
    public int DisplayOrder { get; set; }
}

public class Country : BaseEntity
{
    public string Name { get; set; }
    public string TwoLetterIsoCode { get; set; }
    public string ThreeLetterIsoCode { get; set; }
    public bool Published { get; set; }
    public int DisplayOrder { get; set; }
}

public class StateProvince : BaseEntity
{
    public int CountryId { get; set; }
    public string Name { get; set; }
    public string Abbreviation { get; set; }
    public bool Published { get; set; }
    public int DisplayOrder { get; set; }
}

public class CurrencySettings : ISettings
{
    public int PrimaryStoreCurrencyId { get; set; }
}
