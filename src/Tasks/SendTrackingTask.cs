/*
 * Scheduled task that calls EbayManager.SendTrackingAsync, but only once the plugin registered
 * under EbayDefaults.SystemName is found installed.
 */
using MelveVo.Plugin.Marketplace.Ebay.Services;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Marketplace.Ebay.Tasks
{
    /// <summary>
    /// Sending tracking information
    /// </summary>
    public class SendTrackingTask : IScheduleTask
    {
        protected readonly ILogger _logger;
        protected readonly IPluginService _pluginService;
        protected readonly EbayManager _ebayManager;

        public SendTrackingTask(ILogger logger, IPluginService pluginService, EbayManager ebayManager)
        {
            _logger = logger;
            _pluginService = pluginService;
            _ebayManager = ebayManager;
        }

        public async Task ExecuteAsync()
        {
            // When no descriptor is found or Installed is false, the nullable comparison is not
            // true and the task ends without sending anything.
            var descriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(EbayDefaults.SystemName);
            if (descriptor?.Installed != true)
                return;

            try
            {
                await _ebayManager.SendTrackingAsync();
            }
            catch (Exception exc)
            {
                // Exceptions are logged with the system name prefix and swallowed, so ExecuteAsync
                // itself completes without throwing.
                await _logger.ErrorAsync(EbayDefaults.SystemName + " - sending tracking: " + exc.Message, exc);
            }
        }
    }
}
