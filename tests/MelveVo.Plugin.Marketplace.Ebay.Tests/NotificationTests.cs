using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using MelveVo.Plugin.Marketplace.Ebay.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Data;

namespace MelveVo.Plugin.Marketplace.Ebay.Tests;

/// <summary>
/// The account-deletion endpoint: eBay's challenge, a signed notification erasing a buyer's data, and the
/// deliveries it refuses
/// </summary>
public class NotificationTests : IClassFixture<Standins>
{
    /// <summary>
    /// The endpoint's path, joined to the host URL both for delivery and for the expected challenge
    /// hash.
    /// </summary>
    private const string Endpoint = "/MelveVo.EbayIntegration/notifications/account-deletion";

    private readonly Standins _standins;

    public NotificationTests(Standins standins)
    {
        _standins = standins;
    }

    /// <summary>Has the stand-in sign (and, with deliver, post to the host) a deletion notification of the user</summary>
    private Task<JsonElement> NotificationAsync(string username, bool deliver = false) =>
        _standins.ControlAsync("/__standin/notifications/account-deletion",
            new { username, url = deliver ? _standins.HostUrl + Endpoint : null });

    private async Task<HttpStatusCode> DeliverAsync(string body, string signature)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        // A null signature sends no header at all; TryAddWithoutValidation adds the Base64 value
        // as given, without header parsing.
        if (signature != null)
            request.Headers.TryAddWithoutValidation(EbayDefaults.NotificationSignatureHeader, signature);
        return (await _standins.Http.SendAsync(request)).StatusCode;
    }

    /// <summary>
    /// Message and Details are joined so that text found in either field counts.
    /// </summary>
    private Task<bool> LoggedAsync(string text) => _standins.RunAsync(services => Task.FromResult(services.GetRequiredService<IRepository<EbayLog>>().Table
        .Any(log => (log.Message + log.Details).Contains(text))));

    /// <summary>The signature header with one of its fields replaced</summary>
    private static string Altered(string header, string field, Func<string, string> change)
    {
        // The ! operators assume the field exists; a header without it would throw here instead of
        // producing an altered header.
        var json = JsonNode.Parse(Convert.FromBase64String(header))!;
        json[field] = change(json[field]!.GetValue<string>());
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(json.ToJsonString()));
    }

    [Fact]
    public async Task Challenge_AnswersTheHashOfCodeTokenAndEndpoint_AndNeedsACode()
    {
        // The verification token comes from EbayManager, so the expected hash uses the same value
        // as the endpoint.
        var token = await _standins.RunAsync(services => services.GetRequiredService<EbayManager>().GetAccountDeletionVerificationTokenAsync());
        // The hashed endpoint always uses https with the host's authority and path, whatever
        // scheme HostUrl has.
        var endpoint = $"https://{new Uri(_standins.HostUrl).Authority}{Endpoint}";

        var answer = await _standins.Http.GetFromJsonAsync<JsonElement>($"{Endpoint}?challenge_code=abc");
        // SHA-256 over code, token and endpoint concatenated in that order, as lowercase hex; for
        // code abc the input starts with abc, followed directly by the token.
        var expected = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("abc" + token + endpoint))).ToLowerInvariant();
        Assert.Equal(expected, answer.GetProperty("challengeResponse").GetString());

        // Without challenge_code the GET is answered with 400 Bad Request.
        Assert.Equal(HttpStatusCode.BadRequest, (await _standins.Http.GetAsync(Endpoint)).StatusCode);
    }

    [Fact]
    public async Task SignedNotification_ErasesTheBuyersData()
    {
        var account = await _standins.ConnectAccountAsync("us");
        // The purchase control endpoint creates a paid eBay order with buyer details and a
        // checkout note, and returns its order id.
        var ebayOrderId = (await _standins.ControlAsync("/__standin/purchase", new
        {
            sellerUserId = "standin-seller-us", sku = "WM-100", title = "Wireless Mouse", price = "19.99", currency = "USD", quantity = 1, paid = true,
            buyerCheckoutNotes = "Please ring twice",
            buyer = new { username = "leaving_buyer", fullName = "Lea Ving", email = "lea@example.com", addressLine1 = "2 Side St", city = "Shelbyville",
                postalCode = "10115", countryCode = "US", phone = "555-0199" }
        })).GetProperty("orderId").GetString();
        await _standins.ManagerAsync(async (manager, services) =>
        {
            // The import turns the eBay order into a store order with a customer, addresses and an
            // order note that holds the checkout notes.
            await manager.ImportOrdersAsync(account, new EbayRunResult());
            //an admin has given the buyer's customer a name
            var order = await services.GetRequiredService<IRepository<Order>>().GetByIdAsync((await services.GetRequiredService<EbayOrderService>().GetByEbayOrderIdAsync(ebayOrderId)).OrderId);
            var customers = services.GetRequiredService<IRepository<Customer>>();
            var customer = await customers.GetByIdAsync(order.CustomerId);
            (customer.FirstName, customer.LastName) = ("Lea", "Ving");
            await customers.UpdateAsync(customer);
            return true;
        });
        //a failed call logs eBay's answer, which names the buyer
        await _standins.RunAsync(async services =>
        {
            var logs = services.GetRequiredService<EbayLogService>();
            // Two error entries name buyers in their details; the erasure must remove only the one
            // naming the leaving buyer.
            await logs.LogAsync(account, EbayLogType.OrderImport, EbayLogLevel.Error, "Order import failed", "{\"buyer\":{\"username\":\"leaving_buyer\"}}");
            await logs.LogAsync(account, EbayLogType.OrderImport, EbayLogLevel.Error, "Order import failed", "{\"buyer\":{\"username\":\"staying_buyer\"}}");
        });

        var delivered = await NotificationAsync("leaving_buyer", deliver: true);
        Assert.Equal(200, delivered.GetProperty("status").GetInt32());

        await _standins.RunAsync(async services =>
        {
            var record = await services.GetRequiredService<EbayOrderService>().GetByEbayOrderIdAsync(ebayOrderId);
            // The eBay order record keeps its row but loses the buyer username, and
            // PiiDeletedOnUtc records that its data was removed.
            Assert.Null(record.BuyerUsername);
            Assert.NotNull(record.PiiDeletedOnUtc);
            var order = await services.GetRequiredService<IRepository<Order>>().GetByIdAsync(record.OrderId);
            var customer = await services.GetRequiredService<IRepository<Customer>>().GetByIdAsync(order.CustomerId);
            // The customer loses even the name entered after import and is marked deleted.
            Assert.Equal((null, null, true), (customer.FirstName, customer.LastName, customer.Deleted));
            Assert.DoesNotContain(services.GetRequiredService<IRepository<OrderNote>>().Table, note => note.OrderId == order.Id && note.Note.Contains("ring twice"));
            var addresses = services.GetRequiredService<IRepository<Address>>();
            // Both addresses keep their rows, with names and street replaced by PiiRemovedText and
            // email and phone cleared.
            foreach (var address in new[] { await addresses.GetByIdAsync(order.ShippingAddressId), await addresses.GetByIdAsync(order.BillingAddressId) })
            {
                Assert.Equal((EbayDefaults.PiiRemovedText, EbayDefaults.PiiRemovedText, EbayDefaults.PiiRemovedText), (address.FirstName, address.LastName, address.Address1));
                Assert.Equal((null, null), (address.Email, address.PhoneNumber));
            }
        });
        Assert.False(await LoggedAsync("leaving_buyer"));
        Assert.True(await LoggedAsync("staying_buyer"));
    }

    [Fact]
    public async Task Notifications_WithABrokenMissingOrUnknownSignatureOrABigBody_AreRefused()
    {
        await _standins.ConnectAccountAsync("us");
        var signed = await NotificationAsync("someone_else");
        var body = signed.GetProperty("body").GetString();
        var header = signed.GetProperty("signature").GetString();

        // One character at index 10 of the signature is switched between A and B, so the header is
        // still valid JSON but the signature no longer verifies.
        var broken = Altered(header, "signature", signature => signature[..10] + (signature[10] == 'A' ? 'B' : 'A') + signature[11..]);
        Assert.Equal(HttpStatusCode.PreconditionFailed, await DeliverAsync(body, broken));
        // A missing header is refused the same way, with 412 Precondition Failed.
        Assert.Equal(HttpStatusCode.PreconditionFailed, await DeliverAsync(body, null));

        //a key the stand-in does not know: acknowledged with production accounts only, refused once a sandbox account is configured
        var unknownKey = Altered(header, "kid", _ => "unknown-key");
        Assert.Equal(HttpStatusCode.OK, await DeliverAsync(body, unknownKey));
        var sandbox = Standins.NewAccount("us");
        sandbox.UseSandbox = true;
        await _standins.RunAsync(services => services.GetRequiredService<EbayAccountService>().InsertAccountAsync(sandbox));
        // The sandbox account inserted above remains in the shared fixture for any later test of
        // this class.
        Assert.Equal(HttpStatusCode.PreconditionFailed, await DeliverAsync(body, unknownKey));

        // Padding the body with MaxNotificationBodyLength spaces puts it over the limit even with
        // a valid header, and the endpoint answers 413.
        Assert.Equal(HttpStatusCode.RequestEntityTooLarge,
            await DeliverAsync(body + new string(' ', EbayDefaults.MaxNotificationBodyLength), header));
    }
}
