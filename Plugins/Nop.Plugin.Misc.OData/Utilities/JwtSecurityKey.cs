/*
 * Wraps the UTF-8 bytes of a secret string as a symmetric key for signing or checking tokens.
 */
using Microsoft.IdentityModel.Tokens;
using System.Text;

namespace Nop.Plugin.Misc.OData.Utilities
{
    public static class JwtSecurityKey
    {
        public static SymmetricSecurityKey Create(string secret)
        {
            return new SymmetricSecurityKey(Encoding.UTF8.GetBytes(secret));
        }
    }
}
