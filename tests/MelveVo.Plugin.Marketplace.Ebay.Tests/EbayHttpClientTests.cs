using MelveVo.Plugin.Marketplace.Ebay.Api;
using MelveVo.Plugin.Marketplace.Ebay.Services;
using Microsoft.Extensions.DependencyInjection;

namespace MelveVo.Plugin.Marketplace.Ebay.Tests;

/// <summary>
/// The eBay client, made by the host's HttpClient factory, against the eBay stand-in
/// </summary>
public class EbayHttpClientTests : IClassFixture<Standins>
{
    private readonly Standins _standins;

    public EbayHttpClientTests(Standins standins)
    {
        _standins = standins;
    }

    [Fact]
    public async Task TokenGrants_RefuseAWrongSecret_AndKeepUserAndApplicationTokensApart()
    {
        var account = await _standins.ConnectAccountAsync("us");

        await _standins.RunAsync(async services =>
        {
            var client = services.GetRequiredService<EbayHttpClient>();

            var user = await client.GetUserAsync(account);
            Assert.True(user.IsSuccess, user.Error);
            Assert.Equal("melvevo_us", user.Data.Username);

            var tree = await client.GetDefaultCategoryTreeIdAsync(account);
            Assert.Equal("0", tree.Data.CategoryTreeId);

            // Only the client secret is wrong: the refresh token is the connected account's, and
            // the distinct id 9999 keeps this copy apart from that account, so the 401 comes from
            // the refused secret.
            var wrong = Standins.NewAccount("us");
            wrong.Id = 9999;
            wrong.ClientSecret = "wrong";
            wrong.RefreshToken = account.RefreshToken;
            var refused = await client.GetUserAsync(wrong);
            Assert.False(refused.IsSuccess);
            Assert.Equal(401, refused.StatusCode);
            Assert.False(string.IsNullOrEmpty(refused.Error));
        });
    }

    [Fact]
    public async Task Responses_ReadEbayErrorsPagesOfOrdersAndTheRateLimit()
    {
        var account = await _standins.ConnectAccountAsync("us");

        await _standins.RunAsync(async services =>
        {
            var client = services.GetRequiredService<EbayHttpClient>();

            // Offer id 000 does not exist, so publishing it returns a not-found result whose error
            // text includes eBay's error code and whose category is REQUEST.
            var missing = await client.PublishOfferAsync(account, "000");
            Assert.True(missing.IsNotFound);
            Assert.False(string.IsNullOrEmpty(missing.ErrorCode));
            Assert.Equal("REQUEST", missing.ErrorCategory);
            Assert.Contains(missing.ErrorCode, missing.Error);

            // Orders since one day ago, with 0 as the last argument; the fresh account has no
            // orders yet, so Total is 0.
            var orders = await client.GetOrdersAsync(account, DateTime.UtcNow.AddDays(-1), 0);
            Assert.True(orders.IsSuccess, orders.Error);
            Assert.Equal(0, orders.Data.Total);

            // A limit of 0 calls per one-second window puts the very next call over the limit.
            await _standins.ControlAsync($"/__standin/apps/{account.ClientId}/call-limit", new { limit = 0, windowSeconds = 1 });
            try
            {
                var limited = await client.GetPrivilegesAsync(account);
                Assert.True(limited.RateLimited);
                Assert.Equal(429, limited.StatusCode);
            }
            finally
            {
                // Posting a null limit removes the cap; doing this in finally keeps later calls
                // from getting 429 even when an assertion above fails.
                await _standins.ControlAsync($"/__standin/apps/{account.ClientId}/call-limit", new { limit = (int?)null });
            }
        });
    }
}
