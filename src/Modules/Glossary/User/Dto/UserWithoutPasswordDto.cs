/*
 * Carries a user to API clients. It has the same fields as UserModel except Password and
 * RestIntegrationId, which are left out.
 */
using Sakura.Modules.Glossary.User.Models;

namespace Sakura.Modules.Glossary.User.Dto
{
    public class UserWithoutPasswordDto
    {
        public int Id { get; set; }
        public string? ExternalId { get; set; }
        public int? IntegrationId { get; set; }
        public string? AccessCardId { get; set; }
        public string Name { get; set; }
        public string? LastName { get; set; }
        public string? FirstName { get; set; }
        public string? SecondName { get; set; }
        public string? Position { get; set; }
        public string? PowerOfAttorney { get; set; }
        public bool IsActual { get; set; }
        public UserRole[]? Roles { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? Updated { get; set; }
        public DateTimeOffset? Synchronized { get; set; }
        public DateTimeOffset? Deleted { get; set; }

        /// <summary>
        /// The parameterless constructor keeps the type creatable by serializers, with every
        /// property left at its default.
        /// </summary>
        public UserWithoutPasswordDto()
        {
            
        }

        /// <summary>
        /// Copies each remaining field one to one. Roles gets the same array instance as the model
        /// rather than a copy, so a change to one shows in the other. A null user throws
        /// NullReferenceException at the first read.
        /// </summary>
        public UserWithoutPasswordDto(UserModel user)
        {
            Id = user.Id;
            ExternalId = user.ExternalId;
            IntegrationId = user.IntegrationId;
            AccessCardId = user.AccessCardId;
            Name = user.Name;
            LastName = user.LastName;
            FirstName = user.FirstName;
            SecondName = user.SecondName;
            Position = user.Position;
            PowerOfAttorney = user.PowerOfAttorney;
            IsActual = user.IsActual;
            Roles = user.Roles;
            Created = user.Created;
            Updated = user.Updated;
            Synchronized = user.Synchronized;
            Deleted = user.Deleted;
        }
    }
}
