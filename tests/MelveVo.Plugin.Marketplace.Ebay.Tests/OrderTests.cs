/*
 * Drives the plugin's order handling against the shared Standins fixture. Each test connects a
 * seller account through the eBay app's consent flow and places purchases through its control
 * endpoints. It then works the plugin one of three ways: through TestEbayManager, which reaches
 * the per-account methods the scheduled runs never get to; through plugin services in a container
 * scope; or through the host's admin pages. Outcomes are checked in two places: the host database,
 * via repositories and EbayOrderService, and the eBay app's own view at /__standin/state. Each
 * test finds its own records by the eBay order id its purchase returned.
 */
using System.Text.Json;
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using MelveVo.Plugin.Marketplace.Ebay.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Marketplace.Ebay.Tests;

/// <summary>
/// Orders: from their start the runs stop at the licence check; behind the check the import,
/// buyer cancellations, tracking and cancellations reach the eBay stand-in; the host's order page raises the events
/// </summary>
public class OrderTests : IClassFixture<Standins>
{
    /// <summary>
    /// xUnit creates one Standins per test class and hands the same instance to every test here, so
    /// host and eBay state is shared across these tests.
    /// </summary>
    private readonly Standins _standins;

    public OrderTests(Standins standins)
    {
        _standins = standins;
    }

    /// <summary>A buyer buys an item of the seller on the stand-in</summary>
    private async Task<string> PurchaseAsync(string seller, string sku, int quantity = 1, bool paid = true, string buyer = "buyer_one") =>
        (await _standins.ControlAsync("/__standin/purchase", new
        {
            sellerUserId = $"standin-seller-{seller}",
            sku,
            title = $"Item {sku}",
            price = "20.00",
            currency = seller == "de" ? "EUR" : "USD",
            quantity,
            paid,
            buyer = new { username = buyer, fullName = "Jane Buyer", email = $"{buyer}@example.com", addressLine1 = "1 Main St",
                city = "Springfield", postalCode = "10115", countryCode = seller.ToUpperInvariant(), phone = "555-0100" }
        })).GetProperty("orderId").GetString();

    /// <summary>
    /// Goes straight to the per-account import in a fresh scope and returns the run's counters. The
    /// scheduled runs in the first test never reach this import.
    /// </summary>
    private Task<EbayRunResult> ImportAsync(EbayAccount account) => _standins.ManagerAsync(async (manager, services) =>
    {
        var result = new EbayRunResult();
        await manager.ImportOrdersAsync(account, result);
        return result;
    });

    /// <summary>
    /// Reads the plugin's record in its own scope. A null result means no import created a record
    /// for that eBay order.
    /// </summary>
    private Task<Domain.EbayOrder> RecordAsync(string ebayOrderId) =>
        _standins.RunAsync(services => services.GetRequiredService<EbayOrderService>().GetByEbayOrderIdAsync(ebayOrderId));

    /// <summary>
    /// Single throws when the id is missing or repeated, so a wrong id fails the test instead of
    /// yielding an empty element.
    /// </summary>
    private async Task<JsonElement> EbayOrderAsync(string orderId) =>
        (await _standins.StateAsync()).GetProperty("orders").EnumerateArray().Single(order => order.GetProperty("orderId").GetString() == orderId);

    [Fact]
    public async Task ScheduledRuns_StopAtTheLicenceCheck_BeforeReachingEbay()
    {
        // A paid order is placed first, so any task that did reach eBay would find something to
        // import and leave a record behind.
        await _standins.ConnectAccountAsync("us");
        var ebayOrder = await PurchaseAsync("us", "WM-100");

        await _standins.RunAsync(async services =>
        {
            var tasks = services.GetRequiredService<Nop.Services.ScheduleTasks.IScheduleTaskService>();
            var runner = services.GetRequiredService<Nop.Services.ScheduleTasks.IScheduleTaskRunner>();
            // Each of the four plugin tasks is forced with throwException true, so a task that
            // threw would fail the test. The test passes only if all four finish and none imports
            // the order.
            foreach (var type in new[] { EbayDefaults.ImportOrdersTask.Type, EbayDefaults.SendTrackingTask.Type, EbayDefaults.UploadListingsTask.Type,
                EbayDefaults.SyncPriceQuantityTask.Type })
                await runner.ExecuteAsync(await tasks.GetTaskByTypeAsync(type), forceRun: true, throwException: true);
        });

        // No record shows the import task stopped before it searched eBay's orders.
        Assert.Null(await RecordAsync(ebayOrder));
    }

    [Fact]
    public async Task Import_CreatesOrders_UnknownProducts_AndApprovesBuyerCancellations()
    {
        var account = await _standins.ConnectAccountAsync("us");
        // Product 1's stock is read before importing. The later assertion expects it to drop by
        // exactly the 2 units of the WM-100 purchase.
        var stock = await _standins.RunAsync(async services => (await services.GetRequiredService<IRepository<Product>>().GetByIdAsync(1)).StockQuantity);
        var mouseOrder = await PurchaseAsync("us", "WM-100", 2);
        var unknownOrder = await PurchaseAsync("us", "ZZ-UNKNOWN");
        var cancelledOrder = await PurchaseAsync("us", "KB-200");
        // Four purchases are made: 2 of WM-100, one of a SKU the store has no product for, one
        // KB-200 the buyer then asks to cancel, and one unpaid KB-200.
        var unpaidOrder = await PurchaseAsync("us", "KB-200", paid: false);
        await _standins.ControlAsync($"/__standin/orders/{cancelledOrder}/cancel-request", new { reason = "BUYER_ASKED_CANCEL" });

        // Succeeded is 3 because all three paid orders import, including the unknown SKU and the
        // one under a cancel request. The unpaid order gets no record.
        var result = await ImportAsync(account);
        Assert.Equal(3, result.Succeeded);
        Assert.Null(await RecordAsync(unpaidOrder));

        var record = await RecordAsync(mouseOrder);
        var unknownRecord = await RecordAsync(unknownOrder);
        // Assertions that use repositories run inside a scope so their services come from the
        // host's container.
        await _standins.RunAsync(async services =>
        {
            Assert.Equal(EbayOrderImportStatus.Imported, record.ImportStatus);
            Assert.Equal(EbayTrackingStatus.Pending, record.TrackingStatus);
            // The order is followed to its shipping address to show the purchase's city reached
            // the host.
            var order = await services.GetRequiredService<IRepository<Order>>().GetByIdAsync(record.OrderId);
            var address = await services.GetRequiredService<IRepository<Address>>().GetByIdAsync(order.ShippingAddressId);
            Assert.Equal("Springfield", address.City);
            Assert.Equal(stock - 2, (await services.GetRequiredService<IRepository<Product>>().GetByIdAsync(1)).StockQuantity);
            // The record keeps a single line item, and that item holds the quantity of 2.
            Assert.Equal(2, Assert.Single(await services.GetRequiredService<EbayOrderService>().GetItemsAsync(record.Id)).Quantity);

            // With UnknownProductBehaviour left as NewAccount builds it, the order still gets a
            // line. That line points at a product made for the unknown SKU, and the product stays
            // unpublished.
            var unknown = services.GetRequiredService<IRepository<OrderItem>>().Table.Single(item => item.OrderId == unknownRecord.OrderId);
            Assert.False((await services.GetRequiredService<IRepository<Product>>().GetByIdAsync(unknown.ProductId)).Published);
        });

        var cancelled = await RecordAsync(cancelledOrder);
        // AcceptCancellationRequests is on, so the import approves the buyer's request. The record
        // is marked approved and eBay's order shows cancelState CANCELED.
        Assert.Equal(EbayDefaults.CancellationApproved, cancelled.CancellationStatus);
        Assert.Equal("CANCELED", (await EbayOrderAsync(cancelledOrder)).GetProperty("cancelStatus").GetProperty("cancelState").GetString());

        //the next run brings eBay's cancellation to the order
        await ImportAsync(account);
        var cancelledNopOrder = await _standins.RunAsync(async services =>
            await services.GetRequiredService<IRepository<Order>>().GetByIdAsync((await RecordAsync(cancelledOrder)).OrderId));
        // The host order is cancelled only after this second import. The first import approved the
        // request on eBay, and this one reads back the resulting state.
        Assert.Equal(OrderStatus.Cancelled, cancelledNopOrder.OrderStatus);
    }

    [Fact]
    public async Task ShippedShipment_IsQueued_AndItsTrackingSentToEbay()
    {
        var account = await _standins.ConnectAccountAsync("us");
        var ebayOrderId = await PurchaseAsync("us", "WM-100");
        await ImportAsync(account);
        var record = await RecordAsync(ebayOrderId);
        // The record is set to Failed with 3 attempts before shipping. That lets the check after
        // the ship post prove shipping re-queues it as Pending with attempts reset to 0.
        record.TrackingStatus = EbayTrackingStatus.Failed;
        record.TrackingAttempts = 3;
        await _standins.RunAsync(services => services.GetRequiredService<EbayOrderService>().UpdateAsync(record));

        // Shipping goes through the host's admin route, so the host's own shipment handling raises
        // the event the plugin reacts to. Any status below 400 passes, since the client does not
        // follow redirects.
        var shipped = await _standins.PostAsync($"/Admin/Order/Ship/{record.OrderId}", [new("trackingNumber", "1Z999")]);
        Assert.True((int)shipped.StatusCode < 400);
        record = await RecordAsync(ebayOrderId);
        Assert.Equal((EbayTrackingStatus.Pending, 0), (record.TrackingStatus, record.TrackingAttempts));

        // TrackShipmentsAsync is called directly for this one record. It returns how many
        // fulfillments it pushed plus an error text; 1 pushed with no error moves the record to
        // Sent.
        var (pushed, error) = await _standins.RunAsync(async services =>
            await services.GetRequiredService<EbayManager>().TrackShipmentsAsync(record, account));
        Assert.Null(error);
        Assert.Equal(1, pushed);
        Assert.Equal(EbayTrackingStatus.Sent, (await RecordAsync(ebayOrderId)).TrackingStatus);

        // The eBay app must hold exactly one fulfillment for this order, carrying the tracking
        // number given at shipping.
        var fulfillment = Assert.Single((await _standins.StateAsync()).GetProperty("fulfillments").EnumerateArray(),
            item => item.GetProperty("orderId").GetString() == ebayOrderId);
        Assert.Equal("1Z999", fulfillment.GetProperty("fulfillment").GetProperty("shipmentTrackingNumber").GetString());
        Assert.Equal("FULFILLED", (await EbayOrderAsync(ebayOrderId)).GetProperty("orderFulfillmentStatus").GetString());
    }

    [Fact]
    public async Task CancelledOrder_IsCancelledOnEbay_WithASignedRequest()
    {
        var account = await _standins.ConnectAccountAsync("de");
        // Connecting the de seller leaves SignRequests set, so the cancellation sent below goes
        // out signed. The test checks only that eBay accepts it.
        Assert.True(account.SignRequests);
        var ebayOrderId = await PurchaseAsync("de", "KB-200");
        await ImportAsync(account);
        var record = await RecordAsync(ebayOrderId);

        // Cancelling through the admin page leaves the record pending. The request to eBay goes
        // out in the explicit SendCancellationsOfAsync call below.
        var cancelled = await _standins.PostAsync($"/Admin/Order/Cancel/{record.OrderId}", []);
        Assert.True((int)cancelled.StatusCode < 400);
        Assert.Equal(EbayDefaults.CancellationPending, (await RecordAsync(ebayOrderId)).CancellationStatus);

        await _standins.ManagerAsync(async (manager, services) =>
        {
            // ManagerAsync needs a result to return, hence the true.
            await manager.SendCancellationsOfAsync(await services.GetRequiredService<EbayAccountService>().GetAccountByIdAsync(account.Id));
            return true;
        });

        record = await RecordAsync(ebayOrderId);
        Assert.Equal(EbayDefaults.CancellationSent, record.CancellationStatus);
        // A sent cancellation stores the cancel request id eBay returned.
        Assert.False(string.IsNullOrEmpty(record.CancelRequestId));
        Assert.Equal("CANCELED", (await EbayOrderAsync(ebayOrderId)).GetProperty("cancelStatus").GetProperty("cancelState").GetString());
    }

    [Fact]
    public async Task Retention_ErasesBuyerDataOfOldCompletedOrders_AndOldLogEntries()
    {
        var account = await _standins.ConnectAccountAsync("us");
        var ebayOrderId = await PurchaseAsync("us", "WM-100");
        await ImportAsync(account);

        await _standins.RunAsync(async services =>
        {
            var settingService = services.GetRequiredService<ISettingService>();
            var settings = await settingService.LoadSettingAsync<EbayMarketplaceSettings>();
            // Both retention periods are 30 days, and the record and the log entry are dated 31
            // days back. Being one day past the limit makes each due for erasure.
            settings.PiiRetentionDays = 30;
            settings.LogRetentionDays = 30;
            await settingService.SaveSettingAsync(settings);

            var ebayOrders = services.GetRequiredService<EbayOrderService>();
            var record = await ebayOrders.GetByEbayOrderIdAsync(ebayOrderId);
            var orders = services.GetRequiredService<IRepository<Order>>();
            var order = await orders.GetByIdAsync(record.OrderId);
            // The order is completed so it counts as one of the old completed orders whose buyer
            // data is erased.
            order.OrderStatus = OrderStatus.Complete;
            await orders.UpdateAsync(order);
            record.LastModifiedDateUtc = DateTime.UtcNow.AddDays(-31);
            await ebayOrders.UpdateAsync(record);

            var logs = services.GetRequiredService<IRepository<EbayLog>>();
            await logs.InsertAsync(new EbayLog { Message = "old entry", CreatedOnUtc = DateTime.UtcNow.AddDays(-31) });

            var manager = services.GetRequiredService<EbayManager>();
            await manager.DeletePersonalDataAsync();
            await manager.DeleteOldLogRecordsAsync();

            // Erasure stamps PiiDeletedOnUtc on the record and puts PiiRemovedText in the
            // address's first name. It also clears the phone number and deletes the old log entry.
            Assert.NotNull((await ebayOrders.GetByEbayOrderIdAsync(ebayOrderId)).PiiDeletedOnUtc);
            var address = await services.GetRequiredService<IRepository<Address>>().GetByIdAsync(order.ShippingAddressId);
            Assert.Equal(EbayDefaults.PiiRemovedText, address.FirstName);
            Assert.Null(address.PhoneNumber);
            Assert.DoesNotContain(logs.Table, log => log.Message == "old entry");
        });
    }

    [Fact]
    public async Task OrdersPage_ListsRecords_RetriesSkippedImports_AndTheOrderPanelShowsTheRecord()
    {
        // With SkipOrder, an order with an unknown SKU gets a record but no host order: status
        // Skipped and OrderId 0.
        var account = await _standins.ConnectAccountAsync("us", account => account.UnknownProductBehaviour = UnknownProductBehaviour.SkipOrder);
        var importedOrder = await PurchaseAsync("us", "WM-100");
        var skippedOrder = await PurchaseAsync("us", "ZZ-SKIPPED");
        await ImportAsync(account);
        var imported = await RecordAsync(importedOrder);
        var skipped = await RecordAsync(skippedOrder);
        Assert.Equal((EbayOrderImportStatus.Skipped, 0), (skipped.ImportStatus, skipped.OrderId));

        // The grid is limited to this account with both status ids at -1, and it still counts 2
        // records: the imported one and the skipped one.
        var grid = await _standins.PostJsonAsync("/Admin/EbayOrder/OrderList", [new("AccountId", account.Id.ToString()),
            new("ImportStatusId", "-1"), new("TrackingStatusId", "-1"), new("Start", "0"), new("Length", "10")]);
        Assert.Equal(2, grid.GetProperty("recordsTotal").GetInt32());

        // Both records are retried, and the message begins with "1 ", so one of the two was
        // counted. Afterwards no record is left for the skipped eBay order.
        var retried = await _standins.PostJsonAsync("/Admin/EbayOrder/RetryImport",
            [new("selectedIds", skipped.Id.ToString()), new("selectedIds", imported.Id.ToString())]);
        Assert.StartsWith("1 ", retried.GetProperty("message").GetString());
        Assert.Null(await RecordAsync(skippedOrder));
        // Sending tracking from the orders page answers with a message mentioning the licence.
        Assert.Contains("licence", (await _standins.PostJsonAsync("/Admin/EbayOrder/SendTrackingNow", [new("selectedIds", imported.Id.ToString())]))
            .GetProperty("message").GetString());

        // The host's order edit page carries the plugin's panel, showing the eBay order id and the
        // SKU.
        var page = await _standins.Http.GetStringAsync($"/Admin/Order/Edit/{imported.OrderId}");
        Assert.Contains(importedOrder, page);
        Assert.Contains("WM-100", page);
    }

    [Fact]
    public async Task Tracking_PicksQueuedAndDueRecords_AndResolvesTheCarrier()
    {
        await _standins.RunAsync(async services =>
        {
            var ebayOrders = services.GetRequiredService<EbayOrderService>();
            var records = new Dictionary<EbayTrackingStatus, Domain.EbayOrder>();
            // One record is inserted per tracking status. Pending has no next attempt and Failed
            // is due in one hour. Sent, NotRequired and Abandoned are picked by neither query
            // below.
            foreach (var (status, next) in new[] { (EbayTrackingStatus.Pending, (DateTime?)null), (EbayTrackingStatus.Failed, DateTime.UtcNow.AddHours(1)),
                (EbayTrackingStatus.Sent, null), (EbayTrackingStatus.NotRequired, null), (EbayTrackingStatus.Abandoned, null) })
            {
                var record = new Domain.EbayOrder { AccountId = 500, OrderId = 1, EbayOrderId = $"T-{status}", TrackingStatus = status, NextTrackingAttemptOnUtc = next };
                await ebayOrders.InsertAsync(record);
                records[status] = record;
            }

            // At the current time only Pending is due. At two hours on, Failed's attempt set one
            // hour ahead is due too, giving a count of 2.
            Assert.Equal([records[EbayTrackingStatus.Pending].Id],
                (await ebayOrders.GetOrdersForTrackingAsync(500, DateTime.UtcNow, 10)).Select(record => record.Id));
            Assert.Equal(2, (await ebayOrders.GetOrdersForTrackingAsync(500, DateTime.UtcNow.AddHours(2), 10)).Count);

            //the record that waited longest comes first, so a record a run has just taken up makes way for the others
            await ebayOrders.UpdateAsync(records[EbayTrackingStatus.Pending]);
            // With a limit of 1, Failed now comes first because the update just made Pending the
            // most recently touched.
            Assert.Equal([records[EbayTrackingStatus.Failed].Id],
                (await ebayOrders.GetOrdersForTrackingAsync(500, DateTime.UtcNow.AddHours(2), 1)).Select(record => record.Id));
        });

        var account = Standins.NewAccount();
        // Mapping lines read name = code. Matching ignores case and the spaces around the parts,
        // and finds the name inside the shipping method, so "dhl express (2 days)" gives DHL.
        account.CarrierMapping = "DHL Express = DHL\nground=UPS";
        account.DefaultCarrierCode = "USPS";
        Assert.Equal("DHL", EbayManager.ResolveCarrier(account, new Nop.Core.Domain.Orders.Order { ShippingMethod = "dhl express (2 days)" }));
        // Names are matched against the shipping rate method's system name as well: "ground" is
        // found in "Shipping.Ground".
        Assert.Equal("UPS", EbayManager.ResolveCarrier(account, new Nop.Core.Domain.Orders.Order { ShippingRateComputationMethodSystemName = "Shipping.Ground" }));
        // When no mapping matches, the account's default carrier is used. With that cleared, the
        // code falls back to EbayDefaults.DefaultCarrierCode.
        Assert.Equal("USPS", EbayManager.ResolveCarrier(account, new Nop.Core.Domain.Orders.Order { ShippingMethod = "Pickup" }));
        account.DefaultCarrierCode = null;
        Assert.Equal(EbayDefaults.DefaultCarrierCode, EbayManager.ResolveCarrier(account, new Nop.Core.Domain.Orders.Order()));
    }

    [Fact]
    public async Task Reconciliation_RereadsOlderImportedOrders_AndBringsTheirEbayState()
    {
        var account = await _standins.ConnectAccountAsync("us");
        var ebayOrderId = await PurchaseAsync("us", "WM-100");
        await ImportAsync(account);

        await _standins.RunAsync(async services =>
        {
            var records = services.GetRequiredService<IRepository<Domain.EbayOrder>>();
            var record = await RecordAsync(ebayOrderId);
            // Dating UpdatedOnUtc 8 days back makes the record one of the older imported orders
            // that reconciliation rereads.
            record.UpdatedOnUtc = DateTime.UtcNow.AddDays(-8);
            await records.UpdateAsync(record);

            var lineItemId = (await EbayOrderAsync(ebayOrderId)).GetProperty("lineItems")[0].GetProperty("lineItemId").GetString();
            // The shipment is made on eBay directly through EbayHttpClient, so the host order has
            // no shipment until reconciliation reads eBay's state.
            var shipped = await services.GetRequiredService<EbayHttpClient>().CreateShippingFulfillmentAsync(account, ebayOrderId,
                new Api.ShippingFulfillmentDetails { LineItems = [new() { LineItemId = lineItemId, Quantity = 1 }], ShippedDate = EbayHttpClient.FormatDate(DateTime.UtcNow) });
            Assert.True(shipped.IsSuccess, shipped.Error);

            // Reconciliation must move the host order to Complete and Shipped and mark the
            // record's FulfillmentStatus as fulfilled.
            await ActivatorUtilities.CreateInstance<TestEbayManager>(services).ReconcileAsync(account);

            var order = await services.GetRequiredService<IRepository<Order>>().GetByIdAsync(record.OrderId);
            Assert.Equal((OrderStatus.Complete, Nop.Core.Domain.Shipping.ShippingStatus.Shipped), (order.OrderStatus, order.ShippingStatus));
            Assert.Equal(EbayDefaults.FulfillmentStatusFulfilled, (await RecordAsync(ebayOrderId)).FulfillmentStatus);
        });
    }
}

/// <summary>
/// An order search longer than a run's page limit, on stand-ins of its own: the next run goes on where the last one stopped
/// </summary>
public class OrderSearchTests : IClassFixture<Standins>
{
    /// <summary>
    /// This class gets its own Standins instance, so the many unpaid orders made here stay out of
    /// OrderTests' eBay app.
    /// </summary>
    private readonly Standins _standins;

    public OrderSearchTests(Standins standins)
    {
        _standins = standins;
    }

    [Fact]
    public async Task ImportRuns_ContinueTheSearchWhereThePageLimitStoppedIt()
    {
        var account = await _standins.ConnectAccountAsync("us");
        // Every purchase shares the buyer and the SKU; only the paid flag varies.
        Task<JsonElement> buyAsync(bool paid) => _standins.ControlAsync("/__standin/purchase", new
        {
            sellerUserId = "standin-seller-us", sku = "WM-100", price = "19.99", currency = "USD", paid,
            buyer = new { username = "many_orders", fullName = "Manny Orders", email = "manny@example.com", addressLine1 = "3 Long Rd", city = "Springfield",
                postalCode = "10115", countryCode = "US" }
        });
        // The unpaid orders fill exactly MaxOrderPagesPerRun pages of OrdersPageSize each. That
        // puts the single paid order bought afterwards beyond what one run reads, as the first
        // null below shows.
        for (var unpaid = 0; unpaid < EbayDefaults.MaxOrderPagesPerRun * EbayDefaults.OrdersPageSize; unpaid++)
            await buyAsync(false);
        var paidOrder = (await buyAsync(true)).GetProperty("orderId").GetString();

        Task<Domain.EbayOrder> importAsync() => _standins.ManagerAsync(async (manager, services) =>
        {
            await manager.ImportOrdersAsync(account, new EbayRunResult());
            return await services.GetRequiredService<EbayOrderService>().GetByEbayOrderIdAsync(paidOrder);
        });
        // The first run stops at the page limit short of the paid order. The second run carries
        // the search on from there and imports it.
        Assert.Null(await importAsync());
        Assert.NotNull(await importAsync());
    }
}
