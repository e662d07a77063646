
/*
 * Stored user record, including the Password that the API DTO leaves out. IsActual and
 * RestIntegrationId decide which users UserController lists.
 */
namespace Sakura.Modules.Glossary.User.Models
{
    public class UserModel
    {
        public int Id { get; set; }
        public string? ExternalId { get; set; }
        public int? IntegrationId { get; set; }
        public int? RestIntegrationId { get; set; }
        public string? AccessCardId { get; set; }
        public string Name { get; set; }
        public string? LastName { get; set; }
        public string? FirstName { get; set; }
        public string? SecondName { get; set; }
        public string? Position { get; set; }
        public string? PowerOfAttorney { get; set; }
        public string? Password { get; set; }
        public bool IsActual { get; set; }
        /// <summary>
        /// Roles is an array, so a user can hold several roles. Holding Administrator is what lets
        /// a user write through UserController.
        /// </summary>
        public UserRole[]? Roles { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? Updated { get; set; }
        public DateTimeOffset? Synchronized { get; set; }
        public DateTimeOffset? Deleted { get; set; }

    }
}
