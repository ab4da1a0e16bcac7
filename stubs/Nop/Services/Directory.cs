// Stand-in for nopCommerce (Nop.Services.Directory): countries, states and currencies.
using Nop.Core;
using Nop.Core.Domain.Directory;
using Nop.Data;

namespace Nop.Services.Directory;

public interface ICountryService
{
    Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode);
}

public interface IStateProvinceService
{
    Task<StateProvince> GetStateProvinceByAbbreviationAsync(string abbreviation, int? countryId = null);
    Task<IList<StateProvince>> GetStateProvincesByCountryIdAsync(int countryId, int languageId = 0, bool showHidden = false);
}

public interface ICurrencyService
{
    Task<Currency> GetCurrencyByIdAsync(int currencyId);
    Task<Currency> GetCurrencyByCodeAsync(string currencyCode);
    /// <summary>Converts an amount in the primary store currency to the target currency (through the currencies' rates).</summary>
    Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency);
}

public class CountryService(IRepository<Country> countries, IRepository<StateProvince> states) : ICountryService, IStateProvinceService
{
    public Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode) => Task.FromResult(string.IsNullOrEmpty(twoLetterIsoCode) ? null
        : countries.Table.FirstOrDefault(c => string.Equals(c.TwoLetterIsoCode, twoLetterIsoCode, StringComparison.OrdinalIgnoreCase)));

    public Task<StateProvince> GetStateProvinceByAbbreviationAsync(string abbreviation, int? countryId = null) =>
        Task.FromResult(string.IsNullOrEmpty(abbreviation) ? null : states.Table.FirstOrDefault(s =>
            string.Equals(s.Abbreviation, abbreviation, StringComparison.OrdinalIgnoreCase) && (!countryId.HasValue || s.CountryId == countryId)));

    /// <summary>
    /// languageId is ignored here, so states sort by their stored names; nopCommerce sorts by each
    /// state's localized name when a language is given.
    /// </summary>
    public Task<IList<StateProvince>> GetStateProvincesByCountryIdAsync(int countryId, int languageId = 0, bool showHidden = false) =>
        states.Table.Where(s => s.CountryId == countryId && (showHidden || s.Published))
            .OrderBy(s => s.DisplayOrder).ThenBy(s => s.Name).ToListResult();
}

public class CurrencyService(IRepository<Currency> currencies, CurrencySettings currencySettings) : ICurrencyService
{
    public Task<Currency> GetCurrencyByIdAsync(int currencyId) => currencies.GetByIdAsync(currencyId);

    public Task<Currency> GetCurrencyByCodeAsync(string currencyCode) => Task.FromResult(string.IsNullOrEmpty(currencyCode) ? null
        : currencies.Table.FirstOrDefault(c => string.Equals(c.CurrencyCode, currencyCode, StringComparison.OrdinalIgnoreCase)));

    public async Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency)
    {
        var primary = await GetCurrencyByIdAsync(currencySettings.PrimaryStoreCurrencyId)
            ?? throw new Nop.Core.NopException("Primary store currency cannot be loaded");
        if (primary.Rate == 0 || targetCurrency == null)
            throw new Nop.Core.NopException("Currency rate cannot be 0");
        return amount / primary.Rate * targetCurrency.Rate;
    }
}
