// Stand-in for nopCommerce (Nop.Services.Helpers): conversion between UTC and the admin's time zone.
using Nop.Core.Domain.Helpers;

namespace Nop.Services.Helpers;

public interface IDateTimeHelper
{
    Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind);
    DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone);
    Task<TimeZoneInfo> GetCurrentTimeZoneAsync();
}

public class DateTimeHelper(DateTimeSettings settings) : IDateTimeHelper
{
    public async Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind)
    {
        dt = DateTime.SpecifyKind(dt, sourceDateTimeKind);
        if (sourceDateTimeKind == DateTimeKind.Local)
            dt = dt.ToUniversalTime();
        return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(dt, DateTimeKind.Utc), await GetCurrentTimeZoneAsync());
    }

    public DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone) =>
        sourceTimeZone.IsInvalidTime(dt) ? dt : TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(dt, DateTimeKind.Unspecified), sourceTimeZone);

    /// <summary>
    /// This stub uses the store default or UTC; nopCommerce may use the customer's own time zone
    /// and falls back to the server's local zone, not UTC.
    /// </summary>
    public Task<TimeZoneInfo> GetCurrentTimeZoneAsync() => Task.FromResult(string.IsNullOrEmpty(settings.DefaultStoreTimeZoneId)
        ? TimeZoneInfo.Utc
        : TimeZoneInfo.FindSystemTimeZoneById(settings.DefaultStoreTimeZoneId));
}
