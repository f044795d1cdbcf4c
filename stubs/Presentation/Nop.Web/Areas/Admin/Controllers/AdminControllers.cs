// Stand-in for the host's admin area: home page with the menu, and the plug-in list with install and uninstall.
using System;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Menu;
using Nop.Web.Framework.Mvc.Filters;

namespace Nop.Web.Areas.Admin.Controllers
{
    [Area(AreaNames.Admin)]
    [AuthorizeAdmin]
    public partial class HomeController : BaseController
    {
        private readonly IPluginService _pluginService;

        public HomeController(IPluginService pluginService)
        {
            _pluginService = pluginService;
        }

        public virtual IActionResult Index()
        {
            // Only a Home node with a Local plugins child; nopCommerce builds the admin menu from
            // its full site map before each IAdminMenuPlugin adds to it.
            var rootNode = new SiteMapNode { SystemName = "Home", Title = "Home", Visible = true };
            rootNode.ChildNodes.Add(new SiteMapNode { SystemName = "Local plugins", Title = "Local plugins", ControllerName = "Plugin", ActionName = "List", Visible = true });
            foreach (var plugin in _pluginService.GetPlugins<IAdminMenuPlugin>())
                plugin.ManageSiteMap(rootNode);
            return View(rootNode);
        }
    }

    [Area(AreaNames.Admin)]
    [AuthorizeAdmin]
    public partial class PluginController : BaseController
    {
        private readonly IPluginService _pluginService;
        private readonly IPermissionService _permissionService;

        public PluginController(IPluginService pluginService, IPermissionService permissionService)
        {
            _pluginService = pluginService;
            _permissionService = permissionService;
        }

        public virtual IActionResult List()
        {
            if (!_permissionService.Authorize(StandardPermissionProvider.ManagePlugins))
                return AccessDeniedView();
            return View(_pluginService.GetPluginDescriptors<IPlugin>(LoadPluginsMode.All).ToList());
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public virtual IActionResult Install(string systemName)
        {
            return Change(systemName, true);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public virtual IActionResult Uninstall(string systemName)
        {
            return Change(systemName, false);
        }

        protected virtual IActionResult Change(string systemName, bool install)
        {
            if (!_permissionService.Authorize(StandardPermissionProvider.ManagePlugins))
                return AccessDeniedView();
            var descriptor = _pluginService.GetPluginDescriptorBySystemName<IPlugin>(systemName, LoadPluginsMode.All)
                ?? throw new ArgumentException("No plugin with the system name " + systemName);
            if (descriptor.Installed != install)
            {
                var plugin = descriptor.Instance<IPlugin>();
                if (install)
                    plugin.Install();
                else
                    plugin.Uninstall();
                _pluginService.MarkPluginInstalled(systemName, install);
            }
            return RedirectToAction("List");
        }
    }
}
