/*
 * Uploads queued eBay listing rows for one account or all active accounts and keeps their stored
 * state in step with eBay. UploadListingsAsync and UploadListingsNowAsync both wait on the shared
 * _uploadRunGuard before uploading and release it in a finally block. Both pass rows, one account
 * at a time, to UploadListingRowsAsync. That method sends products with attribute combinations
 * through PublishGroupAsync and other rows through UploadSimpleListingAsync, counting outcomes in
 * a single EbayRunResult. Rate-limit exceptions pass through the per-product catch and are caught
 * per account. WithdrawListingAsync and MarkRemovedAsync take rows off eBay and reset their stored
 * upload state.
 */
using MelveVo.Plugin.Marketplace.Ebay.Api;
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using Nop.Core;
using Nop.Services.Catalog;

namespace MelveVo.Plugin.Marketplace.Ebay.Services;

public partial class EbayManager
{
    #region Protected actions

    /// <summary>
    /// Returns the success flag of UploadItemAndOfferAsync, or null when the row was not sent.
    /// Eligibility is checked first, and a category is resolved only for eligible rows. Either step
    /// can produce a reason that stops the upload.
    /// </summary>
    protected virtual async Task<bool?> UploadSimpleListingAsync(EbayListingContext context, bool force)
    {
        var account = context.Account;
        var listing = context.Listing;
        // A null or empty reason means the product is eligible.
        var reason = await GetIneligibilityReasonAsync(account, context.Product);
        if (string.IsNullOrEmpty(reason))
        {
            (context.CategoryId, _) = await _listingService.GetEffectiveCategoryAsync(account, listing.ProductId, listing);
            // An empty category turns into a reason here, so the row takes the same not-sent path
            // as an ineligible product.
            if (string.IsNullOrEmpty(context.CategoryId))
                reason = @"Es fehlt eine eBay-Kategorie. Bitte in den Artikeldaten oder im Marketplace-Kategoriemapping hinterlegen.";
        }

        if (!string.IsNullOrEmpty(reason))
        {
            // A row that is already listed and not forced keeps its live state: only
            // SubmittedOnUtc is stamped and saved. In every other case SkipListingAsync records
            // the reason. Both branches return null, which the caller counts as Skipped.
            if (IsListed(listing) && !force)
            {
                listing.SubmittedOnUtc = DateTime.UtcNow;
                await _listingService.UpdateListingAsync(listing);
            }
            else
            {
                await SkipListingAsync(account, listing, reason);
            }
            return null;
        }

        // Only the success element of the returned tuple is used. UploadListingRowsAsync counts
        // true as Succeeded and false as Failed.
        return (await UploadItemAndOfferAsync(context, force, true)).success;
    }

    /// <summary>
    /// For each product, copies the status fields of one listed variation row onto the parent row.
    /// The chosen row is the one with the lowest CombinationId among rows that have an OfferId.
    /// Products without a parent, without such a variation, or whose parent is not listed are left
    /// alone. Distinct stops a parent from being updated twice when several refreshed rows share a
    /// product.
    /// </summary>
    protected virtual async Task UpdateParentStatusesAsync(EbayAccount account, IEnumerable<int> productIds)
    {
        foreach (var productId in productIds.Distinct())
        {
            var all = await _listingService.GetListingsByProductAsync(productId, account.Id);
            var parent = all.FirstOrDefault(row => row.IsParent);
            var variation = all.Where(row => !row.IsParent && row.CombinationId > 0 && !string.IsNullOrEmpty(row.OfferId) && IsListed(row)).OrderBy(row => row.CombinationId).FirstOrDefault();
            if (parent is null || variation is null || !IsListed(parent)) continue;
            parent.Status = variation.Status;
            parent.OfferStatus = variation.OfferStatus;
            parent.ListingStatus = variation.ListingStatus;
            // The parent keeps its own ListingId when the variation has none.
            parent.ListingId = string.IsNullOrEmpty(variation.ListingId) ? parent.ListingId : variation.ListingId;
            parent.LastStatusCheckUtc = variation.LastStatusCheckUtc;
            // When the chosen variation has turned inactive and has no data hash, the parent's
            // DataHash and SubmittedOnUtc are cleared as well.
            if (variation.Status == EbayListingStatus.Inactive && variation.DataHash is null)
            {
                parent.DataHash = null;
                parent.SubmittedOnUtc = null;
            }
            await _listingService.UpdateListingAsync(parent);
        }
    }

    /// <summary>
    /// Uploads the given rows of an account: a product with attribute combinations is published as an item group,
    /// the other rows one by one
    /// </summary>
    /// <param name="account">The eBay account</param>
    /// <param name="listings">The rows to upload</param>
    /// <param name="force">Whether to send the rows even when their data has not changed</param>
    /// <param name="result">The result of the run</param>
    protected virtual async Task UploadListingRowsAsync(EbayAccount account, IList<EbayListing> listings, bool force, EbayRunResult result)
    {
        // An unsupported marketplace adds one error and returns without counting any row.
        var marketplace = EbayAccountService.GetMarketplace(account);
        if (marketplace is null)
        {
            result.Errors.Add($"{account.Name}: the marketplace {account.MarketplaceId} is not supported.");
            return;
        }

        var store = await _storeService.GetStoreByIdAsync(account.StoreId);
        // Holds the ids of exactly the rows passed in. PublishGroupAsync receives this set
        // alongside the product.
        var selectedIds = listings.Select(listing => listing.Id).ToHashSet();
        // Rows whose SKU starts with SkippedSkuPrefix are dropped before grouping. The rest are
        // grouped so each product is handled once per call.
        foreach (var productListings in listings
            .Where(listing => !listing.Sku.StartsWith(EbayDefaults.SkippedSkuPrefix, StringComparison.InvariantCulture))
            .GroupBy(listing => listing.ProductId))
        {
            var product = await _productService.GetProductByIdAsync(productListings.Key);
            try
            {
                // If any row of the product is a parent or has a combination, the whole product
                // goes to PublishGroupAsync, and continue bypasses the per-row loop.
                if (productListings.Any(listing => listing.IsParent || listing.CombinationId > 0))
                {
                    await PublishGroupAsync(account, marketplace, store, product, productListings.Key, force, selectedIds, result);
                    continue;
                }

                foreach (var listing in productListings)
                {
                    // Processed is counted before the upload, so a row is counted even when the
                    // upload throws.
                    result.Processed++;
                    var uploaded = await UploadSimpleListingAsync(new EbayListingContext
                    {
                        Account = account,
                        Marketplace = marketplace,
                        Store = store,
                        Listing = listing,
                        Product = product
                    }, force);

                    // Maps the tri-state result: true is success, false is failure, and null (not
                    // sent) is skipped.
                    if (uploaded == true)
                        result.Succeeded++;
                    else if (uploaded == false)
                        result.Failed++;
                    else
                        result.Skipped++;
                }
            }
            catch (Exception exception) when (exception is not EbayRateLimitException)
            {
                // Any exception except a rate limit counts as one failure for the product, however
                // many rows it has, and is logged with the product id. A rate-limit exception
                // escapes to the caller's per-account handler, which ends the remaining products
                // for that account.
                result.Failed++;
                result.Errors.Add($"{product?.Name ?? productListings.Key.ToString()}: {exception.Message}");
                await _logService.LogAsync(account, EbayLogType.Listing, EbayLogLevel.Error,
                    $"Uploading the listings of product {productListings.Key} failed: {exception.Message}", exception.ToString(), 0, productListings.Key);
            }
        }
    }

    #endregion

    #region Protected methods

    /// <summary>
    /// Returns null on success or eBay's error text on failure. A parent row is withdrawn by its
    /// group key, and then every non-parent row of the product for this account is marked removed.
    /// Any other row calls eBay only when it has an OfferId and is listed; otherwise it is just
    /// marked removed locally. NotFound and ended-item responses count as success.
    /// </summary>
    protected virtual async Task<string?> WithdrawListingAsync(EbayAccount account, EbayListing listing)
    {
        string? details = null;
        if (listing.IsParent)
        {
            if (IsPublished(listing))
            {
                // Falls back to the SKU when no group key is stored. For example, an empty
                // InventoryItemGroupKey with SKU "A1" withdraws group "A1".
                var groupKey = string.IsNullOrEmpty(listing.InventoryItemGroupKey) ? listing.Sku : listing.InventoryItemGroupKey;
                var response = await _ebayHttpClient.WithdrawOfferByInventoryItemGroupAsync(account, groupKey);
                ThrowIfRateLimited(response);
                // On failure the error, truncated to 4000 characters, is saved and logged. The row
                // is not marked removed, so it keeps its current status.
                if (!response.IsSuccess && !response.IsNotFound && !IsEndedItemError(response))
                {
                    listing.LastError = CommonHelper.EnsureMaximumLength(response.Error, 4000);
                    await _listingService.UpdateListingAsync(listing);
                    await _logService.LogAsync(account, EbayLogType.Listing, EbayLogLevel.Error, $"Inserat {listing.Sku} konnte nicht entfernt werden: {response.Error}", response.FormatDetails(), 0, listing.ProductId, listing.Sku);
                    return response.Error;
                }
                details = response.FormatDetails();
            }
            // Children are marked removed even when the parent itself was not published and no
            // eBay call was made.
            var children = await _listingService.GetListingsByProductAsync(listing.ProductId, account.Id);
            foreach (var child in children.Where(row => !row.IsParent)) await MarkRemovedAsync(child);
        }
        else if (!string.IsNullOrEmpty(listing.OfferId) && IsListed(listing))
        {
            var response = await _ebayHttpClient.WithdrawOfferAsync(account, listing.OfferId);
            ThrowIfRateLimited(response);
            if (!response.IsSuccess && !response.IsNotFound && !IsEndedItemError(response))
            {
                listing.LastError = CommonHelper.EnsureMaximumLength(response.Error, 4000);
                // The single-offer path also stores the issues parsed from the response body.
                listing.LastIssues = GetIssues(response.Body);
                await _listingService.UpdateListingAsync(listing);
                await _logService.LogAsync(account, EbayLogType.Listing, EbayLogLevel.Error, $"Inserat {listing.Sku} konnte nicht entfernt werden: {response.Error}", response.FormatDetails(), 0, listing.ProductId, listing.Sku);
                return response.Error;
            }
            details = response.FormatDetails();
        }

        await MarkRemovedAsync(listing);
        await _logService.LogAsync(account, EbayLogType.Listing, EbayLogLevel.Success, $"Inserat {listing.Sku} entfernt", details, 0, listing.ProductId, listing.Sku);
        return null;
    }
    /// <summary>
    /// Puts a row into the Removed state and clears its price, quantity, hash, error and retry
    /// data. OfferStatus becomes unpublished only when an OfferId exists; otherwise it is null.
    /// Attempts and NextAttemptOnUtc are reset, so retry scheduling starts fresh.
    /// </summary>
    protected virtual async Task MarkRemovedAsync(EbayListing listing)
    {
        listing.Status = EbayListingStatus.Removed;
        listing.OfferStatus = string.IsNullOrEmpty(listing.OfferId) ? null : EbayDefaults.OfferStatusUnpublished;
        listing.ListingStatus = null;
        listing.DataHash = null;
        listing.LastPrice = null;
        listing.LastQuantity = null;
        listing.LastError = null;
        listing.LastIssues = null;
        listing.Attempts = 0;
        listing.NextAttemptOnUtc = null;
        await _listingService.UpdateListingAsync(listing);
    }
    /// <summary>
    /// Buckets rows by AccountId, keeping only accounts returned by GetActiveAccountsAsync. Rows of
    /// any other account are dropped without an error.
    /// </summary>
    protected virtual async Task<IList<(EbayAccount Account, IList<EbayListing> Listings)>> GroupByAccountAsync(IList<EbayListing> listings)
    {
        var groups = new List<(EbayAccount Account, IList<EbayListing> Listings)>();
        var accounts = (await GetActiveAccountsAsync()).ToDictionary(account => account.Id);
        foreach (var accountGroup in listings.GroupBy(listing => listing.AccountId))
        {
            if (accounts.TryGetValue(accountGroup.Key, out var accountItem))
                groups.Add((accountItem, accountGroup.ToList()));
        }
        return groups;
    }
    /// <summary>
    /// Sets RateLimited and writes a warning. No entry is added to Errors.
    /// </summary>
    protected virtual async Task LogRateLimitAsync(EbayAccount account, EbayLogType logType, EbayRateLimitException exception, EbayRunResult result)
    {
        result.RateLimited = true;
        await _logService.LogAsync(account, logType, EbayLogLevel.Warning,
            $"eBay-Limit für Konto {account.Name} erreicht: {exception.Message}");
    }

    #endregion

    #region Methods

    /// <summary>
    /// With waitForRun false the guard is tried with a zero timeout, and a busy run returns IsBusy
    /// at once. With waitForRun true it waits up to ManualRunWait. After the license check, each
    /// account runs in order: automatic enqueueing, due rows (forced), then changed rows (not
    /// forced), then status refresh. An exception in one account is recorded and the next account
    /// still runs.
    /// </summary>
    public virtual async Task<EbayRunResult> UploadListingsAsync(int? accountId = null, bool waitForRun = false)
    {
        var result = new EbayRunResult();
        if (!await _uploadRunGuard.WaitAsync(waitForRun ? EbayDefaults.ManualRunWait : TimeSpan.Zero))
        {
            result.IsBusy = true;
            return result;
        }

        try
        {
            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
            {
                result.Errors.Add(licenseError);
                return result;
            }

            var settings = await LoadSettingsAsync();
            foreach (var account in await GetActiveAccountsAsync(accountId))
            {
                try
                {
                    if (account.ListingMode == ListingMode.Automatic)
                        await EnqueueAutomaticAsync(account);

                    var now = DateTime.UtcNow;
                    // Math.Max keeps the limit at 1 or more even when the setting is zero or
                    // negative.
                    var limit = Math.Max(1, settings.ListingsPerRun);
                    var dueListings = await _listingService.GetListingsToUploadAsync(account.Id, now, limit);
                    await UploadListingRowsAsync(account, dueListings, true, result);

                    // Changed rows only fill the capacity left over. For example, with a limit of
                    // 50 and 30 due rows, up to 20 changed rows are fetched. With 50 due rows,
                    // none are fetched.
                    if (dueListings.Count < limit)
                    {
                        var changedListingsToUpload = await _listingService.GetChangedListingsAsync(account.Id, limit - dueListings.Count);
                        await UploadListingRowsAsync(account, changedListingsToUpload, false, result);
                    }

                    // Picks rows whose last status check is older than StatusRefreshInterval,
                    // capped at StatusRefreshPerRun rows.
                    var refreshListings = await _listingService.GetListingsToRefreshAsync(
                        account.Id,
                        DateTime.UtcNow.Add(-EbayDefaults.StatusRefreshInterval),
                        EbayDefaults.StatusRefreshPerRun);
                    foreach (var listingToRefresh in refreshListings)
                        await CheckListingStatusAsync(listingToRefresh, account);
                    // Only products of refreshed combination rows are passed, so each parent is
                    // updated from children that were just checked.
                    await UpdateParentStatusesAsync(account, refreshListings.Where(listing => listing.CombinationId > 0).Select(listing => listing.ProductId));
                }
                catch (EbayRateLimitException exception)
                {
                    await LogRateLimitAsync(account, EbayLogType.Listing, exception, result);
                }
                catch (Exception exception)
                {
                    result.Errors.Add($"{account.Name}: {exception.Message}");
                    await _logService.LogAsync(account, EbayLogType.Listing, EbayLogLevel.Error,
                        $"Lauf für Konto {account.Name} fehlgeschlagen: {exception.Message}", exception.ToString());
                }
            }
        }
        finally
        {
            // Released in finally, so an early license-error return or an exception still frees
            // the guard.
            _uploadRunGuard.Release();
        }

        return result;
    }
    /// <summary>
    /// Counts a product as queued when EnqueueProductAsync returned at least one row for it. A
    /// missing account returns 0 and a single message. Product ids are deduplicated, and all errors
    /// are logged once as a warning with the details joined by line breaks.
    /// </summary>
    public virtual async Task<(int QueuedProducts, IList<string> Errors)> EnqueueProductsAsync(int accountId, IList<int> productIds)
    {
        var account = await _accountService.GetAccountByIdAsync(accountId);
        if (account is null)
            return (0, new List<string> { "Konto nicht gefunden." });

        var queued = 0;
        var errors = new List<string>();
        var products = await _productService.GetProductsByIdsAsync(productIds.Distinct().ToArray());
        foreach (var product in products)
        {
            var (productListings, productErrors) = await EnqueueProductAsync(account, product, true);
            queued += productListings.Any() ? 1 : 0;
            errors.AddRange(productErrors);
        }

        if (errors.Any())
            await _logService.LogAsync(account, EbayLogType.Listing, EbayLogLevel.Warning, $"{errors.Count} Artikel konnten nicht eingeplant werden", string.Join(Environment.NewLine, errors));
        return (queued, errors);
    }
    /// <summary>
    /// Resets the chosen rows to Pending with cleared attempts and saves them before any early
    /// return. The reset therefore persists even when the request is too large, the license check
    /// fails or the guard is busy.
    /// </summary>
    public virtual async Task<EbayRunResult> UploadListingsNowAsync(IList<int> listingIds)
    {
        var result = new EbayRunResult();
        var listings = (await _listingService.GetListingsByIdsAsync(listingIds))
            .Where(listing => !listing.Sku.StartsWith(EbayDefaults.SkippedSkuPrefix, StringComparison.InvariantCulture)).ToList();
        foreach (var listing in listings)
        {
            listing.Status = EbayListingStatus.Pending;
            listing.Attempts = 0;
            listing.NextAttemptOnUtc = null;
            await _listingService.UpdateListingAsync(listing);
        }
        if (!listings.Any()) return result;
        // More than MaxRowsPerAdminRequest rows are all counted as Skipped and not uploaded in
        // this call.
        if (listings.Count > EbayDefaults.MaxRowsPerAdminRequest)
        {
            result.Skipped = listings.Count;
            return result;
        }
        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
        {
            result.Errors.Add(licenseError);
            return result;
        }

        // Waits up to ManualRunWait for a running upload before reporting IsBusy.
        if (!await _uploadRunGuard.WaitAsync(EbayDefaults.ManualRunWait))
        {
            result.IsBusy = true;
            return result;
        }

        try
        {
            foreach (var (account, accountListings) in await GroupByAccountAsync(listings))
            {
                try
                {
                    // Rows are always forced here, so they are sent even when their data is
                    // unchanged.
                    await UploadListingRowsAsync(account, accountListings, true, result);
                }
                catch (EbayRateLimitException exception)
                {
                    await LogRateLimitAsync(account, EbayLogType.Listing, exception, result);
                }
                catch (Exception exception)
                {
                    result.Errors.Add($"{account.Name}: {exception.Message}");
                    await _logService.LogAsync(account, EbayLogType.Listing, EbayLogLevel.Error,
                        $"Lauf für Konto {account.Name} fehlgeschlagen: {exception.Message}", exception.ToString());
                }
            }
        }
        finally
        {
            _uploadRunGuard.Release();
        }

        return result;
    }
    #endregion

}
