// Stand-in for nopCommerce (Nop.Web.Framework.Mvc.Routing): route registration of plugins.
using Microsoft.AspNetCore.Routing;

namespace Nop.Web.Framework.Mvc.Routing;

public interface IRouteProvider
{
    void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);
    int Priority { get; }
}
