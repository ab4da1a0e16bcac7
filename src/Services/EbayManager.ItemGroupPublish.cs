/*
 * Publishes a multi-variation product to eBay as a single inventory item group listing. It finds
 * or creates the parent listing row and checks eligibility and category, then adds missing variant
 * rows. It uploads each variant's item and offer, builds the group payload, and creates or
 * replaces and publishes the group. Listing rows are updated through the listing service as each
 * step completes, and every call adds to exactly one of the skipped, failed or succeeded counters
 * in the shared result after counting the product as processed.
 */
using MelveVo.Plugin.Marketplace.Ebay.Api;
using MelveVo.Plugin.Marketplace.Ebay.Data;
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Stores;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Marketplace.Ebay.Services;

public partial class EbayManager
{
    #region Methods

    /// <summary>
    /// Publishes a product with attribute combinations as an inventory item group: uploads the item and offer of each
    /// variant, then creates or replaces the group and publishes it as a single listing.
    /// </summary>
    private async Task PublishGroupAsync(EbayAccount account, EbayMarketplaceInfo marketplace, Store store,
        Product product, int productId, bool force, ISet<int> selectedIds, EbayRunResult result)
    {
        var listings = await _listingService.GetListingsByProductAsync(productId, account.Id);
        var parent = listings.FirstOrDefault(row => row.IsParent);
        // With no parent row yet, one is created from the product-level SKU with combination id 0;
        // if no SKU can be built, the method returns without touching any counter.
        if (parent == null && product != null)
        {
            var sku = _listingBuilder.GetSku(account, product, null, null);
            if (!string.IsNullOrEmpty(sku))
                (parent, _) = await SaveListingRowAsync(account, product.Id, 0, true, sku, false);
        }

        if (parent == null)
            return;

        // Force applies to the whole group when the parent or any row of this product is selected.
        // For example, with selectedIds {17} and row 17 a variant, forceParent is true and every
        // variant is re-uploaded.
        var forceParent = force && (selectedIds.Contains(parent.Id) || listings.Any(row => selectedIds.Contains(row.Id)));
        result.Processed++;

        var reason = await GetIneligibilityReasonAsync(account, product);
        string categoryId = null;
        if (string.IsNullOrEmpty(reason))
        {
            (categoryId, _) = await _listingService.GetEffectiveCategoryAsync(account, productId, parent);
            if (string.IsNullOrEmpty(categoryId))
                reason = "";
        }

        if (!string.IsNullOrEmpty(reason))
        {
            // Removed and skipped rows are left alone. Rows that are already listed keep their
            // listing unless forced and only get a fresh submit time; all other rows are skipped
            // with the reason.
            foreach (var row in listings.Where(row => row.Status != EbayListingStatus.Removed && row.Status != EbayListingStatus.Skipped))
            {
                if (IsListed(row) && !forceParent)
                {
                    row.SubmittedOnUtc = DateTime.UtcNow;
                    await _listingService.UpdateListingAsync(row);
                }
                else
                    await SkipListingAsync(account, row, reason);
            }

            result.Skipped++;
            return;
        }

        await AddMissingCombinationListingsAsync(account, product, parent);
        // The rows are reloaded so that any rows just added take part in the upload loop below.
        listings = await _listingService.GetListingsByProductAsync(productId, account.Id);

        // On a forced run with an ended row, the group's offers are withdrawn first. Clearing the
        // listing id, status and hash on every row means the later hash check cannot skip the
        // resubmission.
        if (forceParent && listings.Any(IsEnded))
        {
            // The stored group key is preferred, falling back to the parent SKU; the same rule
            // picks the key for the create call further down.
            var withdrawKey = string.IsNullOrEmpty(parent.InventoryItemGroupKey) ? parent.Sku : parent.InventoryItemGroupKey;
            var withdrawResponse = await _ebayHttpClient.WithdrawOfferByInventoryItemGroupAsync(account, withdrawKey);
            ThrowIfRateLimited(withdrawResponse);
            await _logService.LogAsync(account, EbayLogType.Listing, EbayLogLevel.Warning,
                "" + withdrawKey + "", withdrawResponse.FormatDetails(), 0, productId, withdrawKey);

            foreach (var row in listings)
            {
                // Only rows that already have an offer id are marked unpublished; the others get
                // no offer status.
                row.OfferStatus = string.IsNullOrEmpty(row.OfferId) ? null : EbayDefaults.OfferStatusUnpublished;
                row.ListingId = null;
                row.ListingStatus = null;
                row.DataHash = null;
                await _listingService.UpdateListingAsync(row);
            }
        }

        var combinationIds = listings.Where(row => row.CombinationId > 0).Select(row => row.CombinationId).Distinct().ToArray();
        // All combinations are fetched in one query keyed by id, and the query is skipped entirely
        // when there are no variant rows.
        var combinations = combinationIds.Any()
            ? (await _productAttributeCombinationRepository.Table
                .Where(c => combinationIds.Contains(c.Id))
                .ToListAsync()).ToDictionary(combination => combination.Id)
            : new Dictionary<int, ProductAttributeCombination>();

        var anyChanged = false;
        string failedSku = null;
        var variants = new List<(string Sku, ProductAttributeCombination Combination)>();
        foreach (var row in listings.Where(row => !row.IsParent && combinationIds.Contains(row.CombinationId)))
        {
            var combination = combinations.GetValueOrDefault(row.CombinationId);
            // Variants whose combination no longer exists are left out of the group, and only the
            // ones not yet listed are marked skipped.
            if (combination == null)
            {
                if (!IsListed(row))
                    await SkipListingAsync(account, row, "");
                continue;
            }

            // A variant is forced when the whole group is, or when force is set and this row is
            // selected (&& binds tighter than ||).
            var (uploaded, changed) = await UploadItemAndOfferAsync(new EbayListingContext
            {
                Account = account,
                Marketplace = marketplace,
                Store = store,
                Listing = row,
                Product = product,
                Combination = combination,
                CategoryId = categoryId
            }, forceParent || force && selectedIds.Contains(row.Id), false);

            // anyChanged later stops the unchanged-group shortcut from skipping a resubmission
            // after a variant changed.
            anyChanged |= changed;
            // Only an explicit false counts as a failure, and only the first failing SKU is kept.
            // Variants join the group only if they have an offer id.
            if (uploaded == false)
                failedSku ??= row.Sku;
            else if (!string.IsNullOrEmpty(row.OfferId))
                variants.Add((row.Sku, combination));
        }

        // One failed variant fails the parent and stops before any group call, so no partial group
        // is sent.
        if (!string.IsNullOrEmpty(failedSku))
        {
            await FailListingAsync(account, parent, "" + failedSku + "", null, null, false);
            result.Failed++;
            return;
        }

        if (!variants.Any())
        {
            await SkipListingAsync(account, parent, "");
            result.Skipped++;
            return;
        }

        var context = new EbayListingContext
        {
            Account = account,
            Marketplace = marketplace,
            Store = store,
            Listing = parent,
            Product = product,
            CategoryId = categoryId
        };
        var (group, dataHash, groupIssues) = await _listingBuilder.PrepareGroupAsync(context, variants);

        // An unchanged group is not forced, has no variant changes, and its parent is listed and
        // published with a matching hash (case-insensitive). In that case only the submit time is
        // refreshed and the product counts as skipped.
        if (!forceParent && !anyChanged && IsListed(parent) && IsPublished(parent)
            && string.Equals(parent.DataHash, dataHash, StringComparison.InvariantCultureIgnoreCase))
        {
            parent.SubmittedOnUtc = DateTime.UtcNow;
            await _listingService.UpdateListingAsync(parent);
            result.Skipped++;
            return;
        }

        var groupKey = string.IsNullOrEmpty(parent.InventoryItemGroupKey) ? parent.Sku : parent.InventoryItemGroupKey;
        var groupResponse = await _ebayHttpClient.CreateOrReplaceInventoryItemGroupAsync(account, groupKey, group);
        ThrowIfRateLimited(groupResponse);
        if (!groupResponse.IsSuccess)
        {
            await FailListingAsync(account, parent, GetFirstError(groupResponse), GetIssues(groupResponse.Body),
                groupResponse.FormatDetails(), groupResponse.IsRequestError);
            result.Failed++;
            return;
        }

        var warnings = EbayHttpClient.GetWarnings(groupResponse.Body).ToList();
        var details = groupResponse.FormatDetails();

        // Once the group is accepted, the key, hash and category are stored (keeping an overridden
        // category), and retry state is reset. These are persisted before the publish call; an
        // already published parent keeps its status.
        parent.InventoryItemGroupKey = groupKey;
        parent.CategoryId = parent.CategoryOverride ? parent.CategoryId : categoryId;
        parent.DataHash = dataHash;
        parent.Attempts = 0;
        parent.NextAttemptOnUtc = null;
        parent.LastError = null;
        parent.SubmittedOnUtc = DateTime.UtcNow;
        if (!IsPublished(parent))
            parent.Status = EbayListingStatus.Submitted;
        await _listingService.UpdateListingAsync(parent);

        var publishResponse = await _ebayHttpClient.PublishOfferByInventoryItemGroupAsync(account, groupKey);
        ThrowIfRateLimited(publishResponse);
        // A success response without a listing id is also a failure, with an empty error text. The
        // details join the group and publish responses with a blank line between them.
        if (!publishResponse.IsSuccess || string.IsNullOrEmpty(publishResponse.Data?.ListingId))
        {
            var error = publishResponse.IsSuccess ? "" : GetFirstError(publishResponse);
            await FailListingAsync(account, parent, error, GetIssues(publishResponse.Body),
                details + Environment.NewLine + Environment.NewLine + publishResponse.FormatDetails(),
                publishResponse.IsRequestError);
            result.Failed++;
            return;
        }

        // The warnings from the group call and the publish call are merged into one list.
        warnings.AddRange(publishResponse.Data.Warnings ?? new List<EbayError>());
        details = details + Environment.NewLine + Environment.NewLine + publishResponse.FormatDetails();
        var listingId = publishResponse.Data.ListingId;

        var variantSkus = variants.Select(variant => variant.Sku).ToHashSet(StringComparer.InvariantCultureIgnoreCase);
        // The parent and every variant in the group share the new listing id and become active,
        // with SKUs matched ignoring case. Only the parent records the warnings as its issues.
        foreach (var row in listings.Where(row => row.IsParent || variantSkus.Contains(row.Sku)))
        {
            row.ListingId = listingId;
            row.OfferStatus = EbayDefaults.OfferStatusPublished;
            row.ListingStatus = EbayDefaults.ActiveListingStatus;
            row.Status = EbayListingStatus.Active;
            if (row.IsParent)
                row.LastIssues = FormatIssues(null, warnings);
            await _listingService.UpdateListingAsync(row);
        }

        var message = $"{listingId}{product.Name}{variants.Count}{groupKey}";
        if (warnings.Any())
            message += $"{warnings.Count}{EbayHttpClient.FormatErrors(warnings)}";

        await _logService.LogAsync(account, EbayLogType.Listing, EbayLogLevel.Success, message, details, 0, productId, groupKey);

        // Issues from building the group payload are logged as a separate warning after the
        // success entry.
        if (groupIssues.Any())
        {
            await _logService.LogAsync(account, EbayLogType.Listing, EbayLogLevel.Warning,
                "" + groupKey + "" + string.Join("", groupIssues), null, 0, productId, groupKey);
        }

        result.Succeeded++;
    }

    #endregion
}
