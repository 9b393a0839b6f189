/*
 * Issues signed JWTs for users and reads the current user's id back from the request.
 * GenerateToken puts the user's id, system role name and email into an HMAC-SHA256 token built
 * from the Jwt settings. ExtractUserId reads the name-identifier claim of the request's user,
 * which is the same value GenerateToken wrote.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using EzPrms.Models;
using Microsoft.IdentityModel.Tokens;

namespace DataLayer.Utils.TokenClaims
{
    public interface IJwtToken
    {
        string GenerateToken(User user);
        Guid ExtractUserId();
    }

    public class JwtToken : IJwtToken
    {
        private readonly IConfiguration _configuration;
        private readonly IHttpContextAccessor _httpContextAccessor;

        public JwtToken(IConfiguration configuration, IHttpContextAccessor httpContextAccessor)
        {
            _configuration = configuration;
            _httpContextAccessor = httpContextAccessor;
        }

        // The user must be loaded with its userRole.
        public string GenerateToken(User user)
        {
            // The signing key is the UTF-8 bytes of the Jwt:Key setting.
            var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_configuration["Jwt:Key"]));
            // Email falls back to an empty string because a Claim value may not be null. Jti is a
            // new GUID, so no two tokens are identical.
            var claims = new[]
            {
                new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()),
                new Claim(ClaimTypes.Role, user.userRole.Name),
                new Claim(ClaimTypes.Email, user.Email ?? ""),
                new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString())
            };
            // The expiry is now plus Jwt:ExpiryMinutes, parsed on every call, so a missing or
            // non-numeric setting throws.
            var token = new JwtSecurityToken(_configuration["Jwt:Issuer"], _configuration["Jwt:Audience"], claims,
                expires: DateTime.UtcNow.AddMinutes(double.Parse(_configuration["Jwt:ExpiryMinutes"])),
                signingCredentials: new SigningCredentials(key, SecurityAlgorithms.HmacSha256));
            return new JwtSecurityTokenHandler().WriteToken(token);
        }

        public Guid ExtractUserId()
        {
            var claim = _httpContextAccessor.HttpContext?.User.FindFirst(ClaimTypes.NameIdentifier);
            // Returns Guid.Empty instead of throwing when there is no HTTP context, no claim, or a
            // claim value that is not a GUID.
            return Guid.TryParse(claim?.Value, out var userId) ? userId : Guid.Empty;
        }
    }
}
