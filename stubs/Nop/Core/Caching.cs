// Stand-in for nopCommerce (Nop.Core.Caching): cache keys and an in-memory static cache.
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;

namespace Nop.Core.Caching;

public class CacheKey
{
    public CacheKey(string key)
    {
        Key = key;
    }

    public string Key { get; protected set; }

    /// <summary>Minutes the value is kept.</summary>
    public int CacheTime { get; set; } = 60;
}

public interface IStaticCacheManager
{
    CacheKey PrepareKeyForDefaultCache(CacheKey key, params object[] keyObjects);
    Task<T> GetAsync<T>(CacheKey key, T defaultValue = default);
    Task SetAsync(CacheKey key, object data);
    Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters);
}

public class MemoryCacheManager : IStaticCacheManager
{
    /// <summary>
    /// Expired entries stay in this dictionary until they are overwritten or removed by prefix, and
    /// GetAsync only skips them; nopCommerce's cache sits on IMemoryCache, which evicts them.
    /// </summary>
    private readonly ConcurrentDictionary<string, (object Value, DateTime ExpiresUtc)> _entries = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Formats the key with its parameters; parameters a template has no place for are appended, so different
    /// arguments always give different keys that keep the template as their prefix.
    /// </summary>
    public CacheKey PrepareKeyForDefaultCache(CacheKey key, params object[] keyObjects)
    {
        var parameters = (keyObjects ?? []).Select(FormatParameter).ToArray();
        var formatted = string.Format(CultureInfo.InvariantCulture, key.Key, parameters);
        if (formatted == key.Key && parameters.Length > 0)
            formatted = key.Key + "." + string.Join(".", parameters);
        return new CacheKey(formatted) { CacheTime = key.CacheTime };
    }

    public Task<T> GetAsync<T>(CacheKey key, T defaultValue = default)
    {
        if (_entries.TryGetValue(key.Key, out var entry) && entry.ExpiresUtc > DateTime.UtcNow && entry.Value is T value)
            return Task.FromResult(value);
        return Task.FromResult(defaultValue);
    }

    public Task SetAsync(CacheKey key, object data)
    {
        if (key.CacheTime > 0 && data != null)
            _entries[key.Key] = (data, DateTime.UtcNow.AddMinutes(key.CacheTime));
        return Task.CompletedTask;
    }

    public Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters)
    {
        var formatted = string.Format(CultureInfo.InvariantCulture, prefix, (prefixParameters ?? []).Select(FormatParameter).ToArray());
        foreach (var key in _entries.Keys.Where(k => k.StartsWith(formatted, StringComparison.OrdinalIgnoreCase)))
            _entries.TryRemove(key, out _);
        return Task.CompletedTask;
    }

    private static object FormatParameter(object parameter) => parameter switch
    {
        null => "null",
        BaseEntity entity => entity.Id,
        string text => text,
        IEnumerable items => string.Join(",", items.Cast<object>().Select(FormatParameter)),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => parameter.ToString()
    };
}
