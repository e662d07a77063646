/*
 * Repository contract for UserPasswordHistoryModel, adding no members to IAsyncRepository.
 */
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Glossary.User.Models;

namespace Sakura.Modules.Glossary.User.Interfaces
{
    public interface IUserPasswordHistoryRepository : IAsyncRepository<UserPasswordHistoryModel>
    {
    }
}
