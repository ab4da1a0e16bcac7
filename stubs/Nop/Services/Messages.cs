// Stand-in for nopCommerce (Nop.Services.Messages): admin notifications kept in TempData until the next rendered page.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Newtonsoft.Json;

namespace Nop.Services.Messages;

public enum NotifyType
{
    Success,
    Error,
    Warning
}

public class NotifyData
{
    public NotifyType Type { get; set; }
    public string Message { get; set; }
    public bool Encode { get; set; }
}

public interface INotificationService
{
    void SuccessNotification(string message, bool encode = true);
    void WarningNotification(string message, bool encode = true);
    void ErrorNotification(string message, bool encode = true);
}

public class NotificationService(IHttpContextAccessor httpContextAccessor, ITempDataDictionaryFactory tempDataFactory) : INotificationService
{
    /// <summary>TempData key holding the JSON list of <see cref="NotifyData"/>.</summary>
    public const string TempDataKey = "nop.notifications";


    private void Add(NotifyType type, string message, bool encode)
    {
        var context = httpContextAccessor.HttpContext;
        // With no current request the message is dropped silently, while nopCommerce's service
        // makes no such check.
        if (context == null)
            return;
        var tempData = tempDataFactory.GetTempData(context);
        var list = tempData.TryGetValue(TempDataKey, out var stored) && stored is string json
            ? JsonConvert.DeserializeObject<List<NotifyData>>(json)
            : new List<NotifyData>();
        list.Add(new NotifyData { Type = type, Message = message, Encode = encode });
        tempData[TempDataKey] = JsonConvert.SerializeObject(list);
    }

    public void SuccessNotification(string message, bool encode = true) => Add(NotifyType.Success, message, encode);
    public void WarningNotification(string message, bool encode = true) => Add(NotifyType.Warning, message, encode);
    public void ErrorNotification(string message, bool encode = true) => Add(NotifyType.Error, message, encode);
}
