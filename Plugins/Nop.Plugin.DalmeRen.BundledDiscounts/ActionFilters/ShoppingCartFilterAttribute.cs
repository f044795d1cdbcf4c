/*
 * Triggers the bundle service's cart update after a product is added to the cart from its details
 * page. BundledDiscountsActionFilters creates one instance per matching request and calls
 * OnActionExecutedMethod. That method loads the current store's plugin setting and checks the
 * license before calling UpdateCartBundle, and if either check fails, the update is skipped
 * without any log entry.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Infrastructure;
using Nop.Plugin.DalmeRen.BundledDiscounts.Domain;
using Nop.Plugin.DalmeRen.BundledDiscounts.Services;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Logging;
using DalmeRen.Core;

namespace Nop.Plugin.DalmeRen.BundledDiscounts.ActionFilters
{
    public class ShoppingCartFilterAttribute
    {
        private readonly IBundledDiscountsService _bundledDiscountsService;
        private readonly IPriceFormatter _priceFormatter;
        private readonly IWorkContext _workContext;
        private readonly ICurrencyService _currencyService;
        private readonly ILogger _logger;
        private readonly ISettingService _settingService;
        private readonly IStoreContext _storeContext;
        private readonly ICustomerService _customerService;
        private readonly ICustomerRegistrationService _customerRegistrationService;
        private readonly CustomerSettings _customerSettings;


        /// <summary>
        /// Services come from the engine container because this class is built with new instead of
        /// by dependency injection.
        /// </summary>
        public ShoppingCartFilterAttribute()
        {
            _bundledDiscountsService = EngineContext.Current.Resolve<IBundledDiscountsService>();
            _priceFormatter = EngineContext.Current.Resolve<IPriceFormatter>();
            _workContext = EngineContext.Current.Resolve<IWorkContext>();
            _logger = EngineContext.Current.Resolve<ILogger>();
            _currencyService = EngineContext.Current.Resolve<ICurrencyService>();
            _settingService = EngineContext.Current.Resolve<ISettingService>();
            _storeContext = EngineContext.Current.Resolve<IStoreContext>();
            _customerService = EngineContext.Current.Resolve<ICustomerService>();
            _customerRegistrationService = EngineContext.Current.Resolve<ICustomerRegistrationService>();
            _customerSettings = EngineContext.Current.Resolve<CustomerSettings>();
        }

        /// <summary>
        /// This runs after the action has executed, so whatever the action changed in the cart is
        /// already in place when bundles are updated.
        /// </summary>
        public void OnActionExecutedMethod(ActionExecutedContext filterContext)
        {
            // The setting is loaded for the current store id, so enabling the feature and its
            // license key take effect per store.
            var setting = _settingService.LoadSetting<BundledDiscountsSetting>(_storeContext.CurrentStore.Id);
            if (!setting.BundledDiscountsEnabled)
                return;
            if (!(new LicenseImplementer().IsLicenseActive(setting.LicenseKey, setting.OtherLicenseSettings)))
                return;
            _bundledDiscountsService.UpdateCartBundle();
        }
    }
}
