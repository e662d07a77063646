namespace Sakura.Modules.Auth.Dto;

/// <summary>
/// Signed in, only NewPassword is given; anonymous, Username and Password name the account.
/// </summary>
public class ChangePasswordRequestDto
{
    public string Username { get; set; }
    public string Password { get; set; }
    public string NewPassword { get; set; }
}
