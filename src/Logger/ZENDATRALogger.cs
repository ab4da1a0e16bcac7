using Microsoft.Extensions.Logging;

namespace MelveVo.Plugin.Marketplace.Ebay.Logger;

/// <summary>
/// Represents the debug log of the plugin, written when the debug information is switched on in the settings
/// </summary>
public class ZENDATRALogger
{
    protected readonly ILogger<ZENDATRALogger> _logger;

    public ZENDATRALogger(ILogger<ZENDATRALogger> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Writes a debug message
    /// </summary>
    public virtual Task LogMessageAsync(string message)
    {
        _logger.LogInformation("{SystemName}: {Message}", EbayDefaults.SystemName, message);

        return Task.CompletedTask;
    }
}
