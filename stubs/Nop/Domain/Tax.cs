// Stand-in for nopCommerce (Nop.Core.Domain.Tax): tax settings.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Tax;

public enum TaxDisplayType
{
    IncludingTax = 0,
    ExcludingTax = 10
}

public class TaxSettings : ISettings
{
    public TaxDisplayType TaxDisplayType { get; set; } = TaxDisplayType.IncludingTax;
}
