/*
 * Reads and clears the eBay offer state of a single listing row. CheckListingStatusAsync fetches
 * the stored offer and maps offer and listing status onto the row's store status, error note and
 * ids. RemoveListingAsync finds the offer by SKU when no id is stored, withdraws or deletes it,
 * and clears the listing data. Both throw through ThrowIfRateLimited before changing the row, and
 * both return null on success or an error message otherwise.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Ebay.Api;
using MelveVo.Plugin.Marketplace.Ebay.Configuration;
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Media;
using Nop.Services.Seo;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Marketplace.Ebay.Services
{
    /// <summary>
    /// Orchestrates listing synchronization with eBay.
    /// </summary>
    public partial class EbayManager
    {
        /// <summary>
        /// Checks a listing's current eBay status.
        /// </summary>
        /// <param name="listing">The listing to check on eBay.</param>
        /// <param name="account">The eBay account to check against.</param>
        /// <returns>An error message when the eBay check fails; otherwise <c>null</c>.</returns>
        public async Task<string?> CheckListingStatusAsync(EbayListing listing, EbayAccount account)
        {
            // A row without an OfferId returns null without any call, so callers count it as a
            // success.
            if (!string.IsNullOrEmpty(listing.OfferId))
            {
                var offerResult = await this._ebayHttpClient.GetOfferAsync(account, listing.OfferId);
                // A rate limit throws here, before the row changes. RefreshListingsNowAsync
                // catches it per account.
                ThrowIfRateLimited(offerResult);
                var checkedUtc = DateTime.UtcNow;
                var previousStatus = listing.Status;

                // A missing offer marks the row Removed and clears all offer data, including
                // DataHash, then returns null as a success.
                if (offerResult.IsNotFound)
                {
                    listing.LastStatusCheckUtc = checkedUtc;
                    listing.Status = EbayListingStatus.Removed;
                    listing.LastError = c.a("eBay no longer has the stored offer.", 63641);
                    listing.OfferId = null;
                    listing.OfferStatus = null;
                    listing.ListingStatus = null;
                    listing.DataHash = null;
                    await this._listingService.UpdateListingAsync(listing);
                    await this._logService.LogAsync(account, EbayLogType.Listing, EbayLogLevel.Warning, string.Concat(c.a("SKU ", 61333), listing.Sku, c.a(": eBay offer was not found during synchronization.", 61289)), offerResult.FormatDetails(), 0, listing.ProductId, listing.Sku);
                    return null;
                }

                // Any other failure leaves the row unsaved and returns eBay's error, or a fallback
                // message when there is none.
                if (!offerResult.IsSuccess || offerResult.Data is null)
                {
                    await this._logService.LogAsync(account, EbayLogType.Listing, EbayLogLevel.Error, string.Concat(c.a("eBay synchronization check failed for SKU ", 59035), listing.Sku, c.a(". Error: ", 59575), offerResult.Error), offerResult.FormatDetails(), 0, listing.ProductId, listing.Sku);
                    return offerResult.Error ?? c.a("Unknown error", 58226);
                }

                var offer = offerResult.Data;
                listing.LastStatusCheckUtc = checkedUtc;
                listing.OfferStatus = offer.Status;
                listing.ListingStatus = offer.Listing?.ListingStatus;
                // The stored ListingId is kept when eBay returns none.
                listing.ListingId = string.IsNullOrEmpty(offer.Listing?.ListingId) ? listing.ListingId : offer.Listing?.ListingId;

                if (string.Equals(offer.Status, EbayDefaults.OfferStatusPublished, StringComparison.InvariantCultureIgnoreCase))
                {
                    // GetPublishedStatus maps the listing status. LastError becomes an on-hold
                    // note for Active, the ended message for ended rows, or the reported status
                    // otherwise.
                    listing.Status = GetPublishedStatus(listing.ListingStatus);
                    listing.LastError = listing.Status == EbayListingStatus.Active ? offer.Listing?.ListingOnHold == true ? c.a("eBay listing is on hold: ACTIVE_WITH_ON_HOLD.", 59984) : null : IsEnded(listing) ? GetEndedMessage(listing) : string.Concat(c.a("eBay reported listing status ", 62573), listing.ListingStatus, offer.Listing?.ListingOnHold == true ? c.a(" (ON_HOLD).", 60166) : string.Empty);
                }
                else if (listing.CombinationId <= 0 || listing.Status != EbayListingStatus.Submitted)
                {
                    // An unpublished offer makes the row Inactive and clears its hash and
                    // submission time. A variant row still Submitted is exempt, keeping its status
                    // while the offer fields above are still updated.
                    listing.Status = EbayListingStatus.Inactive;
                    listing.LastError = c.a("eBay offer is not published.", 59869);
                    listing.DataHash = null;
                    listing.SubmittedOnUtc = null;
                }

                await this._listingService.UpdateListingAsync(listing);

                // Logs on a status change, and on every Inactive check: Information for Active,
                // Warning otherwise.
                if (previousStatus != listing.Status || listing.Status == EbayListingStatus.Inactive)
                {
                    var logLevel = listing.Status == EbayListingStatus.Active ? EbayLogLevel.Information : EbayLogLevel.Warning;
                    await this._logService.LogAsync(account, EbayLogType.Listing, logLevel, $"{c.a("SKU ", 61333)}{listing.Sku}{c.a(": ", 63016)}{listing.Status}{(string.IsNullOrEmpty(listing.ListingId) ? string.Empty : string.Concat(c.a("; ListingId: ", 58481), listing.ListingId))}{c.a("; Offer: ", 62155)}{listing.OfferStatus}{c.a("; Listing: ", 60259)}{listing.ListingStatus}{c.a(".", 61016)}{(string.IsNullOrEmpty(listing.LastError) ? string.Empty : string.Concat(c.a(" Note: ", 63623), listing.LastError))}", offerResult.FormatDetails(), 0, listing.ProductId, listing.Sku);
                }

                return null;
            }

            return null;
        }

        /// <summary>
        /// Withdraws or deletes the eBay offer of a listing and clears its stored eBay listing data.
        /// </summary>
        /// <param name="listing">The listing to remove.</param>
        /// <param name="account">The eBay account that owns the listing.</param>
        /// <param name="deleteOffer">A value indicating whether the eBay offer should be deleted.</param>
        /// <returns>An error message when eBay removal fails; otherwise <c>null</c>.</returns>
        public async Task<string?> RemoveListingAsync(EbayListing listing, EbayAccount account, bool deleteOffer)
        {
            // Without a stored OfferId, the offers for the SKU are fetched and the first one with
            // an id is used. If none is found, only the clearing below runs.
            if (string.IsNullOrEmpty(listing.OfferId))
            {
                var offerResult = await this._ebayHttpClient.GetOffersAsync(account, listing.Sku);
                ThrowIfRateLimited(offerResult);
                listing.OfferId = offerResult.Data?.OfferList?.FirstOrDefault(offer => !string.IsNullOrEmpty(offer.OfferId))?.OfferId;
            }

            var offerId = listing.OfferId;

            if (!string.IsNullOrEmpty(offerId))
            {
                var withdrawn = false;

                // With deleteOffer set, the withdraw is skipped; a failed withdraw also falls
                // through to delete.
                if (!deleteOffer)
                {
                    var withdrawResult = await _ebayHttpClient.WithdrawOfferAsync(account, offerId);
                    ThrowIfRateLimited(withdrawResult);
                    withdrawn = withdrawResult.IsSuccess;
                }

                // A withdrawn offer keeps its OfferId and is marked unpublished.
                if (withdrawn)
                    listing.OfferStatus = EbayDefaults.OfferStatusUnpublished;
                else
                {
                    var deleteResult = await _ebayHttpClient.DeleteOfferAsync(account, offerId);
                    ThrowIfRateLimited(deleteResult);

                    // Not-found counts as deleted. Any other failure returns the first error
                    // without saving the row.
                    if (!deleteResult.IsSuccess && !deleteResult.IsNotFound)
                        return GetFirstError(deleteResult);

                    listing.OfferId = null;
                    listing.OfferStatus = null;
                }
            }

            // Listing id, status and hash are cleared on every path that reaches here, including
            // when no offer was found.
            listing.ListingId = null;
            listing.ListingStatus = null;
            listing.DataHash = null;
            await this._listingService.UpdateListingAsync(listing);
            // The log wording depends on whether OfferId is still set after the steps above.
            await this._logService.LogAsync(account, EbayLogType.Listing, EbayLogLevel.Warning, $"{c.a("Removed the stored eBay offer mapping for SKU ", 61497)}{listing.Sku}{c.a(". OfferId: ", 61870)}{offerId}{c.a("; offer ", 61500)}{(string.IsNullOrEmpty(listing.OfferId) ? c.a("deleted", 61741) : c.a("withdrawn, mapping retained", 57453))}{c.a(".", 62199)}", null, 0, listing.ProductId, listing.Sku);
            return null;
        }
    }
}
