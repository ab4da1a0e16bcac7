// Stand-in for nopCommerce (Nop.Services.Localization): locale resources, localized values and languages.
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using Nop.Core;
using Nop.Core.Domain.Localization;
using Nop.Data;

namespace Nop.Services.Localization;

public interface ILocalizationService
{
    /// <summary>The resource text in the working language, else the key itself.</summary>
    Task<string> GetResourceAsync(string resourceKey);
    Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);
    Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null);
    /// <summary>Resource "Enums.{enum full name}.{value}", else the value's name split into words.</summary>
    Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct, Enum;
    /// <summary>The entity's LocalizedProperty value in the language, else the property's own value.</summary>
    Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector, int? languageId = null)
        where TEntity : BaseEntity;
}

public interface ILanguageService
{
    Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0);
}

public class LocalizationService(IRepository<LocaleStringResource> localeResources, IRepository<LocalizedProperty> localizedProperties,
    IRepository<Language> languages, IWorkContext workContext) : ILocalizationService
{
    private async Task<string> FindAsync(string key, int? languageId)
    {
        var language = languageId ?? (await workContext.GetWorkingLanguageAsync())?.Id ?? 0;
        var name = key?.Trim();
        return localeResources.Table.FirstOrDefault(r => r.LanguageId == language && string.Equals(r.ResourceName, name, StringComparison.OrdinalIgnoreCase))
            ?.ResourceValue;
    }

    public async Task<string> GetResourceAsync(string resourceKey) => await FindAsync(resourceKey, null) ?? resourceKey;

    public async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
    {
        var languageIds = languageId.HasValue ? [languageId.Value] : languages.Table.Select(l => l.Id).ToList();
        foreach (var id in languageIds)
        {
            foreach (var (name, value) in resources)
            {
                var row = localeResources.Table.FirstOrDefault(r => r.LanguageId == id && string.Equals(r.ResourceName, name, StringComparison.OrdinalIgnoreCase));
                if (row == null)
                {
                    await localeResources.InsertAsync(new LocaleStringResource { LanguageId = id, ResourceName = name, ResourceValue = value });
                    continue;
                }
                row.ResourceValue = value;
                await localeResources.UpdateAsync(row);
            }
        }
    }

    public Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null) => localeResources.DeleteAsync(r =>
        (!languageId.HasValue || r.LanguageId == languageId) && r.ResourceName.StartsWith(resourceNamePrefix, StringComparison.OrdinalIgnoreCase));

    public async Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct, Enum =>
        await FindAsync($"Enums.{typeof(TEnum).FullName}.{enumValue}", languageId)
        ?? Regex.Replace(enumValue.ToString(), "(?<=[a-z0-9])(?=[A-Z])", " ");

    public async Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector, int? languageId = null)
        where TEntity : BaseEntity
    {
        var value = keySelector.Compile()(entity);
        // A selector that is not a property gives the plain value here, while nopCommerce throws
        // ArgumentException.
        if (keySelector.Body is not MemberExpression { Member: PropertyInfo property })
            return value;
        // nopCommerce by default localizes only when at least two languages are published; this
        // stub has no such check.
        var language = languageId ?? (await workContext.GetWorkingLanguageAsync())?.Id ?? 0;
        var localized = localizedProperties.Table.FirstOrDefault(p => p.EntityId == entity.Id && p.LanguageId == language
            && p.LocaleKeyGroup == typeof(TEntity).Name && p.LocaleKey == property.Name)?.LocaleValue;
        return string.IsNullOrEmpty(localized) ? value : (TPropType)Convert.ChangeType(localized, typeof(TPropType));
    }
}

public class LanguageService(IRepository<Language> languages, IRepository<Nop.Core.Domain.Stores.StoreMapping> storeMappings) : ILanguageService
{
    /// <summary>Published languages (all with showHidden), limited to those mapped to the store when a store is given.</summary>
    public Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0)
    {
        var mapped = storeMappings.Table.Where(m => m.EntityName == nameof(Language) && m.StoreId == storeId).Select(m => m.EntityId).ToHashSet();
        return languages.Table.Where(l => (showHidden || l.Published) && (storeId == 0 || !l.LimitedToStores || mapped.Contains(l.Id)))
            .OrderBy(l => l.DisplayOrder).ThenBy(l => l.Id).ToListResult();
    }
}
