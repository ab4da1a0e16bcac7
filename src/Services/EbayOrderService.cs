/*
 * Stores eBay import records and their line items, and links them to nopCommerce orders and order
 * notes through the injected repositories. Single lookups return null, and list lookups return
 * empty results, for blank or non-positive keys without querying. The worklist queries only pick
 * records linked to an order (OrderId > 0). The tracking and reconciliation worklists return the
 * least recently updated records first, capped by a count, so a scheduled caller can work through
 * them in repeated batches. UpdateAsync restamps UpdatedOnUtc, which moves a record to the back of
 * those queues. The buyer helpers find, check and scrub buyer data for cleanup.
 */
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Data;

namespace MelveVo.Plugin.Marketplace.Ebay.Services;

/// <summary>
/// Persists the Ebay import records and relates them to the nopCommerce orders.
/// </summary>
public class EbayOrderService
{
    protected readonly IRepository<Domain.EbayOrder> _ebayOrderRepository;
    /// <summary>
    /// Item rows point to their parent through an integer EbayOrderItem.EbayOrderId that holds the
    /// record's Id, not the string eBay order id with the same name.
    /// </summary>
    protected readonly IRepository<EbayOrderItem> _ebayOrderItemRepository;
    /// <summary>
    /// Read only for joins and for loading orders that include deleted rows.
    /// </summary>
    protected readonly IRepository<Order> _orderRepository;
    protected readonly IRepository<OrderNote> _orderNoteRepository;

    public EbayOrderService(IRepository<Domain.EbayOrder> ebayOrderRepository,
        IRepository<EbayOrderItem> ebayOrderItemRepository,
        IRepository<Order> orderRepository,
        IRepository<OrderNote> orderNoteRepository)
    {
        _ebayOrderRepository = ebayOrderRepository;
        _ebayOrderItemRepository = ebayOrderItemRepository;
        _orderRepository = orderRepository;
        _orderNoteRepository = orderNoteRepository;
    }

    #region Read

    public virtual async Task<Domain.EbayOrder?> GetByIdAsync(int id)
    {
        // A zero or negative id returns null without a database call.
        return id > 0 ? await _ebayOrderRepository.GetByIdAsync(id) : null;
    }

    public virtual async Task<IList<Domain.EbayOrder>> GetByIdsAsync(IList<int> ids)
    {
        // A null or empty list returns a new empty list rather than null.
        if (ids is null || !ids.Any())
            return new List<Domain.EbayOrder>();

        // Duplicates are removed, so [5, 5, 7] queries ids 5 and 7. The results come in no
        // particular order, and ids that match nothing are simply absent.
        var distinctIds = ids.Distinct().ToArray();

        return await _ebayOrderRepository.Table
            .Where(o => distinctIds.Contains(o.Id))
            .ToListAsync();
    }

    public virtual async Task<Domain.EbayOrder?> GetByEbayOrderIdAsync(string ebayOrderId)
    {
        if (string.IsNullOrWhiteSpace(ebayOrderId))
            return null;

        // The input is trimmed before the exact match, so " 12-345 " finds the record stored as
        // "12-345".
        ebayOrderId = ebayOrderId.Trim();

        return await _ebayOrderRepository.Table
            .FirstOrDefaultAsync(o => o.EbayOrderId == ebayOrderId);
    }

    public virtual async Task<IDictionary<string, Domain.EbayOrder>> GetByEbayOrderIdsAsync(IList<string> ebayOrderIds)
    {
        // Lookups in the returned map ignore case. Each key is the value stored in the database,
        // not the caller's spelling.
        var result = new Dictionary<string, Domain.EbayOrder>(StringComparer.InvariantCultureIgnoreCase);

        // A null list acts as empty, and blank ids are dropped. Distinct here is case-sensitive,
        // so "ab" and "AB" are both queried. For example, 1200 ids become chunks of 500, 500 and
        // 200, which means three queries.
        var distinctIds = ebayOrderIds?
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .Distinct()
            .ToArray() ?? Array.Empty<string>();

        // chunked lookup keeps the IN clause below common provider limits
        foreach (var chunk in distinctIds.Chunk(500))
        {
            var existing = await _ebayOrderRepository.Table
                .Where(o => chunk.Contains(o.EbayOrderId))
                .ToListAsync();

            // TryAdd keeps the first record when two stored ids differ only in case, instead of
            // throwing.
            foreach (var ebayOrder in existing)
                result.TryAdd(ebayOrder.EbayOrderId, ebayOrder);
        }

        return result;
    }

    public virtual async Task<Domain.EbayOrder?> GetByOrderIdAsync(int orderId)
    {
        if (orderId <= 0)
            return null;

        // If several records point to the same order, no ordering decides which one comes back.
        return await _ebayOrderRepository.Table
            .FirstOrDefaultAsync(o => o.OrderId == orderId);
    }

    #endregion

    #region Write

    public virtual async Task InsertAsync(Domain.EbayOrder record)
    {
        // Unlike UpdateAsync, insertion does not stamp UpdatedOnUtc, so the caller sets it.
        await _ebayOrderRepository.InsertAsync(record);
    }

    public virtual async Task UpdateAsync(Domain.EbayOrder record)
    {
        // The worklists filter and sort on this stamp. Saving a record therefore puts it at the
        // back of the tracking queue and takes it out of the reconciliation window until the
        // cutoff passes again.
        record.UpdatedOnUtc = DateTime.UtcNow;
        await _ebayOrderRepository.UpdateAsync(record);
    }

    public virtual async Task DeleteAsync(Domain.EbayOrder record)
    {
        // The items are deleted before the record itself, so no item row is left pointing at a
        // removed id.
        var recordId = record.Id;
        await _ebayOrderItemRepository.DeleteAsync(item => item.EbayOrderId == recordId);

        await _ebayOrderRepository.DeleteAsync(record);
    }

    #endregion

    #region Search

    /// <summary>
    /// Each supplied filter narrows the result (AND), and a null filter is skipped. The default
    /// pageSize returns every match in one page.
    /// </summary>
    public virtual async Task<IPagedList<Domain.EbayOrder>> SearchAsync(int? accountId = null, int? importStatusId = null,
        int? trackingStatusId = null, string? ebayOrderId = null, int? orderId = null,
        DateTime? createdFromUtc = null, DateTime? createdToUtc = null, bool cancellationRequestedOnly = false,
        int pageIndex = 0, int pageSize = int.MaxValue)
    {
        var query = _ebayOrderRepository.Table;

        if (accountId.HasValue)
            query = query.Where(o => o.AccountId == accountId.Value);

        if (importStatusId.HasValue)
            query = query.Where(o => o.ImportStatusId == importStatusId.Value);

        if (trackingStatusId.HasValue)
            query = query.Where(o => o.TrackingStatusId == trackingStatusId.Value);

        if (!string.IsNullOrWhiteSpace(ebayOrderId))
        {
            var text = ebayOrderId.Trim();
            // This is a substring match, so "345" finds "12-345-67".
            query = query.Where(o => o.EbayOrderId.Contains(text));
        }

        if (orderId.HasValue)
            query = query.Where(o => o.OrderId == orderId.Value);

        // Both date bounds are inclusive.
        if (createdFromUtc.HasValue)
            query = query.Where(o => o.CreationDateUtc >= createdFromUtc.Value);

        if (createdToUtc.HasValue)
            query = query.Where(o => o.CreationDateUtc <= createdToUtc.Value);

        if (cancellationRequestedOnly)
            query = query.Where(o => o.CancelState != null && o.CancelState != string.Empty
                && o.CancelState != EbayDefaults.CancelStateNone
                && o.CancelState != EbayDefaults.CancelStateCanceled);

        // The Id tie-breaker keeps paging stable when several records share a creation time.
        return await query
            .OrderByDescending(o => o.CreationDateUtc)
            .ThenByDescending(o => o.Id)
            .ToPagedListAsync(pageIndex, pageSize);
    }

    /// <summary>
    /// Gets the records whose next tracking attempt is due.
    /// </summary>
    public virtual async Task<IList<Domain.EbayOrder>> GetOrdersForTrackingAsync(int accountId, DateTime utcNow, int maxCount)
    {
        // Pending records are always due. Failed records are due when no retry time is set or it
        // has passed, so a retry time of 10:05 is skipped at 10:00 and picked at 10:05. The oldest
        // UpdatedOnUtc goes first.
        return await _ebayOrderRepository.Table
            .Where(o => o.AccountId == accountId && o.OrderId > 0
                && (o.TrackingStatusId == EbayTrackingStatus.Pending.ToInt()
                    || (o.TrackingStatusId == EbayTrackingStatus.Failed.ToInt()
                        && (o.NextTrackingAttemptOnUtc == null || o.NextTrackingAttemptOnUtc <= utcNow))))
            .OrderBy(o => o.UpdatedOnUtc)
            .Take(maxCount)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the records that should be reconciled with the Fulfillment API.
    /// </summary>
    public virtual async Task<IList<Domain.EbayOrder>> GetOrdersForReconciliationAsync(int accountId, DateTime updatedBeforeUtc, int maxCount)
    {
        // Unlike the tracking worklist, Failed records qualify here whatever their retry time is.
        // They must be imported, and they must not have been touched since updatedBeforeUtc (a
        // strict cutoff).
        return await _ebayOrderRepository.Table
            .Where(o => o.AccountId == accountId && o.OrderId > 0
                && o.ImportStatusId == EbayOrderImportStatus.Imported.ToInt()
                && o.UpdatedOnUtc < updatedBeforeUtc
                && (o.TrackingStatusId == EbayTrackingStatus.Pending.ToInt()
                    || o.TrackingStatusId == EbayTrackingStatus.Failed.ToInt()))
            .OrderBy(o => o.UpdatedOnUtc)
            .Take(maxCount)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the records whose Ebay cancellation has to be reflected on the nopCommerce order.
    /// </summary>
    public virtual async Task<IList<Domain.EbayOrder>> GetOrdersForCancellationAsync(int accountId)
    {
        // The cap comes from the TrackingBatchSize constant rather than a parameter, and the order
        // is by Id.
        return await _ebayOrderRepository.Table
            .Where(o => o.AccountId == accountId && o.OrderId > 0 && o.CancellationStatus == EbayDefaults.CancellationPending)
            .OrderBy(o => o.Id)
            .Take(EbayDefaults.TrackingBatchSize)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the records whose buyer information should be removed.
    /// </summary>
    public virtual async Task<IList<Domain.EbayOrder>> GetOrdersForPiiCleanupAsync(DateTime updatedBeforeUtc, int maxCount)
    {
        // A record qualifies once its order is complete, cancelled, shipped or delivered, and its
        // last eBay modification (or its creation time when none is recorded) is before the
        // cutoff. It keeps qualifying for as long as PiiDeletedOnUtc stays null.
        var query = _ebayOrderRepository.Table
            .Where(o => o.OrderId > 0 && o.PiiDeletedOnUtc == null)
            .Join(_orderRepository.Table, o => o.OrderId, o => o.Id, (record, order) => new { record, order })
            .Where(x => x.order.OrderStatusId == (int)OrderStatus.Complete
                || x.order.OrderStatusId == (int)OrderStatus.Cancelled
                || x.order.ShippingStatusId == (int)ShippingStatus.Shipped
                || x.order.ShippingStatusId == (int)ShippingStatus.Delivered)
            .Where(x => (x.record.LastModifiedDateUtc ?? x.record.CreatedOnUtc) < updatedBeforeUtc)
            .OrderBy(x => x.record.Id);

        return await query.Select(x => x.record).Take(maxCount).ToListAsync();
    }

    /// <summary>
    /// Gets the import records belonging to orders of a given Ebay buyer.
    /// </summary>
    public virtual async Task<IList<Domain.EbayOrder>> GetOrdersByBuyerUsernameAsync(string username)
    {
        // This uses exact equality on the stored buyer name.
        return await _ebayOrderRepository.Table
            .Where(o => o.BuyerUsername == username)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the orders directly from the database, including deleted ones.
    /// </summary>
    public virtual async Task<IList<Order>> GetOrdersWithDeletedAsync(int[] orderIds)
    {
        // Orders that are marked deleted are returned as well.
        return await _orderRepository.GetByIdsAsync(orderIds, includeDeleted: true);
    }

    /// <summary>
    /// Whether the numeric nopCommerce customer owns any orders with a different Ebay buyer.
    /// </summary>
    public virtual async Task<bool> HasOrdersOfOtherBuyersAsync(int customerId, string? username)
    {
        // The inner join drops records without a matching order. The method is true when any of
        // this customer's orders carries a missing or different buyer name: a customer with orders
        // from "alice" and "bob" gives true for "alice".
        var query = _ebayOrderRepository.Table
            .Join(_orderRepository.Table, o => o.OrderId, o => o.Id, (record, order) => new { record, order })
            .Where(x => x.order.CustomerId == customerId
                && (x.record.BuyerUsername == null || x.record.BuyerUsername != username));

        // Projecting to Id and calling AnyAsync checks for existence without loading whole rows.
        return await query.Select(x => x.record.Id).AnyAsync();
    }

    /// <summary>
    /// Removes the Ebay buyer name from the order notes.
    /// </summary>
    public virtual async Task EraseBuyerFromOrderNotesAsync(int orderId, string username)
    {
        // All notes of the order are loaded and then handled one at a time, with a separate save
        // or delete for each.
        var notes = await _orderNoteRepository.Table
            .Where(n => n.OrderId == orderId)
            .ToListAsync();

        foreach (var note in notes)
        {
            // Notes that start with the combined plugin and buyer prefix are deleted whole, using
            // a case-sensitive test. The continue stops such a note from also being rewritten
            // below.
            if (note.Note?.StartsWith(EbayDefaults.OrderNotePrefix + EbayDefaults.BuyerNotePrefix, StringComparison.InvariantCulture) ?? false)
            {
                await _orderNoteRepository.DeleteAsync(note);
                continue;
            }

            // Null notes, and notes that don't contain the name in any casing, are left unchanged.
            if (note.Note?.Contains(username, StringComparison.InvariantCultureIgnoreCase) != true)
                continue;

            // Every occurrence of the name is replaced regardless of case, so with username
            // "alice", "Sold to Alice" gets PiiRemovedText in place of "Alice".
            note.Note = note.Note.Replace(username, EbayDefaults.PiiRemovedText, StringComparison.InvariantCultureIgnoreCase);
            await _orderNoteRepository.UpdateAsync(note);
        }
    }

    #endregion

    #region Items

    public virtual async Task<IList<EbayOrderItem>> GetItemsAsync(int ebayOrderRecordId)
    {
        // Items are matched by the parent record's numeric Id and returned in Id order.
        return await _ebayOrderItemRepository.Table
            .Where(i => i.EbayOrderId == ebayOrderRecordId)
            .OrderBy(i => i.Id)
            .ToListAsync();
    }

    public virtual async Task InsertItemAsync(EbayOrderItem item)
    {
        await _ebayOrderItemRepository.InsertAsync(item);
    }

    /// <summary>
    /// No timestamp is set here, and the parent record's UpdatedOnUtc is left untouched.
    /// </summary>
    public virtual async Task UpdateItemAsync(EbayOrderItem item)
    {
        await _ebayOrderItemRepository.UpdateAsync(item);
    }

    #endregion
}
