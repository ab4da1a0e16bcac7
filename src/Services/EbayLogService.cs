/*
 * Writes plugin log entries tied to an account, order, product, SKU or eBay order, and reads,
 * counts and deletes them. LogAsync reads the saved log mode on each call to drop lower-level
 * entries, and cuts every text to its column length with Truncate before inserting. SearchAsync
 * serves both the log list and CountByProductAsync, and the two delete methods remove entries by
 * age or by contained text.
 */
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using Nop.Core;
using Nop.Data;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Marketplace.Ebay.Services;

/// <summary>
/// Writes and reads the plugin log
/// </summary>
public class EbayLogService
{
    protected readonly IRepository<EbayLog> _logRepository;
    protected readonly ISettingService _settingService;

    public EbayLogService(IRepository<EbayLog> logRepository, ISettingService settingService)
    {
        _logRepository = logRepository;
        _settingService = settingService;
    }

    #region Methods

    /// <summary>
    /// Writes a log entry; with the log mode "Errors and warnings" (0) only warnings and errors are written
    /// </summary>
    public virtual async Task LogAsync(EbayAccount account, EbayLogType logType, EbayLogLevel level, string message,
        string details = null, int orderId = 0, int productId = 0, string sku = null, string ebayOrderId = null)
    {
        // Information and Success rank below Warning, so they are dropped when LogModeId is 0. The
        // settings are loaded on every call, so a change of mode applies from the next entry on.
        if (level < EbayLogLevel.Warning && (await _settingService.LoadSettingAsync<EbayMarketplaceSettings>()).LogModeId == 0)
            return;

        // Without an account, the entry has no AccountId or StoreId, and orderId and productId
        // default to 0. Message is cut to 4000 characters, Details to
        // EbayDefaults.MaxLoggedBodyLength, and the SKU and eBay order id to 100.
        await _logRepository.InsertAsync(new EbayLog
        {
            AccountId = account?.Id,
            StoreId = account?.StoreId,
            LogType = logType,
            LogLevel = level,
            Message = Truncate(message, 4000),
            Details = Truncate(details, EbayDefaults.MaxLoggedBodyLength),
            OrderId = orderId,
            ProductId = productId,
            Sku = Truncate(sku, 100),
            EbayOrderId = Truncate(ebayOrderId, 100),
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    public virtual async Task<EbayLog> GetByIdAsync(int id)
    {
        return id > 0 ? await _logRepository.GetByIdAsync(id) : null;
    }

    /// <summary>
    /// Searches the log, newest entries first
    /// </summary>
    public virtual async Task<IPagedList<EbayLog>> SearchAsync(DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
        int accountId = 0, int logTypeId = -1, int logLevelId = -1, int? orderId = null, int? productId = null,
        string searchText = null, int pageIndex = 0, int pageSize = int.MaxValue)
    {
        // A value of -1 for type or level, and 0 or null for account, order or product, leaves
        // that filter off.
        var query = _logRepository.Table;

        if (createdFromUtc.HasValue)
            query = query.Where(log => log.CreatedOnUtc >= createdFromUtc.Value);
        if (createdToUtc.HasValue)
            query = query.Where(log => log.CreatedOnUtc <= createdToUtc.Value);
        if (accountId > 0)
            query = query.Where(log => log.AccountId == accountId);
        if (logTypeId >= 0)
            query = query.Where(log => log.LogTypeId == logTypeId);
        if (logLevelId >= 0)
            query = query.Where(log => log.LogLevelId == logLevelId);
        if (orderId > 0)
            query = query.Where(log => log.OrderId == orderId);
        if (productId > 0)
            query = query.Where(log => log.ProductId == productId);
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            var text = searchText.Trim();
            // Matched case-insensitively as a substring of the message, the SKU or the eBay order
            // id; Details are not searched.
            query = query.Where(log => (log.Message != null && log.Message.Contains(text, StringComparison.InvariantCultureIgnoreCase)) || (log.Sku != null && log.Sku.Contains(text, StringComparison.InvariantCultureIgnoreCase))
                || (log.EbayOrderId != null && log.EbayOrderId.Contains(text, StringComparison.InvariantCultureIgnoreCase)));
        }

        // Id breaks ties between entries with the same timestamp, so paging stays stable.
        return await query.OrderByDescending(log => log.CreatedOnUtc).ThenByDescending(log => log.Id)
            .ToPagedListAsync(pageIndex, pageSize);
    }

    /// <summary>
    /// Gets the number of log entries of a product
    /// </summary>
    public virtual async Task<int> CountByProductAsync(int productId)
    {
        // A page size of 1 fetches at most one row, while TotalCount still counts every matching
        // entry. Product ids of 0 or less give 0 without a query.
        return productId > 0 ? (await SearchAsync(productId: productId, pageSize: 1)).TotalCount : 0;
    }

    /// <summary>
    /// Deletes the log entries created before the given date
    /// </summary>
    public virtual async Task DeleteOlderThanAsync(DateTime olderThanUtc)
    {
        // Deletes by predicate in one call; entries created exactly at olderThanUtc are kept.
        await _logRepository.DeleteAsync(log => log.CreatedOnUtc < olderThanUtc);
    }

    /// <summary>
    /// Deletes the log entries whose text contains the given value (for example, the name of a buyer)
    /// </summary>
    public virtual async Task DeleteContainingAsync(string text)
    {
        // An empty text is contained in every message, so a blank value returns early instead of
        // deleting everything.
        if (string.IsNullOrWhiteSpace(text))
            return;

        // Only Message and Details are searched, case-insensitively; the SKU and the eBay order id
        // are not.
        await _logRepository.DeleteAsync(log => (log.Message != null && log.Message.Contains(text, StringComparison.InvariantCultureIgnoreCase))
            || (log.Details != null && log.Details.Contains(text, StringComparison.InvariantCultureIgnoreCase)));
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Cuts a text to the maximum length
    /// </summary>
    public static string Truncate(string text, int maxLength)
    {
        // Null and empty texts are returned unchanged; for example, "abcdef" with a maximum of 4
        // gives "abcd".
        return string.IsNullOrEmpty(text) || text.Length <= maxLength ? text : text[..maxLength];
    }

    #endregion
}
