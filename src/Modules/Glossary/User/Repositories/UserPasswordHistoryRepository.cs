/*
 * Repository for password history entries over the application's EF Core context. It adds nothing
 * to the generic EFAsyncRepository base.
 */
using Microsoft.EntityFrameworkCore;
using Sakura.Core;
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Glossary.User.Interfaces;
using Sakura.Modules.Glossary.User.Models;

namespace Sakura.Modules.Glossary.User.Repositories
{
    public class UserPasswordHistoryRepository : EFAsyncRepository<UserPasswordHistoryModel, ApplicationContext>, IUserPasswordHistoryRepository
    {
        public UserPasswordHistoryRepository(ApplicationContext context) : base(context)
        {
        }
    }
}
