/*
 * Stores and queries the listing rows that tie nopCommerce products and attribute combinations to
 * eBay listings per account, and the maps from nopCommerce categories to eBay categories. The
 * listing queries feed the upload and refresh runs: GetListingsToUploadAsync picks queued and
 * retry-due rows, GetChangedListingsAsync picks listed rows whose product was edited after
 * submission, and ResetSubmittedAsync clears SubmittedOnUtc so every listed row of an account
 * counts as changed again. Category resolution goes from a row's override, through the product's
 * categories and their ancestors via GetInheritedCategoryAsync, to the account default, all
 * reading the maps that GetCategoryMapsAsync builds.
 */
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Data;

namespace MelveVo.Plugin.Marketplace.Ebay.Services;

/// <summary>
/// Persists the listing rows and the category maps
/// </summary>
public class EbayListingService
{
    protected readonly IRepository<Category> _categoryRepository;
    protected readonly IRepository<EbayCategoryMap> _categoryMapRepository;
    protected readonly IRepository<EbayListing> _listingRepository;
    protected readonly IRepository<Product> _productRepository;
    protected readonly IRepository<ProductCategory> _productCategoryRepository;

    public EbayListingService(IRepository<Category> categoryRepository,
        IRepository<EbayCategoryMap> categoryMapRepository,
        IRepository<EbayListing> listingRepository,
        IRepository<Product> productRepository,
        IRepository<ProductCategory> productCategoryRepository)
    {
        _categoryRepository = categoryRepository;
        _categoryMapRepository = categoryMapRepository;
        _listingRepository = listingRepository;
        _productRepository = productRepository;
        _productCategoryRepository = productCategoryRepository;
    }

    #region Listings

    /// <summary>
    /// Finds the row of a product, or of one attribute combination of it when combinationId is
    /// above 0. Rows whose SKU starts with EbayDefaults.SkippedSkuPrefix are left out, and when
    /// several rows match, the lowest Id wins.
    /// </summary>
    public virtual async Task<EbayListing> GetListingAsync(int accountId, int productId, int combinationId = 0)
    {
        return await _listingRepository.Table
            .Where(listing => listing.AccountId == accountId && listing.ProductId == productId && listing.CombinationId == combinationId
                && !listing.Sku.StartsWith(EbayDefaults.SkippedSkuPrefix))
            .OrderBy(listing => listing.Id)
            .FirstOrDefaultAsync();
    }

    public virtual async Task<EbayListing> GetListingBySkuAsync(int accountId, string sku)
    {
        // A null or blank SKU matches nothing, so null is returned without a query.
        if (string.IsNullOrWhiteSpace(sku))
            return null;

        // Stored SKUs are compared exactly, so surrounding spaces in the input are removed first;
        // unlike GetListingAsync, this lookup does not leave out rows with the skipped prefix.
        sku = sku.Trim();

        return await _listingRepository.Table
            .FirstOrDefaultAsync(listing => listing.AccountId == accountId && listing.Sku == sku);
    }

    /// <summary>
    /// Gets the listing row of an eBay listing; the parent row of a variation listing comes first
    /// </summary>
    public virtual async Task<EbayListing> GetListingByEbayListingIdAsync(int accountId, string listingId)
    {
        if (string.IsNullOrWhiteSpace(listingId))
            return null;

        // Trimmed for the same exact comparison as in the SKU lookup.
        listingId = listingId.Trim();

        // Sorting IsParent descending puts true before false. When a parent row and its child rows
        // share one eBay listing id, the parent row is returned.
        return await _listingRepository.Table
            .Where(listing => listing.AccountId == accountId && listing.ListingId == listingId)
            .OrderByDescending(listing => listing.IsParent)
            .ThenBy(listing => listing.Id)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Returns every row of the product for the account, of any status: the parent row first, then
    /// the rows by combination and Id.
    /// </summary>
    public virtual async Task<IList<EbayListing>> GetListingsByProductAsync(int productId, int accountId)
    {
        return await _listingRepository.Table
            .Where(listing => listing.ProductId == productId && listing.AccountId == accountId)
            .OrderByDescending(listing => listing.IsParent)
            .ThenBy(listing => listing.CombinationId)
            .ThenBy(listing => listing.Id)
            .ToListAsync();
    }

    public virtual async Task<IList<EbayListing>> GetListingsByIdsAsync(IList<int> listingIds)
    {
        // A null list becomes empty and duplicates are dropped, so the Contains below becomes an
        // IN over distinct ids; an empty list gives an empty result.
        var ids = (listingIds ?? []).Distinct().ToArray();

        return await _listingRepository.Table
            .Where(listing => ids.Contains(listing.Id))
            .OrderBy(listing => listing.Id)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the rows due for upload: queued rows, and failed rows whose next attempt is due
    /// </summary>
    public virtual async Task<IList<EbayListing>> GetListingsToUploadAsync(int accountId, DateTime utcNow, int maxCount)
    {
        // Error rows need a NextAttemptOnUtc that is set and has passed, so an Error row with no
        // next attempt is never picked here. Rows are taken oldest first by next attempt, falling
        // back to the creation date: a Pending row created at 09:00 sorts before an Error row due
        // at 10:00. At most maxCount rows are returned.
        return await _listingRepository.Table
            .Where(listing => listing.AccountId == accountId
                && (listing.StatusId == (int)EbayListingStatus.Pending
                    || (listing.StatusId == (int)EbayListingStatus.Error && listing.NextAttemptOnUtc != null && listing.NextAttemptOnUtc <= utcNow)))
            .OrderBy(listing => listing.NextAttemptOnUtc ?? listing.CreatedOnUtc)
            .ThenBy(listing => listing.Id)
            .Take(maxCount)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the listed rows whose product changed after they were last submitted
    /// </summary>
    public virtual async Task<IList<EbayListing>> GetChangedListingsAsync(int accountId, int maxCount)
    {
        // Submitted, Active and Inactive count as listed; Pending, Error and the later statuses
        // are left out.
        var listed = new[] { (int)EbayListingStatus.Submitted, (int)EbayListingStatus.Active, (int)EbayListingStatus.Inactive };

        // The inner join drops rows whose product no longer exists. A row counts as changed when
        // it was never submitted, as after ResetSubmittedAsync, or when the product's UpdatedOnUtc
        // is later than SubmittedOnUtc. Rows submitted longest ago come first.
        return await _listingRepository.Table
            .Where(listing => listing.AccountId == accountId && listed.Contains(listing.StatusId))
            .Join(_productRepository.Table, listing => listing.ProductId, product => product.Id, (listing, product) => new { listing, product })
            .Where(item => item.listing.SubmittedOnUtc == null || item.product.UpdatedOnUtc > item.listing.SubmittedOnUtc)
            .OrderBy(item => item.listing.SubmittedOnUtc)
            .Select(item => item.listing)
            .Take(maxCount)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the rows with an offer whose status on eBay was not checked since the given date
    /// </summary>
    public virtual async Task<IList<EbayListing>> GetListingsToRefreshAsync(int accountId, DateTime checkedBeforeUtc, int maxCount)
    {
        var listed = new[] { (int)EbayListingStatus.Submitted, (int)EbayListingStatus.Active, (int)EbayListingStatus.Inactive };

        // Only rows with an OfferId can be checked on eBay. Rows never checked, or last checked
        // before checkedBeforeUtc, are taken least recently checked first, up to maxCount.
        return await _listingRepository.Table
            .Where(listing => listing.AccountId == accountId && listing.OfferId != null && listed.Contains(listing.StatusId)
                && (listing.LastStatusCheckUtc == null || listing.LastStatusCheckUtc < checkedBeforeUtc))
            .OrderBy(listing => listing.LastStatusCheckUtc)
            .ThenBy(listing => listing.Id)
            .Take(maxCount)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the published simple products that have no row for the account yet (automatic listing mode)
    /// </summary>
    public virtual async Task<IList<int>> GetProductIdsToListAsync(EbayAccount account, int maxCount)
    {
        // Any row of the account excludes its product, whatever its status and including rows with
        // the skipped SKU prefix. The query is not run here, so it runs as a subquery inside the
        // product query.
        var listedProductIds = _listingRepository.Table
            .Where(listing => listing.AccountId == account.Id)
            .Select(listing => listing.ProductId);

        // Only products that are not deleted, are published, are visible individually and are
        // simple products qualify. They are taken by ascending Id, so repeated runs work through
        // the catalogue in a fixed order.
        return await _productRepository.Table
            .Where(product => !product.Deleted && product.Published && product.VisibleIndividually
                && product.ProductTypeId == (int)ProductType.SimpleProduct && !listedProductIds.Contains(product.Id))
            .OrderBy(product => product.Id)
            .Select(product => product.Id)
            .Take(maxCount)
            .ToListAsync();
    }

    /// <summary>
    /// Searches the listing rows
    /// </summary>
    public virtual async Task<IPagedList<EbayListing>> SearchListingsAsync(int accountId = 0, int statusId = -1, string searchText = null,
        int categoryId = 0, int pageIndex = 0, int pageSize = int.MaxValue)
    {
        // Each filter below applies only when its argument is set; with the defaults, every row
        // comes back on one page.
        var query = _listingRepository.Table;

        if (accountId > 0)
            query = query.Where(listing => listing.AccountId == accountId);
        // A statusId of -1 means any status. The test is >= 0 rather than > 0 because 0 is a real
        // status (Pending).
        if (statusId >= 0)
            query = query.Where(listing => listing.StatusId == statusId);
        if (categoryId > 0)
        {
            // Only products mapped directly to the category match; products in its subcategories
            // are not included.
            var productIds = _productCategoryRepository.Table.Where(mapping => mapping.CategoryId == categoryId).Select(mapping => mapping.ProductId);
            query = query.Where(listing => productIds.Contains(listing.ProductId));
        }
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            var text = searchText.Trim();
            // The text matches a product name or a SKU as a case-insensitive substring, but
            // ListingId and OfferId only as an exact value.
            var productIds = _productRepository.Table.Where(product => product.Name.Contains(text, StringComparison.InvariantCultureIgnoreCase)).Select(product => product.Id);
            query = query.Where(listing => listing.Sku.Contains(text, StringComparison.InvariantCultureIgnoreCase)
                || listing.ListingId == text || listing.OfferId == text || productIds.Contains(listing.ProductId));
        }

        // Rows of one product stay together, with the parent row first and then the combinations
        // in order.
        return await query
            .OrderBy(listing => listing.ProductId)
            .ThenByDescending(listing => listing.IsParent)
            .ThenBy(listing => listing.CombinationId)
            .ThenBy(listing => listing.Id)
            .ToPagedListAsync(pageIndex, pageSize);
    }

    /// <summary>
    /// Gets the number of rows of each account and status
    /// </summary>
    public virtual async Task<IList<(int AccountId, EbayListingStatus Status, int Count)>> GetStatusCountsAsync()
    {
        // Grouping and counting run in the database; the status ids are cast to the enum
        // afterwards, in memory.
        var counts = await _listingRepository.Table
            .GroupBy(listing => new { listing.AccountId, listing.StatusId })
            .Select(group => new { group.Key.AccountId, group.Key.StatusId, Count = group.Count() })
            .ToListAsync();

        return counts.Select(item => (item.AccountId, (EbayListingStatus)item.StatusId, item.Count)).ToList();
    }

    /// <summary>
    /// Marks the listed rows of an account as changed, so that the next upload run sends them again
    /// </summary>
    /// <returns>The number of rows marked</returns>
    public virtual async Task<int> ResetSubmittedAsync(int accountId)
    {
        // Loads every listed row of the account and saves each one separately through
        // UpdateListingAsync. Clearing DataHash and SubmittedOnUtc makes GetChangedListingsAsync
        // return the row on its next call.
        var listed = new[] { (int)EbayListingStatus.Submitted, (int)EbayListingStatus.Active, (int)EbayListingStatus.Inactive };
        var listings = await _listingRepository.Table
            .Where(listing => listing.AccountId == accountId && listed.Contains(listing.StatusId))
            .ToListAsync();

        foreach (var listing in listings)
        {
            listing.DataHash = null;
            listing.SubmittedOnUtc = null;
            await UpdateListingAsync(listing);
        }

        return listings.Count;
    }

    public virtual async Task InsertListingAsync(EbayListing listing)
    {
        await _listingRepository.InsertAsync(listing);
    }

    public virtual async Task UpdateListingAsync(EbayListing listing)
    {
        // Every update goes through here to stamp UpdatedOnUtc; InsertListingAsync sets no dates
        // itself.
        listing.UpdatedOnUtc = DateTime.UtcNow;
        await _listingRepository.UpdateAsync(listing);
    }

    public virtual async Task DeleteListingAsync(EbayListing listing)
    {
        await _listingRepository.DeleteAsync(listing);
    }

    public virtual async Task DeleteListingsAsync(IList<EbayListing> listings)
    {
        // Rows are deleted one at a time, each with its own repository call; a null list throws.
        foreach (var listing in listings)
            await _listingRepository.DeleteAsync(listing);
    }

    #endregion

    #region Categories

    /// <summary>
    /// Gets the eBay category a product is listed in: the override of its row, else the map of its first mapped
    /// category (own or inherited), else the account's default category
    /// </summary>
    public virtual async Task<(string CategoryId, string CategoryName)> GetEffectiveCategoryAsync(EbayAccount account, int productId, EbayListing listing = null)
    {
        // A row's own category wins only when its override flag is on and a category id is set; no
        // name is returned in that case.
        if (listing?.CategoryOverride == true && !string.IsNullOrEmpty(listing.CategoryId))
            return (listing.CategoryId, null);

        var maps = await GetCategoryMapsAsync(account.Id);
        // These are the product's categories in display order; the first one that yields an eBay
        // category decides.
        var categoryIds = await _productCategoryRepository.Table
            .Where(mapping => mapping.ProductId == productId)
            .OrderBy(mapping => mapping.DisplayOrder)
            .ThenBy(mapping => mapping.Id)
            .Select(mapping => mapping.CategoryId)
            .ToListAsync();

        // Each category's own map is tried before its ancestors, so an inherited map of an earlier
        // category beats a direct map of a later one. Example: A (display order 0, unmapped,
        // parent mapped to 1234) and B (display order 1, mapped to 5678) give 1234.
        foreach (var categoryId in categoryIds)
        {
            if (maps.TryGetValue(categoryId, out var map))
                return (map.EbayCategoryId, map.EbayCategoryName);

            var (inheritedId, inheritedName, _) = await GetInheritedCategoryAsync(account, categoryId);
            if (!string.IsNullOrEmpty(inheritedId))
                return (inheritedId, inheritedName);
        }

        // When no mapped category is found, the account default is used, or (null, null) when no
        // default is set.
        return string.IsNullOrEmpty(account.DefaultCategoryId)
            ? (null, null)
            : (account.DefaultCategoryId, account.DefaultCategoryName);
    }

    /// <summary>
    /// Gets the eBay category a category inherits from the nearest mapped ancestor
    /// </summary>
    /// <returns>The eBay category and the identifier of the ancestor it is mapped to (0 when none)</returns>
    public virtual async Task<(string CategoryId, string CategoryName, int FromCategoryId)> GetInheritedCategoryAsync(EbayAccount account, int categoryId)
    {
        // The walk starts at the parent, so a map on the category itself is not considered here.
        // The visited set ends the loop if parent links form a cycle.
        var maps = await GetCategoryMapsAsync(account.Id);
        var visited = new HashSet<int> { categoryId };
        var category = await _categoryRepository.GetByIdAsync(categoryId);

        // The loop stops at a root (ParentCategoryId 0), at a missing category or at a repeated
        // id. Example: C's parent B is unmapped and B's parent A is mapped, so the result is A's
        // eBay category with FromCategoryId set to A's Id.
        while (category is not null && category.ParentCategoryId > 0 && visited.Add(category.ParentCategoryId))
        {
            if (maps.TryGetValue(category.ParentCategoryId, out var map))
                return (map.EbayCategoryId, map.EbayCategoryName, category.ParentCategoryId);

            category = await _categoryRepository.GetByIdAsync(category.ParentCategoryId);
        }

        return (null, null, 0);
    }

    /// <summary>
    /// Gets the category maps of an account by nopCommerce category
    /// </summary>
    public virtual async Task<IDictionary<int, EbayCategoryMap>> GetCategoryMapsAsync(int accountId)
    {
        // Maps with a null or empty eBay category id are left out. The rows are grouped in memory
        // so that duplicate maps for one category do not break ToDictionary; the first row of each
        // group is kept.
        return (await _categoryMapRepository.Table
                .Where(map => map.AccountId == accountId && map.EbayCategoryId != null && map.EbayCategoryId != string.Empty)
                .ToListAsync())
            .GroupBy(map => map.CategoryId)
            .ToDictionary(group => group.Key, group => group.First());
    }

    /// <summary>
    /// Saves the eBay category of a nopCommerce category; an empty eBay category removes the map
    /// </summary>
    public virtual async Task SaveCategoryMapAsync(int accountId, int categoryId, string ebayCategoryId, string ebayCategoryName)
    {
        // Holds at most one map per account and category; a match found here is updated in place.
        var map = await _categoryMapRepository.Table
            .FirstOrDefaultAsync(item => item.AccountId == accountId && item.CategoryId == categoryId);

        // A null or blank eBay category id deletes an existing map, or does nothing when there is
        // none.
        if (string.IsNullOrWhiteSpace(ebayCategoryId))
        {
            if (map is not null)
                await _categoryMapRepository.DeleteAsync(map);
            return;
        }

        map ??= new EbayCategoryMap { AccountId = accountId, CategoryId = categoryId };
        // The values are trimmed and cut to 20 and 400 characters.
        map.EbayCategoryId = CommonHelper.EnsureMaximumLength(ebayCategoryId.Trim(), 20);
        map.EbayCategoryName = CommonHelper.EnsureMaximumLength(ebayCategoryName?.Trim(), 400);

        // An Id of 0 marks a map created just above, which is inserted; a loaded map is updated.
        if (map.Id == 0)
            await _categoryMapRepository.InsertAsync(map);
        else
            await _categoryMapRepository.UpdateAsync(map);
    }

    #endregion
}
