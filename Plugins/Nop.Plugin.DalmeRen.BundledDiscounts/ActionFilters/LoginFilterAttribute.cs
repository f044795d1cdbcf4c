/*
 * Moves a visitor's bundle records onto their account when they sign in. Before the Login POST
 * action runs, LoginFilterOnActionExecuting saves the bound LoginModel in HttpContext.Items under
 * "formdata". After the result has executed, LoginFilterOnResultExecuted reads it back and, if an
 * authenticated customer differs from the work context's current customer, reassigns or merges
 * that customer's bundles. Both steps return early when the plugin setting is off for the current
 * store or the license check fails. Exceptions inside their try blocks are logged by message only
 * and not rethrown.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Http;
using Nop.Core.Http.Extensions;
using Nop.Core.Infrastructure;
using Nop.Plugin.DalmeRen.BundledDiscounts.Domain;
using Nop.Plugin.DalmeRen.BundledDiscounts.Services;
using Nop.Services.Authentication;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Web.Models.Customer;
using System;
using DalmeRen.Core;

namespace Nop.Plugin.DalmeRen.BundledDiscounts.ActionFilters
{
    public class LoginFilterAttribute
    {
        private readonly IBundledDiscountsService _bundledDiscountsService;
        private readonly IPriceFormatter _priceFormatter;
        private readonly IWorkContext _workContext;
        private readonly ICurrencyService _currencyService;
        private readonly ILogger _logger;
        private readonly ISettingService _settingService;
        private readonly IStoreContext _storeContext;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ICustomerService _customerService;
        private readonly ICustomerRegistrationService _customerRegistrationService;
        private readonly CustomerSettings _customerSettings;
        private readonly IAuthenticationService _authenticationService;


        /// <summary>
        /// Every service is resolved from the engine container because
        /// BundledDiscountsActionFilters creates this class with new rather than through
        /// constructor injection.
        /// </summary>
        public LoginFilterAttribute()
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
            _httpContextAccessor = EngineContext.Current.Resolve<IHttpContextAccessor>();
            _authenticationService = EngineContext.Current.Resolve<IAuthenticationService>();
        }

        string GetNumbers(string input)
        {
            string num = string.Empty;
            if(input != null)
            foreach (char letter in input.ToCharArray())
            {
                // Check if the character is a number
                if (letter == '.' || Char.IsDigit(letter))
                        num += letter;
            }
            else
            {
                num = "0.0";
            }

            return num;
        }

        public void LoginFilterOnActionExecuting(ActionExecutingContext filterContext)
        {
            var setting = _settingService.LoadSetting<BundledDiscountsSetting>(_storeContext.CurrentStore.Id);
            if (!setting.BundledDiscountsEnabled)
                return;
            if (!(new LicenseImplementer().IsLicenseActive(setting.LicenseKey, setting.OtherLicenseSettings)))
                return;
            try
            {
                // The ActionArguments indexer throws KeyNotFoundException when no argument is
                // named "model"; that lands in the catch and is only logged.
                var model = filterContext.ActionArguments["model"] as LoginModel;
                if (model == null)
                    return;

                // This entry is the handoff to LoginFilterOnResultExecuted. HttpContext.Items
                // lives for one request, so both callbacks must run within the same request.
                _httpContextAccessor.HttpContext.Items["formdata"] = model;
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
            }
        }

        public void LoginFilterOnResultExecuted(ResultExecutedContext filterContext)
        {
            var setting = _settingService.LoadSetting<BundledDiscountsSetting>(_storeContext.CurrentStore.Id);
            if (!setting.BundledDiscountsEnabled)
                return;
            if (!(new LicenseImplementer().IsLicenseActive(setting.LicenseKey, setting.OtherLicenseSettings)))
                return;
            try
            {
                // Items returns null for a missing key, so nothing is merged unless the earlier
                // step stored the model.
                var model = _httpContextAccessor.HttpContext.Items["formdata"] as LoginModel;
                if (model == null)
                    return;

                // Without an authenticated customer there is no account to move bundles to.
                var loggedInCustomer = _authenticationService.GetAuthenticatedCustomer();

                if (loggedInCustomer == null)
                {
                    return;
                }

                // The work context's current customer, reloaded by id, is taken as the pre-login
                // owner of the bundles; if it is the same record as the authenticated one, there
                // is nothing to move.
                var currentCustomer = _customerService.GetCustomerById(_workContext.CurrentCustomer.Id);

                if (currentCustomer == null || currentCustomer.Id == loggedInCustomer.Id)
                {
                    return;
                }

                // Bundle ownership is keyed by CustomerGuid, not by the numeric customer id.
                var bundlesOnSession = _bundledDiscountsService.GetCustomerBundlesByCustomerId(currentCustomer.CustomerGuid);

                foreach (var bundle in bundlesOnSession)
                {
                    // The same BundleId is looked up for both owners, and the session record is
                    // refetched using the record's own CustomerId.
                    var bundleFromLogin = _bundledDiscountsService.GetCustomerBundleByBundleId(bundle.BundleId, loggedInCustomer.CustomerGuid);
                    var bundleOnSession = _bundledDiscountsService.GetCustomerBundleByBundleId(bundle.BundleId, bundle.CustomerId);
                    if (bundleFromLogin != null)
                    {
                        // Example: the account holds bundle 7 with Quantity 2 and the session
                        // holds bundle 7 with Quantity 3; the account record becomes 5 and the
                        // session record is deleted.
                        bundleFromLogin.Quantity = bundleFromLogin.Quantity + bundleOnSession.Quantity;
                        _bundledDiscountsService.DeleteCustomerBundle(bundleOnSession.Id);
                        _bundledDiscountsService.UpdateBundledProduct(bundleFromLogin);
                    }
                    else
                    {
                        // With no account copy of this bundle, the session record is simply
                        // re-owned by the account's guid.
                        bundleOnSession.CustomerId = loggedInCustomer.CustomerGuid;
                        _bundledDiscountsService.UpdateBundledProduct(bundleOnSession);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
            }
        }
    }
}
