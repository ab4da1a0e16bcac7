/*
 * Scheduled task that, once the plugin registered under EbayDefaults.SystemName is found
 * installed, calls three EbayManager operations in fixed order: order import, personal-data
 * deletion, then old log record cleanup. Each call sits in its own try/catch, so a failure in one
 * is logged and the next step still runs.
 */
using MelveVo.Plugin.Marketplace.Ebay.Services;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Marketplace.Ebay.Tasks
{
    /// <summary>
    /// Import orders from eBay, then personal-data deletion and old log record cleanup on the same run
    /// </summary>
    public class ImportOrdersTask : IScheduleTask
    {
        protected readonly ILogger _logger;
        protected readonly IPluginService _pluginService;
        protected readonly EbayManager _ebayManager;

        public ImportOrdersTask(ILogger logger, IPluginService pluginService, EbayManager ebayManager)
        {
            _logger = logger;
            _pluginService = pluginService;
            _ebayManager = ebayManager;
        }

        public async Task ExecuteAsync()
        {
            // A null descriptor and an uninstalled plugin both fail the "!= true" test, so the
            // task returns without touching EbayManager.
            var descriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(EbayDefaults.SystemName);
            if (descriptor?.Installed != true)
                return;

            try
            {
                await _ebayManager.ImportOrdersAsync();
            }
            catch (Exception exc)
            {
                // The exception is logged, not rethrown, so deletion and cleanup below still run
                // after a failed import.
                await _logger.ErrorAsync(EbayDefaults.SystemName + " - import orders: " + exc.Message, exc);
            }

            try
            {
                await _ebayManager.DeletePersonalDataAsync();
            }
            catch (Exception exc)
            {
                // Same rule here: a deletion failure does not stop the log cleanup.
                await _logger.ErrorAsync(EbayDefaults.SystemName + " - personal data deletion: " + exc.Message, exc);
            }

            try
            {
                await _ebayManager.DeleteOldLogRecordsAsync();
            }
            catch (Exception exc)
            {
                await _logger.ErrorAsync(EbayDefaults.SystemName + " - log record cleanup: " + exc.Message, exc);
            }
        }
    }
}
