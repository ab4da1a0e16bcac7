// Stand-in for nopCommerce (Nop.Web.Framework): enum select lists.
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Web.Framework;

public static class SelectListExtensions
{
    /// <summary>One item per enum value: Text = localized name, Value = numeric value.</summary>
    public static async Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumValue, bool markCurrentAsSelected = true, int[] valuesToExclude = null,
        bool useLocalization = true) where TEnum : struct, Enum
    {
        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
        var items = new List<SelectListItem>();
        foreach (var value in Enum.GetValues<TEnum>().Where(v => valuesToExclude?.Contains(Convert.ToInt32(v)) != true))
        {
            // Without localization, this stub returns the bare enum name. nopCommerce instead
            // passes the name through `CommonHelper.ConvertEnum`, which puts spaces between its
            // words.
            var text = useLocalization ? await localizationService.GetLocalizedEnumAsync(value) : value.ToString();
            items.Add(new SelectListItem(text, Convert.ToInt32(value).ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }
        var selected = markCurrentAsSelected ? Convert.ToInt32(enumValue).ToString(System.Globalization.CultureInfo.InvariantCulture) : null;
        return new SelectList(items, nameof(SelectListItem.Value), nameof(SelectListItem.Text), selected);
    }
}
