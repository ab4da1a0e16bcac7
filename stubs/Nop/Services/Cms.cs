// Stand-in for nopCommerce (Nop.Services.Cms): widget plugins.
using Nop.Services.Plugins;

namespace Nop.Services.Cms;

/// <summary>Plugin that renders view components in widget zones (when its system name is in WidgetSettings.ActiveWidgetSystemNames).</summary>
public interface IWidgetPlugin : IPlugin
{
    bool HideInWidgetList { get; }
    Task<IList<string>> GetWidgetZonesAsync();
    Type GetWidgetViewComponent(string widgetZone);
}
