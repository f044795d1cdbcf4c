/*
 * Serves the admin-only settings page and the grid of API user records for this plugin. Configure
 * copies the shared ODataSettings object into a form model and, on a valid post, copies the form
 * back and persists it through the setting service. Users pages the full record list in memory for
 * the grid. InsertUser accepts a name only if it is a known customer email with no record yet,
 * then hashes the password with a fresh salt and stores it. Every action first requires the
 * ManagePlugins permission, and InsertUser replies with the refreshed page built by Users.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Plugin.Misc.OData.Domain;
using Nop.Plugin.Misc.OData.Kendoui;
using Nop.Plugin.Misc.OData.Models;
using Nop.Plugin.Misc.OData.Services;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.Filters;


namespace Nop.Plugin.Misc.OData.Controllers
{
    [Area(AreaNames.Admin)]
    [AuthorizeAdmin]

    public class ODataPluginController : BasePluginController
    {
        #region Fields

        /// <summary>
        /// The same settings instance is read by the GET action and changed in place by the POST
        /// action before it is saved.
        /// </summary>
        private readonly ODataSettings _oDataSettings;
        private readonly IPermissionService _permissionService;
        private readonly ISettingService _settingService;
        private readonly IODataCustomerService _odataCustomerService;
        private readonly ICustomerService _customerService;
        private readonly ILocalizationService _localizationService;
        private readonly INotificationService _notificationService;
        private readonly IEncryptionService _encryptionService;

        #endregion

        #region ctr
        public ODataPluginController(
            ODataSettings oDataSettings,
            IPermissionService permissionService,
            ISettingService settingService,
            IODataCustomerService odataCustomerService,
            ICustomerService customerService,
            ILocalizationService localizationService,
            INotificationService notificationService,
            IEncryptionService encryptionService)
        {
            _oDataSettings = oDataSettings;
            _permissionService = permissionService;
            _settingService = settingService;
            _odataCustomerService = odataCustomerService;
            _customerService = customerService;
            _localizationService = localizationService;
            _notificationService = notificationService;
            _encryptionService = encryptionService;
        }
        #endregion
        /// <summary>
        /// Makes a 24-digit random salt and hashes the password with it using SHA512. InsertUser
        /// stores the salt as the record's PrivateKey, so the pair must be kept together to check
        /// the password later.
        /// </summary>
        protected (string password, string salt) HashPassword(string password)
        {
            var codeLength = 24;

            var salt = CommonHelper.GenerateRandomDigitCode(codeLength);
            var pass = _encryptionService.CreatePasswordHash(password, salt, "SHA512");

            return (pass, salt);
        }
        public IActionResult Configure()

        {
            if (!_permissionService.Authorize(StandardPermissionProvider.ManagePlugins))
                return AccessDeniedView();

            var model = new ConfigurationModel();
            model.Audience = _oDataSettings.Audience;
            model.ExpiryInMinutes = _oDataSettings.ExpiryInMinutes;
            model.Issuer = _oDataSettings.Issuer;
            model.SecretKey = _oDataSettings.SecretKey;
            model.ValidateAudience = _oDataSettings.ValidateAudience;
            model.ValidateIssuer = _oDataSettings.ValidateIssuer;

            return View("~/Plugins/Misc.OData/Views/Configure.cshtml", model);
        }

        [HttpPost]
        public IActionResult Configure(ConfigurationModel model)
        {
            if (!_permissionService.Authorize(StandardPermissionProvider.ManagePlugins))
                return AccessDeniedView();

            // Save runs only when validation passed, which includes the SecretKey minimum length
            // from ConfigurationValidator.
            if (ModelState.IsValid && ModelState.ErrorCount == 0)
            {
                _oDataSettings.Audience = model.Audience;
                _oDataSettings.ExpiryInMinutes = model.ExpiryInMinutes;
                _oDataSettings.Issuer = model.Issuer;
                _oDataSettings.SecretKey = model.SecretKey;
                _oDataSettings.ValidateAudience = model.ValidateAudience;
                _oDataSettings.ValidateIssuer = model.ValidateIssuer;

                // Writes every property of the settings object to the setting store.
                _settingService.SaveSetting(_oDataSettings);

                _notificationService.SuccessNotification(_localizationService.GetResource("Nop.Plugin.Misc.OData.Save"));
            };

            // Re-renders through the GET action, which rebuilds the model from _oDataSettings
            // instead of returning the posted model.
            return Configure();
        }

        [HttpPost]
        public ActionResult Users(DataSourceRequest command)
        {
            if (!_permissionService.Authorize(StandardPermissionProvider.ManagePlugins))
                return (ActionResult)AccessDeniedView();

            var model = new DataSourceResult();

            var users = _odataCustomerService.GetUsers();

            // Page is 1-based: Page 3 with PageSize 10 skips 20 records and returns records 21 to
            // 30.
            model.Data = users.Skip((command.Page - 1) * command.PageSize)
             .Take(command.PageSize).ToList();

            // The count covers all records, not just the page, so the grid can work out how many
            // pages there are.
            model.Total = users.Count;

            return Json(model);
        }

        [HttpPost]
        public ActionResult InsertUser(DataSourceRequest command, string userName, string password)
        {
            if (!_permissionService.Authorize(StandardPermissionProvider.ManagePlugins))
                return (ActionResult)AccessDeniedView();

            if (String.IsNullOrEmpty(userName))
            {
                return Json(new DataSourceResult()
                {
                    Errors = "UserName is required!"
                });
            }

            // The user name must match an existing customer's email before a key can be created.
            var customer = _customerService.GetCustomerByEmail(userName);

            if (customer == null)
            {
                return Json(new DataSourceResult()
                {
                    Errors = "UserName not exists in table Customers!"
                });
            }

            if(customer != null)
            {
                // Only one API record is allowed per user name.
                var user = _odataCustomerService.GetUser(userName);
                if(user != null)
                {
                    return Json(new DataSourceResult()
                    {
                        Errors = "This UserName has Key!"
                    });
                }
                    

                // The plain password is never stored; only the hash and its salt are passed on.
                var pass = HashPassword(password);
                
                _odataCustomerService.CreateUser(
                    userName,
                    pass.password,
                    pass.salt
                    );

            }

            // Answers with the grid page described by the same request, so the new row shows up
            // after insert.
            return Users(command);
        }

        [HttpPost]
        public ActionResult DeleteUser(int id)
        {
            if (!_permissionService.Authorize(StandardPermissionProvider.ManagePlugins))
                return (ActionResult)AccessDeniedView();

            _odataCustomerService.DeleteUser(id);
            // Sends an empty JSON reply; an unknown id is ignored by DeleteUser.
            return new NullJsonResult();

        }
    }
}
