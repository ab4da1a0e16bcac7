/*
 * Scheduled task that calls EbayManager.UploadListingsAsync, but only once the plugin registered
 * under EbayDefaults.SystemName is found installed.
 */
using MelveVo.Plugin.Marketplace.Ebay.Services;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Marketplace.Ebay.Tasks
{
    /// <summary>
    /// Uploading offers to eBay
    /// </summary>
    public class UploadListingsTask : IScheduleTask
    {
        protected readonly ILogger _logger;
        protected readonly IPluginService _pluginService;
        protected readonly EbayManager _ebayManager;

        public UploadListingsTask(ILogger logger, IPluginService pluginService, EbayManager ebayManager)
        {
            _logger = logger;
            _pluginService = pluginService;
            _ebayManager = ebayManager;
        }

        public async Task ExecuteAsync()
        {
            // Both a null descriptor and Installed set to false fail the "!= true" test, so no
            // upload starts for a plugin that is absent or uninstalled.
            var descriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(EbayDefaults.SystemName);
            if (descriptor?.Installed != true)
                return;

            try
            {
                await _ebayManager.UploadListingsAsync();
            }
            catch (Exception exc)
            {
                // A failed upload is logged with its exception and swallowed, so ExecuteAsync
                // completes without throwing.
                await _logger.ErrorAsync(EbayDefaults.SystemName + " - uploading listings: " + exc.Message, exc);
            }
        }
    }
}
