/*
 * Pushes listing prices and quantities to eBay and uploads shipment tracking for eBay orders, with
 * process-wide single-slot semaphores that stop two runs of the same kind from overlapping. The
 * timer entry points and the admin "now" entry points share a semaphore per kind. Each checks the
 * licence, picks accounts or rows, and then works per account; rate-limit exceptions go to
 * LogRateLimitAsync and other exceptions are recorded without stopping the loop. Price and
 * quantity rows flow through SyncAccountPriceQuantityAsync, which filters, batches, sends and
 * writes back the sent values. Tracking records are reset by QueueShipmentAsync, uploaded through
 * TrackShipmentsAsync, and on failure either retried later or abandoned by FailTrackingAsync.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Ebay.Api;
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;

namespace MelveVo.Plugin.Marketplace.Ebay.Services;

/// <summary>
/// Orchestrates the eBay synchronisation runs: price &amp; quantity push and fulfilment feedback.
/// Owns the overlap guards.
/// </summary>
public partial class EbayManager
{
    #region Fields

    /// <summary>
    /// Static with a count of one, so every EbayManager instance in the process shares it and at
    /// most one holder runs at a time.
    /// </summary>
    private static readonly SemaphoreSlim _inventoryRunGuard = new(1, 1);
    private static readonly SemaphoreSlim _orderImportRunGuard = new(1, 1);
    private static readonly ConcurrentDictionary<int, DateTime> _accountBackoffUntil = new();
    /// <summary>
    /// Shared by SyncPriceQuantityAsync and SyncPriceQuantityNowAsync, so a manual push and a timer
    /// push never send for the same rows at once.
    /// </summary>
    private static readonly SemaphoreSlim _uploadRunGuard = new(1, 1);
    private static readonly ConcurrentDictionary<int, DateTime> _listingBackoffUntil = new();
    /// <summary>
    /// Shared by SendTrackingAsync and SendTrackingNowAsync for the same reason as the upload
    /// guard.
    /// </summary>
    private static readonly SemaphoreSlim _trackingRunGuard = new(1, 1);
    private static readonly ConcurrentDictionary<int, (DateTime FromUtc, int Offset, bool Complete)> _orderSearchResume = new();

    #endregion

    #region Price & quantity push

    /// <summary>
    /// Pushes the price and available quantity of every eligible listing that changed since the last successful push.
    /// </summary>
    /// <param name="accountId">Restrict the run to one account; none processes all accounts.</param>
    /// <param name="waitForRun">Manual runs wait briefly for the single-run lock; timer runs fail fast instead.</param>
    public virtual async Task<EbayRunResult> SyncPriceQuantityAsync(int? accountId = null, bool waitForRun = false)
    {
        var result = new EbayRunResult();

        // A zero timeout makes WaitAsync return false at once when the slot is taken, so timer
        // runs report IsBusy instead of queuing. The try starts only after the slot is acquired,
        // so Release runs only when it is actually held.
        if (!await _uploadRunGuard.WaitAsync(waitForRun ? EbayDefaults.ManualRunWait : TimeSpan.Zero))
        {
            result.IsBusy = true;
            return result;
        }

        try
        {
            // The licence check sits inside the try, so its early return still releases the guard
            // in the finally block.
            var licenseError = await CheckLicenseAsync();

            if (!string.IsNullOrEmpty(licenseError))
            {
                result.Errors.Add(licenseError);
                return result;
            }

            var settings = await LoadSettingsAsync();
            // Only accounts that upload at least one of the two values are returned; an account
            // with both switched off is never visited.
            var accounts = await GetActiveAccountsAsync(accountId, account => account.UploadPrices || account.UploadQuantities);

            foreach (var account in accounts)
            {
                try
                {
                    // Passing null listings makes the callee load the account's active and
                    // inactive rows itself. Math.Max keeps the limit at one or more, so a setting
                    // of 0 or less still sends one changed row per account.
                    await SyncAccountPriceQuantityAsync(account, null, Math.Max(1, settings.PriceQuantityPerRun), false, result);
                }
                catch (EbayRateLimitException exception)
                {
                    // A rate limit ends only this account's work; the loop carries on with the
                    // next account.
                    await LogRateLimitAsync(account, EbayLogType.PriceQuantity, exception, result);
                }
                catch (Exception exception)
                {
                    result.Errors.Add($"{account.Name}: {exception.Message}");
                    await _logService.LogAsync(account, EbayLogType.PriceQuantity, EbayLogLevel.Error, $"Price & quantity run failed for account '{account.Name}': {exception.Message}", exception.ToString());
                }
            }
        }
        finally
        {
            _uploadRunGuard.Release();
        }

        return result;
    }

    /// <summary>
    /// Pushes price &amp; quantity only for the given eBay listing rows.
    /// </summary>
    /// <param name="listingIds">eBay listings to push. Rows without an offer are counted as skipped.</param>
    public virtual async Task<EbayRunResult> SyncPriceQuantityNowAsync(IList<int> listingIds)
    {
        var result = new EbayRunResult();

        var licenseError = await CheckLicenseAsync();

        if (!string.IsNullOrEmpty(licenseError))
        {
            result.Errors.Add(licenseError);
            return result;
        }

        // Only child or single rows that already have an offer and are active or inactive qualify,
        // capped at MaxRowsPerAdminRequest. The query and filter run before the guard is taken, so
        // a busy result still costs this lookup.
        var listings = (await _listingService.GetListingsByIdsAsync(listingIds))
            .Where(listing => !listing.IsParent && !string.IsNullOrEmpty(listing.OfferId) && listing.Status is EbayListingStatus.Active or EbayListingStatus.Inactive)
            .Take(EbayDefaults.MaxRowsPerAdminRequest)
            .ToList();

        // Skipped covers ids that were not found, were filtered out or fell beyond the cap. For
        // example, 10 ids with 7 qualifying rows give 3 skipped.
        result.Skipped = listingIds.Count - listings.Count;

        // Unlike the timer entry, this always waits up to ManualRunWait, because it serves an
        // admin request.
        if (!await _uploadRunGuard.WaitAsync(EbayDefaults.ManualRunWait))
        {
            result.IsBusy = true;
            return result;
        }

        try
        {
            foreach (var (account, accountListings) in await GroupByAccountAsync(listings))
            {
                // The account filter of the timer run does not apply here, so this is checked per
                // group; its rows are neither processed nor counted.
                if (!account.UploadPrices && !account.UploadQuantities)
                {
                    result.Errors.Add($"{account.Name}: 'Update prices' and 'Update quantities' are both disabled, so nothing was pushed.");
                    continue;
                }

                try
                {
                    // Using the group size as the limit lets every selected row through. Force
                    // true sends even rows whose values match the last push.
                    await SyncAccountPriceQuantityAsync(account, accountListings, accountListings.Count, true, result);
                }
                catch (EbayRateLimitException exception)
                {
                    await LogRateLimitAsync(account, EbayLogType.PriceQuantity, exception, result);
                }
                catch (Exception exception)
                {
                    result.Errors.Add($"{account.Name}: {exception.Message}");
                    await _logService.LogAsync(account, EbayLogType.PriceQuantity, EbayLogLevel.Error, $"Price & quantity run failed for account '{account.Name}': {exception.Message}", exception.ToString());
                }
            }
        }
        finally
        {
            _uploadRunGuard.Release();
        }

        return result;
    }

    /// <summary>
    /// Sends the price and the quantity of an account's published rows to eBay, in requests of
    /// <see cref="EbayDefaults.PriceQuantityPageSize"/> rows; ended listings are handed to the ended-listing handling instead.
    /// </summary>
    /// <param name="account">The eBay account</param>
    /// <param name="listings">The rows to send; null to pick the published rows whose price or quantity changed</param>
    /// <param name="maxCount">The maximum number of rows to send</param>
    /// <param name="force">Whether to send the rows even when their price and quantity have not changed</param>
    /// <param name="result">The result of the run</param>
    protected virtual async Task SyncAccountPriceQuantityAsync(EbayAccount account, IList<EbayListing> listings, int maxCount, bool force, EbayRunResult result)
    {
        // Without a known marketplace there is no currency for the price, so the whole account is
        // reported and nothing is sent.
        var marketplace = EbayAccountService.GetMarketplace(account);
        if (marketplace is null)
        {
            result.Errors.Add($"{account.Name}: the marketplace {account.MarketplaceId} is not supported.");
            return;
        }

        // Active rows come before inactive rows, which matters because maxCount below stops at the
        // first rows queued.
        listings ??= (await _listingService.SearchListingsAsync(account.Id, (int)EbayListingStatus.Active))
            .Concat(await _listingService.SearchListingsAsync(account.Id, (int)EbayListingStatus.Inactive))
            .ToList();

        var changed = new List<(EbayListing Listing, decimal? Price, int Quantity)>();
        foreach (var listing in listings.Where(listing => !listing.IsParent && !string.IsNullOrEmpty(listing.OfferId)))
        {
            // maxCount limits rows queued for sending, not rows examined. Ended rows, rows with
            // price errors and unchanged rows do not use up the limit.
            if (changed.Count >= maxCount)
                break;

            var product = await _productService.GetProductByIdAsync(listing.ProductId);
            // A row whose product no longer exists is passed over silently, without touching any
            // counter.
            if (product is null)
                continue;

            var combination = listing.CombinationId > 0
                ? await _productAttributeService.GetProductAttributeCombinationByIdAsync(listing.CombinationId)
                : null;
            var quantity = await _listingBuilder.GetQuantityAsync(account, product, combination, listing.CombinationId > 0);
            var (price, priceError) = await _listingBuilder.GetPriceAsync(account, marketplace, product, combination);

            // Ended listings are diverted before the price check, so they never reach eBay through
            // this path. Only forced runs count them as skipped.
            if (IsEnded(listing))
            {
                await HandleEndedListingAsync(account, listing, quantity);
                if (force)
                    result.Skipped++;
                continue;
            }

            // A missing price is fatal only when prices are uploaded. It also guarantees that
            // item.Price.Value below is never read from a null price.
            if (account.UploadPrices && price is null)
            {
                result.Failed++;
                result.Errors.Add($"{listing.Sku}: {priceError}");
                continue;
            }

            // A value counts as unchanged when its upload is switched off or it equals the last
            // value sent. With prices on, a price of 9.99 against a LastPrice of 9.99, and a
            // quantity of 4 against a LastQuantity of 5, the row is still sent because of the
            // quantity.
            if (!force && (!account.UploadPrices || price == listing.LastPrice) && (!account.UploadQuantities || quantity == listing.LastQuantity))
                continue;

            changed.Add((listing, price, quantity));
        }

        // Chunk yields full pages and a shorter last page; for example, 7 rows with a page size of
        // 3 become pages of 3, 3 and 1, and each page is one bulk request.
        foreach (var page in changed.Chunk(EbayDefaults.PriceQuantityPageSize))
        {
            // Quantity goes both to ship-to-location availability and to the offer's available
            // quantity, and each part is left null when its upload is off.
            var requests = page.Select(item => new PriceQuantity
            {
                Sku = item.Listing.Sku,
                ShipToLocationAvailability = account.UploadQuantities ? new ShipToLocationAvailability { Quantity = item.Quantity } : null,
                Offers =
                [
                    new OfferPriceQuantity
                    {
                        OfferId = item.Listing.OfferId,
                        AvailableQuantity = account.UploadQuantities ? item.Quantity : null,
                        Price = account.UploadPrices
                            ? new Amount { Value = EbayListingBuilder.FormatPrice(item.Price.Value), Currency = marketplace.CurrencyCode }
                            : null
                    }
                ]
            }).ToList();

            var response = await _ebayHttpClient.BulkUpdatePriceQuantityAsync(account, requests);
            // This check runs before any per-row handling, so when it throws, no row of this page
            // is written back and later pages of the account are not sent.
            ThrowIfRateLimited(response);

            var succeeded = 0;
            foreach (var (listing, price, quantity) in page)
            {
                result.Processed++;
                // Responses are matched by SKU, ignoring case, and by offer id only when eBay
                // returns one. A row with no matching response falls through as a failure that
                // uses the request-level error.
                var itemResponse = response.Data?.Responses?.FirstOrDefault(item =>
                    string.Equals(item.Sku, listing.Sku, StringComparison.InvariantCultureIgnoreCase)
                    && (string.IsNullOrEmpty(item.OfferId) || item.OfferId == listing.OfferId));

                // The property pattern handles a null response or a null status code by treating
                // it as a failure.
                if (itemResponse?.StatusCode is >= 200 and < 300)
                {
                    // Only the values that were uploaded are recorded, so a disabled value keeps
                    // its old last-sent figure and still compares as before.
                    if (account.UploadPrices)
                        listing.LastPrice = price;
                    if (account.UploadQuantities)
                        listing.LastQuantity = quantity;
                    listing.LastError = null;
                    await _listingService.UpdateListingAsync(listing);
                    succeeded++;
                    result.Succeeded++;
                    continue;
                }

                // Item-level errors are preferred; without them the whole response's error text is
                // used, which may be null.
                var error = itemResponse?.Errors?.Any() == true ? EbayHttpClient.FormatErrors(itemResponse.Errors) : response.Error;
                result.Failed++;
                result.Errors.Add($"{listing.Sku}: {error}");
                // An ended-item error flips the row to the ended status and hands it to
                // ended-listing handling. LastError is not set on this path.
                if (error?.Contains(EbayDefaults.EndedItemErrorText, StringComparison.InvariantCultureIgnoreCase) == true)
                {
                    listing.ListingStatus = EbayDefaults.EndedListingStatus;
                    await HandleEndedListingAsync(account, listing, quantity);
                    continue;
                }

                // Truncated to 4000 characters before storing.
                listing.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
                await _listingService.UpdateListingAsync(listing);
            }

            // One log entry per page; it is a success only when every row of the page succeeded.
            await _logService.LogAsync(account, EbayLogType.PriceQuantity, succeeded == page.Length ? EbayLogLevel.Success : EbayLogLevel.Error,
                $"Price and quantity sent for {succeeded} of {page.Length} listing(s).", response.FormatDetails());
        }
    }

    #endregion

    #region Policy validation

    /// <summary>
    /// Adds a warning when no policy of the given kind exists, none is selected, or the selected one is missing.
    /// </summary>
    private static void AddPolicyWarning(EbayAccount account, EbayConnectionResult result, string selectedId, IList<EbayPolicyInfo> list, string kind)
    {
        // Only the first failing condition adds a warning, so at most one warning is added per
        // call.
        if (!list.Any())
        {
            result.Warnings.Add($"No {kind} was found on eBay for marketplace {account.MarketplaceId}. Create one in Seller Hub and select it.");
            return;
        }

        if (string.IsNullOrWhiteSpace(selectedId))
        {
            result.Warnings.Add("No " + kind + " is selected for the account.");
            return;
        }

        // The selected id is trimmed and compared without case, so " ABC " matches a policy "abc";
        // the message still shows the untrimmed value.
        if (!list.Any(policy => string.Equals(policy.Id, selectedId.Trim(), StringComparison.InvariantCultureIgnoreCase)))
            result.Warnings.Add($"The selected {kind} '{selectedId}' is not available on marketplace {account.MarketplaceId}.");
    }

    #endregion

    #region Fulfilment feedback

    /// <summary>
    /// Resolves the carrier code eBay expects for an order, in priority order: the account's ordered
    /// <c>shipping term = carrier code</c> mapping (case-insensitive, matched against the order's shipping
    /// rate computation method or shipping method), then the account's default carrier code, then
    /// <see cref="EbayDefaults.DefaultCarrierCode"/>.
    /// </summary>
    public static string ResolveCarrier(EbayAccount account, Order order)
    {
        // Each mapping line is split at its first '=', so "fixed = USPS" gives term "fixed" and
        // carrier "USPS". Lines without a term or carrier are dropped. The first line, in text
        // order, whose term appears in the computation method system name or in the shipping
        // method name wins.
        var mapped = (account.CarrierMapping ?? string.Empty)
            .Split(EbayDefaults.LineSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line =>
            {
                var index = line.IndexOf('=');
                // An index above zero rejects lines that start with '=', which would otherwise
                // yield an empty term that every order name contains.
                return index > 0 ? (Term: line[..index].Trim(), Carrier: line[(index + 1)..].Trim()) : (Term: null, Carrier: null);
            })
            .Where(line => !string.IsNullOrEmpty(line.Term) && !string.IsNullOrEmpty(line.Carrier))
            .FirstOrDefault(line =>
                (order.ShippingRateComputationMethodSystemName ?? string.Empty).Contains(line.Term, StringComparison.InvariantCultureIgnoreCase) ||
                (order.ShippingMethod ?? string.Empty).Contains(line.Term, StringComparison.InvariantCultureIgnoreCase));

        // When nothing matches, FirstOrDefault returns the default tuple, whose Carrier is null,
        // so control moves on to the fallbacks.
        if (mapped.Carrier is not null)
            return mapped.Carrier;

        return !string.IsNullOrWhiteSpace(account.DefaultCarrierCode) ? account.DefaultCarrierCode.Trim() : EbayDefaults.DefaultCarrierCode;
    }

    /// <summary>
    /// Registers a failed delivery and either schedules an exponential-backoff retry or abandons the record.
    /// </summary>
    protected virtual async Task FailTrackingAsync(EbayOrder record, string error)
    {
        // Settings are read on every failure, so a changed MaxAttempts applies to records that are
        // already retrying.
        var settings = await LoadSettingsAsync();

        record.TrackingAttempts++;
        record.LastError = CommonHelper.EnsureMaximumLength(error, 4000);

        // The attempt counter grows before the comparison. With MaxAttempts 3, the first and
        // second failures schedule retries and the third abandons; with 0 or less, Math.Max makes
        // the first failure abandon.
        if (record.TrackingAttempts >= Math.Max(1, settings.MaxAttempts))
        {
            record.TrackingStatus = EbayTrackingStatus.Abandoned;
            record.NextTrackingAttemptOnUtc = null;

            // Abandoned records get an order note so staff see that the upload must be done by
            // hand.
            await AddOrderNoteAsync(record.OrderId, $"eBay tracking upload abandoned after {record.TrackingAttempts} attempts: {error}." + " Please upload it manually.");
        }
        else
        {
            record.TrackingStatus = EbayTrackingStatus.Failed;
            // The delay comes from GetRetryDelay using the new attempt count, so each retry waits
            // according to how many failures came before.
            record.NextTrackingAttemptOnUtc = DateTime.UtcNow.Add(GetRetryDelay(record.TrackingAttempts));
        }

        await _ebayOrderService.UpdateAsync(record);
    }

    #endregion

    #region Run methods

    /// <summary>
    /// Called with a shipment; only shipments that have a shipped date count. Records that need no
    /// tracking or are already sent, and accounts that are missing or do not upload tracking, are
    /// left alone. Otherwise the record goes back to pending with a zero attempt count and no retry
    /// time, including records that had failed or been abandoned.
    /// </summary>
    public virtual async Task QueueShipmentAsync(Shipment shipment)
    {
        if (shipment?.ShippedDateUtc == null)
            return;

        var record = await _ebayOrderService.GetByOrderIdAsync(shipment.OrderId);

        if (record == null || record.TrackingStatus is EbayTrackingStatus.NotRequired or EbayTrackingStatus.Sent)
            return;

        var account = await _accountService.GetAccountByIdAsync(record.AccountId);

        if (account == null || !account.UploadTracking)
            return;

        record.TrackingStatus = EbayTrackingStatus.Pending;
        record.TrackingAttempts = 0;
        record.NextTrackingAttemptOnUtc = null;
        await _ebayOrderService.UpdateAsync(record);
    }

    /// <summary>Uploads the tracking numbers of shipped eBay orders that are not yet with eBay.</summary>
    /// <param name="accountId">Restrict the run to one account; none processes all accounts.</param>
    /// <param name="waitForRun">Manual runs wait briefly for the single-run lock; timer runs fail fast instead.</param>
    public virtual async Task<EbayRunResult> SendTrackingAsync(int? accountId = null, bool waitForRun = false)
    {
        var result = new EbayRunResult();

        // Same fail-fast or brief-wait behaviour as the price and quantity guard.
        if (!await _trackingRunGuard.WaitAsync(waitForRun ? EbayDefaults.ManualRunWait : TimeSpan.Zero))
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

            var accounts = await GetActiveAccountsAsync(accountId, account => account.UploadTracking);

            foreach (var account in accounts)
            {
                try
                {
                    // Fetches at most TrackingBatchSize records of the account that are due as of
                    // now; later ones wait for the next run.
                    var records = await _ebayOrderService.GetOrdersForTrackingAsync(account.Id, DateTime.UtcNow, EbayDefaults.TrackingBatchSize);

                    foreach (var record in records)
                    {
                        result.Processed++;

                        try
                        {
                            // An error counts as failed, any pushed shipment as succeeded, and
                            // otherwise skipped. In this timer path the returned error text is not
                            // added to result.Errors.
                            var trackingResult = await TrackShipmentsAsync(record, account);

                            if (!string.IsNullOrEmpty(trackingResult.Error))
                                result.Failed++;
                            else if (trackingResult.Pushed > 0)
                                result.Succeeded++;
                            else
                                result.Skipped++;
                        }
                        catch (Exception exception) when (exception is not EbayRateLimitException)
                        {
                            result.Failed++;

                            await FailTrackingAsync(record, exception.Message);

                            await _logService.LogAsync(account, EbayLogType.Tracking, EbayLogLevel.Error, $"Tracking upload failed for eBay order '{record.EbayOrderId}': {exception.Message}", exception.ToString(),
                                record.OrderId, 0, ebayOrderId: record.EbayOrderId);
                        }
                    }
                }
                catch (EbayRateLimitException exception)
                {
                    await LogRateLimitAsync(account, EbayLogType.Tracking, exception, result);
                }
                catch (Exception exception)
                {
                    result.Errors.Add($"{account.Name}: {exception.Message}");
                    await _logService.LogAsync(account, EbayLogType.Tracking, EbayLogLevel.Error, $"Tracking run failed for account '{account.Name}': {exception.Message}", exception.ToString());
                }
            }
        }
        finally
        {
            _trackingRunGuard.Release();
        }

        return result;
    }

    /// <summary>
    /// Uploads tracking for the given order rows right away.
    /// </summary>
    /// <param name="recordIds">Order rows to upload. Rows without an order, untracked rows and rows of inactive accounts are counted as skipped.</param>
    public virtual async Task<EbayRunResult> SendTrackingNowAsync(IList<int> recordIds)
    {
        var result = new EbayRunResult();
        var licenseError = await CheckLicenseAsync();

        if (!string.IsNullOrEmpty(licenseError))
        {
            result.Errors.Add(licenseError);
            return result;
        }

        // Rows without a local order or with no tracking needed are dropped before the
        // MaxRowsPerAdminRequest cap is applied.
        var records = (await _ebayOrderService.GetByIdsAsync(recordIds))
            .Where(record => record.OrderId > 0 && record.TrackingStatus != EbayTrackingStatus.NotRequired)
            .Take(EbayDefaults.MaxRowsPerAdminRequest)
            .ToList();

        result.Skipped = recordIds.Count - records.Count;

        if (!await _trackingRunGuard.WaitAsync(EbayDefaults.ManualRunWait))
        {
            result.IsBusy = true;
            return result;
        }

        try
        {
            // Rows whose account is not among the returned active accounts are skipped below. The
            // account's UploadTracking switch is not checked on this manual path.
            var accounts = await GetActiveAccountsAsync(null, null);
            var accountDictionary = accounts.ToDictionary(account => account.Id);

            foreach (var record in records)
            {
                if (!accountDictionary.TryGetValue(record.AccountId, out var account))
                {
                    result.Skipped++;
                    continue;
                }

                result.Processed++;
                // Resetting the counter gives a manual send a fresh set of attempts. If it then
                // fails, FailTrackingAsync raises the count to 1, so with MaxAttempts 3 an
                // abandoned record comes back as failed with a retry scheduled.
                record.TrackingAttempts = 0;

                try
                {
                    var trackingResult = await TrackShipmentsAsync(record, account);

                    if (!string.IsNullOrEmpty(trackingResult.Error))
                    {
                        result.Failed++;
                        result.Errors.Add($"{record.EbayOrderId}: {trackingResult.Error}");
                    }
                    else if (trackingResult.Pushed > 0)
                        result.Succeeded++;
                    else
                        result.Skipped++;
                }
                catch (EbayRateLimitException exception)
                {
                    await LogRateLimitAsync(account, EbayLogType.Tracking, exception, result);
                    // A rate limit stops the whole manual run, not only this account, unlike the
                    // timer run, which moves on to the next account.
                    break;
                }
                catch (Exception exception)
                {
                    // Other exceptions are recorded per record and count as an attempt, and the
                    // loop continues with the next record.
                    result.Failed++;
                    result.Errors.Add($"{record.EbayOrderId}: {exception.Message}");
                    await FailTrackingAsync(record, exception.Message);
                }
            }
        }
        finally
        {
            _trackingRunGuard.Release();
        }

        return result;
    }
    #endregion
}
