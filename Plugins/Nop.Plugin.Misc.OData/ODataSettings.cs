/*
 * Token options stored through the setting service: signing key, issuer, audience, their
 * validation switches and token lifetime in minutes.
 */
using Nop.Core.Configuration;

namespace Nop.Plugin.Misc.OData
{
    public class ODataSettings : ISettings
    {
        public string SecretKey { get; set; }
        public string Issuer { get; set; }
        public bool ValidateIssuer { get; set; }
        public string Audience { get; set; }
        public bool ValidateAudience { get; set; }
        public int ExpiryInMinutes { get; set; }
    }
}
