/*
 * Exercises the plugin's eBay account pages end to end: requests go to the host through
 * `_standins.Http`, consent pages go through `_standins.Ebay`, and results are read back by
 * resolving plugin services inside `_standins.RunAsync`. `Form` turns an `EbayAccount` into the
 * posted fields of the account form, and its last key names the pressed button, which decides what
 * the action does after saving. xUnit gives all tests of this class one shared `Standins`
 * instance, so rows from one test stay visible to the next. Each test therefore creates or
 * connects its own account and finds its rows by name or by id.
 */
using System.Net;
using System.Web;
using MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using MelveVo.Plugin.Marketplace.Ebay.Services;
using Microsoft.Extensions.DependencyInjection;

namespace MelveVo.Plugin.Marketplace.Ebay.Tests;

/// <summary>
/// Accounts through the admin pages of the host: create, edit, delete, connect through eBay's consent, test
/// the connection, the set-up buttons and the template preview; the rules of the OAuth state and the connection state
/// </summary>
public class AccountTests : IClassFixture<Standins>
{
    private readonly Standins _standins;

    public AccountTests(Standins standins)
    {
        _standins = standins;
    }

    /// <summary>The fields of the account form, filled from an account, with the button pressed</summary>
    private static List<KeyValuePair<string, string>> Form(EbayAccount account, string button = "save") =>
    [
        new("Id", account.Id.ToString()),
        new("Name", account.Name),
        new("Active", "true"),
        new("StoreId", account.StoreId.ToString()),
        new("MarketplaceId", account.MarketplaceId),
        new("ClientId", account.ClientId),
        new("ClientSecret", account.ClientSecret),
        new("RuName", account.RuName),
        new("MerchantLocationKey", account.MerchantLocationKey),
        new("LocationCountryCode", account.LocationCountryCode),
        new("LocationPostalCode", account.LocationPostalCode),
        new("FulfillmentPolicyId", account.FulfillmentPolicyId),
        new("PaymentPolicyId", account.PaymentPolicyId),
        new("ReturnPolicyId", account.ReturnPolicyId),
        new("ImportOrders", "true"),
        new("VirtualCustomerEmail", account.VirtualCustomerEmail),
        new("CancelOnEbay", "true"),
        new("CancellationReason", account.CancellationReason),
        new("UploadTracking", "true"),
        new("DefaultCarrierCode", account.DefaultCarrierCode),
        new(button, button)
    ];

    /// <summary>
    /// Reads the account again through a fresh service scope, so the assertions see what the web
    /// requests stored, not the local object. The result is null once the account is deleted.
    /// </summary>
    private Task<EbayAccount> AccountAsync(int id) =>
        _standins.RunAsync(services => services.GetRequiredService<EbayAccountService>().GetAccountByIdAsync(id));

    /// <summary>
    /// Inserts without the admin form. It returns the same object because the callers then post
    /// `account.Id` in forms and paths.
    /// </summary>
    private async Task<EbayAccount> InsertAsync(EbayAccount account)
    {
        await _standins.RunAsync(services => services.GetRequiredService<EbayAccountService>().InsertAccountAsync(account));
        return account;
    }

    [Fact]
    public async Task Accounts_AreCreatedListedEditedAndDeleted_AndANamelessOneIsRefused()
    {
        var account = Standins.NewAccount("us");
        account.Name = "Test account";
        // `Form` defaults to the "save" button; a valid create answers with a redirect, not a
        // page.
        var created = await _standins.PostAsync("/Admin/EbayAccount/Create", Form(account));
        Assert.Equal(HttpStatusCode.Redirect, created.StatusCode);

        // Start 0 and Length 100 give `BaseSearchModel` Page = 0 / 100 + 1 = 1 and PageSize 100.
        // `Assert.Single` fails if the name appears twice, so a leftover row with this name would
        // break the test.
        var grid = await _standins.PostJsonAsync("/Admin/EbayAccount/AccountList", [new("Start", "0"), new("Length", "100")]);
        var row = Assert.Single(grid.GetProperty("data").EnumerateArray(), item => item.GetProperty("name").GetString() == "Test account");
        Assert.Equal("Not connected", row.GetProperty("connectionState").GetString());
        // The id is taken from the grid row, because the create answer is only a redirect.
        account.Id = row.GetProperty("id").GetInt32();
        var stored = await AccountAsync(account.Id);
        // These values come from `Standins.NewAccount("us")`; the check shows they survived the
        // form round trip unchanged.
        Assert.Equal(("EBAY_US", "MelveVo-Standin-SBX-us01", "Store_1"), (stored.MarketplaceId, stored.ClientId, stored.MerchantLocationKey));

        var edit = await _standins.Http.GetAsync($"/Admin/EbayAccount/Edit/{account.Id}");
        Assert.Equal(HttpStatusCode.OK, edit.StatusCode);
        Assert.Contains("Test account", await edit.Content.ReadAsStringAsync());

        account.Name = "Test account renamed";
        Assert.Equal(HttpStatusCode.Redirect, (await _standins.PostAsync($"/Admin/EbayAccount/Edit/{account.Id}", Form(account))).StatusCode);
        Assert.Equal("Test account renamed", (await AccountAsync(account.Id)).Name);

        // Delete needs no fields beyond the id in the path.
        Assert.Equal(HttpStatusCode.Redirect, (await _standins.PostAsync($"/Admin/EbayAccount/Delete/{account.Id}", [])).StatusCode);
        Assert.Null(await AccountAsync(account.Id));

        // An empty name fails validation. The page is then rendered again with status OK instead
        // of redirecting, and it carries the message.
        account.Name = "";
        var refused = await _standins.PostAsync("/Admin/EbayAccount/Create", Form(account));
        Assert.Equal(HttpStatusCode.OK, refused.StatusCode);
        Assert.Contains("Enter the name of the account.", await refused.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Connect_GoesThroughEbaysConsentBackToTheAccount_AndDisconnectDropsTheTokens()
    {
        var account = await InsertAsync(Standins.NewAccount("us"));

        // Connect saves the posted form and then redirects the browser to eBay's authorize address
        // at `_standins.EbayUrl`.
        var connect = await _standins.PostAsync("/Admin/EbayAccount/Connect", Form(account));
        Assert.Equal(HttpStatusCode.Redirect, connect.StatusCode);
        Assert.StartsWith($"{_standins.EbayUrl}/oauth2/authorize?", connect.Headers.Location!.AbsoluteUri);

        // The eBay side answers the consent request with a redirect to the plugin's callback
        // address.
        var consent = await _standins.Ebay.GetAsync(connect.Headers.Location);
        var callback = consent.Headers.Location!;
        Assert.StartsWith("http://127.0.0.1:5000/MelveVo.EbayIntegration/oauth/callback?", callback.AbsoluteUri);

        // Only `PathAndQuery` is replayed, against `_standins.Http`, so the request reaches the
        // test host whatever host the callback names.
        var back = await _standins.Http.GetAsync(callback.PathAndQuery);
        Assert.Equal(HttpStatusCode.Redirect, back.StatusCode);
        // The callback lands on the edit page of the same account, so the OAuth state carried
        // through consent must identify it.
        Assert.Equal($"/Admin/EbayAccount/Edit/{account.Id}", back.Headers.Location!.OriginalString);
        var connected = await AccountAsync(account.Id);
        Assert.False(string.IsNullOrEmpty(connected.RefreshToken));
        Assert.Equal("melvevo_us", connected.EbayUsername);

        // After a disconnect the stored `RefreshToken` is null, not just marked unused.
        var disconnected = await _standins.PostJsonAsync("/Admin/EbayAccount/Disconnect", [new("id", account.Id.ToString())]);
        Assert.True(disconnected.GetProperty("success").GetBoolean());
        Assert.Null((await AccountAsync(account.Id)).RefreshToken);
    }

    [Fact]
    public async Task SaveAndTest_ShowsTheConnectedUserOnTheNextPage()
    {
        // `ConnectAccountAsync` yields an account that has already been through consent, so the
        // connection test has tokens to use.
        var account = await _standins.ConnectAccountAsync("us");

        // The "save-test" button saves and then tests the connection. The outcome shows up on the
        // page the redirect leads to, not in this response.
        var saved = await _standins.PostAsync($"/Admin/EbayAccount/Edit/{account.Id}", Form(account, "save-test"));
        Assert.Equal(HttpStatusCode.Redirect, saved.StatusCode);
        Assert.EndsWith($"/Admin/EbayAccount/Edit/{account.Id}", saved.Headers.Location!.OriginalString);

        // `Location` holds a path here, which `_standins.Http` resolves against its own base
        // address.
        var page = await _standins.Http.GetStringAsync(saved.Headers.Location);
        Assert.Contains("<div class=\"alert success\">Connected as melvevo_us (INDIVIDUAL, registered on EBAY_US)", page);
    }

    [Fact]
    public async Task SetUpButtons_LoadPolicies_OptIn_CreateTheLocationAndASigningKey()
    {
        var account = await _standins.ConnectAccountAsync("de");
        List<KeyValuePair<string, string>> form = [new("id", account.Id.ToString())];

        var policies = await _standins.PostJsonAsync("/Admin/EbayAccount/LoadPolicies", form);
        Assert.True(policies.GetProperty("success").GetBoolean());
        // The ids are compared in order, so the policies must come back in the order the eBay side
        // lists them.
        string[] Ids(string list) => policies.GetProperty(list).EnumerateArray().Select(policy => policy.GetProperty("id").GetString()).ToArray();
        Assert.Equal(["6200000101", "6200000102"], Ids("fulfillmentPolicies"));
        Assert.Equal(["6200000201"], Ids("paymentPolicies"));
        Assert.Equal(["6200000301"], Ids("returnPolicies"));

        // The three set-up actions run in this order. A failure message includes the action and
        // eBay's answer.
        foreach (var action in new[] { "OptIn", "CreateLocation", "CreateSigningKey" })
        {
            var answer = await _standins.PostJsonAsync($"/Admin/EbayAccount/{action}", form);
            Assert.True(answer.GetProperty("success").GetBoolean(), $"{action}: {answer.GetProperty("message")}");
        }

        // `StateAsync` reads what the eBay side recorded, so the test checks the effects there and
        // not only the success flags the plugin returned.
        var state = await _standins.StateAsync();
        var seller = state.GetProperty("sellers").EnumerateArray().Single(item => item.GetProperty("userId").GetString() == "standin-seller-de");
        Assert.Contains(EbayDefaults.BusinessPolicyProgram, seller.GetProperty("optedInPrograms").EnumerateArray().Select(item => item.GetString()));
        Assert.True(seller.GetProperty("locations").TryGetProperty("Store_1", out _));
        // The signing key id the plugin stored on the account must be one the eBay side actually
        // created.
        var keyId = (await AccountAsync(account.Id)).SigningKeyId;
        Assert.Contains(state.GetProperty("signingKeys").EnumerateArray(), key => key.GetProperty("id").GetString() == keyId);
    }

    [Fact]
    public async Task PreviewTemplate_ReplacesTheProductAndStoreTokens()
    {
        // Id 0 previews from the posted values alone, without a saved account; product 1 and store
        // 1 fill the tokens.
        var preview = await _standins.PostJsonAsync("/Admin/EbayAccount/PreviewTemplate",
        [
            new("id", "0"), new("storeId", "1"), new("marketplaceId", "EBAY_US"), new("includeDescription", "true"), new("includeImages", "false"),
            new("descriptionTemplate", "<h1>%Product.Name%</h1><p>%Product.Sku% from %Store.Name% for %Product.Price%</p>"), new("productId", "1")
        ]);

        Assert.True(preview.GetProperty("success").GetBoolean());
        var html = preview.GetProperty("html").GetString();
        foreach (var text in new[] { "Wireless Mouse", "WM-100", "Your store name" })
            Assert.Contains(text, html);
        // Any token left unreplaced would leave a percent sign and fail here.
        Assert.DoesNotContain("%", html);
    }

    [Fact]
    public async Task OAuthState_IsAcceptedOnce_AndRefusedWhenTamperedOrOld()
    {
        var account = await InsertAsync(Standins.NewAccount("us"));

        await _standins.RunAsync(async services =>
        {
            var manager = services.GetRequiredService<EbayManager>();
            // `StartConsentAsync` returns the authorize URL; the OAuth state is read from its
            // query string.
            async Task<string> StartAsync() => HttpUtility.ParseQueryString(new Uri(await manager.StartConsentAsync(account)).Query)["state"];

            var state = await StartAsync();
            Assert.Equal(account.Id, (await manager.GetAccountByOAuthStateAsync(state))?.Id);
            // Flipping the last character always changes it: "…7" becomes "…0" and "…0" becomes
            // "…1". So a state differing in one character must be refused.
            Assert.Null(await manager.GetAccountByOAuthStateAsync(state[..^1] + (state[^1] == '0' ? '1' : '0')));
            // A completion with a null code gives no account.
            Assert.Null(await manager.CompleteConsentAsync(account, null));
            // After one successful lookup and an attempted completion, the same state is refused.
            Assert.Null(await manager.GetAccountByOAuthStateAsync(state));

            state = await StartAsync();
            // The creation time is set one minute past `EbayDefaults.OAuthStateLifetime` and
            // saved, so the lookup reads an expired state from storage.
            account.OAuthStateCreatedUtc = DateTime.UtcNow - EbayDefaults.OAuthStateLifetime - TimeSpan.FromMinutes(1);
            await services.GetRequiredService<EbayAccountService>().UpdateAccountAsync(account);
            Assert.Null(await manager.GetAccountByOAuthStateAsync(state));
        });
    }

    [Fact]
    public async Task ConnectionState_TellsNotConnectedConnectedExpiringAndExpired()
    {
        await _standins.RunAsync(async services =>
        {
            var factory = services.GetRequiredService<EbayModelFactory>();
            var account = Standins.NewAccount("us");
            // An account without tokens reads as not connected and is styled as an error.
            Assert.Equal(("Not connected", "error"), await factory.GetConnectionStateAsync(account));

            account.RefreshToken = "refresh";
            account.EbayUsername = "melvevo_us";
            // With expiry a year away, far beyond the warning period, the state is "connected" and
            // names the eBay user.
            account.RefreshTokenExpiresOnUtc = DateTime.UtcNow.AddYears(1);
            var (text, css) = await factory.GetConnectionStateAsync(account);
            Assert.Equal(("connected", true), (css, text.StartsWith("Connected as melvevo_us")));

            // With half of `RefreshTokenWarningPeriod` left, the text still says connected, but
            // the css turns to "error" as a warning.
            account.RefreshTokenExpiresOnUtc = DateTime.UtcNow.Add(EbayDefaults.RefreshTokenWarningPeriod / 2);
            (text, css) = await factory.GetConnectionStateAsync(account);
            Assert.Equal(("error", true), (css, text.StartsWith("Connected as melvevo_us")));

            // Once the expiry date has passed, the text switches to the expiry message.
            account.RefreshTokenExpiresOnUtc = DateTime.UtcNow.AddDays(-1);
            (text, css) = await factory.GetConnectionStateAsync(account);
            Assert.Equal(("error", true), (css, text.StartsWith("The authorization expired on")));
        });
    }
}
