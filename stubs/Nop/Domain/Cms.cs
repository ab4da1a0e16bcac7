// Stand-in for nopCommerce (Nop.Core.Domain.Cms): widget settings.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Cms;

public class WidgetSettings : ISettings
{
    /// <summary>System names of the widget plugins whose zones are rendered.</summary>
    public List<string> ActiveWidgetSystemNames { get; set; } = new();
}
