// Stand-in for nopCommerce (Nop.Core.Infrastructure): service locator and startup hook.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Core.Infrastructure;

public interface IEngine
{
    T Resolve<T>() where T : class;
    object Resolve(Type type);
}

/// <summary>Resolves from the current request's scope, else from the ambient scope of a task or install, else a new scope.</summary>
public class NopEngine : IEngine
{
    private static readonly AsyncLocal<IServiceProvider> _ambient = new();

    public IServiceProvider ServiceProvider { get; set; }

    /// <summary>Makes the given scope the one resolved from on this async flow.</summary>
    public static void SetAmbientScope(IServiceProvider scope) => _ambient.Value = scope;

    public T Resolve<T>() where T : class => (T)Resolve(typeof(T));

    public object Resolve(Type type)
    {
        var provider = ServiceProvider.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices
            ?? _ambient.Value
            ?? ServiceProvider.CreateScope().ServiceProvider;
        return provider.GetService(type);
    }
}

public static class EngineContext
{
    public static IEngine Current { get; } = new NopEngine();
}

/// <summary>Startup code of a plugin: services before the container is built, middleware after.</summary>
public interface INopStartup
{
    void ConfigureServices(IServiceCollection services, IConfiguration configuration);
    void Configure(IApplicationBuilder application);
    int Order { get; }
}
