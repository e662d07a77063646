
/*
 * One past password of a user, with the time it was recorded.
 */
namespace Sakura.Modules.Glossary.User.Models
{
    public class UserPasswordHistoryModel
    {
        public long Id { get; set; }
        public UserModel User { get; set; }
        public string? Password { get; set; }
        public DateTimeOffset Created { get; set; }

    }
}
