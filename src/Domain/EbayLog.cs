/*
 * Stores one log entry; the type and level are kept as int columns and exposed as enums through
 * LogType and LogLevel, and a new entry reads as General and Information because both are 0.
 */
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Ebay.Domain;

/// <summary>
/// Represents an entry of the plugin log
/// </summary>
public class EbayLog : BaseEntity
{
    public int? AccountId { get; set; }
    public int? StoreId { get; set; }
    public int LogTypeId { get; set; }
    public int LogLevelId { get; set; }
    public string Message { get; set; }
    public string Details { get; set; }
    public int OrderId { get; set; }
    public int ProductId { get; set; }
    public string Sku { get; set; }
    public string EbayOrderId { get; set; }
    public DateTime CreatedOnUtc { get; set; }

    public EbayLogType LogType
    {
        get => (EbayLogType)LogTypeId;
        set => LogTypeId = (int)value;
    }

    public EbayLogLevel LogLevel
    {
        get => (EbayLogLevel)LogLevelId;
        set => LogLevelId = (int)value;
    }
}
