// Stand-in for the host's Nop.Web.Framework: controllers, filters, menu, routing, models, validators, themes.
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using FluentValidation;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewEngines;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Localization;
using Nop.Services.Security;

namespace Nop.Web.Framework.Controllers
{
    public static class AreaNames
    {
        public const string Admin = "Admin";
    }

    public abstract class BaseController : Controller
    {
        /// <summary>
        /// Access denied view: the host's login page for guests, 403 for the signed-in
        /// </summary>
        protected virtual IActionResult AccessDeniedView()
        {
            // Guests go to the login page and signed-in users get 403; the host's controller
            // instead redirects to its Security/AccessDenied page with the current URL.
            if (User?.Identity?.IsAuthenticated != true)
                return RedirectToAction("Login", "Customer", new { area = "", returnUrl = Request.Path + Request.QueryString });
            return StatusCode(StatusCodes.Status403Forbidden, "You do not have permission to perform the selected operation.");
        }

        /// <summary>
        /// The HTML of a view component, rendered within this request
        /// </summary>
        protected virtual string RenderViewComponentToString(string componentName, object arguments = null)
        {
            var helper = HttpContext.RequestServices.GetRequiredService<IViewComponentHelper>();
            using var writer = new System.IO.StringWriter();
            var viewContext = new ViewContext(ControllerContext, new EmptyView(), ViewData, TempData, writer, new HtmlHelperOptions());
            ((IViewContextAware)helper).Contextualize(viewContext);
            helper.InvokeAsync(componentName, arguments).GetAwaiter().GetResult().WriteTo(writer, System.Text.Encodings.Web.HtmlEncoder.Default);
            return writer.ToString();
        }

        private class EmptyView : IView
        {
            public string Path => string.Empty;

            public System.Threading.Tasks.Task RenderAsync(ViewContext context) => System.Threading.Tasks.Task.CompletedTask;
        }
    }

    public abstract class BasePluginController : BaseController
    {
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>
    /// Admin area access: the customer needs the AccessAdminPanel permission
    /// </summary>
    public class AuthorizeAdminAttribute : TypeFilterAttribute
    {
        public AuthorizeAdminAttribute(bool ignore = false) : base(typeof(AuthorizeAdminFilter))
        {
            Arguments = new object[] { ignore };
        }

        private class AuthorizeAdminFilter : IAuthorizationFilter
        {
            private readonly bool _ignore;
            private readonly IPermissionService _permissionService;

            public AuthorizeAdminFilter(bool ignore, IPermissionService permissionService)
            {
                _ignore = ignore;
                _permissionService = permissionService;
            }

            public void OnAuthorization(AuthorizationFilterContext context)
            {
                // Only this attribute's own ignore flag counts here. The host's filter also lets
                // an AuthorizeAdmin(true) on the action override one on the controller, and it
                // answers a failed check with a ChallengeResult rather than the 403 or login
                // redirect below.
                if (_ignore || _permissionService.Authorize(StandardPermissionProvider.AccessAdminPanel))
                    return;
                context.Result = context.HttpContext.User?.Identity?.IsAuthenticated == true
                    ? (IActionResult)new StatusCodeResult(StatusCodes.Status403Forbidden)
                    : new RedirectToActionResult("Login", "Customer", new { area = "", returnUrl = context.HttpContext.Request.Path.ToString() });
            }
        }
    }
}

namespace Nop.Web.Framework.Mvc
{
    public class NullJsonResult : JsonResult
    {
        public NullJsonResult() : base(null)
        {
        }
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public interface IRouteProvider
    {
        void RegisterRoutes(IRouteBuilder routeBuilder);

        int Priority { get; }
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>
    /// Display name read from the locale resources
    /// </summary>
    public class NopResourceDisplayNameAttribute : System.ComponentModel.DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey)
        {
            ResourceKey = resourceKey;
        }

        public string ResourceKey { get; set; }

        public override string DisplayName =>
            EngineContext.Current.Resolve<ILocalizationService>()?.GetResource(ResourceKey) ?? ResourceKey;
    }
}

namespace Nop.Web.Framework.Models
{
    public partial class BaseNopModel
    {
        public Dictionary<string, object> CustomProperties { get; set; } = new Dictionary<string, object>();
    }

    public partial class BaseNopEntityModel : BaseNopModel
    {
        public virtual int Id { get; set; }
    }
}

namespace Nop.Web.Framework.Validators
{
    public abstract class BaseNopValidator<TModel> : AbstractValidator<TModel> where TModel : class
    {
    }
}

namespace Nop.Web.Framework.Themes
{
    public interface IThemeContext
    {
        string WorkingThemeName { get; set; }
    }
}

namespace Nop.Web.Framework.Menu
{
    public class SiteMapNode
    {
        public string SystemName { get; set; }
        public string Title { get; set; }
        public string ControllerName { get; set; }
        public string ActionName { get; set; }
        public RouteValueDictionary RouteValues { get; set; }
        public string Url { get; set; }
        public IList<SiteMapNode> ChildNodes { get; set; } = new List<SiteMapNode>();
        public string IconClass { get; set; }
        public bool Visible { get; set; }
        public bool OpenUrlInNewTab { get; set; }
    }

    public interface IAdminMenuPlugin : Nop.Services.Plugins.IPlugin
    {
        void ManageSiteMap(SiteMapNode rootNode);
    }
}

namespace Nop.Web.Framework.Infrastructure.Extensions
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// The host's database: here the SQLite file that every context shares
        /// </summary>
        public static void UseSqlServerWithLazyLoading(this DbContextOptionsBuilder optionsBuilder, IServiceCollection services)
        {
            // Uses SQLite with the shared connection string, without lazy-loading proxies, and
            // ignores the services argument; the host builds a SQL Server connection with lazy
            // loading here.
            optionsBuilder.UseSqlite(DataSettingsManager.ConnectionString);
        }

        /// <summary>
        /// Registers a plug-in's context as a named IDbContext for the plug-in's repositories
        /// </summary>
        public static void RegisterPluginDataContext<TContext>(this ContainerBuilder builder, string contextName) where TContext : DbContext, IDbContext
        {
            builder.Register<IDbContext>(context => context.Resolve<TContext>()).Named<IDbContext>(contextName).InstancePerLifetimeScope();
        }
    }
}
