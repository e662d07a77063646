using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Sakura.Modules.App.Models.Settings;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Managers;
using Sakura.Modules.Glossary.User.Models;
using Sakura.Modules.Glossary.User.Services;

namespace Sakura.Modules.Auth.Services;

/// <summary>
/// Bearer tokens: the user's id in the "id" claim and one role claim per role, signed with the
/// key of AuthSettings. Tokens do not expire; a deleted or inactive user is refused by
/// UserManagerMiddleware.
/// </summary>
public class AuthService
{
    private readonly UserManagerService _userManagerService;
    private readonly EventManager _eventManager;
    private readonly IOptions<AppSettings> _options;

    public AuthService(UserManagerService userManagerService, EventManager eventManager, IOptions<AppSettings> options)
    {
        _userManagerService = userManagerService;
        _eventManager = eventManager;
        _options = options;
    }

    public static SymmetricSecurityKey GetSigningKey(string key)
    {
        return new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key));
    }

    /// <summary>
    /// Only the signature is checked; "id" and the role claims are read as they were written.
    /// </summary>
    public static TokenValidationParameters GetTokenValidationParameters(string key)
    {
        return new TokenValidationParameters
        {
            IssuerSigningKey = GetSigningKey(key),
            ValidateIssuer = false,
            ValidateAudience = false,
            ValidateLifetime = false,
            RoleClaimType = ClaimTypes.Role
        };
    }

    /// <summary>
    /// The token for a right name and password, or null.
    /// </summary>
    public async Task<string> Login(string name, string password)
    {
        var user = await _userManagerService.Login(name, password);
        if (user == null)
        {
            return null;
        }

        _eventManager.Add(EventAction.Login, null, user.Id, user.Id);
        return GenerateTokenByUser(user);
    }

    public string GenerateTokenByUser(UserModel user)
    {
        var claims = new List<Claim> { new("id", user.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)) };
        claims.AddRange((user.Roles ?? []).Select(u => new Claim(ClaimTypes.Role, u.ToString())));

        var token = new JwtSecurityToken(
            claims: claims,
            signingCredentials: new SigningCredentials(GetSigningKey(_options.Value.AuthSettings.Key), SecurityAlgorithms.HmacSha256));

        return new JwtSecurityTokenHandler().WriteToken(token);
    }
}
