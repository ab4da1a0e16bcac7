/*
 * Turns a nopCommerce product, or one of its attribute combinations, into the eBay inventory item,
 * offer and inventory item group payloads, along with the warnings and a change-detection hash.
 * PrepareListingDataAsync and PrepareGroupAsync are the entry points; they pull localized texts,
 * brand, identifiers, images, item specifics, price and quantity through the public helpers. For a
 * single item or a variation group, they also render the account's description template with
 * GetListingDescriptionAsync. Each payload is hashed with ComputeDataHash, so a caller can compare
 * hashes to decide whether a listing needs resending. PrepareDescriptionPreviewAsync reuses the
 * same two paths to show the description that a publish would produce right now.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Marketplace.Ebay.Api;
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Media;
using Nop.Services.Catalog;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Media;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Marketplace.Ebay.Services;

/// <summary>
/// Provides methods to build eBay listing data from nopCommerce products
/// </summary>
public class EbayListingBuilder
{
    #region Fields

    protected readonly ICurrencyService _currencyService;
    protected readonly ILocalizationService _localizationService;
    protected readonly IManufacturerService _manufacturerService;
    protected readonly IPictureService _pictureService;
    protected readonly IProductAttributeParser _productAttributeParser;
    protected readonly IProductAttributeService _productAttributeService;
    protected readonly IProductService _productService;
    protected readonly Nop.Services.Configuration.ISettingService _settingService;
    protected readonly ISpecificationAttributeService _specificationAttributeService;
    /// <summary>
    /// Matches template placeholders such as %StoreLogo% or %Product.Name%: letters only, with at
    /// most one dot-separated second part, and the captured "name" group holds the text between the
    /// percent signs.
    /// </summary>
    private static readonly Regex Tokens = new(@"%(?<name>[A-Za-z]+(\.[A-Za-z]+)?)%", RegexOptions.Compiled);

    #endregion

    #region Constructor

    public EbayListingBuilder(ICurrencyService currencyService, ILocalizationService localizationService,
        IManufacturerService manufacturerService, IPictureService pictureService,
        IProductAttributeParser productAttributeParser, IProductAttributeService productAttributeService,
        IProductService productService, Nop.Services.Configuration.ISettingService settingService,
        ISpecificationAttributeService specificationAttributeService)
    {
        _currencyService = currencyService;
        _localizationService = localizationService;
        _manufacturerService = manufacturerService;
        _pictureService = pictureService;
        _productAttributeParser = productAttributeParser;
        _productAttributeService = productAttributeService;
        _productService = productService;
        _settingService = settingService;
        _specificationAttributeService = specificationAttributeService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Removes html and decodes entities; eBay accepts plain text only
    /// </summary>
    protected static string StripHtml(string html)
    {
        // Null, empty and whitespace-only input all yield an empty string rather than null.
        if (string.IsNullOrWhiteSpace(html))
            return string.Empty;

        // Tags become spaces so that words on either side of a tag stay apart, entities are
        // decoded after that, and runs of whitespace collapse to one space. For example,
        // "<p>A&amp;B</p><p>C</p>" gives "A&B C".
        return Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", " ")), @"\s+", " ").Trim();
    }

    /// <summary>
    /// Cuts a necessary text to the maximum allowed length
    /// </summary>
    protected static string Cut(string text, int maxLength)
    {
        // Null or empty text is returned unchanged, so callers can still get null back from a null
        // input.
        if (string.IsNullOrEmpty(text) || text.Length <= maxLength)
            return text;

        // Trailing whitespace left by the cut is removed, so the result can be shorter than
        // maxLength.
        return text[..maxLength].TrimEnd();
    }

    /// <summary>
    /// Gets a product or combination value different from null
    /// </summary>
    protected static string GetProductKeyValue(ProductKey productKey, Product product)
    {
        // Any key not listed explicitly, including Sku, falls back to the product SKU.
        var value = productKey switch
        {
            ProductKey.Id => product.Id.ToString(CultureInfo.InvariantCulture),
            ProductKey.Gtin => product.Gtin,
            ProductKey.ManufacturerPartNumber => product.ManufacturerPartNumber,
            _ => product.Sku
        };

        // A missing value becomes an empty string; callers treat empty as "no key value".
        return value?.Trim() ?? string.Empty;
    }
    protected static string GetCombinationKeyValue(ProductKey productKey, ProductAttributeCombination combination)
    {
        // A combination has no Id of its own for keying, so ProductKey.Id and any unknown key give
        // null here, which makes GetSku fall back to the parent SKU.
        var value = productKey switch
        {
            ProductKey.Gtin => combination.Gtin,
            ProductKey.ManufacturerPartNumber => combination.ManufacturerPartNumber,
            ProductKey.Sku => combination.Sku,
            _ => null
        };

        // Same normalization as the product variant: trimmed, and empty when missing.
        return value?.Trim() ?? string.Empty;
    }
    /// <summary>
    /// Adds an unused item specific value, skipping duplicates
    /// </summary>
    protected static void AddAspectValue(Dictionary<string, List<string>> aspects, string name, string value)
    {
        // Both parts are trimmed before the emptiness check, so whitespace-only names or values
        // are dropped.
        name = name?.Trim();
        value = value?.Trim();
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(value))
            return;

        // The first value for a name creates its list. Lookups follow the dictionary's comparer,
        // which GetAspectsAsync sets to case-insensitive.
        if (!aspects.TryGetValue(name, out var values))
        {
            values = [];
            aspects[name] = values;
        }

        // Values beyond EbayDefaults.MaxAspectValues are dropped silently, and a value already
        // present in another letter case, such as "Red" after "red", is not added again.
        if (values.Count < EbayDefaults.MaxAspectValues
            && !values.Contains(value, StringComparer.InvariantCultureIgnoreCase))
            values.Add(value);
    }

    /// <summary>
    /// Encodes a raw value for safe embedding in the template sources
    /// </summary>
    protected static string Encode(string text)
    {
        // Null becomes an empty string, so placeholders for missing fields render as nothing
        // instead of failing.
        return WebUtility.HtmlEncode(text?.Trim() ?? string.Empty);
    }

    /// <summary>
    /// Formats aspects as an html list with eBay item specifics
    /// </summary>
    protected static string FormatSpecifications(IDictionary<string, List<string>> aspects)
    {
        // With no aspects, the %Specifications% placeholder renders as empty text rather than an
        // empty list.
        if (aspects is not { Count: > 0 })
            return string.Empty;

        var html = new StringBuilder("<ul>");
        // Names and joined values are both HTML-encoded; each aspect becomes one list item with
        // its values separated by commas.
        foreach (var (name, values) in aspects)
            html.Append($"<li><strong>{Encode(name)}</strong>: {Encode(string.Join(", ", values))}</li>");

        return html.Append("</ul>").ToString();
    }

    /// <summary>
    /// Formats picture urls as html image tags
    /// </summary>
    protected static string FormatPictures(IList<string> urls, string alternateText)
    {
        // With no images, %Product.Images% renders as empty text.
        if (urls is not { Count: > 0 })
            return string.Empty;

        var html = new StringBuilder("<div>");
        // Each image gets the same alt text, the product name, and inline styles that scale it to
        // the container width and center it.
        foreach (var url in urls)
            html.Append($"<img src=\"{Encode(url)}\" alt=\"{Encode(alternateText)}\" style=\"max-width:100%;height:auto;display:block;margin:0 auto\">");

        return html.Append("</div>").ToString();
    }

    /// <summary>
    /// Gets the url of the store logo; empty if not available
    /// </summary>
    protected virtual async Task<string> GetStoreLogoUrlAsync(Nop.Core.Domain.Stores.Store store)
    {
        // A null store, or a store without a configured logo picture, gives an empty URL, which
        // the StoreLogo placeholder turns into a text fallback.
        if (store is null)
            return string.Empty;

        // Settings are loaded for this store's id, so each store's own logo is used.
        var settings = await _settingService.LoadSettingAsync<Nop.Core.Domain.StoreInformationSettings>(store.Id);
        if (settings.LogoPictureId <= 0)
            return string.Empty;

        // A trailing slash is ensured so the picture service can build an absolute URL on the
        // store's address; without a store URL, null is passed.
        var storeLocation = string.IsNullOrWhiteSpace(store.Url) ? null : store.Url.TrimEnd('/') + "/";

        // Size 0 and no default picture are requested, so the URL points to the full-size image; a
        // null result becomes empty.
        return await _pictureService.GetPictureUrlAsync(settings.LogoPictureId, 0, false, storeLocation, PictureType.Entity) ?? string.Empty;
    }

    /// <summary>
    /// Prepares and validates the offer listing description by rendering the account description template
    /// </summary>
    protected virtual async Task<string> GetListingDescriptionAsync(EbayListingContext context, string name, string shortDescription, 
        string fullDescription, string itemDescription, IDictionary<string, List<string>> aspects, IList<string> images, IList<string> warnings)
    {
        // Uses context.Account, context.Product and context.Store; context.Marketplace and
        // context.Combination are read only for the price placeholder.
        var account = context.Account;
        var product = context.Product;
        var store = context.Store;
        //a full description qualifies only when it carries the product text itself
        var sendFullDescription = account.IncludeDescription && !string.IsNullOrWhiteSpace(fullDescription);
        // The plain fallback description is the full HTML description, cut to the listing limit,
        // when the account sends it; otherwise it is the stripped and shortened item description.
        var description = sendFullDescription
            ? Cut(fullDescription.Trim(), EbayDefaults.MaxListingDescriptionLength)
            : itemDescription;

        // When both descriptions are empty, the title-length product name is used, so a listing
        // description is not empty whenever the product has a name.
        if (string.IsNullOrWhiteSpace(description))
            description = Cut(name?.Trim(), EbayDefaults.MaxTitleLength);

        // Without a template, the fallback description is the result and no placeholder work
        // happens.
        var template = account.DescriptionTemplate;
        if (string.IsNullOrWhiteSpace(template))
            return description;

        string logoUrl = null;
        // The logo URL is fetched at most once per render, even if both %StoreLogo% and
        // %StoreLogoUrl% appear. After the first fetch the cached value is reused, including an
        // empty one.
        async Task<string> getLogoAsync() => logoUrl ??= await GetStoreLogoUrlAsync(store);

        // Each placeholder maps to a factory that runs only when the template contains it, so
        // costly lookups such as price and brand happen on demand. The full and short descriptions
        // are inserted as they are so that their HTML renders, while the other text values are
        // HTML-encoded. The price placeholder recomputes the offer price and falls back to the raw
        // product price when that computation fails. Keys compare case-insensitively, so
        // %product.name% also matches.
        var values = new Dictionary<string, Func<Task<string>>>(StringComparer.InvariantCultureIgnoreCase)
        {
            ["Product.Id"] = () => Task.FromResult(product.Id.ToString(CultureInfo.InvariantCulture)),
            ["Product.Name"] = () => Task.FromResult(Encode(name)),
            ["Product.FullDescription"] = () => Task.FromResult(sendFullDescription ? fullDescription.Trim() : Encode(itemDescription)),
            ["Product.ShortDescription"] = () => Task.FromResult(shortDescription?.Trim() ?? string.Empty),
            ["Product.Price"] = async () => Encode(FormatPrice((await GetPriceAsync(account, context.Marketplace, product, context.Combination)).Value ?? product.Price)),
            ["Product.Weight"] = () => Task.FromResult(product.Weight.ToString("0.###", CultureInfo.InvariantCulture)),
            ["Specifications"] = () => Task.FromResult(FormatSpecifications(aspects)),
            ["Product.Images"] = () => Task.FromResult(FormatPictures(images, name)),
            ["Product.Sku"] = () => Task.FromResult(Encode(product.Sku)),
            ["Product.Gtin"] = () => Task.FromResult(Encode(product.Gtin)),
            ["Product.Mpn"] = () => Task.FromResult(Encode(product.ManufacturerPartNumber)),
            ["Product.Brand"] = async () => Encode(await GetBrandAsync(product)),
            ["Store.Name"] = () => Task.FromResult(Encode(store?.Name)),
            ["Store.Url"] = () => Task.FromResult(Encode(store?.Url)),
            ["StoreLogo"] = async () =>
            {
                // Uses the shared cached logo URL, so this placeholder and StoreLogoUrl give
                // consistent results.
                var logo = await getLogoAsync();

                // Without a logo, the store name is shown as text, so the template still carries
                // the store branding.
                return !string.IsNullOrEmpty(logo)
                    ? $"<img src=\"{Encode(logo)}\" alt=\"{Encode(store?.Name)}\">"
                    : $"<span>{Encode(store?.Name)}</span>";
            },
            ["StoreLogoUrl"] = async () => Encode(await getLogoAsync())
        };

        var html = new StringBuilder();
        var position = 0;
        // The template is copied piece by piece: the text between matches is copied verbatim, and
        // each match is replaced in place.
        foreach (Match match in Tokens.Matches(template))
        {
            html.Append(template, position, match.Index - position);
            // Unknown placeholders, for example %Foo%, are left in the output as they are rather
            // than removed.
            html.Append(values.TryGetValue(match.Groups["name"].Value, out var value) ? await value() : match.Value);
            // Moves the copy position past the matched placeholder so the next literal segment
            // starts right after it.
            position = match.Index + match.Length;
        }

        // Copies whatever follows the last placeholder, or the whole template when it has none.
        html.Append(template, position, template.Length - position);

        var result = html.ToString().Trim();
        // The length limit is checked on the fully rendered result. An oversized render is not
        // cut, because cutting could split HTML; the plain description is used instead, and a
        // warning records this.
        if (result.Length > EbayDefaults.MaxListingDescriptionLength)
        {
            warnings.Add($"The rendered description is over the {EbayDefaults.MaxListingDescriptionLength} character limit and was replaced with the plain description");

            return description;
        }

        return result;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Classifies gtin barcode by normalizing the product-key value and inferring its eBay structured type
    /// </summary>
    public static (string Value, string Type)? ClassifyGtin(string gtin)
    {
        // Null or blank input has no identifier type, so the caller leaves all barcode fields
        // empty.
        if (string.IsNullOrWhiteSpace(gtin))
            return null;

        // Spaces, dashes and other separators are removed and letters are uppercased, so
        // "978-0-306-40615-7" becomes "9780306406157".
        var value = new
        string(gtin.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

        // A 10-character ISBN may end with the check character X; this runs before the all-digits
        // test, which would otherwise reject it.
        if (value.Length == 10 && value[..9].All(char.IsDigit) && (char.IsDigit(value[9]) || value[9] == 'X'))
            return (value, "ISBN");

        // Any other letter, or nothing left after cleanup, gives no classification.
        if (value.Length == 0 || !value.All(char.IsDigit))
            return null;

        // The order of the cases matters: a 13-digit value starting with 978 or 979 is an ISBN,
        // while other 13-digit values and 8- and 14-digit values are EAN, and 12 digits are UPC.
        // For example, "012345678905" becomes UPC, and 11 digits give null.
        return value.Length switch
        {
            13 when value.StartsWith("978") || value.StartsWith("979") => (value, "ISBN"),
            12 => (value, "UPC"),
            13 or 14 or 8 => (value, "EAN"),
            _ => null
        };
    }

    /// <summary>
    /// Gets a value indicating whether the gtin identifiers belongs to identical digits
    /// </summary>
    public static bool IsSameIdentifier(string first, string second)
    {
        // A blank identifier on either side never matches, not even another blank one.
        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
            return false;

        // Leading zeros are ignored, so the UPC "012345678905" and the EAN "0012345678905" compare
        // as equal.
        return string.Equals(first.Trim().TrimStart('0'), second.Trim().TrimStart('0'), StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// Formats a price value as the eBay decimal string
    /// </summary>
    public static string FormatPrice(decimal price)
    {
        // Always two decimals with a dot separator, whatever the server culture: 5 becomes "5.00"
        // and 24.2 becomes "24.20".
        return price.ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Computes the sha256 hash for a listing payload
    /// </summary>
    public static string ComputeDataHash(InventoryItem item, Offer offer, InventoryItemGroup group)
    {
        // Uses the same serializer settings as the HTTP client, so the hash reflects the JSON
        // shape that is actually sent.
        var serializer = Newtonsoft.Json.JsonSerializer.Create(EbayHttpClient.SerializerSettings);
        var payload = new JObject();
        if (item is not null)
        {
            var value = JObject.FromObject(item, serializer);
            // The item's offers are left out of the item hash, so only the item's own content
            // affects it.
            value.Remove("offers");

            payload["item"] = value;
        }
        if (offer is not null)
        {
            var value = JObject.FromObject(offer, serializer);
            // The SKU and category are removed from the offer hash, so only the rest of the offer
            // content decides whether it changed.
            value.Remove("sku");
            value.Remove("categoryId");

            payload["offer"] = value;
        }
        if (group is not null)
            payload["group"] = JObject.FromObject(group, serializer);

        // Compact JSON in UTF-8 goes through SHA-256 and comes out as uppercase hex. Null parts
        // are simply absent, so an item-and-offer hash differs from a group hash.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload.ToString(Newtonsoft.Json.Formatting.None))));
    }

    /// <summary>
    /// Gets the inventory item sku by the account sku-key and the prefix
    /// </summary>
    public virtual string GetSku(EbayAccount account, Product product, ProductAttributeCombination combination = null, string parentSku = null)
    {
        // A missing prefix counts as empty, so the SKU is then just the key value.
        var prefix = account.SkuPrefix?.Trim() ?? string.Empty;
        //a combination takes the key from the combination itself
        if (combination is null)
        {
            // For a simple product, the SKU is the prefix plus the product's key value, or empty
            // when the product has no value for that key.
            var productValue = GetProductKeyValue(account.ProductKey, product);

            return !string.IsNullOrEmpty(productValue) ? prefix + productValue : string.Empty;
        }

        // A combination's own key value wins and gets the same prefix.
        var combinationValue = GetCombinationKeyValue(account.ProductKey, combination);
        if (!string.IsNullOrEmpty(combinationValue))
            return prefix + combinationValue;

        // Otherwise, the SKU is derived from the parent, for example "PRE-123" with combination id
        // 45 giving "PRE-123-45". This suffix gets no extra prefix because the parent SKU carries
        // it already, and without a parent SKU the result is empty.
        return !string.IsNullOrEmpty(parentSku) ? $"{parentSku}-{combination.Id}" : string.Empty;
    }

    /// <summary>
    /// Gets a value indicating whether the product is in the offerable state
    /// </summary>
    public virtual bool IsAvailable(Product product)
    {
        // Deleted, unpublished and buy-button-disabled products are never offerable, and neither
        // is a null product.
        if (product is null || product.Deleted || !product.Published || product.DisableBuyButton)
            return false;

        var now = DateTime.UtcNow;

        // The available-from and available-to dates are checked against UTC now and both bounds
        // are inclusive; an unset bound does not restrict.
        return (!product.AvailableStartDateTimeUtc.HasValue || product.AvailableStartDateTimeUtc.Value <= now)
            && (!product.AvailableEndDateTimeUtc.HasValue || product.AvailableEndDateTimeUtc.Value >= now);
    }

    /// <summary>
    /// Gets the listing price in eBay Marketplace currency
    /// </summary>
    public virtual async Task<(decimal? Value, string Error)> GetPriceAsync(EbayAccount account, EbayMarketplaceInfo marketplace,
        Product product, ProductAttributeCombination combination)
    {
        //combination overridden price always wins; otherwise the base product price with any attribute adjustments
        var price = product.Price;
        // An overridden price replaces the base price entirely. Otherwise, each selected attribute
        // value adds its adjustment.
        if (combination is not null)
        {
            if (combination.OverriddenPrice.HasValue)
                price = combination.OverriddenPrice.Value;
            else if (!string.IsNullOrEmpty(combination.AttributesXml))
            {
                var attributeValues = await _productAttributeParser.ParseProductAttributeValuesAsync(combination.AttributesXml);
                // Percentage adjustments are taken from the base product price, not the running
                // total: base 50 with +10% and +5 gives 50 + 5 + 5 = 60.
                foreach (var value in attributeValues)
                    price += value.PriceAdjustmentUsePercentage
                        ? product.Price * value.PriceAdjustment / 100
                        : value.PriceAdjustment;
            }
        }

        // A marketplace currency the store does not know yields an error and no price, so no offer
        // price is sent.
        var marketplaceCurrency = await _currencyService.GetCurrencyByCodeAsync(marketplace.CurrencyCode);
        if (marketplaceCurrency is null)
            return (null, $"The marketplace currency {marketplace.CurrencyCode} is unknown to the current store");

        // Conversion happens before markups, so markup amounts are in the marketplace currency.
        price = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(price, marketplaceCurrency);
        // The fixed markup is added before the percentage is applied: price 20, markup 2 and 10%
        // give (20 + 2) × 1.1 = 24.2.
        price = (price + account.PriceMarkupAmount) * (1 + account.PriceMarkupPercent / 100);

        // VAT is added only when the account enables it, the rate is positive and the product is
        // taxable. Continuing the example, 20% VAT gives 24.2 × 1.2 = 29.04.
        if (account.AddVatToPrice && account.VatPercentage > 0 && !product.IsTaxExempt)
            price *= 1 + account.VatPercentage.Value / 100;

        // Rounds to cents with halves away from zero, so 10.005 becomes 10.01.
        price = Math.Round(price, 2, MidpointRounding.AwayFromZero);
        // Zero or negative results, for example from large negative adjustments, are reported as
        // an error instead of a price.
        if (price < 0.01M)
            return (null, "The computed price is not a positive currency amount");

        return (price, null);
    }

    /// <summary>
    /// Gets the available quantity by the inventory method and the account reserve and cap
    /// </summary>
    public virtual async Task<int> GetQuantityAsync(EbayAccount account, Product product, ProductAttributeCombination combination, bool isCombinationRow)
    {
        // Unavailable products, and variation rows whose combination is missing, report zero stock
        // so the offer shows nothing to sell.
        if (!IsAvailable(product) || (isCombinationRow && combination is null))
            return 0;

        // Tracked stock uses the product's total stock, per-attribute stock uses the combination's
        // quantity (0 without a combination), and untracked products use the account default.
        var quantity = product.ManageInventoryMethod switch
        {
            ManageInventoryMethod.ManageStock => await _productService.GetTotalStockQuantityAsync(product),
            ManageInventoryMethod.ManageStockByAttributes => combination?.StockQuantity ?? 0,
            _ => account.DefaultQuantity
        };

        // A negative reserve counts as zero. Stock 10 with reserve 3 leaves 7.
        quantity -= Math.Max(0, account.QuantityReserve);
        // A cap of zero or less means no cap. With a cap of 5, the 7 above becomes 5.
        if (account.MaxQuantity > 0)
            quantity = Math.Min(quantity, account.MaxQuantity);

        // Never negative: stock 2 with reserve 3 gives 0.
        return Math.Max(0, quantity);
    }

    /// <summary>
    /// Gets the main manufacturer name; empty if not available
    /// </summary>
    public virtual async Task<string> GetBrandAsync(Product product)
    {
        // The manufacturer with the lowest display order counts as the brand; the true argument is
        // passed through to the service's lookup.
        var productManufacturer = (await _manufacturerService.GetProductManufacturersByProductIdAsync(product.Id, true))
            .OrderBy(item => item.DisplayOrder).FirstOrDefault();
        if (productManufacturer is null)
            return string.Empty;

        // A mapping whose manufacturer no longer resolves gives an empty brand rather than an
        // error.
        var manufacturer = await _manufacturerService.GetManufacturerByIdAsync(productManufacturer.ManufacturerId);

        return manufacturer?.Name ?? string.Empty;
    }

    /// <summary>
    /// Gets the product image urls; combination images first, limited by the inventory item limit
    /// </summary>
    public virtual async Task<List<string>> GetImageUrlsAsync(Product product, ProductAttributeCombination combination, Nop.Core.Domain.Stores.Store store)
    {
        //place the absolute location in urls regardless of the widget caller request
        var storeLocation = string.IsNullOrWhiteSpace(store?.Url) ? null : store.Url.TrimEnd('/') + "/";
        // Combination pictures are collected first so that the variant's own photos lead the
        // gallery.
        var pictureIds = new List<int>();
        if (combination is not null)
        {
            // Every picture linked to the combination is added before any product picture.
            var combinationPictures = await _productAttributeService.GetProductAttributeCombinationPicturesAsync(combination.Id);
            foreach (var combinationPicture in combinationPictures)
                pictureIds.Add(combinationPicture.PictureId);
        }

        // Product pictures are requested up to the image limit; together with the combination
        // pictures, the list can exceed it until the cut below.
        var productPictures = await _pictureService.GetPicturesByProductIdAsync(product.Id, EbayDefaults.MaxImages);
        foreach (var productPicture in productPictures)
            pictureIds.Add(productPicture.Id);

        var urls = new List<string>();
        // Duplicates keep their first position, and the limit is applied to ids before URLs are
        // resolved, so empty URLs can leave fewer than MaxImages images.
        foreach (var pictureId in pictureIds.Distinct().Take(EbayDefaults.MaxImages))
        {
            var url = await _pictureService.GetPictureUrlAsync(pictureId, 0, false, storeLocation, PictureType.Entity);
            // Pictures that resolve to no URL are skipped instead of being sent as empty strings.
            if (!string.IsNullOrWhiteSpace(url))
                urls.Add(url);
        }

        return urls;
    }

    /// <summary>
    /// Gets the variant item specifics produced by the selected attribute values
    /// </summary>
    public virtual async Task<List<(string Name, string Value)>> GetCombinationAttributesAsync(ProductAttributeCombination combination)
    {
        var attributes = new List<(string Name, string Value)>();
        // A null combination, or one without attribute XML, has no variant specifics.
        if (string.IsNullOrWhiteSpace(combination?.AttributesXml))
            return attributes;

        var values = await _productAttributeParser.ParseProductAttributeValuesAsync(combination.AttributesXml);
        foreach (var value in values)
        {
            // Values whose attribute mapping no longer exists are skipped.
            var mapping = await _productAttributeService.GetProductAttributeMappingByIdAsync(value.ProductAttributeMappingId);
            if (mapping is null)
                continue;

            var attribute = await _productAttributeService.GetProductAttributeByIdAsync(mapping.ProductAttributeId);
            var name = attribute?.Name?.Trim();
            // Values without an attribute name, or with a blank display value, are skipped.
            if (string.IsNullOrEmpty(name) || string.IsNullOrWhiteSpace(value.Name))
                continue;

            // Only the first value per attribute name is kept, compared case-insensitively, so
            // each name appears once in a variant's specifics.
            if (!attributes.Any(attribute => string.Equals(attribute.Name, name, StringComparison.InvariantCultureIgnoreCase)))
                attributes.Add((name, value.Name.Trim()));
        }

        return attributes;
    }

    /// <summary>
    /// Gets the item specifics by the product specification attributes
    /// </summary>
    public virtual async Task<Dictionary<string, List<string>>> GetAspectsAsync(EbayAccount account, Product product,
        ProductAttributeCombination combination, string brand)
    {
        // Aspect names compare case-insensitively, so "color" and "Color" share one entry.
        var aspects = new Dictionary<string, List<string>>(StringComparer.InvariantCultureIgnoreCase);
        var attributeNames = new Dictionary<int, string>();
        // Specification attributes that the account lists as excluded never become aspects; a null
        // account gives the parser null.
        var excludedAttributeIds = EbayAccountService.ParseIds(account?.ExcludedSpecificationAttributeIds);

        var productAttributes = await _specificationAttributeService.GetProductSpecificationAttributesAsync(product.Id);
        foreach (var productAttribute in productAttributes)
        {
            var option = await _specificationAttributeService.GetSpecificationAttributeOptionByIdAsync(productAttribute.SpecificationAttributeOptionId);
            // Options that no longer exist, and options of excluded attributes, are skipped.
            if (option is null || excludedAttributeIds.Contains(option.SpecificationAttributeId))
                continue;

            // Attribute names are cached by id for this call, including null names; AddAspectValue
            // later drops values with no name.
            if (!attributeNames.TryGetValue(option.SpecificationAttributeId, out var attributeName))
            {
                var specificationAttribute = await _specificationAttributeService.GetSpecificationAttributeByIdAsync(option.SpecificationAttributeId);
                attributeName = specificationAttribute?.Name;
                attributeNames[option.SpecificationAttributeId] = attributeName;
            }

            //a "custom" attribute value is html; the option name is the plain facet value
            var value = productAttribute.AttributeType == SpecificationAttributeType.Option
                ? option.Name
                : StripHtml(productAttribute.CustomValue);

            AddAspectValue(aspects, attributeName, value);
        }

        //conventional item specifics from the core product fields; specification attribute mapping keeps priority
        if (!aspects.ContainsKey("Brand") && !string.IsNullOrWhiteSpace(brand))
            AddAspectValue(aspects, "Brand", brand);

        // A combination's own part number takes precedence over the product's.
        var mpn = string.IsNullOrWhiteSpace(combination?.ManufacturerPartNumber) ? product.ManufacturerPartNumber : combination.ManufacturerPartNumber;
        if (!aspects.ContainsKey("Manufacturer Part Number") && !string.IsNullOrWhiteSpace(mpn))
            AddAspectValue(aspects, "Manufacturer Part Number", mpn);

        // Variant attribute values replace any same-named specification values with that single
        // value, so a variant's "Color" reflects its actual selection.
        var combinationAttributes = await GetCombinationAttributesAsync(combination);
        foreach (var (name, value) in combinationAttributes)
            aspects[name] = [value];

        return aspects;
    }

    /// <summary>
    /// Gets product name and descriptions valid for the default shop language
    /// </summary>
    public virtual async Task<(string name, string shortDescription, string fullDescription)> GetTextsAsync(Product product, Nop.Core.Domain.Stores.Store store)
    {
        // Without a store, or without a default language, the untranslated product fields are
        // returned as they are.
        var languageId = store?.DefaultLanguageId ?? 0;
        if (languageId <= 0)
            return (product.Name, product.ShortDescription, product.FullDescription);

        // Each text is translated into the store's default language; any fallback when no
        // translation exists comes from the localization service.
        var name = await _localizationService.GetLocalizedAsync(product, product => product.Name, languageId);
        var shortDescription = await _localizationService.GetLocalizedAsync(product, product => product.ShortDescription, languageId);
        var fullDescription = await _localizationService.GetLocalizedAsync(product, product => product.FullDescription, languageId);

        return (name, shortDescription, fullDescription);
    }

    /// <summary>
    /// Prepares a complete listing data snapshot for the child inventory item and offer creation
    /// </summary>
    public virtual async Task<EbayListingData> PrepareListingDataAsync(EbayListingContext context)
    {
        var account = context.Account;
        var product = context.Product;
        var combination = context.Combination;
        // A listing tied to a combination id is a variation child: it gets no listing description
        // of its own and reports zero quantity when its combination is missing.
        var isVariation = context.Listing.CombinationId > 0;

        var data = new EbayListingData();

        var (name, shortDescription, fullDescription) = await GetTextsAsync(product, context.Store);
        var title = Cut(name?.Trim(), EbayDefaults.MaxTitleLength);
        // The short description is preferred over the full one; either way it is stripped of HTML
        // and cut to the item description limit.
        var itemDescription = Cut(StripHtml(string.IsNullOrWhiteSpace(shortDescription) ? fullDescription : shortDescription), EbayDefaults.MaxItemDescriptionLength);

        var brand = await GetBrandAsync(product);
        //a combination barcode is identifier of the exact variant; otherwise fall back to the product value
        var productGtin = ClassifyGtin(combination?.Gtin) ?? ClassifyGtin(product.Gtin);
        // As in GetAspectsAsync, the variant's part number wins over the product's.
        var mpn = string.IsNullOrWhiteSpace(combination?.ManufacturerPartNumber) ? product.ManufacturerPartNumber : combination.ManufacturerPartNumber;
        // When the account turns off images, the item has none, which also triggers the warning
        // below.
        var images = account.IncludeImages ? await GetImageUrlsAsync(product, combination, context.Store) : [];
        if (!images.Any())
            data.Warnings.Add("The inventory item contains no image, an eBay listing publish will be rejected");

        // Aspects are built before the description so that the %Specifications% placeholder
        // renders the same aspects that are sent.
        var aspects = await GetAspectsAsync(account, product, combination, brand);
        string listingDescription = null;
        // Only a standalone listing renders its description here; a variation child's description
        // comes from its group in PrepareGroupAsync.
        if (!isVariation)
            listingDescription = await GetListingDescriptionAsync(context, name, shortDescription, fullDescription, itemDescription, aspects, images, data.Warnings);

        // isVariation is passed as the combination-row flag, so a variation child whose
        // combination is missing gets zero quantity.
        data.Quantity = await GetQuantityAsync(account, product, combination, isVariation);
        (data.Price, data.PriceError) = await GetPriceAsync(account, context.Marketplace, product, combination);

        // Blank optional fields are sent as null instead of empty strings. A 13-digit ISBN is sent
        // both as ISBN and as EAN, while a 10-digit ISBN is sent only as ISBN.
        data.Item = new InventoryItem
        {
            Locale = context.Marketplace.InventoryLocale,
            Condition = string.IsNullOrWhiteSpace(account.Condition) ? EbayDefaults.DefaultCondition : account.Condition.Trim(),
            Availability = new Availability { ShipToLocationAvailability = new ShipToLocationAvailability { Quantity = data.Quantity } },
            Product = new InventoryProduct
            {
                Title = title,
                Description = string.IsNullOrWhiteSpace(itemDescription) ? null : itemDescription,
                Aspects = aspects,
                Brand = string.IsNullOrWhiteSpace(brand) ? null : brand.Trim(),
                Mpn = string.IsNullOrWhiteSpace(mpn) ? null : mpn.Trim(),
                Ean = productGtin?.Type == "EAN" || (productGtin?.Type == "ISBN" && productGtin.Value.Value.Length == 13) ? [productGtin.Value.Value] : null,
                Upc = productGtin?.Type == "UPC" ? [productGtin.Value.Value] : null,
                Isbn = productGtin?.Type == "ISBN" ? [productGtin.Value.Value] : null,
                ImageUrls = images.Any() ? images : null
            }
        };
        // An empty aspect dictionary becomes null, so no aspects field is sent.
        if (data.Item.Product.Aspects is null || !data.Item.Product.Aspects.Any())
            data.Item.Product.Aspects = null;

        // The offer uses the SKU stored on the listing, not a freshly computed one. A failed price
        // leaves the pricing summary out, and PriceError carries the reason.
        data.Offer = new Offer
        {
            Sku = context.Listing.Sku,
            MarketplaceId = account.MarketplaceId,
            Format = EbayDefaults.ListingFormat,
            ListingDuration = EbayDefaults.ListingDuration,
            CategoryId = context.CategoryId,
            MerchantLocationKey = account.MerchantLocationKey?.Trim(),
            ListingPolicies = new ListingPolicies
            {
                FulfillmentPolicyId = account.FulfillmentPolicyId,
                PaymentPolicyId = account.PaymentPolicyId,
                ReturnPolicyId = account.ReturnPolicyId
            },
            PricingSummary = data.Price.HasValue ? new PricingSummary
            {
                Price = new Amount { Value = FormatPrice(data.Price.Value), Currency = context.Marketplace.CurrencyCode }
            } : null,
            ListingDescription = listingDescription,
            IncludeCatalogProductDetails = true,
            Tax = account.VatPercentage.HasValue ? new OfferTax { ApplyTax = true, VatPercentage = account.VatPercentage.Value } : null
        };

        // The hash covers the item and offer but not a group; PrepareGroupAsync hashes groups
        // separately.
        data.Hash = ComputeDataHash(data.Item, data.Offer, null);

        return data;
    }

    /// <summary>
    /// Prepares an inventory item group for a parent variation listing
    /// </summary>
    public virtual async Task<(InventoryItemGroup Group, string Hash, IList<string> Warnings)> PrepareGroupAsync(EbayListingContext context,
        IList<(string Sku, ProductAttributeCombination Combination)> variants)
    {
        var account = context.Account;
        var product = context.Product;
        var warnings = new List<string>();

        // Uses the same text and description rules as PrepareListingDataAsync, but for the parent
        // product with no combination.
        var (name, shortDescription, fullDescription) = await GetTextsAsync(product, context.Store);
        var title = Cut(name?.Trim(), EbayDefaults.MaxTitleLength);
        var itemDescription = Cut(StripHtml(string.IsNullOrWhiteSpace(shortDescription) ? fullDescription : shortDescription), EbayDefaults.MaxItemDescriptionLength);

        //selection criterion specifications accumulate in the first combination values order
        var specifications = new List<Specification>();
        // Names and values are collected in the order they first appear across the variants, and a
        // value repeated in another letter case is stored once.
        foreach (var (variantSku, combination) in variants)
            foreach (var (attributeName, value) in await GetCombinationAttributesAsync(combination))
            {
                var specification = specifications.FirstOrDefault(item => string.Equals(item.Name, attributeName, StringComparison.InvariantCultureIgnoreCase));
                if (specification is null)
                {
                    specification = new Specification { Name = attributeName, Values = [] };
                    specifications.Add(specification);
                }

                if (!specification.Values.Contains(value, StringComparer.InvariantCultureIgnoreCase))
                    specification.Values.Add(value);
            }

        // A group with no varying attribute values still builds, but the warning records it.
        if (!specifications.Any())
            warnings.Add("The parent variation listing contains no attribute combination values");

        var brand = await GetBrandAsync(product);
        // Parent aspects are built without a combination, and any attribute that varies across
        // variants is removed so it is declared only under the varies-by specifications.
        var aspects = await GetAspectsAsync(account, product, null, brand);
        foreach (var specification in specifications)
            aspects.Remove(specification.Name);

        // Group images are the product's own pictures only, not combination pictures.
        var images = account.IncludeImages ? await GetImageUrlsAsync(product, null, context.Store) : [];
        if (!images.Any())
            warnings.Add("The variation listing has no image, an eBay listing publish will be rejected");

        // The group always renders the template description, since its variation children do not.
        var listingDescription = await GetListingDescriptionAsync(context, name, shortDescription, fullDescription, itemDescription, aspects, images, warnings);

        // Empty image and aspect collections are sent as null; the variant SKUs keep the order of
        // the variants passed in.
        var group = new InventoryItemGroup
        {
            Title = title,
            Description = listingDescription,
            ImageUrls = images.Any() ? images : null,
            Aspects = aspects.Any() ? aspects : null,
            VariantSkus = variants.Select(variant => variant.Sku).ToList(),
            VariesBy = new VariesBy { Specifications = specifications }
        };

        // The hash is taken over the group alone, matching the null-group hash used for child
        // items.
        return (group, ComputeDataHash(null, null, group), warnings);
    }

    /// <summary>
    /// Prepares a complete listing description preview as if the listing publishes at the moment
    /// </summary>
    public virtual async Task<(string Description, IList<string> Warnings)> PrepareDescriptionPreviewAsync(EbayListingContext context)
    {
        // Any existing combination makes the preview take the variation group path instead of the
        // single-item path.
        var combinations = await _productAttributeService.GetAllProductAttributeCombinationsAsync(context.Product.Id);
        if (combinations.Any())
        {
            // Preview variant SKUs are built as the listing SKU, a dash and the combination id.
            var variants = combinations.Select(combination => ($"{context.Listing.Sku}-{combination.Id}", combination)).ToList();
            var (group, _, warnings) = await PrepareGroupAsync(context, variants);

            return (group.Description, warnings);
        }

        // Without combinations, the preview builds the full single-listing data and returns its
        // offer description with all warnings.
        var data = await PrepareListingDataAsync(context);

        return (data.Offer.ListingDescription, data.Warnings);
    }

    #endregion
}
