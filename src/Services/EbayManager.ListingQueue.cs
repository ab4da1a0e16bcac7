/*
 * Builds and maintains the store's queue of eBay listing rows. Each product gets a main row,
 * marked as parent when the product has attribute combinations, plus one row per combination. All
 * rows are saved through SaveListingRowAsync, which rejects over-long or already-used SKUs for new
 * rows and can reset an existing row to Pending. Automatic enqueue takes a capped batch of product
 * ids each run and writes a Skipped marker row for any product that yields no rows; explicit
 * enqueue deletes that marker first. The failure and skip helpers record upload outcomes on a row
 * and schedule retries until the configured attempt limit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using MelveVo.Plugin.Marketplace.Ebay.Services;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Marketplace.Ebay.Services;

/// <summary>
/// Pushes nopCommerce products to an eBay account and keeps their listings in sync
/// </summary>
public partial class EbayManager
{
    #region Fields

    /// <summary>
    /// Static with a count of one, so at most one holder at a time across every EbayManager
    /// instance in the process.
    /// </summary>
    private static readonly SemaphoreSlim _maintenanceSemaphore = new(1, 1);
    /// <summary>
    /// Static and concurrent, so its entries are shared by all instances and threads in the
    /// process.
    /// </summary>
    private static readonly ConcurrentDictionary<int, DateTime> _refreshTokenWarningDates = new();

    #endregion

    #region Helpers

    protected virtual async Task<(EbayListing Listing, string Error)> SaveListingRowAsync(
        EbayAccount account, int productId, int combinationId, bool isParent, string sku, bool requeue)
    {
        var utcNow = DateTime.UtcNow;
        // Rows are found by (account, product, combination), with 0 for the main row. An existing
        // row keeps its stored SKU even if the computed one differs.
        var listing = await _listingService.GetListingAsync(account.Id, productId, combinationId);
        if (listing is null)
        {
            // The length and uniqueness checks apply only when a new row is created.
            if (sku.Length > EbayDefaults.MaxSkuLength)
                return (null, $"SKU \"{sku}\" exceeds eBay's {EbayDefaults.MaxSkuLength}-character limit.");

            // An SKU already held by another row of the same account blocks the insert. The
            // message names the owning product, and its combination when that is above 0.
            var occupant = await _listingService.GetListingBySkuAsync(account.Id, sku);
            if (occupant is not null)
                return (null, $"SKU \"{sku}\" is already used by product {occupant.ProductId}" +
                    (occupant.CombinationId > 0 ? $" combination {occupant.CombinationId}." : string.Empty));

            // New rows start Pending, and a new parent uses its own SKU as its inventory item
            // group key.
            listing = new EbayListing
            {
                AccountId = account.Id,
                ProductId = productId,
                CombinationId = combinationId,
                IsParent = isParent,
                Sku = sku,
                InventoryItemGroupKey = isParent ? sku : null,
                Status = EbayListingStatus.Pending,
                CreatedOnUtc = utcNow,
                UpdatedOnUtc = utcNow
            };

            await _listingService.InsertListingAsync(listing);
            return (listing, null);
        }

        // changed tracks whether anything differs, so an unchanged row is not written back.
        var changed = listing.IsParent != isParent;
        listing.IsParent = isParent;
        // An existing row that has become a parent gets its stored SKU as the group key.
        if (isParent && string.IsNullOrEmpty(listing.InventoryItemGroupKey))
        {
            listing.InventoryItemGroupKey = listing.Sku;
            changed = true;
        }

        // Requeue resets status, attempt count, retry time and error so that the row is retried
        // from scratch.
        if (requeue)
        {
            listing.Status = EbayListingStatus.Pending;
            listing.Attempts = 0;
            listing.NextAttemptOnUtc = null;
            listing.LastError = null;
            changed = true;
        }

        if (changed)
            await _listingService.UpdateListingAsync(listing);

        return (listing, null);
    }

    protected virtual async Task<(IList<EbayListing> Listings, IList<string> Errors)> EnqueueProductAsync(EbayAccount account, Product product, bool requeue)
    {
        var listings = new List<EbayListing>();
        var errors = new List<string>();

        // Explicitly queuing a product removes its Skipped marker first, even when the product
        // then proves ineligible.
        var skipMarker = await _listingService.GetListingBySkuAsync(account.Id, $"{EbayDefaults.SkippedSkuPrefix}{product?.Id}");
        if (skipMarker is not null)
            await _listingService.DeleteListingAsync(skipMarker);

        var reason = await GetIneligibilityReasonAsync(account, product);
        // The category is checked only for a product that is otherwise eligible; a missing
        // effective category becomes the ineligibility reason.
        if (string.IsNullOrEmpty(reason) &&
            string.IsNullOrEmpty((await _listingService.GetEffectiveCategoryAsync(account, product.Id, await _listingService.GetListingAsync(account.Id, product.Id))).CategoryId))
            reason = "no effective eBay category is configured";

        if (!string.IsNullOrEmpty(reason))
        {
            errors.Add($"\"{product?.Name}\" (#{product?.Id}): {reason}");
            return (listings, errors);
        }

        // An empty SKU stops the product before any row is saved.
        var parentSku = _listingBuilder.GetSku(account, product);
        if (string.IsNullOrEmpty(parentSku))
        {
            errors.Add($"\"{product.Name}\" (#{product.Id}): its SKU could not be resolved from {account.ProductKey}");
            return (listings, errors);
        }

        var combinations = await _productAttributeService.GetAllProductAttributeCombinationsAsync(product.Id);
        // Any combination makes the main row a parent.
        var hasVariations = combinations.Any();

        var (mainListing, saveError) = await SaveListingRowAsync(
            account, product.Id, 0, hasVariations, parentSku, requeue);
        // When the main row fails, no variants are attempted, because their SKUs are built from
        // the main row's SKU.
        if (mainListing is null)
        {
            errors.Add($"\"{product.Name}\" (#{product.Id}): {saveError}");
            return (listings, errors);
        }

        listings.Add(mainListing);

        foreach (var combination in combinations)
        {
            // Built from mainListing.Sku, the stored value, which for an existing row can differ
            // from parentSku.
            var combinationSku = _listingBuilder.GetSku(account, product, combination, mainListing.Sku);

            var (variationListing, variationError) = await SaveListingRowAsync(
                account, product.Id, combination.Id, false, combinationSku, requeue);
            if (variationListing is null)
            {
                errors.Add($"\"{product.Name}\" (#{product.Id}): {variationError}");
                // A failed variant is reported while the remaining variants are still saved, so a
                // result can hold both rows and errors.
                continue;
            }

            listings.Add(variationListing);
        }

        return (listings, errors);
    }

    protected virtual async Task AddMissingCombinationListingsAsync(EbayAccount account, Product product, EbayListing parent)
    {
        // Collects the combination ids that already have rows. The main row's 0 is included but
        // matches no combination.
        var existing = (await _listingService.GetListingsByProductAsync(product.Id, account.Id))
            .Select(listing => listing.CombinationId)
            .ToHashSet();

        var errors = new List<string>();
        var added = 0;

        foreach (var combination in await _productAttributeService.GetAllProductAttributeCombinationsAsync(product.Id))
        {
            if (existing.Contains(combination.Id))
                continue;

            var combinationSku = _listingBuilder.GetSku(account, product, combination, parent.Sku);

            // New variants need no requeue, because newly created rows start Pending anyway.
            var (variationListing, variationError) = await SaveListingRowAsync(
                account, product.Id, combination.Id, false, combinationSku, requeue: false);
            if (variationListing is null)
            {
                errors.Add(variationError);
                continue;
            }

            added++;
        }

        // Logs only when something was added or failed, at Warning level when any failure
        // occurred.
        if (added > 0 || errors.Any())
        {
            await _logService.LogAsync(account, EbayLogType.Listing, errors.Any() ? EbayLogLevel.Warning : EbayLogLevel.Information,
                $"Variations of \"{product.Name}\": discovered {added} new variation(s)" + (errors.Any() ? $"; {errors.Count} failure(s)" : string.Empty),
                errors.Any() ? string.Join(Environment.NewLine, errors) : null, productId: product.Id, sku: parent.Sku);
        }
    }

    protected virtual async Task EnqueueAutomaticAsync(EbayAccount account)
    {
        // At most EbayDefaults.AutoEnqueuePerRun products are taken per run.
        var productIds = await _listingService.GetProductIdsToListAsync(account, EbayDefaults.AutoEnqueuePerRun);
        if (!productIds.Any())
            return;

        var queued = 0;
        var errors = new List<string>();

        foreach (var product in await _productService.GetProductsByIdsAsync(productIds.ToArray()))
        {
            var (listings, productErrors) = await EnqueueProductAsync(account, product, requeue: false);
            errors.AddRange(productErrors);

            // EnqueueProductAsync returns no rows only together with exactly one error, so the
            // marker's LastError holds that error, truncated to 4000 characters.
            if (listings.Any())
                queued++;
            else
            {
                var utcNow = DateTime.UtcNow;
                await _listingService.InsertListingAsync(new EbayListing
                {
                    AccountId = account.Id,
                    ProductId = product.Id,
                    Sku = $"{EbayDefaults.SkippedSkuPrefix}{product.Id}",
                    Status = EbayListingStatus.Skipped,
                    LastError = CommonHelper.EnsureMaximumLength(productErrors.FirstOrDefault(), 4000),
                    CreatedOnUtc = utcNow,
                    UpdatedOnUtc = utcNow
                });
            }
        }

        // Logged whenever there were candidate ids, even if none was queued.
        await _logService.LogAsync(account, EbayLogType.Listing, errors.Any() ? EbayLogLevel.Warning : EbayLogLevel.Information,
            $"Automatic enqueue queued {queued} product(s)" + (errors.Any() ? $"; {errors.Count} failure(s)" : string.Empty),
            errors.Any() ? string.Join(Environment.NewLine, errors) : null);
    }

    protected virtual async Task FailListingAsync(EbayAccount account, EbayListing listing, string error, string issues, string details, bool permanent)
    {
        // Math.Max keeps at least one attempt. A setting of 0 becomes 1, so the first
        // non-permanent failure abandons the row.
        var maxAttempts = Math.Max(1, (await LoadSettingsAsync()).MaxAttempts);

        // The count rises before the comparison. With MaxAttempts 3, failures 1 and 2 give Error
        // with a retry time, and failure 3 gives Abandoned.
        listing.Attempts++;
        listing.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
        listing.LastIssues = issues;

        if (permanent)
        {
            // A permanent failure sets Error with no retry time, whatever the attempt count.
            listing.Status = EbayListingStatus.Error;
            listing.NextAttemptOnUtc = null;
        }
        else if (listing.Attempts >= maxAttempts)
        {
            listing.Status = EbayListingStatus.Abandoned;
            listing.NextAttemptOnUtc = null;
        }
        else
        {
            listing.Status = EbayListingStatus.Error;
            // The retry time is now plus a delay that GetRetryDelay derives from the new attempt
            // count.
            listing.NextAttemptOnUtc = DateTime.UtcNow.Add(GetRetryDelay(listing.Attempts));
        }

        await _listingService.UpdateListingAsync(listing);

        await _logService.LogAsync(account, EbayLogType.Listing, EbayLogLevel.Error,
            $"Listing \"{listing.Sku}\" failed on attempt {listing.Attempts} " +
            (permanent ? "(not retriable)" : $"of {maxAttempts}") + $": {error}",
            details, productId: listing.ProductId, sku: listing.Sku);
    }

    protected virtual async Task SkipListingAsync(EbayAccount account, EbayListing listing, string reason)
    {
        // Skipping clears the retry time but leaves the attempt count as it was.
        listing.Status = EbayListingStatus.Skipped;
        listing.LastError = CommonHelper.EnsureMaximumLength(reason, 4000);
        listing.NextAttemptOnUtc = null;

        await _listingService.UpdateListingAsync(listing);
        await _logService.LogAsync(account, EbayLogType.Listing, EbayLogLevel.Warning,
            $"Listing \"{listing.Sku}\" was skipped: {reason}", productId: listing.ProductId, sku: listing.Sku);
    }

    /// <summary>
    /// Returns true only for an ended-item error with publish requested while the reset count is
    /// below EbayDefaults.MaxEndedOfferResets. A non-ended-item error returns false at once.
    /// </summary>
    protected static bool RestartEndedUpload<T>(EbayListingContext context, EbayResponse<T> response, bool publish)
    {
        if (!IsEndedItemError(response))
            return false;

        // Any ended-item error marks the row ended, even when the method then returns false. A row
        // already ended keeps its existing value.
        if (!IsEnded(context.Listing))
            context.Listing.ListingStatus = EbayDefaults.EndedListingStatus;

        return publish && context.EndedOfferResets < EbayDefaults.MaxEndedOfferResets;
    }

    #endregion
}
