// Stand-in for nopCommerce (Nop.Services.Configuration): settings stored as Setting rows.
using System.Collections;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using Newtonsoft.Json;
using Nop.Core.Configuration;
using Nop.Core.Domain.Configuration;
using Nop.Data;

namespace Nop.Services.Configuration;

public interface ISettingService
{
    /// <summary>The settings of the store (store-specific rows override store 0; missing rows keep the class defaults).</summary>
    Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
    Task<ISettings> LoadSettingAsync(Type type, int storeId = 0);
    Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
    Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();
    Task DeleteSettingAsync<T>() where T : ISettings, new();
}

public class SettingService(IRepository<Setting> settingRows) : ISettingService
{
    private static IEnumerable<PropertyInfo> Properties(Type type) =>
        type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite);

    private static string Key(Type type, string property) => $"{type.Name}.{property}".ToLowerInvariant();

    public async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new() => (T)await LoadSettingAsync(typeof(T), storeId);

    public Task<ISettings> LoadSettingAsync(Type type, int storeId = 0)
    {
        var rows = settingRows.Table.Where(s => s.StoreId == 0 || s.StoreId == storeId).OrderBy(s => s.StoreId).ToList();
        var settings = (ISettings)Activator.CreateInstance(type);
        foreach (var property in Properties(type))
        {
            var key = Key(type, property.Name);
            var row = rows.LastOrDefault(s => string.Equals(s.Name, key, StringComparison.OrdinalIgnoreCase));
            // Stored text that the property's converter cannot parse throws here, whereas
            // nopCommerce skips such a value and keeps the class default.
            if (row != null)
                property.SetValue(settings, ValueConverter.FromString(row.Value, property.PropertyType));
        }
        return Task.FromResult(settings);
    }

    public async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
    {
        foreach (var property in Properties(typeof(T)))
            await SetAsync(Key(typeof(T), property.Name), property.GetValue(settings), storeId);
    }

    public Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true)
        where T : ISettings, new()
    {
        if (keySelector.Body is not MemberExpression { Member: PropertyInfo property })
            throw new ArgumentException("The expression must select a property", nameof(keySelector));
        return SetAsync(Key(typeof(T), property.Name), property.GetValue(settings), storeId);
    }

    public Task DeleteSettingAsync<T>() where T : ISettings, new()
    {
        var prefix = typeof(T).Name.ToLowerInvariant() + ".";
        return settingRows.DeleteAsync(s => s.Name.ToLower().StartsWith(prefix));
    }

    private async Task SetAsync(string key, object value, int storeId)
    {
        var text = ValueConverter.ToString(value) ?? string.Empty;
        var row = settingRows.Table.FirstOrDefault(s => s.StoreId == storeId && string.Equals(s.Name, key, StringComparison.OrdinalIgnoreCase));
        if (row == null)
        {
            await settingRows.InsertAsync(new Setting { Name = key, Value = text, StoreId = storeId });
            return;
        }
        row.Value = text;
        await settingRows.UpdateAsync(row);
    }
}

/// <summary>Converts stored text to values and back: TypeDescriptor with the invariant culture, lists as comma-separated items, other types as JSON.</summary>
internal static class ValueConverter
{
    private static Type ItemType(Type type) => type != typeof(string) && type.IsGenericType && typeof(IEnumerable).IsAssignableFrom(type)
        ? type.GetGenericArguments()[0] : null;

    public static string ToString(object value)
    {
        if (value == null)
            return null;
        var type = value.GetType();
        if (ItemType(type) is { } itemType && TypeDescriptor.GetConverter(itemType).CanConvertFrom(typeof(string)))
            return string.Join(",", ((IEnumerable)value).Cast<object>().Select(item => TypeDescriptor.GetConverter(itemType).ConvertToInvariantString(item)));
        var converter = TypeDescriptor.GetConverter(type);
        return converter.CanConvertTo(typeof(string)) && converter.CanConvertFrom(typeof(string))
            ? converter.ConvertToInvariantString(value)
            : JsonConvert.SerializeObject(value);
    }

    public static object FromString(string text, Type type)
    {
        if (ItemType(type) is { } itemType && TypeDescriptor.GetConverter(itemType).CanConvertFrom(typeof(string)))
        {
            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType));
            foreach (var item in (text ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                list.Add(TypeDescriptor.GetConverter(itemType).ConvertFromInvariantString(item));
            return type.IsAssignableFrom(list.GetType()) ? list : Activator.CreateInstance(type, list);
        }
        var converter = TypeDescriptor.GetConverter(type);
        if (converter.CanConvertFrom(typeof(string)))
        {
            if (string.IsNullOrEmpty(text) && type != typeof(string))
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            return converter.ConvertFromInvariantString(text);
        }
        return string.IsNullOrEmpty(text) ? null : JsonConvert.DeserializeObject(text, type);
    }
}
