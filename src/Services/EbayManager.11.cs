using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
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

    private static readonly SemaphoreSlim _inventoryRunGuard = new(1, 1);
    private static readonly SemaphoreSlim _orderImportRunGuard = new(1, 1);
    private static readonly ConcurrentDictionary<int, DateTime> _accountBackoffUntil = new();
    private static readonly SemaphoreSlim _uploadRunGuard = new(1, 1);
    private static readonly ConcurrentDictionary<int, DateTime> _listingBackoffUntil = new();
    private static readonly SemaphoreSlim _importRunGuard = new(1, 1);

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
            var accounts = await GetActiveAccountsAsync(accountId, account => account.UploadPrices || account.UploadQuantities);

            foreach (var account in accounts)
            {
                try
                {
                    await SyncAccountPriceQuantityAsync(account, null, Math.Max(1, settings.PriceQuantityPerRun), false, result);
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

        var listings = (await _listingService.GetListingsByIdsAsync(listingIds))
            .Where(listing => !listing.IsParent && !string.IsNullOrEmpty(listing.OfferId) && listing.Status is EbayListingStatus.Active or EbayListingStatus.Inactive)
            .Take(EbayDefaults.MaxRowsPerAdminRequest)
            .ToList();

        result.Skipped = listingIds.Count - listings.Count;

        if (!await _uploadRunGuard.WaitAsync(EbayDefaults.ManualRunWait))
        {
            result.IsBusy = true;
            return result;
        }

        try
        {
            foreach (var (account, accountListings) in await GroupByAccountAsync(listings))
            {
                if (!account.UploadPrices && !account.UploadQuantities)
                {
                    result.Errors.Add($"{account.Name}: 'Update prices' and 'Update quantities' are both disabled, so nothing was pushed.");
                    continue;
                }

                try
                {
                    await SyncAccountPriceQuantityAsync(account, accountListings, accountListings.Count, true, result);
                }
                catch (EbayRateLimitException exception)
                {
                    await LogRateLimitAsync(account, EbayLogType.PriceQuantity, exception, result);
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

    #region Policy validation

    /// <summary>
    /// Adds a warning when no policy of the given kind exists, none is selected, or the selected one is missing.
    /// </summary>
    private static void AddPolicyWarning(EbayAccount account, EbayRunResult result, string selectedId, IList<EbayPolicyInfo> list, string kind)
    {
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
        var mapped = (account.CarrierMapping ?? string.Empty)
            .Split(EbayDefaults.LineSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line =>
            {
                var index = line.IndexOf('=');
                return index > 0 ? (Term: line[..index].Trim(), Carrier: line[(index + 1)..].Trim()) : (Term: null, Carrier: null);
            })
            .Where(line => !string.IsNullOrEmpty(line.Term) && !string.IsNullOrEmpty(line.Carrier))
            .FirstOrDefault(line =>
                (order.ShippingRateComputationMethodSystemName ?? string.Empty).Contains(line.Term, StringComparison.InvariantCultureIgnoreCase) ||
                (order.ShippingMethod ?? string.Empty).Contains(line.Term, StringComparison.InvariantCultureIgnoreCase));

        if (mapped.Carrier is not null)
            return mapped.Carrier;

        return !string.IsNullOrWhiteSpace(account.DefaultCarrierCode) ? account.DefaultCarrierCode.Trim() : EbayDefaults.DefaultCarrierCode;
    }

    /// <summary>
    /// Registers a failed delivery and either schedules an exponential-backoff retry or abandons the record.
    /// </summary>
    protected virtual async Task FailTrackingAsync(EbayOrder record, string error)
    {
        var settings = await LoadSettingsAsync();

        record.TrackingAttempts++;
        record.LastError = CommonHelper.EnsureMaximumLength(error, 4000);

        if (record.TrackingAttempts >= Math.Max(1, settings.MaxAttempts))
        {
            record.TrackingStatus = EbayTrackingStatus.Abandoned;
            record.NextTrackingAttemptOnUtc = null;

            await AddOrderNoteAsync(record.OrderId, $"eBay tracking upload abandoned after {record.TrackingAttempts} attempts: {error}." + " Please upload it manually.");
        }
        else
        {
            record.TrackingStatus = EbayTrackingStatus.Failed;
            record.NextTrackingAttemptOnUtc = DateTime.UtcNow.Add(GetRetryDelay(record.TrackingAttempts));
        }

        await _ebayOrderService.UpdateAsync(record);
    }

    #endregion

    #region Run methods

    public virtual async Task QueueShipmentAsync(Shipment shipment)
    {
        if (shipment?.ShippedDateUtc == null)
            return;

        var record = await _ebayOrderService.GetByOrderIdAsync(shipment.OrderId);

        if (record == null || record.TrackingStatus is EbayTrackingStatus.NotApplicable or EbayTrackingStatus.Sent)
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

        if (!await _importRunGuard.WaitAsync(waitForRun ? EbayDefaults.ManualRunWait : TimeSpan.Zero))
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
                    var records = await _ebayOrderService.GetOrdersForTrackingAsync(account.Id, DateTime.UtcNow, EbayDefaults.TrackingBatchSize);

                    foreach (var record in records)
                    {
                        result.Processed++;

                        try
                        {
                            var send = await SendOrderTrackingAsync(account, record);

                            if (!string.IsNullOrEmpty(send.Error))
                                result.Failed++;
                            else if (send.Sent > 0)
                                result.Succeeded++;
                            else
                                result.Skipped++;
                        }
                        catch (Exception exception) when (exception is not EbayRateLimitException)
                        {
                            result.Failed++;

                            await FailTrackingAsync(record, exception.Message);

                            await _logService.LogAsync(account, EbayLogType.Tracking, EbayLogLevel.Error, $"Tracking upload failed for eBay order '{record.EbayOrderId}': {exception.Message}", exception.ToString(),
                                record.OrderId, 0, record.EbayOrderId);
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
            _importRunGuard.Release();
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

        var records = (await _ebayOrderService.GetByIdsAsync(recordIds))
            .Where(record => record.OrderId > 0 && record.TrackingStatus != EbayTrackingStatus.NotApplicable)
            .Take(EbayDefaults.MaxRowsPerAdminRequest)
            .ToList();

        result.Skipped = recordIds.Count - records.Count;

        if (!await _importRunGuard.WaitAsync(EbayDefaults.ManualRunWait))
        {
            result.IsBusy = true;
            return result;
        }

        try
        {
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
                record.TrackingAttempts = 0;

                try
                {
                    var send = await SendOrderTrackingAsync(account, record);

                    if (!string.IsNullOrEmpty(send.Error))
                    {
                        result.Failed++;
                        result.Errors.Add($"{record.EbayOrderId}: {send.Error}");
                    }
                    else if (send.Sent > 0)
                        result.Succeeded++;
                    else
                        result.Skipped++;
                }
                catch (EbayRateLimitException exception)
                {
                    await LogRateLimitAsync(account, EbayLogType.Tracking, exception, result);
                    break;
                }
                catch (Exception exception)
                {
                    result.Failed++;
                    result.Errors.Add($"{record.EbayOrderId}: {exception.Message}");
                    await FailTrackingAsync(record, exception.Message);
                }
            }
        }
        finally
        {
            _importRunGuard.Release();
        }

        return result;
    }
    #endregion
}
