using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Plugin.DalmeRen.BundledDiscounts
{
    public partial class RouteProvider : IRouteProvider
    {
        /// <summary>
        /// Register routes
        /// </summary>
        /// <param name="routeBuilder">Route builder</param>
        public void RegisterRoutes(IRouteBuilder routeBuilder)
        {
            // The admin menu and the plugin list's configure link both open this URL.
            routeBuilder.MapRoute("Plugin.DalmeRen.BundledDiscounts.Configure", "Admin/AdminEmail/ManageBundledDiscounts",
                new { controller = "BundledDiscounts", action = "Configure", area = AreaNames.Admin });
        }

        /// <summary>
        /// Gets a priority of route provider
        /// </summary>
        public int Priority => 1001;
    }
}
