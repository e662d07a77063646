/*
 * Plain generic repository for users. UserController builds its filtered, sorted lists on its
 * GetAsQueryable.
 */
using Microsoft.EntityFrameworkCore;
using Sakura.Core;
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Glossary.User.Interfaces;
using Sakura.Modules.Glossary.User.Models;

namespace Sakura.Modules.Glossary.User.Repositories
{
    public class UserRepository : EFAsyncRepository<UserModel, ApplicationContext>, IUserRepository
    {
        public UserRepository(ApplicationContext context) : base(context)
        {
        }
    }
}
