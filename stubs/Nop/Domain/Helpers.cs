// Stand-in for nopCommerce (Nop.Core.Domain.Helpers): date and time settings.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Helpers;

public class DateTimeSettings : ISettings
{
    /// <summary>Time zone of the admin (a TimeZoneInfo id); empty means UTC.</summary>
    public string DefaultStoreTimeZoneId { get; set; }
}
