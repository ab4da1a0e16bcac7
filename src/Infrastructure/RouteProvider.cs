using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Marketplace.Ebay.Infrastructure;

/// <summary>
/// Represents the plugin route provider
/// </summary>
public class RouteProvider : IRouteProvider
{
    /// <summary>
    /// Register routes
    /// </summary>
    /// <param name="endpointRouteBuilder">Route builder</param>
    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
        endpointRouteBuilder.MapControllerRoute(EbayDefaults.ConfigurationRouteName, "Admin/EbayConfiguration/Configure",
            new { controller = "EbayConfiguration", action = "Configure", area = "Admin" });

        endpointRouteBuilder.MapControllerRoute(EbayDefaults.OAuthCallbackRouteName, EbayDefaults.OAuthCallbackPath,
            new { controller = "EbayOAuth", action = "Callback" });

        endpointRouteBuilder.MapControllerRoute(EbayDefaults.AccountDeletionRouteName, EbayDefaults.AccountDeletionPath,
            new { controller = "EbayNotification", action = "AccountDeletion" });
    }

    /// <summary>
    /// Gets a priority of route provider
    /// </summary>
    public int Priority => 0;
}
