/*
 * Covers eBay category mapping, the eBay panel on product and category pages, and the listing
 * queue. It drives admin requests through `_standins` and calls `EbayListingService` and
 * `EbayManager` directly inside `RunAsync`. The tests rely on the seeded catalog that the shared
 * `Standins` fixture provides: products 1 to 4, and category 2 under "Electronics" (category 1).
 * Each test connects its own account, and maps and listings are kept per account id. So a map
 * saved in one test does not change what another account resolves.
 */
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using MelveVo.Plugin.Marketplace.Ebay.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Data;

namespace MelveVo.Plugin.Marketplace.Ebay.Tests;

/// <summary>
/// Category mapping, the product panel and the listing queue
/// </summary>
public class CatalogTests : IClassFixture<Standins>
{
    private readonly Standins _standins;

    public CatalogTests(Standins standins)
    {
        _standins = standins;
    }

    [Fact]
    public async Task CategoryMap_SearchesEbaysTree_SavesMaps_AndShowsTheInheritedOne()
    {
        var account = await _standins.ConnectAccountAsync("de");
        var id = account.Id.ToString();

        // The search runs in the German tree of a "de" account; the expected id must be the first
        // result.
        var found = await _standins.PostJsonAsync("/Admin/EbayCategoryMap/SearchCategories", [new("accountId", id), new("keywords", "Kopfhörer")]);
        var category = found.GetProperty("categories").EnumerateArray().First();
        Assert.Equal("112529", category.GetProperty("id").GetString());

        var saved = await _standins.PostJsonAsync("/Admin/EbayCategoryMap/Save",
            [new("accountId", id), new("categoryId", "1"), new("ebayCategoryId", "112529"), new("ebayCategoryName", "Kopfhörer")]);
        Assert.True(saved.GetProperty("success").GetBoolean());
        Assert.Contains("Marke", saved.GetProperty("message").GetString());
        // An eBay category id with a letter and no category name is refused with success false.
        var refused = await _standins.PostJsonAsync("/Admin/EbayCategoryMap/Save", [new("accountId", id), new("categoryId", "3"), new("ebayCategoryId", "12x")]);
        Assert.False(refused.GetProperty("success").GetBoolean());

        var grid = await _standins.PostJsonAsync("/Admin/EbayCategoryMap/MapList", [new("AccountId", id), new("Start", "0"), new("Length", "10")]);
        // Category 2 has no map of its own, so its row shows the id inherited from its parent and
        // that parent's name.
        var accessories = grid.GetProperty("data").EnumerateArray().Single(row => row.GetProperty("categoryId").GetInt32() == 2);
        Assert.Equal("112529", accessories.GetProperty("inheritedCategoryId").GetString());
        Assert.Equal("Electronics", accessories.GetProperty("inheritedFrom").GetString());

        // The category page panel shows the inherited id as well.
        var panel = await _standins.Http.GetStringAsync("/Admin/Category/Edit/2");
        Assert.Contains("112529", panel);
    }

    [Fact]
    public async Task ProductPanel_QueuesTheProduct_AndSetsItsCategory()
    {
        // The lambda sets `DefaultCategoryId` on the account before it is saved and connected.
        var account = await _standins.ConnectAccountAsync("us", account => account.DefaultCategoryId = "112529");
        var form = new List<KeyValuePair<string, string>> { new("accountId", account.Id.ToString()), new("productId", "3") };

        var queued = await _standins.PostJsonAsync("/Admin/EbayListing/EnqueueProduct", form);
        Assert.True(queued.GetProperty("success").GetBoolean(), queued.GetProperty("message").GetString());
        // The spread repeats accountId and productId and adds the chosen eBay category.
        var set = await _standins.PostJsonAsync("/Admin/EbayListing/SetCategory", [.. form, new("categoryId", "57990")]);
        Assert.True(set.GetProperty("success").GetBoolean());

        var listing = Assert.Single(await _standins.RunAsync(services =>
            services.GetRequiredService<EbayListingService>().GetListingsByProductAsync(3, account.Id)));
        // The listing takes its SKU from product 3, and `CategoryOverride` records that the
        // category was set by hand.
        Assert.Equal((EbayListingStatus.Pending, "KB-200", true, "57990"), (listing.Status, listing.Sku, listing.CategoryOverride, listing.CategoryId));

        var page = await _standins.Http.GetStringAsync("/Admin/Product/Edit/3");
        Assert.Contains(account.Name, page);
        Assert.Contains("KB-200", page);

        // `TestDataPlugin` always reports an expired licence, so an immediate upload answers with
        // a licence message instead of listing.
        var upload = await _standins.PostJsonAsync("/Admin/EbayListing/UploadProductNow", form);
        Assert.Contains("licence", upload.GetProperty("message").GetString());
    }

    [Fact]
    public async Task EffectiveCategory_AndEligibility_FollowTheirOrder()
    {
        var account = await _standins.ConnectAccountAsync("us", account => account.DefaultCategoryId = "999");

        await _standins.RunAsync(async services =>
        {
            var listingService = services.GetRequiredService<EbayListingService>();
            // With no maps yet for this account, product 1 falls back to the account's
            // `DefaultCategoryId`.
            Assert.Equal("999", (await listingService.GetEffectiveCategoryAsync(account, 1)).CategoryId);
            await listingService.SaveCategoryMapAsync(account.Id, 1, "112529", "Headphones");
            Assert.Equal("112529", (await listingService.GetEffectiveCategoryAsync(account, 1)).CategoryId);
            await listingService.SaveCategoryMapAsync(account.Id, 2, "57990", "Shirts");
            // The map of category 2 takes over from the one inherited from category 1.
            Assert.Equal("57990", (await listingService.GetEffectiveCategoryAsync(account, 1)).CategoryId);
            // A listing with `CategoryOverride` wins over every map and the default.
            Assert.Equal("12345", (await listingService.GetEffectiveCategoryAsync(account, 1,
                new EbayListing { CategoryOverride = true, CategoryId = "12345" })).CategoryId);

            var products = services.GetRequiredService<IRepository<Product>>();
            var cable = await products.GetByIdAsync(2);
            // Product 2 is unpublished through the repository so that queueing refuses it.
            cable.Published = false;
            await products.UpdateAsync(cable);
            // It returns the number of products queued and one error per refused product.
            var (queued, errors) = await services.GetRequiredService<EbayManager>().EnqueueProductsAsync(account.Id, [2, 4]);
            Assert.Equal(1, queued);
            Assert.Contains("unpublished", Assert.Single(errors));
            // One queued product gave four listings, so `queued` counts products, not listings.
            Assert.Equal(4, (await listingService.GetListingsByProductAsync(4, account.Id)).Count);
        });
    }
}
