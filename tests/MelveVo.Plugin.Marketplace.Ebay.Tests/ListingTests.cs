using System.Text.Json;
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using MelveVo.Plugin.Marketplace.Ebay.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Data;

namespace MelveVo.Plugin.Marketplace.Ebay.Tests;

/// <summary>
/// Listings: from their start the runs end with the licence message; behind the check the per-account work
/// reaches the eBay stand-in
/// </summary>
public class ListingTests : IClassFixture<Standins>
{
    private readonly Standins _standins;

    public ListingTests(Standins standins)
    {
        _standins = standins;
    }

    /// <summary>
    /// Connects a US account, maps the catalogue's categories (Accessories: headphones, Apparel: shirts), gives the t-shirt a
    /// brand, creates the inventory location and queues the mouse (1), the cable without a brand (2) and the t-shirt with sizes (4)
    /// </summary>
    private async Task<EbayAccount> PrepareAsync()
    {
        // The category maps and queue rows below are keyed by this account's id.
        var account = await _standins.ConnectAccountAsync("us");
        await _standins.RunAsync(async services =>
        {
            var listingService = services.GetRequiredService<EbayListingService>();
            await listingService.SaveCategoryMapAsync(account.Id, 2, "112529", "Headphones");
            await listingService.SaveCategoryMapAsync(account.Id, 3, "57990", "Casual Button-Down Shirts");
            var brands = services.GetRequiredService<IRepository<ProductManufacturer>>();
            // The brand mapping is inserted only when absent, because the catalogue persists
            // across the tests that call PrepareAsync.
            if (!brands.Table.Any(mapping => mapping.ProductId == 4))
                await brands.InsertAsync(new ProductManufacturer { ProductId = 4, ManufacturerId = 1 });

            var manager = services.GetRequiredService<EbayManager>();
            // A null answer means the inventory location was created without error.
            Assert.Null(await manager.CreateInventoryLocationAsync(account));
            // Queuing reports how many rows were created and any per-product errors; the brandless
            // cable is still queued and fails only at upload.
            var (queued, errors) = await manager.EnqueueProductsAsync(account.Id, [1, 2, 4]);
            Assert.Equal(3, queued);
            Assert.Empty(errors);
        });

        return account;
    }

    /// <summary>
    /// Fetches up to 100 rows due now for the account and uploads them, forcing by default, with
    /// the counts collected in a new EbayRunResult.
    /// </summary>
    private Task<EbayRunResult> UploadDueAsync(EbayAccount account, bool force = true) => _standins.ManagerAsync(async (manager, services) =>
    {
        var result = new EbayRunResult();
        var due = await services.GetRequiredService<EbayListingService>().GetListingsToUploadAsync(account.Id, DateTime.UtcNow, 100);
        await manager.UploadRowsAsync(account, due, force, result);

        return result;
    });

    private Task<IList<EbayListing>> ListingsAsync(EbayAccount account, int productId) =>
        _standins.RunAsync(services => services.GetRequiredService<EbayListingService>().GetListingsByProductAsync(productId, account.Id));

    private static IEnumerable<JsonElement> Offers(JsonElement state, string sku) =>
        state.GetProperty("offers").EnumerateArray().Where(offer => offer.GetProperty("sku").GetString() == sku);

    [Fact]
    public async Task Upload_PublishesSimpleAndGroupListings_AndKeepsEbaysReasonOfARefusal()
    {
        var account = await PrepareAsync();

        var result = await UploadDueAsync(account);

        // Two uploads succeed, the mouse and the t-shirt group; the four shirt rows share one
        // listing id, so the variants are published as a single listing.
        Assert.Equal(2, result.Succeeded);
        var mouse = Assert.Single(await ListingsAsync(account, 1));
        Assert.Equal(EbayListingStatus.Active, mouse.Status);
        var shirt = await ListingsAsync(account, 4);
        Assert.Equal(4, shirt.Count);
        Assert.All(shirt, row => Assert.Equal(EbayListingStatus.Active, row.Status));
        Assert.Single(shirt.Select(row => row.ListingId).Distinct());

        var cable = Assert.Single(await ListingsAsync(account, 2));
        Assert.Equal(EbayListingStatus.Error, cable.Status);
        // The refusal reason may be in LastError or LastIssues, so both are joined before
        // searching for Brand.
        Assert.Contains("Brand", cable.LastError + " " + cable.LastIssues);

        var state = await _standins.StateAsync();
        Assert.Equal("PUBLISHED", Assert.Single(Offers(state, "WM-100")).GetProperty("status").GetString());
        // Prices are compared as the two-decimal strings that the offer JSON holds.
        Assert.Equal("17.00", Offers(state, "TS-100-L").Single().GetProperty("pricingSummary").GetProperty("price").GetProperty("value").GetString());

        //an unchanged listing is not sent again
        await _standins.RunAsync(async services =>
        {
            var rows = await services.GetRequiredService<EbayListingService>().GetListingsByProductAsync(1, account.Id);
            var again = new EbayRunResult();
            // With force false, a row unchanged since its upload is counted as skipped instead of
            // being sent again.
            await ActivatorUtilities.CreateInstance<TestEbayManager>(services).UploadRowsAsync(account, rows, false, again);
            Assert.Equal(1, again.Skipped);
        });
    }

    [Fact]
    public async Task PriceQuantitySync_WithdrawAndRefresh_ReachTheStandIn()
    {
        var account = await PrepareAsync();
        await UploadDueAsync(account);

        await _standins.RunAsync(async services =>
        {
            var products = services.GetRequiredService<IRepository<Product>>();
            var mouse = await products.GetByIdAsync(1);
            // The new price makes the mouse's offer out of date, so the sync below has exactly one
            // offer to update.
            mouse.Price = 25m;
            await products.UpdateAsync(mouse);
        });
        var sync = await _standins.ManagerAsync(async (manager, _) =>
        {
            var result = new EbayRunResult();
            await manager.SyncPriceQuantityAsync(account, null, false, result);
            return result;
        });
        Assert.Equal(1, sync.Succeeded);
        var state = await _standins.StateAsync();
        Assert.Equal("25.00", Assert.Single(Offers(state, "WM-100")).GetProperty("pricingSummary").GetProperty("price").GetProperty("value").GetString());

        var listing = Assert.Single(await ListingsAsync(account, 1));
        // WithdrawAsync returns null on success; the offer becomes UNPUBLISHED remotely and the
        // row becomes Removed locally.
        Assert.Null(await _standins.ManagerAsync((manager, _) => manager.WithdrawAsync(account, listing)));
        Assert.Equal("UNPUBLISHED", Assert.Single(Offers(await _standins.StateAsync(), "WM-100")).GetProperty("status").GetString());

        listing = Assert.Single(await ListingsAsync(account, 1));
        Assert.Equal(EbayListingStatus.Removed, listing.Status);
        // The status check reads eBay's ENDED listing status back and moves the row from Removed
        // to Inactive.
        Assert.Null(await _standins.ManagerAsync((manager, _) => manager.CheckListingStatusAsync(listing, account)));
        listing = Assert.Single(await ListingsAsync(account, 1));
        Assert.Equal(EbayListingStatus.Inactive, listing.Status);
        Assert.Equal("ENDED", listing.ListingStatus);

        //the ended offer is reset and the listing published again
        await _standins.RunAsync(async services =>
        {
            var result = new EbayRunResult();
            // Forcing the upload of the ended listing resets its offer and publishes it again,
            // bringing the row back to Active.
            await ActivatorUtilities.CreateInstance<TestEbayManager>(services).UploadRowsAsync(account, [listing], true, result);
            Assert.Equal(1, result.Succeeded);
        });
        listing = Assert.Single(await ListingsAsync(account, 1));
        Assert.Equal(EbayListingStatus.Active, listing.Status);
    }

    [Fact]
    public async Task InventoryLink_FindsTheProductsOfEbaySkus()
    {
        // The configure callback sets the SKU prefix NOP-, which FindBySkuAsync must strip before
        // matching product SKUs.
        var account = await _standins.ConnectAccountAsync("us", account => account.SkuPrefix = "NOP-");

        await _standins.ManagerAsync(async (manager, _) =>
        {
            // A plain SKU resolves to a product, a variant SKU to the product and its attribute
            // combination, and an unknown SKU to a null product.
            Assert.Equal(1, (await manager.FindBySkuAsync(account, "NOP-WM-100")).Product.Id);
            var (shirt, small) = await manager.FindBySkuAsync(account, "NOP-TS-100-S");
            Assert.Equal((4, 1), (shirt.Id, small.Id));
            Assert.Equal(2, (await manager.FindBySkuAsync(account, "NOP-TS-100-C2")).Combination.Id);
            Assert.Null((await manager.FindBySkuAsync(account, "NOP-UNKNOWN")).Product);
            // ManagerAsync expects a result value, so the lambda returns true.
            return true;
        });
    }

    [Fact]
    public async Task FailedUploads_AreRetriedWhenDue_AndAbandonedAfterTheMaximumAttempts()
    {
        var account = await PrepareAsync();

        await _standins.ManagerAsync(async (manager, services) =>
        {
            var listingService = services.GetRequiredService<EbayListingService>();
            var listing = Assert.Single(await listingService.GetListingsByProductAsync(1, account.Id));

            // After one failure the row is in Error and not due now, but it becomes due within the
            // next hour, so it will be retried.
            await manager.FailAsync(account, listing, "temporary", false);
            Assert.Equal(EbayListingStatus.Error, listing.Status);
            Assert.DoesNotContain(await listingService.GetListingsToUploadAsync(account.Id, DateTime.UtcNow, 100), row => row.Id == listing.Id);
            Assert.Contains(await listingService.GetListingsToUploadAsync(account.Id, DateTime.UtcNow.AddHours(1), 100), row => row.Id == listing.Id);

            // Four more failures make five in all; the row is then Abandoned and is not due even
            // thirty days later.
            for (var attempt = 2; attempt <= 5; attempt++)
                await manager.FailAsync(account, listing, "temporary", false);
            Assert.Equal(EbayListingStatus.Abandoned, listing.Status);
            Assert.DoesNotContain(await listingService.GetListingsToUploadAsync(account.Id, DateTime.UtcNow.AddDays(30), 100), row => row.Id == listing.Id);

            return true;
        });
    }

    [Fact]
    public async Task ListingPage_ListsRows_AndAnswersEachAction()
    {
        var account = await PrepareAsync();
        // The grid is narrowed to this account's WM-100 row, with -1 posted for StatusId, so
        // exactly one row comes back.
        var grid = await _standins.PostJsonAsync("/Admin/EbayListing/ListingList",
            [new("AccountId", account.Id.ToString()), new("StatusId", "-1"), new("SearchText", "WM-100"), new("Start", "0"), new("Length", "10")]);
        var row = Assert.Single(grid.GetProperty("data").EnumerateArray());
        var selected = new KeyValuePair<string, string>("selectedIds", row.GetProperty("id").GetInt32().ToString());
        // Counting the offers before the actions lets the check below show that none of them
        // reached eBay.
        var offers = (await _standins.StateAsync()).GetProperty("offers").GetArrayLength();

        // Each action answers with a message containing licence, and the offer count stays the
        // same afterwards.
        foreach (var action in new[] { "UploadNow", "RefreshNow", "Withdraw", "SyncNow" })
            Assert.Contains("licence", (await _standins.PostJsonAsync($"/Admin/EbayListing/{action}", [selected])).GetProperty("message").GetString());
        Assert.Contains("licence", (await _standins.PostJsonAsync("/Admin/EbayListing/LinkInventory", [new("accountId", account.Id.ToString())]))
            .GetProperty("message").GetString());
        Assert.Equal(offers, (await _standins.StateAsync()).GetProperty("offers").GetArrayLength());

        // Delete is the one action not stopped by the licence: it succeeds and removes the local
        // row.
        var deleted = await _standins.PostJsonAsync("/Admin/EbayListing/Delete", [selected]);
        Assert.True(deleted.GetProperty("success").GetBoolean());
        Assert.Empty(await ListingsAsync(account, 1));
    }

    [Fact]
    public async Task PriceAndQuantity_ApplyMarkupVatReserveAndMaximum()
    {
        await _standins.RunAsync(async services =>
        {
            var builder = services.GetRequiredService<EbayListingBuilder>();
            var products = services.GetRequiredService<IRepository<Product>>();
            // The keyboard's USD price is converted to EUR for the German marketplace before
            // markup and VAT, as the comment below traces.
            var keyboard = await products.GetByIdAsync(3);
            var account = Standins.NewAccount("de");
            account.PriceMarkupAmount = 1m;
            account.PriceMarkupPercent = 10m;
            account.VatPercentage = 19m;
            account.AddVatToPrice = true;
            account.QuantityReserve = 2;
            account.MaxQuantity = 4;

            //89 USD is 81.88 EUR; (81.88 + 1) * 1.1 * 1.19 = 108.49
            Assert.Equal(108.49m, (await builder.GetPriceAsync(account, EbayDefaults.GetMarketplace("EBAY_DE"), keyboard, null)).Value);
            // The stock minus the reserve of 2 is capped at the maximum of 4.
            Assert.Equal(4, await builder.GetQuantityAsync(account, keyboard, null, false));
            account.MaxQuantity = 0;
            // A maximum of 0 sets no cap, leaving the stock minus the reserve of 2.
            Assert.Equal(keyboard.StockQuantity - 2, await builder.GetQuantityAsync(account, keyboard, null, false));
            keyboard.Published = false;
            // An unpublished product offers quantity 0 whatever its stock.
            Assert.Equal(0, await builder.GetQuantityAsync(account, keyboard, null, false));
        });
    }
}
