using System.Globalization;

namespace MelveVo.Plugin.Marketplace.Ebay;

/// <summary>
/// Represents an eBay marketplace
/// </summary>
public class EbayMarketplaceInfo
{
    public EbayMarketplaceInfo(string id, string countryCode, string locale, string currencyCode, string language, string code)
    {
        Id = id;
        CountryCode = countryCode;
        Locale = locale;
        CurrencyCode = currencyCode;
        Language = language;
        Code = code;
    }

    /// <summary>
    /// Gets the marketplace identifier (for example, 'EBAY_DE')
    /// </summary>
    public string Id { get; }

    /// <summary>
    /// Gets the two-letter country code
    /// </summary>
    public string CountryCode { get; }

    /// <summary>
    /// Gets the locale of the marketplace (for example, 'de-DE')
    /// </summary>
    public string Locale { get; }

    /// <summary>
    /// Gets the currency code of the marketplace
    /// </summary>
    public string CurrencyCode { get; }

    /// <summary>
    /// Gets the language code of the marketplace
    /// </summary>
    public string Language { get; }

    /// <summary>
    /// Gets the eBay code of the marketplace
    /// </summary>
    public string Code { get; }

    /// <summary>
    /// Gets the locale in the form the Inventory API expects (for example, 'de_DE')
    /// </summary>
    public string InventoryLocale => Locale.Replace('-', '_');

    /// <summary>
    /// Gets the English name of the marketplace country
    /// </summary>
    public string CountryName => new RegionInfo(CountryCode).EnglishName;

    /// <summary>
    /// Gets the display name of the marketplace
    /// </summary>
    public string DisplayName => $"eBay {CountryName}";

    /// <summary>
    /// Gets the address of a listing on the marketplace site
    /// </summary>
    /// <param name="listingId">Listing identifier</param>
    public string GetListingUrl(string listingId)
    {
        var domain = CountryCode switch
        {
            "US" => "com",
            "GB" => "co.uk",
            "AU" or "MY" or "SG" => $"com.{CountryCode.ToLowerInvariant()}",
            _ => CountryCode.ToLowerInvariant()
        };

        return $"https://www.ebay.{domain}/itm/{listingId}";
    }
}
