/*
 * Renders the bundle management tab inside the admin product edit page. Invoke passes through a
 * chain of gates: widget zone, plugin enabled for the current store, an active license, the
 * product-management permission, and a saved product. Each failed gate returns empty content or an
 * access-denied message. Only when every gate passes does it build a search model scoped to the
 * product and render the tab view.
 */
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Plugin.DalmeRen.BundledDiscounts.Models;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Models.Catalog;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;
using System;
using DalmeRen.Core;

namespace Nop.Plugin.DalmeRen.BundledDiscounts.Components
{
    /// <summary>
    /// The component is resolved by this registered name rather than by its class name.
    /// </summary>
    [ViewComponent(Name = "ManageBundleList")]
    public class ManageBundleTabViewComponent : NopViewComponent
    {
        #region Fields

        private readonly ISettingService _settingService;
        private readonly IStoreContext _storeContext;
        private readonly IPermissionService _permissionService;
        private readonly ILocalizationService _localizationService;
        private readonly IStoreService _storeService;
        #endregion
        #region Ctor

        public ManageBundleTabViewComponent(ISettingService settingService, IStoreContext storeContext, IPermissionService permissionService, ILocalizationService localizationService, IStoreService storeService)
        {
            _settingService = settingService;
            _storeContext = storeContext;
            _permissionService = permissionService;
            _localizationService = localizationService;
            _storeService = storeService;
        }

        #endregion
        public IViewComponentResult Invoke(string widgetZone, object additionalData)
        {
            // The comparison ignores case. A null zone makes the conditional expression null, and
            // ?? true lets it through, so only a non-null different zone is rejected.
            if (widgetZone?.Equals(AdminWidgetZones.ProductDetailsBlock, StringComparison.InvariantCultureIgnoreCase) ?? true)
            {
                var bundledDiscountsSetting = _settingService.LoadSetting<BundledDiscountsSetting>(_storeContext.CurrentStore.Id);
                if (!bundledDiscountsSetting.BundledDiscountsEnabled)
                    return Content(string.Empty);
                // The license is checked after the enabled flag, using the key and extra license
                // settings stored for the current store. An inactive license hides the tab without
                // any message.
                var licenseImplementer = new LicenseImplementer();
                if (!licenseImplementer.IsLicenseActive(bundledDiscountsSetting.LicenseKey, bundledDiscountsSetting.OtherLicenseSettings))
                    return Content(string.Empty);
                // Unlike the other gates, a missing permission returns visible text instead of
                // empty content.
                if (!_permissionService.Authorize(StandardPermissionProvider.ManageProducts))
                    return Content("Access denied");

                // The product model is expected in additionalData; a product id of zero or less
                // means an unsaved product (the create page), which gets no tab.
                var productModel = additionalData as ProductModel;
                if (productModel.Id <= 0)
                    return Content(string.Empty);

                var searchModel = new ManageBundlesSearchModel();
                searchModel.ProductId = productModel.Id;
                // The grid page size is set on the search model before it is handed to the tab
                // view.
                searchModel.SetGridPageSize();
                return View("~/Plugins/DalmeRen.BundledDiscounts/Views/ManageBundleTab.cshtml", searchModel);
            }

            return Content(string.Empty);

        }

    }
}
