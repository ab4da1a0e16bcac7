/*
 * Checks install and uninstall of the plugin as the host performs them through IPluginService,
 * inspecting table columns over a raw SQLite connection. The single test starts from the installed
 * plugin and checks its tables, default settings, a locale resource, the four schedule tasks and
 * the widget registration. It then inserts an account, uninstalls, and checks that each of these
 * is gone. Finally it reinstalls and expects the account table to exist again with no rows. The
 * plugin is left installed at the end, as the other tests using the shared fixture need.
 */
using MelveVo.Plugin.Marketplace.Ebay.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Cms;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Marketplace.Ebay.Tests;

/// <summary>
/// Install and uninstall of the plugin by the host
/// </summary>
public class InstallTests : IClassFixture<Standins>
{
    private readonly Standins _standins;

    public InstallTests(Standins standins)
    {
        _standins = standins;
    }

    private static async Task<IList<string>> ColumnsAsync(IServiceProvider services, string table)
    {
        await using var connection = new SqliteConnection(services.GetRequiredService<PluginsInfo>().ConnectionString);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT name FROM pragma_table_info($table)";
        command.Parameters.AddWithValue("$table", table);
        var columns = new List<string>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            columns.Add(reader.GetString(0));

        return columns;
    }

    [Fact]
    public async Task Install_CreatesSchemaSettingsResourcesTasksAndWidget_AndUninstallRemovesThem()
    {
        await _standins.RunAsync(async services =>
        {
            var pluginService = services.GetRequiredService<IPluginService>();
            var descriptor = await pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(EbayDefaults.SystemName);
            Assert.True(descriptor.Installed);

            var accountColumns = await ColumnsAsync(services, "EbayAccount");
            Assert.Contains("RefreshToken", accountColumns);
            Assert.Contains("AddVatToPrice", accountColumns);
            Assert.DoesNotContain("EnvironmentType", accountColumns);
            Assert.DoesNotContain("FNAddVatToPrice", accountColumns);
            // For the other tables, only an Id column is looked for, which is enough to show that
            // each was created.
            foreach (var table in new[] { "EbayListing", "EbayOrder", "EbayOrderItem", "EbayCategoryMap", "EbayLog" })
                Assert.Contains("Id", await ColumnsAsync(services, table));

            var settings = services.GetRequiredService<ISettingService>();
            // MaxAttempts is 5 after install; once the plugin is uninstalled the setting is
            // removed and loads as 0.
            Assert.Equal(5, (await settings.LoadSettingAsync<EbayMarketplaceSettings>()).MaxAttempts);
            var localization = services.GetRequiredService<ILocalizationService>();
            Assert.Equal("The eBay account has been added.", await localization.GetResourceAsync("Admin.EbayConnector.Account.Added"));
            var tasks = services.GetRequiredService<IScheduleTaskService>();
            var pluginAssembly = typeof(EbayPlugin).Assembly;
            // Each task tuple is deconstructed for its type name, which must match both a
            // scheduled task row and a type in the plugin assembly, so renaming a task class fails
            // here.
            foreach (var (type, _, _) in new[] { EbayDefaults.ImportOrdersTask, EbayDefaults.SendTrackingTask, EbayDefaults.UploadListingsTask, EbayDefaults.SyncPriceQuantityTask })
            {
                Assert.NotNull(await tasks.GetTaskByTypeAsync(type));
                Assert.NotNull(pluginAssembly.GetType(type));
            }
            Assert.Contains(EbayDefaults.SystemName, (await settings.LoadSettingAsync<WidgetSettings>()).ActiveWidgetSystemNames);

            var accountService = services.GetRequiredService<EbayAccountService>();
            // This row lets the reinstall check show that uninstalling dropped the table's data as
            // well as its schema.
            await accountService.InsertAccountAsync(Standins.NewAccount());

            await pluginService.UninstallPluginAsync(descriptor);

            Assert.Empty(await ColumnsAsync(services, "EbayAccount"));
            Assert.Equal(0, (await settings.LoadSettingAsync<EbayMarketplaceSettings>()).MaxAttempts);
            // With the resource removed, the lookup falls back to returning the key text itself.
            Assert.Equal("Admin.EbayConnector.Account.Added", await localization.GetResourceAsync("Admin.EbayConnector.Account.Added"));
            Assert.Null(await tasks.GetTaskByTypeAsync(EbayDefaults.ImportOrdersTask.Type));
            Assert.DoesNotContain(EbayDefaults.SystemName, (await settings.LoadSettingAsync<WidgetSettings>()).ActiveWidgetSystemNames);

            // Reinstalling restores the state the class's shared fixture started with; the empty
            // account list shows the row inserted above did not survive.
            await pluginService.InstallPluginAsync(descriptor);
            Assert.Contains("RefreshToken", await ColumnsAsync(services, "EbayAccount"));
            Assert.Empty(await accountService.GetAllAccountsAsync(true));
        });
    }
}
