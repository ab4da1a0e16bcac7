// Stand-in for nopCommerce (Nop.Services.Plugins): plugin base, descriptors, install and uninstall.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Data.Migrations;
using Nop.Services.Logging;

namespace Nop.Services.Plugins;

public interface IPlugin
{
    PluginDescriptor PluginDescriptor { get; set; }
    string GetConfigurationPageUrl();
    Task InstallAsync();
    Task UninstallAsync();
    Task UpdateAsync(string currentVersion, string targetVersion);
}

public abstract class BasePlugin : IPlugin
{
    public virtual PluginDescriptor PluginDescriptor { get; set; }
    public virtual string GetConfigurationPageUrl() => null;
    public virtual Task InstallAsync() => Task.CompletedTask;
    public virtual Task UninstallAsync() => Task.CompletedTask;
    public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
}

/// <summary>A plugin as described by its plugin.json, with the assembly and plugin class the host found.</summary>
public class PluginDescriptor
{
    public string Group { get; set; }
    public string FriendlyName { get; set; }
    public string SystemName { get; set; }
    public string Version { get; set; }
    public string Author { get; set; }
    public string Description { get; set; }
    public string FileName { get; set; }
    public int DisplayOrder { get; set; }
    [JsonIgnore] public bool Installed { get; set; }
    [JsonIgnore] public Type PluginType { get; set; }
    [JsonIgnore] public Assembly ReferencedAssembly { get; set; }

    /// <summary>The plugin class resolved with its dependencies.</summary>
    public T Instance<T>() where T : class, IPlugin
    {
        var plugin = EngineContext.Current.Resolve(PluginType) as T;
        if (plugin != null)
            plugin.PluginDescriptor = this;
        return plugin;
    }
}

public interface IPluginService
{
    Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName) where TPlugin : class, IPlugin;
    Task<IList<PluginDescriptor>> GetPluginDescriptorsAsync<TPlugin>(bool installedOnly = true) where TPlugin : class, IPlugin;
    /// <summary>Runs the plugin's migrations (up, in version order), then its InstallAsync, then marks it installed.</summary>
    Task InstallPluginAsync(PluginDescriptor descriptor);
    /// <summary>Runs the plugin's UninstallAsync, then its migrations' Down in reverse order (the store forgets the rows of the dropped tables), then marks it not installed.</summary>
    Task UninstallPluginAsync(PluginDescriptor descriptor);
}

/// <summary>The plugins the host loaded in this run and the database their migrations run against.</summary>
public class PluginsInfo
{
    public List<PluginDescriptor> Descriptors { get; } = new();
    public string ConnectionString { get; set; }
}

public class PluginService(PluginsInfo info, IServiceProvider serviceProvider, ILogger logger) : IPluginService
{
    public Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName) where TPlugin : class, IPlugin =>
        Task.FromResult(info.Descriptors.FirstOrDefault(d => string.Equals(d.SystemName, systemName, StringComparison.OrdinalIgnoreCase)
            && typeof(TPlugin).IsAssignableFrom(d.PluginType)));

    public Task<IList<PluginDescriptor>> GetPluginDescriptorsAsync<TPlugin>(bool installedOnly = true) where TPlugin : class, IPlugin =>
        info.Descriptors.Where(d => (!installedOnly || d.Installed) && typeof(TPlugin).IsAssignableFrom(d.PluginType))
            .OrderBy(d => d.DisplayOrder).ToListResult();

    private IPlugin Resolve(PluginDescriptor descriptor)
    {
        var plugin = (IPlugin)serviceProvider.GetRequiredService(descriptor.PluginType);
        plugin.PluginDescriptor = descriptor;
        return plugin;
    }

    public async Task InstallPluginAsync(PluginDescriptor descriptor)
    {
        if (descriptor.Installed)
            return;
        MigrationManager.ApplyUpMigrations(info.ConnectionString, descriptor.ReferencedAssembly);
        await Resolve(descriptor).InstallAsync();
        descriptor.Installed = true;
        await logger.InformationAsync($"Plugin {descriptor.SystemName} {descriptor.Version} ({descriptor.FriendlyName}) installed");
    }

    public async Task UninstallPluginAsync(PluginDescriptor descriptor)
    {
        if (!descriptor.Installed)
            return;
        await Resolve(descriptor).UninstallAsync();
        serviceProvider.GetRequiredService<InMemoryStore>().Drop(MigrationManager.ApplyDownMigrations(info.ConnectionString, descriptor.ReferencedAssembly));
        descriptor.Installed = false;
        await logger.InformationAsync($"Plugin {descriptor.SystemName} {descriptor.Version} uninstalled");
    }
}
