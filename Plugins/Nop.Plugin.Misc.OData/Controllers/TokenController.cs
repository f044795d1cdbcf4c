/*
 * Issues JWTs for the OData API. A posted user name and password are checked against the stored
 * API user, whose password is kept as a SHA512 hash salted with that user's private key. A match
 * gets a token signed with the secret key, issuer, audience and lifetime from ODataSettings. A
 * missing field, an unknown user and a wrong password all give the same 401, with nothing to tell
 * which check failed.
 */
using Microsoft.AspNetCore.Mvc;
using Nop.Plugin.Misc.OData.Models;
using Nop.Plugin.Misc.OData.Services;
using Nop.Plugin.Misc.OData.Utilities;
using Nop.Services.Security;
using Nop.Web.Framework.Controllers;

namespace Nop.Plugin.Misc.OData.Controllers
{
    public class TokenController : BaseController
    {
        #region Fields

        private readonly ODataSettings _oDataSettings;
        private readonly IODataCustomerService _odataCustomerService;
        private readonly IEncryptionService _encryptionService;

        #endregion

        #region ctr
        public TokenController(
            ODataSettings oDataSettings,
            IODataCustomerService odataCustomerService,
            IEncryptionService encryptionService)
        {
            _oDataSettings = oDataSettings;
            _odataCustomerService = odataCustomerService;
            _encryptionService = encryptionService;
        }
        #endregion

        /// <summary>
        /// A token for an API user whose password matches the stored one
        /// </summary>
        [HttpPost]
        public IActionResult Create([FromBody] LoginModel model)
        {
            if (string.IsNullOrEmpty(model?.UserName) || string.IsNullOrEmpty(model.Password))
                return AuthenticationError();

            var user = _odataCustomerService.GetUser(model.UserName);
            // The posted password is hashed again with the stored salt, and the result is compared
            // with the stored hash.
            if (user == null || _encryptionService.CreatePasswordHash(model.Password, user.PrivateKey, "SHA512") != user.Password)
                return AuthenticationError();

            // The only custom claim is Email, holding the user name. The token expires
            // ExpiryInMinutes after it is built.
            var token = new JwtTokenBuilder()
                .AddSecurityKey(JwtSecurityKey.Create(_oDataSettings.SecretKey))
                .AddIssuer(_oDataSettings.Issuer)
                .AddAudience(_oDataSettings.Audience)
                .AddClaim("Email", user.UserName)
                .AddExpiry(_oDataSettings.ExpiryInMinutes)
                .Build();

            return Json(token);
        }

        public IActionResult AuthenticationError()
        {
            return Unauthorized();
        }
    }
}
