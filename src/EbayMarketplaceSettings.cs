using Nop.Core.Configuration;

namespace MelveVo.Plugin.Marketplace.Ebay;

/// <summary>
/// Represents the plugin settings
/// </summary>
public class EbayMarketplaceSettings : ISettings
{
    /// <summary>
    /// Gets or sets a value indicating whether to write debug messages to the log
    /// </summary>
    public bool showDebugInfo { get; set; }

    /// <summary>
    /// Gets or sets the serial number of the licence
    /// </summary>
    public string SerialNumber { get; set; }

    /// <summary>
    /// Gets or sets the store URL the licence is bound to
    /// </summary>
    public string StoreUrl { get; set; }

    /// <summary>
    /// Gets or sets the log mode
    /// </summary>
    public int LogModeId { get; set; }

    /// <summary>
    /// Gets or sets the number of days log entries are kept (0 to keep every entry)
    /// </summary>
    public int LogRetentionDays { get; set; }

    /// <summary>
    /// Gets or sets the number of days the buyer data of completed orders is kept (0 to keep it)
    /// </summary>
    public int PiiRetentionDays { get; set; }

    /// <summary>
    /// Gets or sets the number of attempts before a listing or tracking upload is abandoned
    /// </summary>
    public int MaxAttempts { get; set; }

    /// <summary>
    /// Gets or sets the number of listings uploaded in a run
    /// </summary>
    public int ListingsPerRun { get; set; }

    /// <summary>
    /// Gets or sets the number of listings whose price and quantity are sent in a run
    /// </summary>
    public int PriceQuantityPerRun { get; set; }

    /// <summary>
    /// Gets or sets the verification token of the account-deletion notification endpoint
    /// </summary>
    public string AccountDeletionVerificationToken { get; set; }
}
