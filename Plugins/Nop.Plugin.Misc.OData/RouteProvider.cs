using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Plugin.Misc.OData
{
    /// <summary>
    /// Maps two fixed URLs, api/token and api/error, to the Create and AuthenticationError actions
    /// of a controller named Token. Priority orders this provider among the other route providers.
    /// </summary>
    public class RouteProvider : IRouteProvider
    {
        public void RegisterRoutes(IRouteBuilder routeBuilder)
        {
            routeBuilder.MapRoute("Nop.Plugin.Misc.OData.Token", "api/token",
                 new { controller = "Token", action = "Create" });
            routeBuilder.MapRoute("Nop.Plugin.Misc.OData.Error", "api/error",
                 new { controller = "Token", action = "AuthenticationError" });
        }
        public int Priority => 1;
    }
}
