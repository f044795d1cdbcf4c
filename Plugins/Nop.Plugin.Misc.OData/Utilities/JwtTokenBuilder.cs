/*
 * Builds signed JSON Web Tokens fluently. Each Add call sets one part and returns the same
 * builder, so calls can be chained in any order before Build. Issuer and audience default to empty
 * strings and the lifetime to 5 minutes.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using Microsoft.IdentityModel.Tokens;

namespace Nop.Plugin.Misc.OData.Utilities
{
    public sealed class JwtTokenBuilder
	{
		private SecurityKey securityKey;
		private string issuer = "";
		private string audience = "";
		private readonly Dictionary<string, string> claims = new Dictionary<string, string>();
		private int expiryInMinutes = 5;

		public JwtTokenBuilder AddSecurityKey(SecurityKey securityKey)
		{
			this.securityKey = securityKey;
			return this;
		}

		public JwtTokenBuilder AddIssuer(string issuer)
		{
			this.issuer = issuer;
			return this;
		}

		public JwtTokenBuilder AddAudience(string audience)
		{
			this.audience = audience;
			return this;
		}

		public JwtTokenBuilder AddClaim(string type, string value)
		{
			// Claims are kept in a dictionary, so a type given twice keeps only its last value.
			this.claims[type] = value;
			return this;
		}

		public JwtTokenBuilder AddExpiry(int expiryInMinutes)
		{
			this.expiryInMinutes = expiryInMinutes;
			return this;
		}

		/// <summary>
		/// HS256-signed token with the given issuer, audience, claims and lifetime
		/// </summary>
		public JwtToken Build()
		{
			// Without AddSecurityKey, Build throws here before any token is made.
			if (securityKey == null)
				throw new ArgumentNullException("Security Key");

			// Expiry is UtcNow plus the minutes, so AddExpiry(30) at 10:00 UTC gives a token that
			// expires at 10:30 UTC. Zero or negative minutes give a token that has already
			// expired.
			var token = new JwtSecurityToken(
				issuer: issuer,
				audience: audience,
				claims: claims.Select(x => new Claim(x.Key, x.Value)),
				expires: DateTime.UtcNow.AddMinutes(expiryInMinutes),
				signingCredentials: new SigningCredentials(securityKey, SecurityAlgorithms.HmacSha256));

			return new JwtToken(token);
		}
	}
}
