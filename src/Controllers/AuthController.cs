/*
 * Exposes the authentication endpoints under api/auth: reading the signed-in user, exchanging a
 * name and password for a token, and changing a password. The caller's identity comes from the
 * "id" claim of the request principal, parsed as an integer with the invariant culture. That id is
 * then looked up through the user repository or passed to the user manager service. A password
 * change takes one of two paths, chosen by whether an id claim is present and the request leaves
 * both username and password empty.
 */
using System.Globalization;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Sakura.Modules.Auth.Dto;
using Sakura.Modules.Auth.Services;
using Sakura.Modules.Glossary.User.Dto;
using Sakura.Modules.Glossary.User.Interfaces;
using Sakura.Modules.Glossary.User.Services;

namespace Sakura.Controllers;

[Route("api/[controller]")]
[ApiController]
public class AuthController : ControllerBase
{
    private readonly AuthService authService;
    private readonly UserManagerService userManagerService;
    private readonly IUserRepository userRepository;

    public AuthController(AuthService authService, UserManagerService userManagerService, IUserRepository userRepository)
    {
        this.authService = authService;
        this.userManagerService = userManagerService;
        this.userRepository = userRepository;
    }

    [HttpGet("current")]
    [Authorize]
    public async Task<ActionResult<UserWithoutPasswordDto>> GetCurrentUser()
    {
        var claimsIdentity = User.Identity as ClaimsIdentity;
        // Requires an "id" claim holding an integer, and int.Parse throws on any other text.
        var userId = int.Parse(claimsIdentity.FindFirst("id").Value, CultureInfo.InvariantCulture);

        var user = await userRepository.GetAsync(userId);

        if (user == null)
        {
            return NotFound();
        }

        return new UserWithoutPasswordDto(user);
    }

    [HttpPost("login")]
    public async Task<ActionResult> Login([FromBody] UserLoginRequestDto user)
    {
        // Empty strings count as missing, so either field left empty gives 400 before any
        // credential check.
        if (user == null || string.IsNullOrEmpty(user.Name) || string.IsNullOrEmpty(user.Password))
            return BadRequest();

        var token = await authService.Login(user.Name, user.Password);
        // A null token from AuthService.Login is reported as 404 Not Found, not 401.
        if (token == null) return NotFound();
        return Ok(token);
    }

    [HttpPut("change-password")]
    public async Task<ActionResult> ChangePassword([FromBody] ChangePasswordRequestDto changePasswordRequestDto)
    {
        var claimsIdentity = User.Identity as ClaimsIdentity;
        var claimsId = claimsIdentity.FindFirst("id");

        // This is the self-service path. An authenticated caller with an id claim who sends
        // neither Username nor Password changes their own password by id, and the old password is
        // never checked. If either field is filled, or there is no id claim, control falls through
        // to the credential path below.
        if (claimsId != null &&
            string.IsNullOrEmpty(changePasswordRequestDto.Username) &&
            string.IsNullOrEmpty(changePasswordRequestDto.Password))

        {
            var userId = int.Parse(claimsId.Value, CultureInfo.InvariantCulture);

            // The branch is already chosen here, so an empty NewPassword returns 400 without
            // trying the credential path.
            if (string.IsNullOrEmpty(changePasswordRequestDto.NewPassword))
            {
                return BadRequest();
            }

            var result = await userManagerService.UpdatePasswordAsync(userId, changePasswordRequestDto.NewPassword);

            if (result == null)
            {
                return NotFound();
            }

            return Ok();
        }


        // On the credential path all three fields are required, so the caller must name the
        // account and give its current password.
        if (changePasswordRequestDto == null ||
            string.IsNullOrEmpty(changePasswordRequestDto.Username) ||
            string.IsNullOrEmpty(changePasswordRequestDto.Password) ||
            string.IsNullOrEmpty(changePasswordRequestDto.NewPassword))
        {
            return BadRequest();
        }

        var user = await userManagerService.UpdatePasswordAsync(changePasswordRequestDto.Username,
            changePasswordRequestDto.Password, changePasswordRequestDto.NewPassword);

        // A null user from the three-argument UpdatePasswordAsync gives 404, the same status as an
        // unknown id above.
        if (user == null)
        {
            return NotFound();
        }

        return Ok();
    }
}
