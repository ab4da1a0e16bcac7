using System.Collections.Concurrent;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Orders;
using Nop.Services.Stores;
using MelveVo.Plugin.Marketplace.Ebay.Api;
using MelveVo.Plugin.Marketplace.Ebay.Domain;

namespace MelveVo.Plugin.Marketplace.Ebay.Services;

/// <summary>
/// Represents the eBay manager
/// </summary>
public partial class EbayManager
{
    /// <summary>
    /// Gets the id of the default category tree of the account's marketplace
    /// </summary>
    /// <param name="account">eBay account</param>
    /// <remarks>The id is retrieved via the Taxonomy API and cached</remarks>
    public virtual async Task<(string TreeId, string Error)> GetCategoryTreeIdAsync(EbayAccount account)
    {
        var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(EbayDefaults.CategoryTreeCacheKey, account.MarketplaceId, account.UseSandbox);
        cacheKey.CacheTime = EbayDefaults.TaxonomyCacheTime;

        var cachedTreeId = await _staticCacheManager.GetAsync<string>(cacheKey);
        if (!string.IsNullOrEmpty(cachedTreeId))
            return (cachedTreeId, null);

        var categoryTreeResponse = await _ebayHttpClient.GetDefaultCategoryTreeIdAsync(account);
        if (!categoryTreeResponse.IsSuccess || string.IsNullOrEmpty(categoryTreeResponse.Data?.CategoryTreeId))
        {
            var error = categoryTreeResponse.IsSuccess
                ? "Plugins.MelveVo.Marketplace.Ebay.Catalog.TreeInfoError"
                : categoryTreeResponse.Error;

            await _logService.LogAsync(account, EbayLogType.Catalog, EbayLogLevel.Error, $"Getting the {account.MarketplaceId} category tree id: {error}", categoryTreeResponse.FormatDetails());

            return (null, error);
        }

        await _staticCacheManager.SetAsync(cacheKey, categoryTreeResponse.Data.CategoryTreeId);

        return (categoryTreeResponse.Data.CategoryTreeId, null);
    }

    /// <summary>
    /// Gets the category suggestions by text (product name) from the eBay Taxonomy API
    /// </summary>
    /// <param name="account">eBay account</param>
    /// <param name="text">Text to search suggestions for</param>
    public virtual async Task<(IList<EbayCategoryInfo> Categories, string Error)> SuggestCategoriesAsync(EbayAccount account, string text)
    {
        ArgumentNullException.ThrowIfNull(account, nameof(account));

        if (string.IsNullOrWhiteSpace(text))
            return (new List<EbayCategoryInfo>(), null);

        if (!EbayAccountService.HasCredentials(account))
            return (new List<EbayCategoryInfo>(), "Plugins.MelveVo.Marketplace.Ebay.Account.CredentialsRequired");

        var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(EbayDefaults.CategorySuggestionsCacheKey, account.MarketplaceId, EbayHttpClient.GetHash(text.Trim().ToLowerInvariant()), account.UseSandbox);
        cacheKey.CacheTime = EbayDefaults.TaxonomyCacheTime;

        var cachedCategories = await _staticCacheManager.GetAsync<List<EbayCategoryInfo>>(cacheKey);
        if (cachedCategories != null)
            return (cachedCategories, null);

        var (treeId, treeError) = await GetCategoryTreeIdAsync(account);
        if (string.IsNullOrEmpty(treeId))
            return (new List<EbayCategoryInfo>(), treeError);

        var response = await _ebayHttpClient.GetCategorySuggestionsAsync(account, treeId, text.Trim());
        if (!response.IsSuccess)
        {
            await _logService.LogAsync(account, EbayLogType.Catalog, EbayLogLevel.Error, $"Getting eBay category suggestions for '{text}': {response.Error}", response.FormatDetails());

            return (new List<EbayCategoryInfo>(), response.Error);
        }

        var categories = (response.Data?.CategorySuggestions ?? new List<CategorySuggestion>())
            .Where(suggestion => !string.IsNullOrEmpty(suggestion.Category?.CategoryId))
            .Select(suggestion => new EbayCategoryInfo
            {
                Id = suggestion.Category.CategoryId,
                Name = suggestion.Category.CategoryName,
                //ancestors ordered by their level in the tree
                Path = string.Join(" / ", (suggestion.CategoryTreeNodeAncestors ?? new List<AncestorReference>())
                    .OrderBy(ancestor => ancestor.CategoryTreeNodeLevel ?? 0)
                    .Select(ancestor => ancestor.CategoryName)
                    .Where(name => !string.IsNullOrWhiteSpace(name)))
            })
            .ToList();

        await _staticCacheManager.SetAsync(cacheKey, categories);

        return (categories, null);
    }

    /// <summary>
    /// Gets the names of the aspects required by the eBay category
    /// </summary>
    /// <param name="account">eBay account</param>
    /// <param name="categoryId">eBay category id</param>
    public virtual async Task<IList<string>> GetRequiredAspectsAsync(EbayAccount account, string categoryId)
    {
        if (string.IsNullOrWhiteSpace(categoryId) || !EbayAccountService.HasCredentials(account))
            return new List<string>();

        var (treeId, _) = await GetCategoryTreeIdAsync(account);
        if (string.IsNullOrEmpty(treeId))
            return new List<string>();

        var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(EbayDefaults.CategoryAspectsCacheKey, treeId, categoryId.Trim());
        cacheKey.CacheTime = EbayDefaults.TaxonomyCacheTime;

        var cachedAspects = await _staticCacheManager.GetAsync<List<string>>(cacheKey);
        if (cachedAspects != null)
            return cachedAspects;

        var aspects = new List<string>();
        var response = await _ebayHttpClient.GetItemAspectsForCategoryAsync(account, treeId, categoryId.Trim());
        if (response.IsSuccess)
            aspects = (response.Data?.Aspects ?? new List<Aspect>()).Where(aspect => aspect.AspectConstraint?.AspectRequired == true).Select(aspect => aspect.LocalizedAspectName.Trim()).ToList();
        else
        {
            //the aspects may temporarily be unavailable, so the empty result is cached for a shorter time
            cacheKey.CacheTime = 60;

            await _logService.LogAsync(account, EbayLogType.Catalog, EbayLogLevel.Warning, $"Getting required aspects for the {categoryId} category: {response.Error}", response.FormatDetails());
        }

        await _staticCacheManager.SetAsync(cacheKey, aspects);

        return aspects;
    }

    /// <summary>
    /// Clears the cache of all eBay plugin entries
    /// </summary>
    public virtual async Task ClearCacheAsync()
    {
        await _staticCacheManager.RemoveByPrefixAsync(EbayDefaults.CacheKeyPrefix);
    }

    /// <summary>
    /// Deletes the log entries older than the retention period configured in the settings
    /// </summary>
    public virtual async Task DeleteOldLogRecordsAsync()
    {
        var settings = await LoadSettingsAsync();
        if (settings.LogRetentionDays <= 0)
            return;

        await _logService.DeleteOlderThanAsync(DateTime.UtcNow.AddDays(-settings.LogRetentionDays));
    }

    /// <summary>
    /// Gets a value indicating whether the listing is listed on the marketplace
    /// </summary>
    /// <param name="listing">Listing</param>
    protected static bool IsListed(EbayListing listing)
    {
        return listing.Status is EbayListingStatus.Submitted or EbayListingStatus.Active or EbayListingStatus.Inactive;
    }

    /// <summary>
    /// Gets a value indicating whether the listing has been published on the marketplace
    /// </summary>
    /// <param name="listing">Listing</param>
    protected static bool IsPublished(EbayListing listing)
    {
        return string.Equals(listing.OfferStatus, EbayDefaults.OfferStatusPublished, StringComparison.InvariantCultureIgnoreCase) &&
            !string.IsNullOrEmpty(listing.ListingId);
    }

    /// <summary>
    /// Gets the internal status of the listing based on its status on the marketplace
    /// </summary>
    /// <param name="listingStatus">Listing status on the marketplace</param>
    protected static EbayListingStatus GetPublishedStatus(string listingStatus)
    {
        return string.Equals(listingStatus, EbayDefaults.ActiveListingStatus, StringComparison.InvariantCultureIgnoreCase)
            ? EbayListingStatus.Active
            : EbayListingStatus.Inactive;
    }

    /// <summary>
    /// Gets a value indicating whether the listing has been ended on the marketplace
    /// </summary>
    /// <param name="listing">Listing</param>
    protected static bool IsEnded(EbayListing listing)
    {
        return string.Equals(listing.ListingStatus, EbayDefaults.EndedListingStatus, StringComparison.InvariantCultureIgnoreCase) ||
            string.Equals(listing.ListingStatus, EbayDefaults.EbayEndedListingStatus, StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// Gets a value indicating whether the response is the "listing has been ended" error
    /// </summary>
    /// <param name="response">The API response</param>
    protected static bool IsEndedItemError<T>(EbayResponse<T> response)
    {
        return response.Body?.Contains(EbayDefaults.EndedItemErrorText, StringComparison.InvariantCultureIgnoreCase) ?? false;
    }

    /// <summary>
    /// Gets a message about the fact that the listing has been ended on the marketplace
    /// </summary>
    /// <param name="listing">Listing</param>
    protected static string GetEndedMessage(EbayListing listing)
    {
        return string.Equals(listing.ListingStatus, EbayDefaults.EbayEndedListingStatus, StringComparison.InvariantCultureIgnoreCase)
            ? "The listing is ended on the eBay Store"
            : "The listing is ended";
    }

    /// <summary>
    /// Gets a serialized JSON with the marketplace errors and warnings
    /// </summary>
    /// <param name="errors">Errors</param>
    /// <param name="warnings">Warnings</param>
    protected static string FormatIssues(IList<EbayError> errors, IList<EbayError> warnings)
    {
        return errors?.Any() != true && warnings?.Any() != true
            ? null
            : JsonConvert.SerializeObject(new { errors, warnings }, new JsonSerializerSettings { Formatting = Formatting.Indented, NullValueHandling = NullValueHandling.Ignore });
    }

    /// <summary>
    /// Extracts the errors and warnings lists from the API response body
    /// </summary>
    /// <param name="body">Response body</param>
    protected static string GetIssues(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return null;

        try
        {
            if (JToken.Parse(body) is not JObject response)
                return null;

            var issues = new JObject();

            if (response["errors"] is JArray errors && errors.Any())
                issues["errors"] = errors;

            if (response["warnings"] is JArray warnings && warnings.Any())
                issues["warnings"] = warnings;

            return issues.HasValues ? issues.ToString(Formatting.Indented) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Gets the first error with the readable error message
    /// </summary>
    /// <param name="response">Response</param>
    protected static string GetFirstError<T>(EbayResponse<T> response)
    {
        try
        {
            var firstError = (JToken.Parse(response.Body ?? string.Empty) as JObject)?["errors"]?.ToObject<List<EbayError>>()?.FirstOrDefault();
            if (firstError != null)
                return EbayHttpClient.FormatErrors(new List<EbayError> { firstError });
        }
        catch
        {
        }

        return response.Error;
    }

    /// <summary>
    /// Gets a reason why the product is not eligible for sale on the marketplace (null if it is eligible)
    /// </summary>
    /// <param name="account">eBay account</param>
    /// <param name="product">Product</param>
    protected virtual async Task<string> GetIneligibilityReasonAsync(EbayAccount account, Product product)
    {
        if (product == null || product.Deleted)
            return "The product has been deleted";

        if (product.ProductType != ProductType.SimpleProduct)
            return "Only simple products can be sold on eBay";

        if (!product.Published)
            return "The product is unpublished";

        if (!product.VisibleIndividually)
            return "The product is not visible individually";

        if (!await _storeMappingService.AuthorizeAsync(product, account.StoreId))
            return "The product is not available in the eBay's store";

        return null;
    }
}
