using System.Net.Http.Json;
using System.Text.Json;
using System.Web;
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using MelveVo.Plugin.Marketplace.Ebay.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Nop.Web;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelveVo.Plugin.Marketplace.Ebay.Tests;

/// <summary>
/// Starts the eBay stand-in and the host with the plugin installed, as the README's commands do, on free local ports
/// </summary>
public sealed class Standins : IAsyncLifetime
{
    private WebApplication _ebay;
    private WebApplication _host;

    public string EbayUrl { get; private set; }
    public string HostUrl { get; private set; }

    /// <summary>Client of the host; it does not follow redirects</summary>
    public HttpClient Http { get; private set; }

    /// <summary>Client of the eBay stand-in; it does not follow redirects</summary>
    public HttpClient Ebay { get; private set; }

    public IServiceProvider Services => _host.Services;

    public async Task InitializeAsync()
    {
        _ebay = EbayStandIn.Build(["--urls", "http://127.0.0.1:0"]);
        await _ebay.StartAsync();
        EbayUrl = _ebay.Urls.First();

        _host = NopHost.Build(["--urls", "http://127.0.0.1:0", "--EbayApiUrl", EbayUrl, "--ScheduleTasks:Enabled", "false"]);
        await _host.StartAsync();
        HostUrl = _host.Urls.First();

        Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(HostUrl) };
        Ebay = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(EbayUrl) };
    }

    public async Task DisposeAsync()
    {
        await _host.StopAsync();
        await _ebay.StopAsync();
        await _host.DisposeAsync();
        await _ebay.DisposeAsync();
    }

    /// <summary>Runs work in a request-like scope of the host's container</summary>
    public async Task<T> RunAsync<T>(Func<IServiceProvider, Task<T>> work)
    {
        await using var scope = Services.CreateAsyncScope();
        return await work(scope.ServiceProvider);
    }

    public Task RunAsync(Func<IServiceProvider, Task> work) => RunAsync(async services =>
    {
        await work(services);
        return true;
    });

    /// <summary>Runs work with the test-only manager created by the host's container</summary>
    public Task<T> ManagerAsync<T>(Func<TestEbayManager, IServiceProvider, Task<T>> work) =>
        RunAsync(services => work(ActivatorUtilities.CreateInstance<TestEbayManager>(services), services));

    /// <summary>Posts a form to the host</summary>
    public Task<HttpResponseMessage> PostAsync(string url, IEnumerable<KeyValuePair<string, string>> form) =>
        Http.PostAsync(url, new FormUrlEncodedContent(form));

    /// <summary>Posts a form to the host and reads its JSON answer</summary>
    public async Task<JsonElement> PostJsonAsync(string url, IEnumerable<KeyValuePair<string, string>> form)
    {
        var response = await PostAsync(url, form);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>Gets the state the eBay stand-in keeps</summary>
    public async Task<JsonElement> StateAsync() => await Ebay.GetFromJsonAsync<JsonElement>("/__standin/state");

    /// <summary>Posts to a control endpoint of the eBay stand-in</summary>
    public async Task<JsonElement> ControlAsync(string path, object body)
    {
        var response = await Ebay.PostAsJsonAsync(path, body);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>Creates an account for a seller of the stand-in's seed ("de" or "us") and connects it through its consent</summary>
    public async Task<EbayAccount> ConnectAccountAsync(string seller = "us", Action<EbayAccount> configure = null)
    {
        var account = NewAccount(seller);
        configure?.Invoke(account);
        await RunAsync(services => services.GetRequiredService<EbayAccountService>().InsertAccountAsync(account));

        var consent = await Ebay.GetAsync($"/oauth2/authorize?client_id={account.ClientId}&redirect_uri={account.RuName}&response_type=code&state=test&scope={Uri.EscapeDataString(EbayDefaults.Scopes)}");
        var code = HttpUtility.ParseQueryString(consent.Headers.Location!.Query)["code"];

        return await RunAsync(async services =>
        {
            var manager = services.GetRequiredService<EbayManager>();
            var connected = await services.GetRequiredService<EbayAccountService>().GetAccountByIdAsync(account.Id);
            Assert.Null(await manager.CompleteConsentAsync(connected, code));
            Assert.Null((await manager.TestConnectionAsync(connected)).Error);

            return connected;
        });
    }

    /// <summary>Gets an unsaved account holding the application keys of a seller of the stand-in's seed</summary>
    public static EbayAccount NewAccount(string seller = "us")
    {
        var marketplace = seller == "de" ? "EBAY_DE" : "EBAY_US";

        return new EbayAccount
        {
            Name = $"Account {seller}",
            Active = true,
            StoreId = 1,
            MarketplaceId = marketplace,
            ClientId = $"MelveVo-Standin-SBX-{seller}01",
            ClientSecret = $"SBX-standin-secret-{seller}01",
            RuName = $"MelveVo-Standin-Ru-{seller}01",
            Condition = EbayDefaults.DefaultCondition,
            IncludeImages = true,
            IncludeDescription = true,
            MerchantLocationKey = "Store_1",
            LocationCountryCode = seller.ToUpperInvariant(),
            LocationPostalCode = "10115",
            FulfillmentPolicyId = seller == "de" ? "6200000101" : "6200000111",
            PaymentPolicyId = seller == "de" ? "6200000201" : "6200000211",
            ReturnPolicyId = seller == "de" ? "6200000301" : "6200000311",
            UploadPrices = true,
            UploadQuantities = true,
            ImportOrders = true,
            ImportOrdersFromUtc = DateTime.UtcNow.AddDays(-1),
            VirtualCustomerEmail = EbayDefaults.DefaultVirtualCustomerEmail,
            AcceptCancellationRequests = true,
            CancelOnEbay = true,
            CancellationReason = EbayDefaults.DefaultCancellationReason,
            UploadTracking = true,
            DefaultCarrierCode = EbayDefaults.DefaultCarrierCode,
            CreatedOnUtc = DateTime.UtcNow,
            UpdatedOnUtc = DateTime.UtcNow
        };
    }
}
