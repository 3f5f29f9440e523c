using System;
using System.Configuration;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.IdentityModel.Tokens;

namespace BriveVex.Models
{
    /// <summary>
    /// Issues and reads the access tokens: JWTs signed with HMAC-SHA256 by the appSettings key
    /// "TokenSecret", carrying the user name and, as SerialNumber, the user id.
    /// </summary>
    public static class TokenManager
    {
        static SymmetricSecurityKey Key
        {
            get { return new SymmetricSecurityKey(Encoding.UTF8.GetBytes(ConfigurationManager.AppSettings["TokenSecret"])); }
        }

        public static string GenerateToken(string username, string userId)
        {
            var handler = new JwtSecurityTokenHandler();
            var token = handler.CreateToken(new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, username), new Claim(ClaimTypes.SerialNumber, userId) }),
                Expires = DateTime.UtcNow.AddDays(30),
                SigningCredentials = new SigningCredentials(Key, SecurityAlgorithms.HmacSha256Signature)
            });
            return handler.WriteToken(token);
        }

        /// <summary>
        /// The user name, or null when the token is malformed, wrongly signed or expired.
        /// </summary>
        public static string ValidateToken(string token)
        {
            var principal = GetPrincipal(token);
            return principal == null ? null : principal.Identity.Name;
        }

        /// <summary>
        /// The claim's value, or null when the token does not validate or lacks the claim.
        /// </summary>
        public static string ClaimValueByType(string token, string claimType)
        {
            var claim = GetPrincipal(token)?.FindFirst(claimType);
            return claim == null ? null : claim.Value;
        }

        static ClaimsPrincipal GetPrincipal(string token)
        {
            try
            {
                SecurityToken validated;
                return new JwtSecurityTokenHandler().ValidateToken(token, new TokenValidationParameters
                {
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    IssuerSigningKey = Key
                }, out validated);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
