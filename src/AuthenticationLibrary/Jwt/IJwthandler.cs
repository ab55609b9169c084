/*
 * Declares the four steps of JWT creation: signing credentials and a user's claims feed the token
 * options, which are then serialized into a token string.
 */
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Threading.Tasks;
using EFDataAccessLibrary.Models;
using Microsoft.IdentityModel.Tokens;

namespace AuthenticationLibrary.Jwt;

public interface IJwthandler
{
    SigningCredentials GetSigningCredentials();
    Task<List<Claim>> GetClaims(P11User user);
    JwtSecurityToken GenerateTokenOptions(SigningCredentials credentials, List<Claim> claims);
    string GenerateJwtToken(JwtSecurityToken options);
}
