/*
 * Registers the bundled-discounts plugin with the nopCommerce host. It installs and removes its
 * settings, widget activation, locale strings and database objects, adds its admin menu entries,
 * and tells the widget system where to render and with which view component. Settings are loaded
 * once for the current store in the constructor, and GetWidgetZones and Uninstall both read that
 * snapshot. GetWidgetZones and GetWidgetViewComponentName work as a pair: the admin product
 * details block maps to the bundle management component, and the other zones returned map to the
 * product page component. Locale strings come from XML files under ResourceStringPath, imported
 * per matching language on install and deleted by name on uninstall.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Routing;
using Nop.Core;
using Nop.Core.Data;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Localization;
using Nop.Core.Infrastructure;
using Nop.Plugin.DalmeRen.BundledDiscounts.Components;
using Nop.Plugin.DalmeRen.BundledDiscounts.Models;
using Nop.Services.Cms;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Web.Framework.Menu;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DalmeRen.Core;
using Nop.Plugin.DalmeRen.BundledDiscounts.Data;
using Nop.Web.Areas.Admin.Models.Catalog;
using Nop.Web.Framework.Infrastructure;
using Nop.Services.Stores;


namespace Nop.Plugin.DalmeRen.BundledDiscounts
{
    public class BundledDiscountsPlugin : BasePlugin, IMiscPlugin, IAdminMenuPlugin, IWidgetPlugin
    {
        #region Fields
        private readonly ISettingService _settingService;
        private readonly IStoreContext _storeContext;
        private readonly IRepository<Language> _languageRepository;
        private readonly BundledDiscountsObjectContext _bundledDiscountsObjectContext;
        private readonly BundledDiscountsSetting _bundledDiscountsSettings;
        private readonly WidgetSettings _widgetSettings;
        private readonly ILocalizationService _localizationService;
        private readonly IWebHelper _webHelper;
        private readonly IPermissionService _permissionService;
        private readonly ILanguageService _languageService;
        private readonly INopFileProvider _fileProvider;
        public const string ResourceStringPath = "~/Plugins/DalmeRen.BundledDiscounts/Localization/ResourceString";
        #endregion

        #region Ctor
        public BundledDiscountsPlugin(ISettingService settingService,
            IStoreContext storeContext,
            IRepository<Language> languageRepository,
            BundledDiscountsSetting bundledDiscountsSettings,
            WidgetSettings widgetSettings,
            BundledDiscountsObjectContext bundledDiscountsObjectContext,
            ILocalizationService localizationService,
            IWebHelper webHelper,
            IPermissionService permissionService,
            ILanguageService languageService,
            INopFileProvider fileProvider)
        {
            _settingService = settingService;
            _storeContext = storeContext;
            _languageRepository = languageRepository;
            // Settings are loaded here by the current store's id, so store-level overrides apply,
            // and this one snapshot is what GetWidgetZones and Uninstall read later.
            _bundledDiscountsSettings = _settingService.LoadSetting<BundledDiscountsSetting>(_storeContext.CurrentStore.Id);
            _widgetSettings = widgetSettings;
            _bundledDiscountsObjectContext = bundledDiscountsObjectContext;
            _localizationService = localizationService;
            _webHelper = webHelper;
            _permissionService = permissionService;
            _languageService = languageService;
            _fileProvider = fileProvider;
        }

        /// <summary>
        /// Builds the zone list from the selected zone id. ViewComponents.xml lists "add" entries,
        /// each with a numeric value and a widgetZone name, and the entry whose value equals the
        /// setting supplies the name. With the installed default of 3, the result is the name from
        /// the entry with value 3, then the string "3", then the admin product details block.
        /// </summary>
        public IList<string> GetWidgetZones()
        {
            var selectedZoneId = _bundledDiscountsSettings.SelectedWidgetZoneId;
            var widgetZones = XDocument.Load(_fileProvider.MapPath("~/Plugins/DalmeRen.BundledDiscounts/Components/ViewComponents.xml")).Descendants("add");
            // The (int) cast on the value element throws if an entry lacks a value or holds a
            // non-integer, so every entry in the file needs one. If two entries share a value,
            // FirstOrDefault keeps the first.
            var selectedZone = widgetZones.Select(a => new { Element = a, Value = (int)a.Element("value") })
                                .Where(a => a.Value == selectedZoneId).
                                Select(a => new SelectListItem()
                                {
                                    Value = a.Value.ToString(),
                                    Text = (string)a.Element.Element("widgetZone")
                                }).FirstOrDefault();
            // When no entry matches the selected id, the first zone in the returned list stays an
            // empty string.
            string widgetZoneName = string.Empty;
            if (selectedZone != null)
            {
                widgetZoneName = selectedZone.Text;
            }
            // The admin product details block is always included, so the bundle management tab is
            // rendered on product edit pages whatever storefront zone is selected.
            return new List<string> { widgetZoneName, selectedZoneId.ToString(), AdminWidgetZones.ProductDetailsBlock };
        }
        #endregion

        #region Methods

        /// <summary>
        /// Defaults are saved first. The plugin is then added to the active widgets so its zones
        /// render without manual activation. Locale strings are imported and the database objects
        /// are created before base.Install runs.
        /// </summary>
        public override void Install()
        {
            var settings = new BundledDiscountsSetting
            {
                BundledDiscountsEnabled = true,
                SelectedWidgetZoneId = 3,
                BundleTitle = "Bundle Title",
                HelpDocumentUrl = "https://docs.plugin-vendor.example/nopcommerce-plugin-documentation/BundledDiscounts/BundledDiscountsDocumentation.pdf"
            };
            _settingService.SaveSetting(settings);

            _widgetSettings.ActiveWidgetSystemNames.Add(BundledDiscountDefaults.SYSTEM_NAME);
            _settingService.SaveSetting(_widgetSettings);

            InstallLocaleResources();
            _bundledDiscountsObjectContext.Install();
            base.Install();
        }

        public override void Uninstall()
        {
            // Database objects are dropped only when this setting is on, so bundle data otherwise
            // remains. Settings, widget activation and locale strings are removed in either case.
            if (_bundledDiscountsSettings.EnableDropPluginUninstall)
            {
                _bundledDiscountsObjectContext.Uninstall();
            }
            _settingService.DeleteSetting<BundledDiscountsSetting>();
            _widgetSettings.ActiveWidgetSystemNames.Remove(BundledDiscountDefaults.SYSTEM_NAME);
            _settingService.SaveSetting(_widgetSettings);
            DeleteLocalResources();
            base.Uninstall();
        }

        /// <summary>
        /// Checks the plugin-management permission for the current user. It sets the visibility of
        /// every menu node built below except Help.
        /// </summary>
        private bool HasAccessToPlugins()
        {
            return _permissionService.Authorize(StandardPermissionProvider.ManagePlugins);
        }
        // Add sidebar menu
        public void ManageSiteMap(SiteMapNode siteMapNode)
        {
            // Top-level vendor node, which is attached only when no node with the same title
            // already exists under the given root.
            var menuItem = new SiteMapNode
            {
                Title = "DalmeRen",
                Visible = HasAccessToPlugins(),
                IconClass = "icon-dalmeren"
            };
            var menuItemBundledDiscounts = new SiteMapNode
            {
                SystemName = BundledDiscountDefaults.SYSTEM_NAME,
                Title = "Bundled Discounts",
                Visible = HasAccessToPlugins(),
                IconClass = "icon-dalmeren-child"
            };
            menuItem.ChildNodes.Add(menuItemBundledDiscounts);
            // Routes to the same AdminEmail action that GetConfigurationPageUrl points to. The
            // route values pass the system name and an explicit null pluginId.
            var menuItemConfigure = new SiteMapNode
            {
                SystemName = "BundledDiscounts.Configure",
                Title = "ManageBundledDiscounts",
                ControllerName = "AdminEmail",
                ActionName = "ManageBundledDiscounts",
                Visible = HasAccessToPlugins(),
                IconClass = "nav-link "
            };
            menuItemConfigure.RouteValues = new RouteValueDictionary() { { "systemName", BundledDiscountDefaults.SYSTEM_NAME }, { "pluginId", null } };

            menuItemBundledDiscounts.ChildNodes.Add(menuItemConfigure);
            // Loaded without a store id, so the help link comes from the store-independent setting
            // rather than from the current store's.
            var settings = _settingService.LoadSetting<BundledDiscountsSetting>();

            // Help is visible to every user regardless of permission, and it opens the configured
            // document URL in a new tab.
            var menuItemHelp = new SiteMapNode
            {
                Title = _localizationService.GetResource("Nop.Plugin.DalmeRen.BundledDiscounts.Help"),
                Url = settings.HelpDocumentUrl,
                OpenUrlInNewTab = true,
                Visible = true,
                IconClass = "nav-link "
            };
            menuItemBundledDiscounts.ChildNodes.Add(menuItemHelp);

            // A parent "DalmeRen" node may already exist from a related plugin; the child is
            // attached there so only one parent appears, otherwise the new parent is added with
            // this child.
            var pluginNode = siteMapNode.ChildNodes.FirstOrDefault(x => x.Title == "DalmeRen");
            if (pluginNode != null)
                pluginNode.ChildNodes.Add(menuItemBundledDiscounts);
            else
                siteMapNode.ChildNodes.Add(menuItem);
        }

        public override string GetConfigurationPageUrl()
        {
            return _webHelper.GetStoreLocation() + "Admin/AdminEmail/ManageBundledDiscounts";
        }
        /// <summary>
        /// Any zone other than the admin product details block gets the product page component.
        /// That includes both the selected zone name and its id string from GetWidgetZones.
        /// </summary>
        public string GetWidgetViewComponentName(string widgetZone)
        {
            if (widgetZone.Equals(AdminWidgetZones.ProductDetailsBlock))
                return BundledDiscountDefaults.MANAGE_BUNDLE_VIEW_COMPONENT_NAME;
            return BundledDiscountDefaults.PRODUCT_DETAILPAGE_VIEW_COMPONENT_NAME;
        }
        public bool HideInWidgetList => false;
        protected virtual void InstallLocaleResources()
        {
            var languages = _languageService.GetAllLanguages();
            // Every *.nopres.xml file in the resource folder is a candidate. The Name attribute of
            // its first language element picks the installed language it is imported into.
            foreach (var filePath in System.IO.Directory.EnumerateFiles(_fileProvider.MapPath(ResourceStringPath), "*.nopres.xml"))
            {
                string languageCulture = XDocument.Load(filePath).Document.Descendants("language").Select(a =>
                {
                    return a.Attribute("Name").Value;
                }).FirstOrDefault();
                if (!string.IsNullOrEmpty(languageCulture))
                {
                    // The name match ignores case, so a file declaring "english" imports into an
                    // installed "English". A file with an empty name, or with no matching
                    // installed language, is skipped without error.
                    var language = languages.Where(a => a.Name.ToLowerInvariant() == languageCulture.ToLowerInvariant()).FirstOrDefault();
                    if (language != null)
                    {
                        using (var reader = new StreamReader(filePath))
                            _localizationService.ImportResourcesFromXml(language, reader);
                    }
                }
            }
        }
        protected virtual void DeleteLocalResources()
        {
            // Deletion is driven by the LocaleResource names in ResourceStrings.xml, not by the
            // per-language nopres files. The query is lazy and runs as the loop below iterates it.
            var resourceNames = XDocument.Load(Path.Combine(_fileProvider.MapPath(ResourceStringPath), "ResourceStrings.xml")).Document.Descendants("LocaleResource").Select(a =>
            {
                return a.Attribute("Name").Value;
            });
            foreach (var resourceName in resourceNames)
            {
                _localizationService.DeletePluginLocaleResource(resourceName);
            }
        }
        #endregion
    }
}
