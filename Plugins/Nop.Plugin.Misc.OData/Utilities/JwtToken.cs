/*
 * Wraps a JwtSecurityToken and exposes its expiry plus its compact serialized form. Value
 * serializes again on every read.
 */
using System;
using System.IdentityModel.Tokens.Jwt;

namespace Nop.Plugin.Misc.OData.Utilities
{
    public sealed class JwtToken
	{
		private JwtSecurityToken token;

		internal JwtToken(JwtSecurityToken token)
		{
			this.token = token;
		}

		public DateTime ValidTo => token.ValidTo;
		public string Value => new JwtSecurityTokenHandler().WriteToken(token);
	}
}
