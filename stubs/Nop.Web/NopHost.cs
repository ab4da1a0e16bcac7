// Stand-in for nopCommerce (Nop.Web): builds the host, loads the plugin the way nopCommerce does, installs and serves it.
using System.Reflection;
using System.Runtime.Loader;
using FluentValidation;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Events;
using Nop.Services.Plugins;
using Nop.Web.Framework.Infrastructure.Extensions;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Web;

/// <summary>
/// Host settings: CatalogFile (JSON catalogue, default catalog.json beside the host), PluginDescriptorFile (plugin.json,
/// default beside the host), DataDirectory (SQLite file of the migrations, default App_Data under the content root),
/// EbayApiUrl (eBay's hosts are sent there), ScheduleTasks:Enabled (default true), ScheduleTasks:CheckSeconds (default 5).
/// </summary>
public static class NopHost
{
    private static readonly string[] EbayHosts =
        ["api.ebay.com", "api.sandbox.ebay.com", "apiz.ebay.com", "apiz.sandbox.ebay.com", "auth.ebay.com", "auth.sandbox.ebay.com"];

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ApplicationName = typeof(NopHost).Assembly.GetName().Name,
            ContentRootPath = args.Any(a => a.Contains("contentRoot", StringComparison.OrdinalIgnoreCase)) ? null : AppContext.BaseDirectory
        });
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning).AddFilter("System.Net.Http", LogLevel.Warning);
        // Keys live only in memory, so protected cookies and tokens do not survive a restart;
        // nopCommerce keeps its keys in files under App_Data.
        builder.Services.AddDataProtection().UseEphemeralDataProtectionProvider();
        var configuration = builder.Configuration;
        var services = builder.Services;

        var descriptor = LoadDescriptor(configuration["PluginDescriptorFile"] ?? Path.Combine(AppContext.BaseDirectory, "plugin.json"));
        var pluginTypes = descriptor?.ReferencedAssembly.GetTypes().Where(t => t is { IsClass: true, IsAbstract: false }).ToList() ?? [];
        T[] Create<T>() => pluginTypes.Where(typeof(T).IsAssignableFrom).Select(t => (T)Activator.CreateInstance(t)).ToArray();

        services.AddNopStandIn(configuration);
        var mvc = services.AddControllersWithViews(options =>
        {
            options.Filters.Add<ValidationFilter>();
            options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true;
        });
        if (descriptor != null)
        {
            var assembly = descriptor.ReferencedAssembly;
            mvc.ConfigureApplicationPartManager(manager =>
            {
                foreach (var part in ApplicationPartFactory.GetApplicationPartFactory(assembly).GetApplicationParts(assembly))
                {
                    if (!manager.ApplicationParts.Any(p => p.GetType() == part.GetType() && p.Name == part.Name))
                        manager.ApplicationParts.Add(part);
                }
            });
            descriptor.PluginType = pluginTypes.SingleOrDefault(typeof(BasePlugin).IsAssignableFrom);
            if (descriptor.PluginType != null)
                services.AddScoped(descriptor.PluginType);
            foreach (var type in pluginTypes)
            {
                foreach (var contract in type.GetInterfaces().Where(i => i.IsGenericType
                    && (i.GetGenericTypeDefinition() == typeof(IConsumer<>) || i.GetGenericTypeDefinition() == typeof(IValidator<>))))
                    services.AddScoped(contract, type);
            }
            services.AddSettingsFrom(assembly);
        }

        var startups = Create<INopStartup>().OrderBy(s => s.Order).ToList();
        startups.ForEach(startup => startup.ConfigureServices(services, configuration));

        if (Uri.TryCreate(configuration["EbayApiUrl"], UriKind.Absolute, out var ebayApi))
            services.ConfigureHttpClientDefaults(client => client.AddHttpMessageHandler(() => new EbayRedirectHandler(ebayApi)));

        var app = builder.Build();
        ((NopEngine)EngineContext.Current).ServiceProvider = app.Services;

        var dataDirectory = configuration["DataDirectory"] ?? Path.Combine(builder.Environment.ContentRootPath, "App_Data");
        Directory.CreateDirectory(dataDirectory);
        // Each run gets a fresh, uniquely named SQLite file that is deleted when the host stops,
        // so no data carries over between runs, unlike nopCommerce's configured database.
        var database = Path.Combine(dataDirectory, $"nop-{Guid.NewGuid():N}.sqlite");
        app.Lifetime.ApplicationStopped.Register(() =>
        {
            SqliteConnection.ClearAllPools();
            File.Delete(database);
        });
        var plugins = app.Services.GetRequiredService<PluginsInfo>();
        plugins.ConnectionString = $"Data Source={database}";
        if (descriptor != null)
            plugins.Descriptors.Add(descriptor);

        var catalog = configuration["CatalogFile"] ?? Path.Combine(AppContext.BaseDirectory, "catalog.json");
        LoadCatalog(app.Services.GetRequiredService<InMemoryStore>(), Path.GetFullPath(catalog, builder.Environment.ContentRootPath),
            new[] { typeof(BaseEntity).Assembly, descriptor?.ReferencedAssembly }.Where(a => a != null));

        if (ebayApi != null)
        {
            app.Use(async (context, next) =>
            {
                context.Response.OnStarting(() =>
                {
                    if (Uri.TryCreate(context.Response.Headers.Location.ToString(), UriKind.Absolute, out var location) && EbayHosts.Contains(location.Host))
                        context.Response.Headers.Location = Rewrite(location, ebayApi).AbsoluteUri;
                    return Task.CompletedTask;
                });
                await next();
            });
        }
        startups.ForEach(startup => startup.Configure(app));
        foreach (var routeProvider in Create<IRouteProvider>().OrderByDescending(r => r.Priority))
            routeProvider.RegisterRoutes(app);
        app.MapControllerRoute("areaRoute", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
        app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");

        // The plugin is installed on every start because the database is new each time;
        // nopCommerce installs a plugin only when an admin asks for it.
        if (descriptor?.PluginType != null)
        {
            using var scope = app.Services.CreateScope();
            NopEngine.SetAmbientScope(scope.ServiceProvider);
            scope.ServiceProvider.GetRequiredService<IPluginService>().InstallPluginAsync(descriptor).GetAwaiter().GetResult();
            NopEngine.SetAmbientScope(null);
        }

        return app;
    }

    /// <summary>Reads plugin.json and finds its assembly (loaded through the project reference, else beside the descriptor).</summary>
    private static PluginDescriptor LoadDescriptor(string file)
    {
        if (!File.Exists(file))
            return null;
        var descriptor = JsonConvert.DeserializeObject<PluginDescriptor>(File.ReadAllText(file));
        var name = Path.GetFileNameWithoutExtension(descriptor.FileName);
        var directory = Path.GetDirectoryName(Path.GetFullPath(file));
        descriptor.ReferencedAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
            ?? (Path.GetFullPath(AppContext.BaseDirectory).TrimEnd('/') == directory
                ? Assembly.Load(new AssemblyName(name))
                : AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.Combine(directory, descriptor.FileName)));
        return descriptor;
    }

    /// <summary>Puts the catalogue's entities in the store: {"EntityTypeName": [ {...}, ... ], ...}, keeping their Ids.</summary>
    private static void LoadCatalog(InMemoryStore store, string file, IEnumerable<Assembly> assemblies)
    {
        if (!File.Exists(file))
            return;
        var types = assemblies.SelectMany(a => a.GetTypes()).Where(t => typeof(BaseEntity).IsAssignableFrom(t) && !t.IsAbstract)
            .GroupBy(t => t.Name).ToDictionary(g => g.Key, g => g.First());
        foreach (var (name, rows) in JObject.Parse(File.ReadAllText(file)))
        {
            var type = types.GetValueOrDefault(name) ?? throw new InvalidOperationException($"{file}: no entity type named {name}");
            store.Load(type, rows!.Select(row => (BaseEntity)row.ToObject(type)));
        }
    }

    private static Uri Rewrite(Uri uri, Uri target) =>
        new UriBuilder(target) { Path = target.AbsolutePath.TrimEnd('/') + uri.AbsolutePath, Query = uri.Query.TrimStart('?') }.Uri;

    /// <summary>Sends requests for eBay's hosts to the eBay stand-in (path and query kept; the original host in X-Forwarded-Host).</summary>
    private sealed class EbayRedirectHandler(Uri target) : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.RequestUri is { } uri && EbayHosts.Contains(uri.Host))
            {
                request.Headers.TryAddWithoutValidation("X-Forwarded-Host", uri.Host);
                request.RequestUri = Rewrite(uri, target);
            }
            return base.SendAsync(request, cancellationToken);
        }
    }

    /// <summary>Runs the plugin's FluentValidation validator of each action argument, as nopCommerce's auto-validation does.</summary>
    private sealed class ValidationFilter : IAsyncActionFilter
    {
        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            foreach (var argument in context.ActionArguments.Values.Where(a => a != null))
            {
                var validatorType = typeof(IValidator<>).MakeGenericType(argument.GetType());
                if (context.HttpContext.RequestServices.GetService(validatorType) is not IValidator validator)
                    continue;
                var result = await validator.ValidateAsync(new ValidationContext<object>(argument));
                foreach (var error in result.Errors)
                    context.ModelState.AddModelError(error.PropertyName, error.ErrorMessage);
            }
            await next();
        }
    }
}
