using MelveVo.Plugin.Marketplace.Ebay.Api;
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Ebay.Services;

/// <summary>
/// Represents the eBay listing synchronizer
/// </summary>
public partial class EbayManager
{
    #region Utilities

    /// <summary>
    /// Synchronize the eBay listing
    /// </summary>
    /// <param name="context">The eBay listing synchronization parameters</param>
    /// <param name="force">Whether to force the synchronization</param>
    /// <param name="publish">Whether to publish the listing</param>
    /// <returns>Whether the listing has been synchronized correctly (null if nothing had to be sent); and whether the inventory item has been changed on eBay</returns>
    private async Task<(bool? success, bool changed)> UploadItemAndOfferAsync(EbayListingContext context, bool force, bool publish)
    {
        var account = context.Account;
        var listing = context.Listing;

        //generate new listing data, validate it, and calculate price and quantity
        var listingData = await _listingBuilder.PrepareListingDataAsync(context);
        if (listingData.Price is null)
        {
            await FailListingAsync(account, listing, listingData.PriceError ?? "Listing has not received its price", null, null, true);
            return (false, false);
        }

        //wether the listing is ended by the seller
        if (IsEnded(listing))
        {
            if (!force || listingData.Quantity <= 0)
            {
                //deactivate the ended listing
                listing.Status = EbayListingStatus.Inactive;
                listing.LastError = GetEndedMessage(listing);
                listing.LastIssues = null;
                listing.SubmittedOnUtc = DateTime.UtcNow;
                await _listingService.UpdateListingAsync(listing);
                return (null, false);
            }

            //reset the ended offer before publishing it again
            if (publish)
            {
                context.EndedOfferResets++;
                var endedChangeError = await RemoveListingAsync(listing, account, context.EndedOfferResets > 1);
                if (!string.IsNullOrEmpty(endedChangeError))
                {
                    await FailListingAsync(account, listing, endedChangeError, null, null, false);
                    return (false, false);
                }
            }
        }

        //whether the last listing is updated and published with the same data on eBay, just update the date of submission and return
        if (!force && IsListed(listing) && string.Equals(listing.DataHash, listingData.Hash, StringComparison.InvariantCultureIgnoreCase)
            && (!publish || IsPublished(listing)))
        {
            listing.SubmittedOnUtc = DateTime.UtcNow;
            await _listingService.UpdateListingAsync(listing);
            return (null, false);
        }

        var warnings = new List<EbayError>();
        var allDetails = string.Empty;

        //create or replace inventory item
        var inventoryResponse = await _ebayHttpClient.CreateOrReplaceInventoryItemAsync(account, listing.Sku, listingData.Item);
        ThrowIfRateLimited(inventoryResponse);
        if (!inventoryResponse.IsSuccess)
        {
            if (RestartEndedUpload(context, inventoryResponse, publish))
                return await UploadItemAndOfferAsync(context, force, publish);

            await FailListingAsync(account, listing, GetFirstError(inventoryResponse), GetIssues(inventoryResponse.Body), inventoryResponse.FormatDetails(), inventoryResponse.IsRequestError);
            return (false, false);
        }

        warnings.AddRange(EbayHttpClient.GetWarnings(inventoryResponse.Body));
        allDetails = inventoryResponse.FormatDetails();

        //if no offer exists, try to get the existing offer ID by SKU
        if (string.IsNullOrEmpty(listing.OfferId))
        {
            var offersResponse = await _ebayHttpClient.GetOffersAsync(account, listing.Sku);
            ThrowIfRateLimited(offersResponse);
            if (!offersResponse.IsSuccess && !offersResponse.IsNotFound)
            {
                await FailListingAsync(account, listing, offersResponse.Error!, GetIssues(offersResponse.Body), offersResponse.FormatDetails(), false);
                return (false, true);
            }

            if (offersResponse.Data?.OfferList?.FirstOrDefault(offer => !string.IsNullOrEmpty(offer.OfferId)) is { } existingOffer)
            {
                listing.OfferId = existingOffer.OfferId;
                listing.ListingId = existingOffer.Listing?.ListingId;
                listing.OfferStatus = existingOffer.Status;
                listing.ListingStatus = existingOffer.Listing?.ListingStatus;
                await _logService.LogAsync(account, EbayLogType.Offer, EbayLogLevel.Information, $"Existing offer {existingOffer.OfferId} found for SKU '{listing.Sku}': status '{existingOffer.Status}'", offersResponse.FormatDetails(), 0, listing.ProductId, listing.Sku);

                //if the listing has been ended, release the existing offer to allow republishing with the new data/quantity
                if (IsEnded(listing) && publish && context.EndedOfferResets < EbayDefaults.MaxEndedOfferResets)
                    return await UploadItemAndOfferAsync(context, force, publish);
            }
        }

        //update or create the offer
        EbayResponse<OfferResponse>? offerResponse = null;
        if (!string.IsNullOrEmpty(listing.OfferId))
        {
            offerResponse = await _ebayHttpClient.UpdateOfferAsync(account, listing.OfferId, listingData.Offer);
            ThrowIfRateLimited(offerResponse);

            //if the offer no longer exists on eBay, clear the local offer identifier and fall back to creating a new offer below
            if (offerResponse.IsNotFound)
            {
                listing.OfferId = null;
                listing.ListingId = null;
                listing.OfferStatus = null;
                listing.ListingStatus = null;
                offerResponse = null;
            }
        }

        if (offerResponse is null)
        {
            offerResponse = await _ebayHttpClient.CreateOfferAsync(account, listingData.Offer);
            ThrowIfRateLimited(offerResponse);

            //get the offer identifier
            if (offerResponse.IsSuccess)
            {
                listing.OfferId = offerResponse.Data?.OfferId;
                if (string.IsNullOrEmpty(listing.OfferId))
                {
                    offerResponse.IsSuccess = false;
                    offerResponse.Error = "Failed to create an eBay offer. A response does not contain enough data.";
                }
            }
        }

        if (!offerResponse.IsSuccess)
        {
            if (RestartEndedUpload(context, offerResponse, publish))
                return await UploadItemAndOfferAsync(context, force, publish);

            await FailListingAsync(account, listing, GetFirstError(offerResponse), GetIssues(offerResponse.Body), allDetails + Environment.NewLine + Environment.NewLine + offerResponse.FormatDetails(), offerResponse.IsRequestError);
            return (false, true);
        }

        warnings.AddRange(offerResponse.Data?.Warnings ?? []);
        allDetails += Environment.NewLine + Environment.NewLine + offerResponse.FormatDetails();

        //update category identifier
        if (!listing.CategoryOverride)
            listing.CategoryId = context.CategoryId;

        //save listing
        listing.DataHash = listingData.Hash;
        listing.LastPrice = listingData.Price;
        listing.LastQuantity = listingData.Quantity;
        listing.Attempts = 0;
        listing.NextAttemptOnUtc = null;
        listing.LastError = null;
        listing.LastIssues = FormatIssues(null, warnings);
        listing.SubmittedOnUtc = DateTime.UtcNow;
        listing.Status = IsPublished(listing) ? GetPublishedStatus(listing.ListingStatus) : EbayListingStatus.Submitted;
        await _listingService.UpdateListingAsync(listing);

        //publish the offer if this needed
        if (publish && (!IsPublished(listing) || force && listing.Status != EbayListingStatus.Active && listingData.Quantity > 0))
        {
            var response = await _ebayHttpClient.PublishOfferAsync(account, listing.OfferId!);
            ThrowIfRateLimited(response);
            if (!response.IsSuccess || string.IsNullOrEmpty(response.Data?.ListingId))
            {
                if (!response.IsSuccess && RestartEndedUpload(context, response, publish))
                    return await UploadItemAndOfferAsync(context, force, publish);

                var errorText = response.IsSuccess ? "Failed to publish eBay offer. A response does not contain enough data." : GetFirstError(response);
                await FailListingAsync(account, listing, errorText, GetIssues(response.Body), allDetails + Environment.NewLine + Environment.NewLine + response.FormatDetails(), response.IsRequestError);
                return (false, true);
            }

            warnings.AddRange(response.Data.Warnings ?? []);
            allDetails += Environment.NewLine + Environment.NewLine + response.FormatDetails();

            //get the listing identifier
            //save listing
            listing.ListingId = response.Data.ListingId;
            listing.OfferStatus = EbayDefaults.OfferStatusPublished;
            listing.ListingStatus = EbayDefaults.ActiveListingStatus;
            listing.Status = EbayListingStatus.Active;
            listing.LastIssues = FormatIssues(null, warnings);
            await _listingService.UpdateListingAsync(listing);
        }

        //write details into the log
        var successMessage = listing.Status == EbayListingStatus.Submitted
            ? $"eBay listing has been submitted: SKU '{listing.Sku}', offer '{listing.OfferId}', category '{context.CategoryId}'"
            : $"eBay listing has been published: SKU '{listing.Sku}', listing '{listing.ListingId}', offer '{listing.OfferId}', category '{context.CategoryId}'";
        if (warnings.Any())
            successMessage += $", {warnings.Count} warning(s): {EbayHttpClient.FormatErrors(warnings)}";
        await _logService.LogAsync(account, EbayLogType.Listing, EbayLogLevel.Success, successMessage, allDetails, 0, listing.ProductId, listing.Sku);

        if (listingData.Warnings.Any())
        {
            //write warnings into the log
            await _logService.LogAsync(account, EbayLogType.Listing, EbayLogLevel.Warning, $"Automatically adjusted listing data for eBay listing '{listing.Sku}': {string.Join(", ", listingData.Warnings)}", null, 0, listing.ProductId, listing.Sku);
        }

        return (true, true);
    }
    #endregion
}
