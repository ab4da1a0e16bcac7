// Stand-in for nopCommerce (Nop.Core.Domain.Logging): log rows.
namespace Nop.Core.Domain.Logging;

/// <summary>
/// Lacks nopCommerce's Debug (10) and Fatal (50).
/// </summary>
public enum LogLevel
{
    Information = 20,
    Warning = 30,
    Error = 40
}

public class Log : BaseEntity
{
    public int LogLevelId { get; set; }
    public LogLevel LogLevel { get => (LogLevel)LogLevelId; set => LogLevelId = (int)value; }
    public string ShortMessage { get; set; }
    public string FullMessage { get; set; }
    public int? CustomerId { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}
