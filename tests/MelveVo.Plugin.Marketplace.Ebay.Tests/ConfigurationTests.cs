/*
 * Drives the plugin's admin configuration and log pages over HTTP through the shared Standins
 * fixture. It then reads back what each post left behind, using services resolved inside
 * Standins.RunAsync. The first test posts the settings form and checks the stored
 * EbayMarketplaceSettings, then presses a task's run button and expects the licence refusal. The
 * second saves each log mode and logs one entry per EbayLogLevel to see which levels that mode
 * keeps. The third writes log rows directly and queries the LogList grid endpoint with one filter
 * at a time. Each test tags its data (search text, account id 77) so rows left by other tests
 * sharing the fixture cannot match.
 */
using System.Net;
using MelveVo.Plugin.Marketplace.Ebay.Domain;
using MelveVo.Plugin.Marketplace.Ebay.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Marketplace.Ebay.Tests;

/// <summary>
/// The configuration page and the log page
/// </summary>
public class ConfigurationTests : IClassFixture<Standins>
{
    private readonly Standins _standins;

    /// <summary>
    /// xUnit supplies the one Standins instance created for this class, so state left by one test
    /// is still there for the next.
    /// </summary>
    public ConfigurationTests(Standins standins)
    {
        _standins = standins;
    }

    [Fact]
    public async Task ConfigurePage_SavesTheSettings_RunsTasks_AndKeepsTheLicenceRefused()
    {
        // Before anything is posted, the page must already list the import-orders task by name and
        // show the licence state as Expired.
        var page = await _standins.Http.GetStringAsync("/Admin/EbayConfiguration/Configure");
        Assert.Contains(EbayDefaults.ImportOrdersTask.Name, page);
        Assert.Contains("Expired", page);

        // The retention and limit values differ from those the log-mode test saves (30, 90, 5,
        // 100, 500), so the read-back below proves that this post was stored.
        var form = new Dictionary<string, string>
        {
            ["showDebugInfo"] = "true", ["LogModeId"] = "1", ["LogRetentionDays"] = "0", ["PiiRetentionDays"] = "60", ["MaxAttempts"] = "3",
            ["ListingsPerRun"] = "20", ["PriceQuantityPerRun"] = "40", ["SerialNumber"] = "SERIAL-1", ["StoreUrl"] = "http://127.0.0.1:5000/"
        };
        // A successful save is expected to answer 302 Redirect rather than render the form again.
        Assert.Equal(HttpStatusCode.Redirect, (await _standins.PostAsync("/Admin/EbayConfiguration/Configure", form)).StatusCode);
        // The settings are read through ISettingService inside RunAsync rather than from the page,
        // so this checks what was persisted.
        var settings = await _standins.RunAsync(services => services.GetRequiredService<ISettingService>().LoadSettingAsync<EbayMarketplaceSettings>());
        // A single tuple comparison checks seven stored values at once; LogModeId and StoreUrl are
        // posted but not asserted here.
        Assert.Equal((true, 0, 60, 3, 20, 40, "SERIAL-1"), (settings.showDebugInfo, settings.LogRetentionDays, settings.PiiRetentionDays,
            settings.MaxAttempts, settings.ListingsPerRun, settings.PriceQuantityPerRun, settings.SerialNumber));

        // A run-<task type> key with an empty value acts as the run button for the upload task;
        // the rest of the form is posted again unchanged, so the saved settings stay as above.
        form[$"run-{EbayDefaults.UploadListingsTask.Type}"] = "";
        await _standins.PostAsync("/Admin/EbayConfiguration/Configure", form);
        page = await _standins.Http.GetStringAsync("/Admin/EbayConfiguration/Configure");
        // The run uploads nothing: the expired licence stops it, the page shows the licence
        // message, and the status still reads Expired.
        Assert.Contains("licence of the eBay marketplace plugin has expired", page);
        Assert.Contains("Expired", page);
    }

    [Fact]
    public async Task LogMode_ErrorsAndWarnings_KeepsOnlyWarningsAndErrors_AllEntries_KeepsEvery()
    {
        // Saves the settings with the given LogModeId, logs one Connection entry per EbayLogLevel
        // tagged with text, and returns the levels of the entries that a search for that text
        // finds, in search order.
        async Task<string[]> LogInModeAsync(string logModeId, string text)
        {
            var form = new Dictionary<string, string>
            {
                ["LogModeId"] = logModeId, ["LogRetentionDays"] = "30", ["PiiRetentionDays"] = "90", ["MaxAttempts"] = "5", ["ListingsPerRun"] = "100", ["PriceQuantityPerRun"] = "500"
            };
            Assert.Equal(HttpStatusCode.Redirect, (await _standins.PostAsync("/Admin/EbayConfiguration/Configure", form)).StatusCode);
            return await _standins.RunAsync(async services =>
            {
                var logService = services.GetRequiredService<EbayLogService>();
                // Enum.GetValues walks every declared level, so the expected arrays below must
                // change if a level is added.
                foreach (var level in Enum.GetValues<EbayLogLevel>())
                    await logService.LogAsync(null, EbayLogType.Connection, level, $"{text} {level}");
                return (await logService.SearchAsync(searchText: text)).Select(log => log.LogLevel.ToString()).ToArray();
            });
        }

        // Mode 0 keeps only errors and warnings, and mode 1 keeps all four levels; the arrays also
        // fix the order in which SearchAsync returns them.
        Assert.Equal(["Error", "Warning"], await LogInModeAsync("0", "mode-0"));
        Assert.Equal(["Error", "Warning", "Success", "Information"], await LogInModeAsync("1", "mode-1"));
    }

    [Fact]
    public async Task LogPage_FiltersEntries_AndShowsTheirDetails()
    {
        // Three entries are written, two for account 77 and one without an account, so the account
        // search must return exactly two ids.
        var ids = await _standins.RunAsync(async services =>
        {
            var logService = services.GetRequiredService<EbayLogService>();
            var account = Standins.NewAccount();
            // The fixed id ties both rows to the AccountId 77 that the grid form posts below.
            account.Id = 77;
            // After the message come the details text, then 0, 5 and the SKU; the grid later finds
            // this row by ProductId 5, and the details page shows it by the details text and
            // SKU-5.
            await logService.LogAsync(account, EbayLogType.Listing, EbayLogLevel.Error, "Listing failed", "PUT /offer 400", 0, 5, "SKU-5");
            await logService.LogAsync(account, EbayLogType.OrderImport, EbayLogLevel.Information, "Order imported", orderId: 9, ebayOrderId: "12-345");
            await logService.LogAsync(null, EbayLogType.Maintenance, EbayLogLevel.Information, "Old data deleted");
            var logs = await logService.SearchAsync(accountId: 77);
            return logs.Select(log => log.Id).ToList();
        });
        Assert.Equal(2, ids.Count);

        // Posts a first page of ten rows for account 77 with type and level set to -1, overrides
        // fields with the given filters, and returns the message column of each data row.
        async Task<string[]> MessagesAsync(params (string Name, string Value)[] filters)
        {
            var form = new Dictionary<string, string> { ["AccountId"] = "77", ["LogTypeId"] = "-1", ["LogLevelId"] = "-1", ["Start"] = "0", ["Length"] = "10" };
            foreach (var (name, value) in filters)
                form[name] = value;
            var grid = await _standins.PostJsonAsync("/Admin/EbayLog/LogList", form);
            return grid.GetProperty("data").EnumerateArray().Select(row => row.GetProperty("message").GetString()).ToArray();
        }

        // Unfiltered, both account-77 rows come back in the reverse of their write order, and the
        // maintenance row without an account is left out.
        Assert.Equal(["Order imported", "Listing failed"], await MessagesAsync());
        Assert.Equal(["Listing failed"], await MessagesAsync(("LogLevelId", ((int)EbayLogLevel.Error).ToString())));
        Assert.Equal(["Order imported"], await MessagesAsync(("LogTypeId", ((int)EbayLogType.OrderImport).ToString())));
        Assert.Equal(["Order imported"], await MessagesAsync(("OrderId", "9")));
        Assert.Equal(["Listing failed"], await MessagesAsync(("ProductId", "5")));
        // SearchText also matches the eBay order id stored on the entry, not only the message
        // text.
        Assert.Equal(["Order imported"], await MessagesAsync(("SearchText", "12-345")));
        // A CreatedFrom date two days ahead excludes every row, since all of them were written
        // today.
        Assert.Empty(await MessagesAsync(("CreatedFrom", DateTime.Today.AddDays(2).ToString("yyyy-MM-dd"))));

        // Only the Listing failed row carries these details, so ids.Last() must be that row.
        var details = await _standins.Http.GetStringAsync($"/Admin/EbayLog/Details/{ids.Last()}");
        Assert.Contains("PUT /offer 400", details);
        Assert.Contains("SKU-5", details);
    }
}
