// Stand-in for the host's widget zone: renders the view components of the active widget plug-ins that ask for the zone.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Cms;
using Nop.Services.Cms;
using Nop.Services.Plugins;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Models;
using Nop.Web.Models.Cms;

namespace Nop.Web.Models.Cms
{
    public partial class RenderWidgetModel : BaseNopModel
    {
        public string WidgetViewComponentName { get; set; }
        public object WidgetViewComponentArguments { get; set; }
    }
}

namespace Nop.Web.Components
{
    public class WidgetViewComponent : NopViewComponent
    {
        private readonly IPluginService _pluginService;
        private readonly WidgetSettings _widgetSettings;

        public WidgetViewComponent(IPluginService pluginService, WidgetSettings widgetSettings)
        {
            _pluginService = pluginService;
            _widgetSettings = widgetSettings;
        }

        public IViewComponentResult Invoke(string widgetZone, object additionalData = null)
        {
            // Filters by the active-widget setting alone, with no cache and no store or
            // customer-role limits, which nopCommerce's widget loading applies.
            var model = _pluginService.GetPlugins<IWidgetPlugin>()
                .Where(p => _widgetSettings.ActiveWidgetSystemNames.Contains(p.PluginDescriptor.SystemName, StringComparer.InvariantCultureIgnoreCase)
                    && p.GetWidgetZones().Contains(widgetZone, StringComparer.InvariantCultureIgnoreCase))
                .Select(p => new RenderWidgetModel
                {
                    WidgetViewComponentName = p.GetWidgetViewComponentName(widgetZone),
                    WidgetViewComponentArguments = new { widgetZone, additionalData }
                }).ToList();
            return model.Any() ? View(model) : (IViewComponentResult)Content(string.Empty);
        }
    }
}
