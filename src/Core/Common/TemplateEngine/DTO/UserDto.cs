/*
 * Copies a user's card id, name parts, position, power of attorney, actuality flag and roles into
 * a DTO that ShiftDto and the shift report expose to templates.
 */
using Sakura.Modules.Glossary.User.Models;

namespace Sakura.Core.Common.TemplateEngine.DTO;

public class UserDto
{
    public string AccessCardId { get; set; }
    public string Name { get; set; }
    public string LastName { get; set; }
    public string FirstName { get; set; }
    public string SecondName { get; set; }
    public string Position { get; set; }
    public string PowerOfAttorney { get; set; }
    public bool IsActual { get; set; }
    public UserRole[] Roles { get; set; }

    public UserDto() { }
    public UserDto(UserModel user)
    {
        AccessCardId = user.AccessCardId;
        Name = user.Name;
        LastName = user.LastName;
        FirstName = user.FirstName;
        SecondName = user.SecondName;
        Position = user.Position;
        PowerOfAttorney = user.PowerOfAttorney;
        IsActual = user.IsActual;
        // The roles array is assigned by reference, so the DTO and the model share one array.
        Roles = user.Roles;
    }
}
