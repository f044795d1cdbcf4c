/*
 * Backs the admin form for the token settings. The controller copies each value to and from
 * ODataSettings, and each label comes from a localized resource key.
 */
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace Nop.Plugin.Misc.OData.Models
{
    public class ConfigurationModel : BaseNopModel
    {
        /// <summary>
        /// ConfigurationValidator requires at least 16 characters here.
        /// </summary>
        [NopResourceDisplayName("Nop.Plugin.Misc.OData.SecretKey")]
        public string SecretKey { get; set; }
        [NopResourceDisplayName("Nop.Plugin.Misc.OData.Issuer")]
        public string Issuer { get; set; }
        [NopResourceDisplayName("Nop.Plugin.Misc.OData.ValidateIssuer")]
        public bool ValidateIssuer { get; set; }
        [NopResourceDisplayName("Nop.Plugin.Misc.OData.Audience")]
        public string Audience { get; set; }
        [NopResourceDisplayName("Nop.Plugin.Misc.OData.ValidateAudience")]
        public bool ValidateAudience { get; set; }
        [NopResourceDisplayName("Nop.Plugin.Misc.OData.ExpiryInMinutes")]
        public int ExpiryInMinutes { get; set; }
    }
}
