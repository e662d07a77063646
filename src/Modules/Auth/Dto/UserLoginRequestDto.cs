/*
 * Data object carrying the name and password sent to log in.
 */
namespace Sakura.Modules.Auth.Dto;

public class UserLoginRequestDto
{
    public string Name { get; set; }
    public string Password { get; set; }
}
