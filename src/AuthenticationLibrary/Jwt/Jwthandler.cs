/*
 * Builds signed JWTs from the JWTSettings configuration section and a user's identity roles.
 * Callers first take signing credentials and claims, pass both to GenerateTokenOptions, then
 * serialize the resulting token with GenerateJwtToken. The settings section is captured once in
 * the constructor and shared by every step.
 */
using EFDataAccessLibrary.Models;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;

namespace AuthenticationLibrary.Jwt
{
    public class Jwthandler : IJwthandler
    {
        private readonly IConfiguration _configuration;
        private readonly IConfigurationSection _jwtsettings;
        private readonly UserManager<P11User> _userManager;

        public Jwthandler(IConfiguration configuration, UserManager<P11User> userManager)
        {
            _configuration = configuration;
            // Keys such as securityKey, validIssuer, validAudience and expiryInMinutes are read
            // from this section on each call.
            _jwtsettings = _configuration.GetSection("JWTSettings");
            _userManager = userManager;
        }

        public SigningCredentials GetSigningCredentials()
        {
            // The key is the UTF-8 bytes of the configured string, used as a symmetric HMAC-SHA256
            // key, so the same string is needed wherever these tokens are validated.
            var key = Encoding.UTF8.GetBytes(_jwtsettings.GetSection("securityKey").Value);
            return new SigningCredentials(new SymmetricSecurityKey(key), SecurityAlgorithms.HmacSha256);
        }

        public async Task<List<Claim>> GetClaims(P11User user)
        {
            // The name claim joins first and last name with one space, then one role claim is
            // added for each role the user manager returns.
            var claims = new List<Claim>
            {
                new Claim(ClaimTypes.Name, user.FirstName + " " + user.LastName)
            };

            var roles = await _userManager.GetRolesAsync(user);
            foreach (var role in roles)
            {
                claims.Add(new Claim(ClaimTypes.Role, role));
            }

            return claims;
        }

        public JwtSecurityToken GenerateTokenOptions(SigningCredentials signingCredentials, List<Claim> claims)
        {
            // Expiry is the local current time plus expiryInMinutes parsed as a double, e.g. "30"
            // gives thirty minutes from now.
            var tokenOptions = new JwtSecurityToken
            (
                issuer: _jwtsettings["validIssuer"],
                audience: _jwtsettings["validAudience"],

                claims: claims,
                expires: DateTime.Now.AddMinutes(Convert.ToDouble(_jwtsettings["expiryInMinutes"]))
                , signingCredentials: signingCredentials
            );
            return tokenOptions;
        }

        public string GenerateJwtToken(JwtSecurityToken tokenOptions)
        {
            return new JwtSecurityTokenHandler().WriteToken(tokenOptions);
        }
    }
}
