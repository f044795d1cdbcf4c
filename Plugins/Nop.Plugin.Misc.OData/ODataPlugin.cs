/*
 * Installs, removes and configures the OData plugin within the nopCommerce plugin framework.
 * Install seeds the token settings with a random signing key, creates the plugin's database
 * objects through its own object context, registers its locale strings and permissions, and then
 * lets the base class finish. Uninstall takes these steps back in reverse order: permissions
 * first, then database objects, then the base class. ManageSiteMap builds the admin menu entry,
 * and its titles come from locale strings that InstallStringResources writes during install. All
 * collaborators arrive through the constructor and are kept in read-only fields.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Routing;
using Nop.Core;
using Nop.Plugin.Misc.OData.Data;
using Nop.Plugin.Misc.OData.Security;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Web.Framework.Menu;

namespace Nop.Plugin.Misc.OData
{
    public class ODataPlugin : BasePlugin, IMiscPlugin, IAdminMenuPlugin
    {
        #region Fields

        /// <summary>
        /// Settings as injected at construction; Install writes fresh values through
        /// _settingService rather than through this instance.
        /// </summary>
        private readonly ODataSettings _oDataSettings;
        /// <summary>
        /// Plugin's dedicated database context, used here only to create and drop its database
        /// objects at install and uninstall.
        /// </summary>
        private readonly ODataCustomerObjectContext _objectContext;
        private readonly ISettingService _settingService;
        private readonly ILocalizationService _localizationService;       
        private readonly IWorkContext _workContext;
        private readonly IPermissionService _permissionService;
        private readonly IWebHelper _webHelper;

        #endregion

        #region Ctr

        public ODataPlugin(ODataSettings oDataSettings,
            ODataCustomerObjectContext objectContext,
            ISettingService settingService, ILocalizationService localizationService,
            IWorkContext workContext, IPermissionService permissionService, 
            IWebHelper webHelper)
        {
            this._oDataSettings = oDataSettings;
            this._objectContext = objectContext;
            this._settingService = settingService;
            this._localizationService = localizationService;
            this._workContext = workContext;
            this._permissionService = permissionService;
            this._webHelper = webHelper;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Adds or updates every locale string the plugin uses, all keyed under the
        /// Nop.Plugin.Misc.OData prefix, so running it again overwrites existing values instead of
        /// adding duplicates.
        /// </summary>
        public void InstallStringResources()
        {
            //locales
            _localizationService.AddOrUpdatePluginLocaleResource("Nop.Plugin.Misc.OData.SecretKey", "Token - Secret Key");
            // The key with the .Min suffix holds the validation message for the secret key's
            // 16-character minimum length.
            _localizationService.AddOrUpdatePluginLocaleResource("Nop.Plugin.Misc.OData.SecretKey.Min", "Secret Key - The minimum length is 16 characters");
            _localizationService.AddOrUpdatePluginLocaleResource("Nop.Plugin.Misc.OData.Issuer", "Token - Issuer");
            _localizationService.AddOrUpdatePluginLocaleResource("Nop.Plugin.Misc.OData.Audience", "Token - Audience");
            _localizationService.AddOrUpdatePluginLocaleResource("Nop.Plugin.Misc.OData.ExpiryInMinutes", "Token - ExpiryInMinutes");
            _localizationService.AddOrUpdatePluginLocaleResource("Nop.Plugin.Misc.OData.Password", "Password");
            _localizationService.AddOrUpdatePluginLocaleResource("Nop.Plugin.Misc.OData.UserName", "User name");
            _localizationService.AddOrUpdatePluginLocaleResource("Nop.Plugin.Misc.OData.CustomerId", "Customer");
            _localizationService.AddOrUpdatePluginLocaleResource("Nop.Plugin.Misc.OData.ValidateIssuer", "Validate issuer");
            _localizationService.AddOrUpdatePluginLocaleResource("Nop.Plugin.Misc.OData.ValidateAudience", "Validate audience");
            // Tells administrators that changed settings take effect only after an application
            // restart.
            _localizationService.AddOrUpdatePluginLocaleResource("Nop.Plugin.Misc.OData.Save", "Changing the settings will be available after restarting the application");
            _localizationService.AddOrUpdatePluginLocaleResource("Nop.Plugin.Misc.OData.Configuration", "Configuration");
            _localizationService.AddOrUpdatePluginLocaleResource("Nop.Plugin.Misc.OData.Help", "Help");
            _localizationService.AddOrUpdatePluginLocaleResource("Nop.Plugin.Misc.OData.Trial", "Trial version");
            _localizationService.AddOrUpdatePluginLocaleResource("Nop.Plugin.Misc.OData.BuyFullVersion", "Buy full version");
            _localizationService.AddOrUpdatePluginLocaleResource("Nop.Plugin.Misc.OData.email", "Email");
        }

        #endregion
        
        #region Methods

        /// <summary>
        /// Issuer and audience validation stay false because the initializer leaves those booleans
        /// at their default, and the 32 random bytes encode to a 44-character Base64 key, well
        /// above the 16-character minimum. Every setup step runs before base.Install.
        /// </summary>
        public override void Install()
        {
            //Define initial settings
            var settings = new ODataSettings()
            {
                Audience = "Audience",
                ExpiryInMinutes = 60,
                Issuer = "Issuer",
                SecretKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            };            

            // The default key is random, so no token can be signed with a key known beforehand.
            _settingService.SaveSetting(settings);

            _objectContext.Install();

            //locales
            InstallStringResources();

            // Registers the permissions defined by ODataPermissionProvider with the permission
            // service.
            _permissionService.InstallPermissions(new ODataPermissionProvider());

            base.Install();
        }

        /// <summary>
        /// Undoes Install by removing permissions, then the database objects, and calls
        /// base.Uninstall last.
        /// </summary>
        public override void Uninstall()
        {
            _permissionService.UninstallPermissions(new ODataPermissionProvider());

            _objectContext.Uninstall();

            base.Uninstall();
        }


        /// <summary>
        /// The path is appended straight to the store location with no separator added, and it
        /// points at the Configure action under the Admin area.
        /// </summary>
        public override string GetConfigurationPageUrl()
        {
            return $"{_webHelper.GetStoreLocation()}Admin/ODataPlugin/Configure";
        }

        /// <summary>
        /// Adds the OData menu under a shared "peldera" node, creating that node if it does not
        /// exist yet.
        /// </summary>
        public void ManageSiteMap(SiteMapNode rootNode)
        {
            // Finds the shared parent by its system name, so an existing node is reused instead of
            // a second one being added.
            var pluginNode = rootNode.ChildNodes.FirstOrDefault(x => x.SystemName == "peldera");
            if (pluginNode == null)
            {
                rootNode.ChildNodes.Add(new SiteMapNode()
                {
                    SystemName = "peldera",
                    Title = "peldera",
                    Visible = true,
                    IconClass = "fa-plug"                    
                });
                // Queries again after adding, so pluginNode refers to the node that is now in the
                // collection.
                pluginNode = rootNode.ChildNodes.FirstOrDefault(x => x.SystemName == "peldera");
            }

            // Container for the plugin's three links: configuration, help and full version.
            var item = new SiteMapNode()            
            {                
                Title = "OData",                
                Visible = true,                
                SystemName = "PluginOData",
                IconClass = "fa-sticky-note-o"
            };

            // The configuration link opens in the same tab and carries the admin area and the
            // plugin namespace as route values.
            item.ChildNodes.Add(new SiteMapNode()
            {
                Title = _localizationService.GetResource("Nop.Plugin.Misc.OData.Configuration"),
                Url = "~/Admin/ODataPlugin/Configure",
                IconClass = "fa-circle-o",
                Visible = true,
                OpenUrlInNewTab = false,
                 RouteValues = new RouteValueDictionary() { { "Namespaces", "Nop.Plugin.Misc.OData" }, { "area", "admin" } },
                
            });

            // The help and purchase links point to external pages and open in a new tab.
            item.ChildNodes.Add(new SiteMapNode()
            {
                Title = _localizationService.GetResource("Nop.Plugin.Misc.OData.Help"),
                Url = "http://docs.vendor.example/web-api",
                IconClass = "fa-circle-o",
                Visible = true,
                OpenUrlInNewTab = true,
                
            });

            item.ChildNodes.Add(new SiteMapNode()
            {
                Title = _localizationService.GetResource("Nop.Plugin.Misc.OData.BuyFullVersion"),
                IconClass = "fa-circle-o",
                Url = "https://www.vendor.example/web-api-for-nopcommerce-odata4",
                Visible = true,
                OpenUrlInNewTab = true
            });

            // Attaches the assembled OData menu beneath the shared parent node.
            pluginNode.ChildNodes.Add(item);           
        }
        #endregion
    }
}
