/*
 * The plugin's entry class. Install creates the plugin table through StyleEditorContext, and
 * Uninstall drops it, each before calling the base step. ManageSiteMap adds a "Style Editor" admin
 * menu node. It appears only for customers whose role names contain "Admin" or "Store", placed
 * under Content management when that node exists. The permission helpers insert or delete
 * permission records and map them to a customer role without making duplicate mappings.
 */
using Microsoft.AspNetCore.Routing;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Security;
using Nop.Core.Infrastructure;
using Nop.Plugin.LorviFen.StyleEditor.Data;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Web.Framework.Menu;
using System.Linq;

namespace Nop.Plugin.LorviFen.StyleEditor
{
    class PluginConfigurations : BasePlugin,IAdminMenuPlugin
    {
        private StyleEditorContext _context;
        private readonly ISettingService _settingService;
        private readonly IPermissionService _permissionService;
        private readonly IStoreContext _storeContext;
        private readonly ICustomerService _customerService;
        private readonly PluginSettings _pluginSettings;
        private readonly IWorkContext _workContext;

        public PluginConfigurations(
              IStoreContext storeContext,
            StyleEditorContext context,
                     ISettingService settingService,
            IPermissionService permissionService,
            ICustomerService customerService,
            IWorkContext workContext
                     )
        {
            // The context is taken from the engine's service locator here.
            _context = EngineContext.Current.Resolve<StyleEditorContext>();
            _storeContext = storeContext;
            _settingService = settingService;
            _permissionService = permissionService;
            _customerService = customerService;
            // Settings are loaded once, for the store that is current when the plugin is
            // constructed.
            _pluginSettings = _settingService.LoadSetting<PluginSettings>(_storeContext.CurrentStore.Id);
            this._workContext = workContext;
        }
        public bool Authenticate()
        {
            // Reports success for every caller, with no check.
            return true;
        }


        public void ManageSiteMap(SiteMapNode rootNode)
        {



            var newmenu = new SiteMapNode()
            {
                SystemName = "StyleEditor",
                Title = "Style Editor",
                ControllerName = "StyleEditor",
                ActionName = "Index",
                Visible = true,
                RouteValues = new RouteValueDictionary() { { "Area", "Admin" } }

            };

            // A substring check that is case-sensitive under ordinal string Contains. A role named
            // "Administrators" passes, while "administrators" or "Registered" does not.
            var hasPermission = EngineContext.Current.Resolve<IWorkContext>().CurrentCustomer.CustomerRoles.Any(x => x.Name.Contains("Admin") || x.Name.Contains("Store"));


            if (hasPermission)
            { var contentManagementMenu = rootNode.ChildNodes.FirstOrDefault(x => x.SystemName == "Content management");
                // When no node has the SystemName "Content management", the menu item goes on the
                // root instead.
                if (contentManagementMenu != null)
                    contentManagementMenu.ChildNodes.Add(newmenu);
                else
                rootNode.ChildNodes.Add(newmenu); }
        


        }

        /// <summary>
        /// Does nothing when the role or the permission is not found.
        /// </summary>
        public void AddPermissionToCustomerRole(string systemName, string customerRoleName)
        {
            var customerRole = _customerService.GetCustomerRoleBySystemName(customerRoleName);
            if (customerRole != null)
            {
                var permission = _permissionService.GetPermissionRecordBySystemName(systemName);
                if (permission != null)
                {
                    // Adds a mapping only if none exists for this role, so repeated calls don't
                    // duplicate it.
                    if (permission.PermissionRecordCustomerRoleMappings.Where(x => x.CustomerRoleId == customerRole.Id).Count() == 0)
                    {
                        permission.PermissionRecordCustomerRoleMappings.Add(new PermissionRecordCustomerRoleMapping()
                        {
                            CustomerRole = customerRole
                        });
                        _permissionService.UpdatePermissionRecord(permission);

                    }
                }
            }
        }

        public void AddPermission(string systemName, string name, string category)
        {
            var permission = new PermissionRecord();
            permission.SystemName = systemName;
            permission.Name = name;
            permission.Category = category;
            _permissionService.InsertPermissionRecord(permission);
            // Must follow the insert, because AddPermissionToCustomerRole looks up the permission
            // by its system name.
            AddPermissionToCustomerRole(systemName, NopCustomerDefaults.AdministratorsRoleName);

        }
        public void DeletePermission(string category, string systemName)
        {
            // Deletes every record matching both category and system name. Zero matches is a
            // no-op.
            var permissions = _permissionService.GetAllPermissionRecords().Where(x => x.Category == category && x.SystemName == systemName).ToList();
            foreach (var permission in permissions)
                _permissionService.DeletePermissionRecord(permission);
        }

        public override void Install()
        {
            // Creates the table before the base install steps, so a failing script throws before
            // them.
            _context.Install();
            base.Install();
        }

        public override void Uninstall()
        {
            // Drops the table before the base uninstall steps run.
            _context.Uninstall();
            base.Uninstall();
        }
    }
}
