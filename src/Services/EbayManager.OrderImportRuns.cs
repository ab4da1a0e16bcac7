using MelveVo.Plugin.Marketplace.Ebay.Api;
using MelveVo.Plugin.Marketplace.Ebay.Domain;

namespace MelveVo.Plugin.Marketplace.Ebay.Services
{
    /// <summary>
    /// Marketplace handling for eBay.
    /// </summary>
    public partial class EbayManager
    {
        #region Utilities

        /// <summary>
        /// Builds a marketplace order for each eBay order that does not exist yet, and updates the records of orders already imported
        /// </summary>
        /// <param name="account">eBay account to import orders for</param>
        /// <param name="result">Result of the run to collect the import summary in</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        protected virtual async Task ImportAccountOrdersAsync(EbayAccount account, EbayRunResult result)
        {
            var marketplace = EbayAccountService.GetMarketplace(account);

            //the moment the search was started is the high-water mark to store
            var runStartUtc = DateTime.UtcNow;

            //orders are searched from the last completed search, or from the import start date when the account hasn't synced before.
            //The search is overlapped, because the creation dates of the search and the order don't line up and changed orders must be updated as well.
            var searchFromUtc = account.LastOrdersSyncUtc ?? account.ImportOrdersFromUtc ?? account.CreatedOnUtc;
            var since = searchFromUtc.Subtract(EbayDefaults.OrdersOverlap);

            //eBay only keeps order history for a limited time, so the overlap must not extend the search below that
            var minimumSince = runStartUtc.Subtract(EbayDefaults.MaxOrdersAge);
            if (since < minimumSince)
                since = minimumSince;

            //accounts of the same eBay user access the same orders, so an order is imported by the account of the marketplace that lists the items
            var siblingMarketplaces = (await GetActiveAccountsAsync())
                .Where(other => other.Id != account.Id && !string.IsNullOrEmpty(account.EbayUserId) &&
                    string.Equals(other.EbayUserId, account.EbayUserId, StringComparison.InvariantCultureIgnoreCase))
                .Select(other => other.MarketplaceId)
                .ToHashSet(StringComparer.InvariantCultureIgnoreCase);

            //a search that stopped at the page limit is continued where it stopped, while it still starts from the same moment
            var (offset, complete) = _orderSearchResume.TryRemove(account.Id, out var resume) && resume.FromUtc == searchFromUtc
                ? (resume.Offset, resume.Complete)
                : (0, true);
            var page = 0;

            while (true)
            {
                if (page >= EbayDefaults.MaxOrderPagesPerRun)
                {
                    //More pages remain than can be reached in one run. The high-water mark must not advance, so the rest of the pages
                    //are fetched by a later run from this offset instead of the search starting again from the first page.
                    _orderSearchResume[account.Id] = (searchFromUtc, offset, complete);
                    complete = false;
                    break;
                }

                var response = await _ebayHttpClient.GetOrdersAsync(account, since, offset);
                ThrowIfRateLimited(response);
                if (!response.IsSuccess)
                {
                    complete = false;
                    result.Errors.Add(account.Name + ": " + response.Error);

                    await _logService.LogAsync(account, EbayLogType.OrderImport, EbayLogLevel.Error,
                        "Failed to import orders: " + response.Error, response.FormatDetails());
                    break;
                }

                var ebayOrders = response.Data?.Orders ?? new List<FulfillmentOrder>();

                var records = await _ebayOrderService.GetByEbayOrderIdsAsync(ebayOrders.Select(order => order.OrderId).ToList());

                foreach (var ebayOrder in ebayOrders)
                {
                    EbayOrder record = null;
                    if (!string.IsNullOrWhiteSpace(ebayOrder.OrderId))
                        records.TryGetValue(ebayOrder.OrderId.Trim(), out record);

                    //an imported order is updated by the account the order was imported by
                    if (record is not null && record.AccountId != account.Id)
                        continue;

                    //an order of the sibling marketplace accessed by this account is left to the account that lists the items
                    var listingMarketplaceId = ebayOrder.LineItems?.FirstOrDefault()?.ListingMarketplaceId;
                    if (record is null && !string.IsNullOrEmpty(listingMarketplaceId) && siblingMarketplaces.Contains(listingMarketplaceId) &&
                        !string.Equals(listingMarketplaceId, account.MarketplaceId, StringComparison.InvariantCultureIgnoreCase))
                        continue;

                    if (await ImportOrderAsync(account, marketplace, ebayOrder, record, result))
                        complete = false;
                }

                offset += EbayDefaults.OrdersPageSize;
                if (ebayOrders.Count == 0 || offset >= (response.Data?.Total ?? 0))
                    break;

                page++;
            }

            //store the high-water mark only when the whole search has been read, so the run can be repeated harmlessly otherwise
            if (complete)
            {
                account.LastOrdersSyncUtc = runStartUtc;
                await _accountService.UpdateAccountAsync(account);
            }
        }

        /// <summary>
        /// Checks that the imported orders still represent the orders fetched from eBay, by reading orders by identifier
        /// </summary>
        /// <param name="account">eBay account to reconcile orders of</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        protected virtual async Task ReconcileOrdersAsync(EbayAccount account)
        {
            var records = await _ebayOrderService.GetOrdersForReconciliationAsync(account.Id,
                DateTime.UtcNow.Add(-EbayDefaults.ReconciliationAge), EbayDefaults.ReconciliationBatchSize);

            foreach (var chunk in records.Chunk(EbayDefaults.OrderIdsPerRequest))
            {
                var response = await _ebayHttpClient.GetOrdersByIdsAsync(account, chunk.Select(record => record.EbayOrderId).ToList());
                ThrowIfRateLimited(response);

                if (!response.IsSuccess)
                {
                    await _logService.LogAsync(account, EbayLogType.OrderImport, EbayLogLevel.Error,
                        "Failed to check orders: " + response.Error, response.FormatDetails());
                    return;
                }

                var ebayOrders = (response.Data?.Orders ?? new List<FulfillmentOrder>())
                    .Where(order => !string.IsNullOrEmpty(order.OrderId))
                    .GroupBy(order => order.OrderId, StringComparer.InvariantCultureIgnoreCase)
                    .ToDictionary(group => group.Key, group => group.First(), StringComparer.InvariantCultureIgnoreCase);

                foreach (var record in chunk)
                {
                    if (ebayOrders.TryGetValue(record.EbayOrderId, out var ebayOrder))
                    {
                        await UpdateImportedOrderAsync(account, record, ebayOrder);
                        await HandleBuyerCancellationAsync(ebayOrder, record, account);
                        continue;
                    }

                    //the order record still exists, but the order has been removed from the marketplace - stop checking it
                    record.TrackingStatus = EbayTrackingStatus.NotRequired;
                    await _ebayOrderService.UpdateAsync(record);

                    var existingOrder = await _orderService.GetOrderByIdAsync(record.OrderId);
                    if (existingOrder is not null && existingOrder.Deleted is false)
                        await AddOrderNoteAsync(record.OrderId, "The eBay order " + record.EbayOrderId + " has been deleted from eBay marketplace.");
                }
            }
        }

        /// <summary>
        /// Logs a warning when the refresh token is about to become invalid and the seller must authorize the add-in again
        /// </summary>
        /// <param name="account">eBay account to check</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        protected virtual async Task WarnRefreshTokenExpiryAsync(EbayAccount account)
        {
            if (account.RefreshTokenExpiresOnUtc is null || account.RefreshTokenExpiresOnUtc.Value > DateTime.UtcNow.Add(EbayDefaults.RefreshTokenWarningPeriod))
                return;

            if (_refreshTokenWarningDates.TryGetValue(account.Id, out var lastWarningDate) && lastWarningDate > DateTime.UtcNow.AddDays(-1))
                return;

            _refreshTokenWarningDates[account.Id] = DateTime.UtcNow;

            await _logService.LogAsync(account, EbayLogType.General, EbayLogLevel.Warning,
                $"The refresh token of the '{account.Name}' account expires on {account.RefreshTokenExpiresOnUtc.Value:g} (UTC). Authorize the add-in again before it expires, otherwise import of orders and other changes stops.");
        }

        #endregion

        #region Methods

        /// <summary>
        /// Imports orders from the active eBay accounts that have the import of orders enabled, and sends pending cancellations of all active accounts
        /// </summary>
        /// <param name="accountId">eBay account identifier; null to process all active accounts</param>
        /// <param name="waitForRun">Whether to wait for an import already in progress; 'false' skips the call when another one is in progress</param>
        /// <returns>A task that represents the asynchronous operation; returns the import summary</returns>
        public virtual async Task<EbayRunResult> ImportOrdersAsync(int? accountId = null, bool waitForRun = false)
        {
            var result = new EbayRunResult();

            //manual and scheduled imports must not overlap
            if (!await _orderImportRunGuard.WaitAsync(waitForRun ? EbayDefaults.ManualRunWait : TimeSpan.Zero))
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

                //accounts are read within the lock, so changes made meanwhile by a manual import are always taken into account
                var accounts = await GetActiveAccountsAsync(accountId);

                foreach (var account in accounts)
                {
                    //one account failing must not block orders of the other accounts
                    try
                    {
                        await WarnRefreshTokenExpiryAsync(account);
                        if (account.ImportOrders)
                        {
                            await ImportAccountOrdersAsync(account, result);
                            await ReconcileOrdersAsync(account);
                        }
                        await SendCancellationsAsync(account);
                    }
                    catch (EbayRateLimitException ex)
                    {
                        await LogRateLimitAsync(account, EbayLogType.OrderImport, ex, result);
                    }
                    catch (Exception ex)
                    {
                        result.Errors.Add(account.Name + ": " + ex.Message);

                        await _logService.LogAsync(account, EbayLogType.OrderImport, EbayLogLevel.Error,
                            "Failed to import orders of " + account.Name + ": " + ex.Message, ex.ToString());
                    }
                }
            }
            finally
            {
                _orderImportRunGuard.Release();
            }

            return result;
        }

        /// <summary>
        /// Re-queues for import the orders that failed to import, so another attempt is made
        /// </summary>
        /// <param name="recordIds">eBay order record identifiers to re-queue for import</param>
        /// <returns>A task that represents the asynchronous operation; returns the number of orders re-queued for import</returns>
        public virtual async Task<int> RetryImportAsync(IList<int> recordIds)
        {
            var records = await _ebayOrderService.GetByIdsAsync(recordIds);

            var queued = 0;
            foreach (var record in records)
            {
                //only orders that were never imported may be re-queued, so no duplicate order is created
                if (record.OrderId > 0 || record.ImportStatus == EbayOrderImportStatus.Imported)
                    continue;

                //the failed order is re-queued by deleting its record, so the next import run imports the order again.
                //The account's high-water mark may already be past the order, so the search position is rewound too
                //with a small overlap, so the order can't be skipped forever.
                var account = await _accountService.GetAccountByIdAsync(record.AccountId);
                var recordMoment = record.LastModifiedDateUtc ?? record.CreationDateUtc;
                if (account?.LastOrdersSyncUtc.HasValue is true && recordMoment.HasValue && recordMoment.Value < account.LastOrdersSyncUtc.Value.Add(-EbayDefaults.OrdersOverlap))
                {
                    account.LastOrdersSyncUtc = recordMoment.Value.Add(EbayDefaults.OrdersOverlap).AddMinutes(-1);
                    await _accountService.UpdateAccountAsync(account);
                }

                await _ebayOrderService.DeleteAsync(record);
                queued++;
            }

            return queued;
        }

        /// <summary>
        /// Blanks the personal data of marketplace orders whose retention period has expired; the orders themselves are kept for order history
        /// </summary>
        /// <returns>A task that represents the asynchronous operation</returns>
        public virtual async Task DeletePersonalDataAsync()
        {
            var settings = await LoadSettingsAsync();
            if (settings.PiiRetentionDays <= 0)
                return;

            var records = await _ebayOrderService.GetOrdersForPiiCleanupAsync(DateTime.UtcNow.AddDays(-settings.PiiRetentionDays), EbayDefaults.PiiCleanupBatchSize);
            if (!records.Any())
                return;

            foreach (var record in records)
            {
                var order = await _orderService.GetOrderByIdAsync(record.OrderId);
                if (order is not null)
                {
                    await ClearOrderAddressAsync(order.BillingAddressId);
                    await ClearOrderAddressAsync(order.ShippingAddressId);
                }

                record.PiiDeletedOnUtc = DateTime.UtcNow;
                await _ebayOrderService.UpdateAsync(record);
            }

            await _logService.LogAsync(null, EbayLogType.Maintenance, EbayLogLevel.Information,
                $"Personal data of {records.Count} eBay order(s) deleted automatically after the {settings.PiiRetentionDays}-day retention period.");
        }

        /// <summary>
        /// Moves an ended listing back to pending when its quantity returned above zero, or marks it inactive otherwise
        /// </summary>
        /// <param name="account">eBay account the listing belongs to</param>
        /// <param name="listing">Listing</param>
        /// <param name="quantity">Quantity received from eBay; null where the listing wasn't found on eBay</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        protected virtual async Task HandleEndedListingAsync(EbayAccount account, EbayListing listing, int? quantity)
        {
            if (quantity > 0 && string.Equals(listing.ListingStatus, EbayDefaults.EndedListingStatus, StringComparison.InvariantCultureIgnoreCase))
            {
                //the listing has restocked - list it on eBay again
                listing.Status = EbayListingStatus.Pending;
                listing.Attempts = 0;
                listing.NextAttemptOnUtc = null;
                listing.LastError = null;
                listing.LastIssues = null;
                await _listingService.UpdateListingAsync(listing);

                await _logService.LogAsync(account, EbayLogType.PriceQuantity, EbayLogLevel.Warning,
                    $"Listing '{listing.Sku}' has restocked (quantity: {quantity}) - listed on eBay again.", productId: listing.ProductId, sku: listing.Sku);

                return;
            }

            //the listing is updated only when its status or message changes
            var endedMessage = GetEndedMessage(listing);
            if (listing.Status == EbayListingStatus.Inactive && listing.LastError == endedMessage)
                return;

            listing.Status = EbayListingStatus.Inactive;
            listing.LastError = endedMessage;
            listing.LastIssues = null;
            await _listingService.UpdateListingAsync(listing);
        }

        #endregion
    }
}
