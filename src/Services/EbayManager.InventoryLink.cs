/*
 * Links SKUs from the eBay inventory of one account to store products by creating local listing
 * rows, then fills those new rows from eBay offer data. Pages of inventory items are read first;
 * each SKU is counted as already linked, missing, or newly linked, and new child listings are
 * collected as candidates. After paging, each candidate gets one offer lookup and is saved, and
 * parent statuses are refreshed for products that gained combination listings. A shared guard
 * keeps scans from overlapping, and every run ends with a summary log entry.
 */
#region

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Ebay.Api;
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;

#endregion

namespace MelveVo.Plugin.Marketplace.Ebay.Services;

public partial class EbayManager
{
    /// <summary>
    /// Returns the counts and an error message; validation failures return zero counts without
    /// touching eBay or the guard.
    /// </summary>
    public virtual async Task<(int newlyLinkedCount, int linkedCount, int missingCount, string error)> RunInventoryLinkCoreAsync(int accountId)
    {
        var account = await _accountService.GetAccountByIdAsync(accountId);
        if (account is null || !EbayAccountService.HasCredentials(account))
            return (0, 0, 0, $"eBay account {accountId} not found or incomplete.");
        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
            return (0, 0, 0, licenseError);
        // Gives up if another scan still holds the guard after the manual wait; only a successful
        // wait is paired with the Release in the finally block.
        if (!await _inventoryRunGuard.WaitAsync(EbayDefaults.ManualRunWait))
            return (0, 0, 0, "eBay inventory scan is busy — try again in a moment.");

        var newlyLinkedCount = 0;
        var linkedCount = 0;
        var missingSkus = new List<string>();
        string error = null;
        // New listings are kept with their inventory item so quantity and offer data can be
        // written after paging ends.
        var candidates = new List<(EbayListing Listing, InventoryItem Item)>();

        try
        {
            // At most MaxLinkPagesPerClick pages are read per call, so a large inventory may need
            // several runs.
            for (var pageIndex = 0; pageIndex < EbayDefaults.MaxLinkPagesPerClick; pageIndex++)
            {
        var response = await _ebayHttpClient.GetInventoryItemsAsync(account, pageIndex);
        if (!response.IsSuccess)
        {
            error = response.Error;
            await _logService.LogAsync(account, EbayLogType.Listing, EbayLogLevel.Error,
                $"eBay inventory items request failed: {response.Error}", response.FormatDetails());
            // A failed page stops paging, but candidates already collected still go through the
            // offer phase below.
            break;
        }
                var items = response.Data?.Items ?? new List<InventoryItem>();

                foreach (var item in items)
                {
                    var sku = item.Sku?.Trim();
                    if (string.IsNullOrEmpty(sku))
                        continue;

                    // A listing stored under this SKU counts as linked even if it points at
                    // another product.
                    var existingListing = await _listingService.GetListingBySkuAsync(account.Id, sku);
                    if (existingListing is not null)
                    {
                        linkedCount++;
                        continue;
                    }

                    var (product, combination) = await FindProductBySkuAsync(account, sku);
                    if (product is null)
                    {
                        missingSkus.Add(sku);
                        continue;
                    }

                    // A product the account's store may not use is reported as missing, like a SKU
                    // with no product.
                    if (!await _storeMappingService.AuthorizeAsync(product, account.StoreId))
                    {
                        missingSkus.Add(sku);
                        continue;
                    }

                    // Catches a product or combination that already has a listing under a
                    // different SKU.
                    var listing = await _listingService.GetListingAsync(account.Id, product.Id, combination?.Id ?? 0);
                    if (listing is not null)
                    {
                        linkedCount++;
                        continue;
                    }

                    var now = DateTime.UtcNow;
                    var childListing = new EbayListing
                    {
                        AccountId = account.Id,
                        ProductId = product.Id,
                        CombinationId = combination?.Id ?? 0,
                        IsParent = false,
                        Sku = CommonHelper.EnsureMaximumLength(sku, EbayDefaults.MaxSkuLength),
                        Status = EbayListingStatus.Submitted,
                        CreatedOnUtc = now,
                        UpdatedOnUtc = now
                    };
                    await _listingService.InsertListingAsync(childListing);
                    candidates.Add((childListing, item));
                    newlyLinkedCount++;

                    // Uses the first non-blank group key, preferring InventoryItemGroupKeys over
                    // GroupIds.
                    var groupKey = (item.InventoryItemGroupKeys ?? item.GroupIds)?
                        .FirstOrDefault(key => !string.IsNullOrWhiteSpace(key))?.Trim();
                    // A parent row is only added for combination items whose group key fits
                    // MaxSkuLength and when neither a product-level listing nor a listing with
                    // that key already exists.
                    if (combination is not null && !string.IsNullOrEmpty(groupKey)
                        && groupKey.Length <= EbayDefaults.MaxSkuLength
                        && await _listingService.GetListingAsync(account.Id, product.Id, 0) is null
                        && await _listingService.GetListingBySkuAsync(account.Id, groupKey) is null)
                    {
                        await _listingService.InsertListingAsync(new EbayListing
                        {
                            AccountId = account.Id,
                            ProductId = product.Id,
                            CombinationId = 0,
                            IsParent = true,
                            Sku = groupKey,
                            InventoryItemGroupKey = groupKey,
                            Status = EbayListingStatus.Submitted,
                            CreatedOnUtc = now,
                            UpdatedOnUtc = now
                        });
                    }
                }

                // Stops when a page is short or has no Next link; for example, a page returning
                // fewer items than InventoryItemsPageSize is taken as the last one.
                if (items.Count < EbayDefaults.InventoryItemsPageSize || string.IsNullOrEmpty(response.Data?.Next))
                    break;
            }

            foreach (var (listing, item) in candidates)
            {
                var offerResponse = await _ebayHttpClient.GetOffersAsync(account, listing.Sku);
                // When no offer with an ID comes back, including on a failed request, only the
                // quantity below is stored.
                var offer = offerResponse.Data?.OfferList?.FirstOrDefault(o => !string.IsNullOrEmpty(o.OfferId));
                if (offer is not null)
                {
                    listing.OfferId = offer.OfferId;
                    listing.ListingId = offer.Listing?.ListingId;
                    listing.OfferStatus = offer.Status;
                    listing.ListingStatus = offer.Listing?.ListingStatus;
                    listing.CategoryId = offer.CategoryId;
                    listing.Status = IsPublished(listing)
                        ? GetPublishedStatus(listing.ListingStatus)
                        : EbayListingStatus.Submitted;
                    // A price that does not parse with invariant culture is stored as null rather
                    // than failing the row.
                    listing.LastPrice = decimal.TryParse(offer.PricingSummary?.Price?.Value,
                        NumberStyles.Any, CultureInfo.InvariantCulture, out var price) ? price : null;
                }

                listing.LastQuantity = item.Availability?.ShipToLocationAvailability?.Quantity;
                await _listingService.UpdateListingAsync(listing);
            }

            // Only products that received combination listings in this run have their parent
            // status recalculated.
            await UpdateParentStatusesAsync(account, candidates
                .Where(row => row.Listing.CombinationId > 0)
                .Select(row => row.Listing.ProductId));
        }
        catch (Exception ex)
        {
            // An exception ends the scan early; counts gathered so far are still logged and
            // returned.
            error = ex.Message;
            await _logService.LogAsync(account, EbayLogType.Listing, EbayLogLevel.Error,
                $"eBay inventory scan failed: {ex.Message}", ex.ToString());
        }
        finally
        {
            _inventoryRunGuard.Release();
        }

        // The summary is a warning whenever any SKU stayed unlinked, listing those SKUs one per
        // line in the details.
        await _logService.LogAsync(account, EbayLogType.Listing, missingSkus.Any() ? EbayLogLevel.Warning : EbayLogLevel.Information,
            $"eBay inventory scan: {newlyLinkedCount} new link candidate(s), {linkedCount} already linked, {missingSkus.Count} unlinked SKU(s).",
            missingSkus.Any() ? $"Unlinked SKUs:{Environment.NewLine}{string.Join(Environment.NewLine, missingSkus)}" : null);

        return (newlyLinkedCount, linkedCount, missingSkus.Count, error);
    }
}
