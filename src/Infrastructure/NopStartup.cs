using MelveVo.Plugin.Marketplace.Ebay.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.Ebay.Logger;
using MelveVo.Plugin.Marketplace.Ebay.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Marketplace.Ebay.Infrastructure;

/// <summary>
/// Represents the object for the configuring services on application startup
/// </summary>
public class NopStartup : INopStartup
{
    /// <summary>
    /// Add and configure any of the middleware
    /// </summary>
    /// <param name="services">Collection of service descriptors</param>
    /// <param name="configuration">Configuration of the application</param>
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddHttpClient<EbayHttpClient>();
        services.AddScoped<EbayAccountService>();
        services.AddScoped<EbayListingService>();
        services.AddScoped<EbayLogService>();
        services.AddScoped<EbayOrderService>();
        services.AddScoped<EbayListingBuilder>();
        services.AddScoped<EbaySigner>();
        services.AddScoped<EbayManager>();
        services.AddScoped<EbayModelFactory>();
        services.AddScoped<ZENDATRALogger>();
        services.AddScoped<TestDataPlugin>();
    }

    /// <summary>
    /// Configure the using of added middleware
    /// </summary>
    /// <param name="application">Builder for configuring an application's request pipeline</param>
    public void Configure(IApplicationBuilder application)
    {
    }

    /// <summary>
    /// Gets order of this startup configuration implementation
    /// </summary>
    public int Order => 3000;
}
