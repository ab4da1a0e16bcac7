/*
 * Runs the admin-triggered listing actions: upload, refresh, withdraw, delete from the store list,
 * and category override. Each returns an EbayRunResult that counts processed, succeeded, failed
 * and skipped work and collects error messages. The actions that call eBay first check the license
 * and cap the selection at EbayDefaults.MaxRowsPerAdminRequest. They then group rows by account
 * and catch EbayRateLimitException per account, so a throttled account stops only its own batch.
 * The utilities read eBay fulfillment orders, blank buyer address fields and test the eBay
 * customer role.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Ebay.Api;
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Marketplace.Ebay.Services
{
    /// <summary>
    /// Orchestrates the run pipeline; background and on-demand runs share the same sync methods.
    /// </summary>
    public partial class EbayManager
    {
        #region Methods

        /// <summary>
        /// Enqueues the variants of a product and uploads its listings in the same run.
        /// </summary>
        /// <param name="accountId">The account to upload under</param>
        /// <param name="productId">The product id</param>
        public virtual async Task<EbayRunResult> UploadProductNowAsync(int accountId, int productId)
        {
            // Enqueue runs first so that rows it creates are found by the product lookup below.
            // Its errors are kept and appended to the upload result, so the caller sees both.
            var (_, errors) = await EnqueueProductsAsync(accountId, new List<int> { productId });
            // All rows of the product under this account are reloaded, including rows saved
            // earlier and not just those returned by the enqueue.
            var listings = await _listingService.GetListingsByProductAsync(productId, accountId);
            var result = await UploadListingsNowAsync(listings.Select(listing => listing.Id).ToList());
            foreach (var error in errors)
                result.Errors.Add(error);

            return result;
        }

        /// <summary>
        /// Fetches the current offers of the given rows to show eBay's decision; selected parents
        /// are expanded to their variants.
        /// </summary>
        /// <param name="listingIds">The listing ids</param>
        public virtual async Task<EbayRunResult> RefreshListingsNowAsync(IList<int> listingIds)
        {
            var result = new EbayRunResult();
            // A non-empty license message ends the call before any eBay request, with that message
            // as the only error and all counters at zero.
            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
            {
                result.Errors.Add(licenseError);
                return result;
            }

            var selected = await _listingService.GetListingsByIdsAsync(listingIds);
            // Parent rows are not checked themselves; each is replaced by the non-parent rows of
            // its product, added below.
            var listings = selected.Where(listing => !listing.IsParent).ToList();
            foreach (var parent in selected.Where(listing => listing.IsParent))
            {
                var siblings = await _listingService.GetListingsByProductAsync(parent.ProductId, parent.AccountId);
                // The All test stops a variant that was selected both directly and through its
                // parent from being checked twice.
                foreach (var child in siblings.Where(child => !child.IsParent && listings.All(existing => existing.Id != child.Id)))
                    listings.Add(child);
            }

            // Rows without an OfferId have no offer to query, so they are dropped before the cap.
            // Because the cap applies after expansion, one parent with many variants can use the
            // whole quota.
            listings = listings.Where(listing => !string.IsNullOrEmpty(listing.OfferId)).Take(EbayDefaults.MaxRowsPerAdminRequest).ToList();
            // Skipped compares the requested id count with the rows actually checked. Math.Max
            // keeps it at zero when expansion yields more rows than ids: one parent id expanding
            // to three variants gives 1 - 3, clamped to 0.
            result.Skipped = Math.Max(0, listingIds.Count - listings.Count);
            foreach (var (account, accountListings) in await GroupByAccountAsync(listings))
            {
                try
                {
                    foreach (var listing in accountListings)
                    {
                        result.Processed++;
                        // CheckListingStatusAsync returns null when the offer is gone and the row
                        // is marked Removed, so that case counts as a success here. Only a
                        // returned message counts as a failure.
                        if (string.IsNullOrEmpty(await CheckListingStatusAsync(listing, account)))
                            result.Succeeded++;
                        else
                            result.Failed++;
                    }

                    // Only products whose variant rows (CombinationId > 0) were checked have their
                    // parent status recomputed, and only after all of this account's rows are
                    // done.
                    await UpdateParentStatusesAsync(account,
                        accountListings.Where(listing => listing.CombinationId > 0).Select(listing => listing.ProductId));
                }
                catch (EbayRateLimitException exception)
                {
                    // A rate limit thrown mid-loop abandons this account's remaining rows.
                    // Counters already incremented stay as they are, and the next account is still
                    // processed.
                    await LogRateLimitAsync(account, EbayLogType.Listing, exception, result);
                }
            }

            return result;
        }

        /// <summary>
        /// Withdraws the offers of the given rows, on eBay and in the store; rows of a product
        /// withdraw together.
        /// </summary>
        /// <param name="listingIds">The listing ids</param>
        public virtual async Task<EbayRunResult> RemoveListingsAsync(IList<int> listingIds)
        {
            var result = new EbayRunResult();
            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
            {
                result.Errors.Add(licenseError);
                return result;
            }

            var selected = await _listingService.GetListingsByIdsAsync(listingIds);
            // Holds the (account, product) pairs of the selected parents. A variant of the same
            // pair is dropped below because the parent's withdrawal covers its product.
            var parentProductIds = selected.Where(listing => listing.IsParent).Select(listing => (listing.AccountId, listing.ProductId)).ToHashSet();
            // Rows already Removed are left out. Parents are sorted first so that the cap keeps
            // them ahead of loose variants.
            var listings = selected.Where(listing => listing.Status != EbayListingStatus.Removed
                    && (listing.IsParent || !parentProductIds.Contains((listing.AccountId, listing.ProductId))))
                .OrderByDescending(listing => listing.IsParent)
                .Take(EbayDefaults.MaxRowsPerAdminRequest).ToList();
            // Counts selected rows dropped by the filter or the cap: for example, 5 selected rows
            // with one already Removed give 1.
            result.Skipped = selected.Count - listings.Count;
            foreach (var (account, accountListings) in await GroupByAccountAsync(listings))
            {
                try
                {
                    foreach (var listing in accountListings)
                    {
                        result.Processed++;
                        if (string.IsNullOrEmpty(await WithdrawListingAsync(account, listing)))
                            result.Succeeded++;
                        else
                            result.Failed++;
                    }
                }
                catch (EbayRateLimitException exception)
                {
                    await LogRateLimitAsync(account, EbayLogType.Listing, exception, result);
                }
            }

            return result;
        }

        /// <summary>
        /// Deletes the store rows of the given listings' products; products with an offer that is
        /// published and not ended are skipped, and in automatic mode a marker row is kept, so the
        /// product is not queued again.
        /// </summary>
        /// <param name="listingIds">The listing ids</param>
        public virtual async Task<EbayRunResult> DeleteListingsFromListAsync(IList<int> listingIds)
        {
            var result = new EbayRunResult();
            var listings = await _listingService.GetListingsByIdsAsync(listingIds);
            // Grouping by (account, product) makes each product one unit of work, so Processed
            // counts products, not rows.
            foreach (var group in listings.GroupBy(listing => (listing.AccountId, listing.ProductId)))
            {
                result.Processed++;
                var rows = await _listingService.GetListingsByProductAsync(group.Key.ProductId, group.Key.AccountId);
                // The check covers every stored row of the product, not only the selected ones. A
                // single published, not-ended offer blocks deletion of the whole product.
                var published = rows.FirstOrDefault(row => IsPublished(row) && !IsEnded(row));
                if (published != null)
                {
                    result.Skipped++;
                    result.Errors.Add($"SKU {published.Sku}: end it on eBay first, then delete it.");
                    continue;
                }

                var account = await _accountService.GetAccountByIdAsync(group.Key.AccountId);
                var markerSku = $"{EbayDefaults.SkippedSkuPrefix}{group.Key.ProductId}";
                // A missing account yields false here, so all rows are deleted and no marker is
                // written.
                var keepMarker = account?.ListingMode == ListingMode.Automatic;
                // In automatic mode the marker row (SkippedSkuPrefix plus product id) survives the
                // delete; all other rows go.
                var toDelete = rows.Where(row => !keepMarker || row.Sku != markerSku).ToList();
                // When the marker is the only row, there is nothing to delete and the product
                // counts as skipped.
                if (!toDelete.Any())
                {
                    result.Skipped++;
                    continue;
                }

                await _listingService.DeleteListingsAsync(toDelete);
                // toDelete equals all rows only when no marker existed. In that case a Skipped
                // marker is inserted; when one already existed it was kept, so no duplicate
                // appears. EnqueueProductAsync deletes this marker when the product is queued
                // explicitly.
                if (keepMarker && toDelete.Count == rows.Count)
                {
                    var now = DateTime.UtcNow;
                    await _listingService.InsertListingAsync(new EbayListing
                    {
                        AccountId = group.Key.AccountId,
                        ProductId = group.Key.ProductId,
                        Sku = markerSku,
                        Status = EbayListingStatus.Skipped,
                        LastError = "Deleted from the generator's list; resolve the product's configuration, then queue it again.",
                        CreatedOnUtc = now,
                        UpdatedOnUtc = now
                    });
                }

                result.Succeeded++;
                // Without an account the rows are still deleted but nothing is logged. The log
                // entry is tagged with the first deleted row's SKU.
                if (account != null)
                    await _logService.LogAsync(account, EbayLogType.Listing, EbayLogLevel.Information,
                        $"Listings of product {group.Key.ProductId} deleted from the cache and the generator: {string.Join(", ", toDelete.Select(row => row.Sku))}",
                        productId: group.Key.ProductId, sku: toDelete.First().Sku);
            }

            return result;
        }

        /// <summary>
        /// Sets (or clears, for an empty value) the eBay category of the product's rows in the store.
        /// </summary>
        /// <param name="accountId">The account id</param>
        /// <param name="productId">The product id</param>
        /// <param name="categoryId">eBay category id, or empty to clear the override</param>
        public virtual async Task<int> SetCategoryAsync(int accountId, int productId, string categoryId)
        {
            // After trimming, a null or whitespace-only value clears the override.
            categoryId = categoryId?.Trim();
            var listings = await _listingService.GetListingsByProductAsync(productId, accountId);
            foreach (var listing in listings)
            {
                // Clearing only turns the flag off; the row's previous CategoryId value is left in
                // place.
                listing.CategoryOverride = !string.IsNullOrEmpty(categoryId);
                if (listing.CategoryOverride)
                    listing.CategoryId = CommonHelper.EnsureMaximumLength(categoryId, 20);

                await _listingService.UpdateListingAsync(listing);
            }

            // Returns the number of rows updated. It is 0 when the product has no rows under this
            // account, in which case nothing is stored.
            return listings.Count;
        }

        #endregion

        #region Utilities

        protected static bool IsFulfilledByEbay(FulfillmentOrder ebayOrder)
        {
            // The null-conditional chain makes missing program data compare as null instead of
            // throwing; the comparison ignores case.
            return string.Equals(ebayOrder.Program?.FulfillmentProgram?.FulfilledBy, EbayDefaults.FulfilledByEbay, StringComparison.InvariantCultureIgnoreCase);
        }

        protected static FulfillmentStartInstruction GetShippingInstruction(FulfillmentOrder ebayOrder)
        {
            // A null instruction list is treated as empty, so the method returns null rather than
            // throwing.
            var instructions = ebayOrder.FulfillmentStartInstructions ?? new List<FulfillmentStartInstruction>();
            var instruction = instructions.FirstOrDefault(item => item.ShippingStep != null
                && string.Equals(item.FulfillmentInstructionsType, "", StringComparison.InvariantCultureIgnoreCase));
            if (instruction == null)
                instruction = instructions.FirstOrDefault(item => item.ShippingStep != null);

            return instruction;
        }

        protected static string FormatEbayStatus(string paymentStatus, string fulfillmentStatus, string cancelState)
        {
            return $"{paymentStatus ?? ""}{""}{fulfillmentStatus ?? ""}{""}{cancelState ?? ""}";
        }

        protected virtual async Task ClearOrderAddressAsync(int? addressId, bool clearEmail = false)
        {
            // A null or non-positive id skips the lookup. A missing address returns without
            // changes.
            var address = addressId > 0 ? await _addressService.GetAddressByIdAsync(addressId.Value) : null;
            if (address == null)
                return;

            // Name and street are replaced with EbayDefaults.PiiRemovedText, and the other contact
            // fields are nulled. City, postal code and country are untouched, and the email is
            // cleared only on request.
            address.FirstName = EbayDefaults.PiiRemovedText;
            address.LastName = EbayDefaults.PiiRemovedText;
            address.Address1 = EbayDefaults.PiiRemovedText;
            address.Address2 = null;
            address.Company = null;
            address.PhoneNumber = null;
            address.FaxNumber = null;
            if (clearEmail)
                address.Email = null;

            await _addressService.UpdateAddressAsync(address);
        }

        protected virtual async Task<bool> IsEbayCustomerAsync(Customer customer)
        {
            // Passing false for onlyActiveCustomerRoles makes membership in an inactive role count
            // as well.
            return await _customerService.IsInCustomerRoleAsync(customer, EbayDefaults.CustomerRoleSystemName, false);
        }

        #endregion
    }
}
