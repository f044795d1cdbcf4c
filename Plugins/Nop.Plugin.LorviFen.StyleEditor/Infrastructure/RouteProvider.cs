/*
 * Maps one admin route so that URLs under Admin/StyleEditor reach the StyleEditor controller in
 * the Admin area.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Plugin.LorviFen.StyleEditor.Infrastructure
{
    #region Route Provider
    public class RouteProvider : IRouteProvider
    {
        /// <summary>
        /// Any segment after Admin/StyleEditor/ is taken as the action name on that controller.
        /// </summary>
        public void RegisterRoutes(IRouteBuilder routeBuilder)
        {
            // The action defaults to Index, so Admin/StyleEditor alone reaches
            // StyleEditorController.Index.
            routeBuilder.MapRoute("Nop.Plugin.LorviFen.StyleEditor.Index",
                  "Admin/StyleEditor/{action=Index}",
                  new { controller = "StyleEditor", area = "Admin" });
        }

        public int Priority => 100;
    }
    #endregion
}
