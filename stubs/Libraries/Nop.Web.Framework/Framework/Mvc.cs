// Stand-in for the host's MVC helpers: antiforgery and form-value filters, view components, widget zones, UI events.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ViewComponents;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>
    /// Checks the antiforgery token of a posted admin form unless told to ignore it
    /// </summary>
    public class AdminAntiForgeryAttribute : TypeFilterAttribute
    {
        public AdminAntiForgeryAttribute(bool ignore = false) : base(typeof(AdminAntiForgeryFilter))
        {
            Arguments = new object[] { ignore };
        }

        private class AdminAntiForgeryFilter : IAsyncAuthorizationFilter
        {
            private readonly bool _ignore;
            private readonly IAntiforgery _antiforgery;

            public AdminAntiForgeryFilter(bool ignore, IAntiforgery antiforgery)
            {
                _ignore = ignore;
                _antiforgery = antiforgery;
            }

            public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
            {
                var method = context.HttpContext.Request.Method;
                if (_ignore || HttpMethods.IsGet(method) || HttpMethods.IsHead(method) || HttpMethods.IsOptions(method) || HttpMethods.IsTrace(method))
                    return;
                try
                {
                    await _antiforgery.ValidateRequestAsync(context.HttpContext);
                }
                catch (AntiforgeryValidationException)
                {
                    context.Result = new BadRequestResult();
                }
            }
        }
    }
}

namespace Nop.Web.Framework.Controllers
{
    /// <summary>
    /// Selects an action only for a posted form that holds one of the named fields (the pressed submit button)
    /// </summary>
    public class FormValueRequiredAttribute : ActionMethodSelectorAttribute
    {
        private readonly string[] _submitButtonNames;

        public FormValueRequiredAttribute(params string[] submitButtonNames)
        {
            _submitButtonNames = submitButtonNames;
        }

        public override bool IsValidForRequest(RouteContext routeContext, Microsoft.AspNetCore.Mvc.Abstractions.ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            return HttpMethods.IsPost(request.Method) && request.HasFormContentType
                && _submitButtonNames.Any(name => request.Form.Keys.Any(key => key.Equals(name, StringComparison.InvariantCultureIgnoreCase)));
        }
    }
}

namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent
    {
        /// <summary>
        /// The view with its model; a prepared model is first published (ModelPreparedEvent) so that consumers may change it
        /// </summary>
        public new ViewViewComponentResult View<TModel>(string viewName, TModel model)
        {
            if (model is Nop.Web.Framework.Models.BaseNopModel nopModel)
                HttpContext.RequestServices.GetRequiredService<Nop.Services.Events.IEventPublisher>()
                    .Publish(new Nop.Web.Framework.Events.ModelPreparedEvent<Nop.Web.Framework.Models.BaseNopModel>(nopModel));
            return base.View(viewName, model);
        }

        public new ViewViewComponentResult View<TModel>(TModel model)
        {
            return View(null, model);
        }
    }
}

namespace Nop.Web.Framework.Infrastructure
{
    public static class AdminWidgetZones
    {
        public const string ProductDetailsBlock = "admin_product_details_block";
    }
}

namespace Nop.Web.Framework.Events
{
    /// <summary>
    /// Published when a model has been prepared for a view
    /// </summary>
    public class ModelPreparedEvent<T>
    {
        public ModelPreparedEvent(T model)
        {
            Model = model;
        }

        public T Model { get; }
    }

    /// <summary>
    /// Published when an admin tab strip is rendered; consumers add blocks to render after it
    /// </summary>
    public class AdminTabStripCreated
    {
        public AdminTabStripCreated(string tabStripName)
        {
            TabStripName = tabStripName;
        }

        public string TabStripName { get; }

        public IList<IHtmlContent> BlocksToRender { get; } = new List<IHtmlContent>();
    }
}

namespace Nop.Web.Framework.UI
{
    /// <summary>
    /// The plug-ins import this namespace; none of its members are called
    /// </summary>
    internal static class NamespaceMarker
    {
    }
}

namespace Nop.Web.Framework.Extensions
{
    /// <summary>
    /// The plug-ins import this namespace; none of its members are called
    /// </summary>
    internal static class NamespaceMarker
    {
    }
}
