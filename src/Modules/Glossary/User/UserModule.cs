/*
 * Plugs the user feature into the app. It registers the user manager and repositories as scoped
 * services and maps user and password-history entities to tables in the system schema. It hides
 * soft-deleted users and stores the roles collection as strings.
 */
using System;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Sakura.Modules.Glossary.User.Interfaces;
using Sakura.Modules.Glossary.User.Models;
using Sakura.Modules.Glossary.User.Repositories;
using Sakura.Modules.Glossary.User.Services;

namespace Sakura.Modules.Glossary.User
{
  public class UserModule : IModule
  {
    public void RegisterModule(IServiceCollection builder)
    {
      builder.AddScoped<UserManagerService>();

      builder.AddScoped<IUserRepository, UserRepository>();
      builder.AddScoped<IUserPasswordHistoryRepository, UserPasswordHistoryRepository>();
    }

    public void SetupContext(ModelBuilder builder)
    {
      builder.Entity<UserModel>().ToTable("User", "system");
      builder.Entity<UserPasswordHistoryModel>().ToTable("UserPasswordHistory", "system");

      // Every query on users skips rows whose Deleted is set, unless the query opts out of global
      // filters.
      builder.Entity<UserModel>()
        .HasQueryFilter(u => u.Deleted == null);

      // Each element of Roles is converted to its string form for storage.
      builder.Entity<UserModel>()
        .PrimitiveCollection(p => p.Roles)
        .ElementType().HasConversion<string>();
    }
  }
}
