/*
 * Routes three storefront moments from one global MVC filter to the plugin's helpers. After
 * ShoppingCartController's AddProductToCart_Details action, it runs the cart-bundle update. Around
 * a POST to CustomerController's Login, it first stashes the posted login model and then merges
 * bundles once the result has executed. Each matching callback builds a fresh helper, so the
 * filter keeps no state of its own, and the two login steps share data only through
 * HttpContext.Items.
 */
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Controllers;
using System;

namespace Nop.Plugin.DalmeRen.BundledDiscounts.ActionFilters
{
    public class BundledDiscountsActionFilters : IActionFilter, IResultFilter
    {
        public void OnActionExecuted(ActionExecutedContext filterContext)
        {
            // The descriptor is cast directly to ControllerActionDescriptor, and matching uses the
            // exact controller type (not a derived one) and a case-sensitive action name.
            if (((ControllerActionDescriptor)filterContext.ActionDescriptor).ControllerTypeInfo == typeof(ShoppingCartController))
            {
                if (((ControllerActionDescriptor)filterContext.ActionDescriptor).ActionName.Equals("AddProductToCart_Details"))
                {
                    ShoppingCartFilterAttribute filter = new ShoppingCartFilterAttribute();
                    filter.OnActionExecutedMethod(filterContext);
                }
            }
        }

        public void OnActionExecuting(ActionExecutingContext context)
        {
            if (((ControllerActionDescriptor)context.ActionDescriptor).ControllerTypeInfo == typeof(CustomerController) &&
                ((ControllerActionDescriptor)context.ActionDescriptor).ActionName.Equals("Login"))
            {
                // Only POST is handled, so just showing the login page with GET does nothing.
                if (context.HttpContext.Request.Method == "POST")
                {
                    LoginFilterAttribute filter = new LoginFilterAttribute();
                    filter.LoginFilterOnActionExecuting(context);
                }
            }
        }

        public void OnResultExecuted(ResultExecutedContext context)
        {
            if (((ControllerActionDescriptor)context.ActionDescriptor).ControllerTypeInfo == typeof(CustomerController) &&
                ((ControllerActionDescriptor)context.ActionDescriptor).ActionName.Equals("Login"))
            {
                if (context.HttpContext.Request.Method == "POST")
                {
                    LoginFilterAttribute filter = new LoginFilterAttribute();
                    filter.LoginFilterOnResultExecuted(context);
                }
            }
        }

        public void OnResultExecuting(ResultExecutingContext context)
        {
        }
    }
}
