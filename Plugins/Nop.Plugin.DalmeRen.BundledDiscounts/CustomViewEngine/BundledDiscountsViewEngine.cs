using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc.Razor;


namespace Nop.Plugin.DalmeRen.BundledDiscounts.CustomViewEngine
{
    /// <summary>
    /// View location expander for the plugin's views
    /// </summary>
    public class BundledDiscountsViewEngine : IViewLocationExpander
    {
        /// <summary>
        /// Invoked by a <see cref=" Microsoft.AspNetCore.Mvc.Razor.RazorViewEngine"/> to determine the values that would be consumed by this instance
        /// of <see cref="IViewLocationExpander"/>.  
        /// </summary>
        /// <param name="context">The <see cref="ViewLocationExpanderContext"/>.</param>
        public void PopulateValues(ViewLocationExpanderContext context)
        {
            // Requests in the Api area skip theme lookup, so no theme value is stored and the
            // expansion below leaves their view locations unchanged.
            if (context.AreaName != null && context.AreaName.Equals("Api"))
            {
                return;
            }
            // The theme context is resolved per request from the request services, because the
            // working theme can differ between requests and stores.
            var themeProvider = context.ActionContext.HttpContext.RequestServices.GetService(typeof(Nop.Web.Framework.Themes.IThemeContext))
                         as Nop.Web.Framework.Themes.IThemeContext;
            // The theme name becomes part of the view cache key, so each theme gets its own
            // resolved view locations.
            context.Values["theme"] = themeProvider.WorkingThemeName;
        }
        /// <summary>
        /// Used to transform <paramref name="viewLocations"/>.
        /// </summary>
        /// <param name="context">The <see cref="ViewLocationExpanderContext"/>.</param>
        /// <param name="viewLocations">The sequence of view locations to transform.</param>
        /// <returns>The transformed view locations.</returns>
        public IEnumerable<string> ExpandViewLocations(ViewLocationExpanderContext context, IEnumerable<string> viewLocations)
        {
            string theme;
            // Only the PromotionsBundled view outside any area is redirected; every other view
            // keeps the default search order.
            if (context.Values.TryGetValue("theme", out theme) && context.AreaName == null && context.ViewName == "PromotionsBundled")
            {
                // The theme-specific folder is searched first, then the plugin's own Views folder,
                // then the default locations, so a theme can override the plugin view.
                viewLocations = new[] { "/Plugins/DalmeRen.BundledDiscounts/Themes/" + theme + "/Views/{0}.cshtml","~/Plugins/DalmeRen.BundledDiscounts/Views/{0}.cshtml" }//Adding in Themes Path Location

                                    .Concat(viewLocations);
            }
            return viewLocations;
        }
    }
}
