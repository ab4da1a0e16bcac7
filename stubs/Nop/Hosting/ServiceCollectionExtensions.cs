// Stand-in for nopCommerce (Nop.Web.Framework.Infrastructure.Extensions): registration of the stand-in's services.
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;

namespace Nop.Web.Framework.Infrastructure.Extensions;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the in-memory store, the repositories, every stand-in service and the host's settings classes; the
    /// schedule task check runs unless the setting ScheduleTasks:Enabled is false.
    /// </summary>
    public static IServiceCollection AddNopStandIn(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddHttpContextAccessor();
        services.AddSingleton<InMemoryStore>();
        services.AddSingleton<PluginsInfo>();
        services.AddSingleton<IStaticCacheManager, MemoryCacheManager>();
        services.AddScoped(typeof(IRepository<>), typeof(EntityRepository<>));

        services.AddSingleton<IScheduleTaskRunner, ScheduleTaskRunner>();

        //each stand-in service class, scoped, under each of its Nop interfaces
        var assembly = typeof(ServiceCollectionExtensions).Assembly;
        Type[] notServices = [typeof(ISettings), typeof(ISoftDeletedEntity), typeof(IStoreMappingSupported), typeof(IEngine)];
        foreach (var type in assembly.GetTypes().Where(t => t is { IsPublic: true, IsClass: true, IsAbstract: false, IsGenericType: false }))
        {
            var contracts = type.GetInterfaces().Where(i => i.Assembly == assembly && !i.IsGenericType && !notServices.Contains(i)).ToList();
            if (contracts.Count == 0 || services.Any(s => contracts.Contains(s.ServiceType)))
                continue;
            services.AddScoped(type);
            contracts.ForEach(contract => services.AddScoped(contract, sp => sp.GetRequiredService(type)));
        }
        if (configuration.GetValue("ScheduleTasks:Enabled", true))
            services.AddHostedService<ScheduleTaskHostedService>();

        return services.AddSettingsFrom(assembly);
    }

    /// <summary>Registers each ISettings class of the assembly as transient, loaded for the current store from the setting service.</summary>
    public static IServiceCollection AddSettingsFrom(this IServiceCollection services, Assembly assembly)
    {
        foreach (var type in assembly.GetTypes().Where(t => typeof(ISettings).IsAssignableFrom(t) && t is { IsClass: true, IsAbstract: false }))
        {
            services.AddTransient(type, sp =>
            {
                var store = sp.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().GetAwaiter().GetResult();
                return sp.GetRequiredService<ISettingService>().LoadSettingAsync(type, store?.Id ?? 0).GetAwaiter().GetResult();
            });
        }
        return services;
    }
}
